// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging): plug-in
// attributes, the plug-in base class with its logger and its config file in the loader's config folder,
// config entries with value ranges and change events, and keyboard shortcuts read from the engine's input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) => this.ProcessName = ProcessName;

        public string ProcessName { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder; the host sets it.</summary>
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>Reads the plug-in's BepInPlugin attribute for its logger name and its config file.</summary>
        protected BaseUnityPlugin()
        {
            // A plug-in class without the BepInPlugin attribute fails here with a
            // NullReferenceException at info.Name, while BepInEx throws an
            // InvalidOperationException saying the attribute is missing.
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        /// <summary>
        /// Lines go only to the console in this stub, while BepInEx's log source hands each line to
        /// every registered log listener, its log file among them.
        /// </summary>
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A config file of [Section] headers and "Key = Value" lines. Values a user wrote are read when the file
    /// is opened and taken by Bind; the file is written again with every bound entry on each Bind and each
    /// change.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), string> _written = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    int equals = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line.Substring(1, line.Length - 2).Trim();
                    else if (!line.StartsWith("#") && equals > 0)
                        _written[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Binding a key again returns the entry already bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase existing = _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);
            // A key bound again with another type fails at this cast with an InvalidCastException,
            // while BepInEx throws an ArgumentException for it.
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            // Types other than string, bool, float, KeyboardShortcut and enums are accepted here
            // and fail with NotSupportedException only once the file holds a value for them, while
            // BepInEx refuses an unsupported type at Bind.
            if (_written.TryGetValue((section, key), out string text) && ConfigEntryBase.TryParse(typeof(T), text, out object value))
                entry.Load((T)value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var builder = new StringBuilder();
            // Values read from the file whose key is never bound are dropped when the file is
            // written here, while BepInEx keeps such orphaned entries and writes them back; no
            // header naming the plug-in is written either.
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Definition.Section))
            {
                builder.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    builder.Append("## ").AppendLine(entry.Description.Description);
                    builder.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    builder.Append("# Default value: ").AppendLine(ConfigEntryBase.ToText(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null)
                        builder.Append("# Acceptable value range: ").AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    builder.Append(entry.Definition.Key).Append(" = ").AppendLine(ConfigEntryBase.ToText(entry.BoxedValue)).AppendLine();
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, builder.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            Save();
        }
    }

    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum that is not below the maximum is accepted here, while BepInEx's constructor
        /// throws an ArgumentException for it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            "From " + ConfigEntryBase.ToText(MinValue) + " to " + ConfigEntryBase.ToText(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue,
            ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        /// <summary>Reads a value the way the file writes it; text that does not parse is refused.</summary>
        internal static bool TryParse(Type type, string text, out object value)
        {
            try
            {
                value = type == typeof(string) ? text
                    : type == typeof(bool) ? bool.Parse(text)
                    : type == typeof(float) ? float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)
                    : type == typeof(KeyboardShortcut) ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true))
                    : type.IsEnum ? Enum.Parse(type, text, true)
                    : throw new NotSupportedException("Unsupported setting type " + type.Name);
                return true;
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is OverflowException)
            {
                value = null;
                return false;
            }
        }

        internal static string ToText(object value) =>
            value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>A new value is clamped to the entry's range; a change raises the file's SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                // Only the file's event is raised, while BepInEx's ConfigEntry also raises a
                // SettingChanged event of its own.
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue => _value;

        internal void Load(T value) => _value = Clamp(value);

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public struct KeyboardShortcut
    {
        /// <summary>
        /// A shortcut here is one key read by name, and IsDown tests only that key, while BepInEx
        /// also reads modifier keys joined with " + " and needs them held.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

        public KeyCode MainKey { get; }

        public bool IsDown() => Input.GetKeyDown(MainKey);

        public override string ToString() => MainKey.ToString();
    }
}
