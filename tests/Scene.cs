using BepInEx;
using Peak;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Zorro.Core;

namespace PeakFogDistance.Tests;

/// <summary>
/// A game scene built on the stand-ins as the host builds it: in gameplay on the island, a local player whose
/// centre is at height 50, and the game's HUD canvas with an interact text to copy the font from. Load adds the
/// plug-in as the mod loader does; Run plays frames of 0.1 s. Console output (the plug-in's log) is captured.
/// </summary>
internal sealed class Scene : IDisposable
{
    private readonly List<GameObject> _objects = new();
    private readonly string _configFolder = Path.Combine(Path.GetTempPath(), "fog-distance-tests-" + Guid.NewGuid().ToString("N"));
    private readonly TextWriter _console = Console.Out;
    private GameObject? _host;

    internal Scene(string? config = null)
    {
        Console.SetOut(Log);
        Directory.CreateDirectory(_configFolder);
        Paths.ConfigPath = _configFolder;
        if (config != null) File.WriteAllText(ConfigPath, config);
        GameHandler.IsInGameplayScene = GameHandler.IsOnIsland = true;
        GUIManager.InPauseMenu = PhotonNetwork.IsMasterClient = false;
        Ascents.fogEnabled = true;
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        RunSettings.SetValue(RunSettings.SETTINGTYPE.SleepyGloom, 0);
        CharacterStats.unitsToMeters = 0f;
        Screen.safeArea = new Rect(0f, 0f, Screen.width, Screen.height);
        MapHandler.Instance = null;
        MapHandler.CurrentCampfire = MapHandler.PreviousCampfire = null;
        OrbFogHandler.Instance = null;
        LavaRising.ALL_LAVA.Clear();
        GloomSafeZone.ALL_GLOOM_SAFE_ZONES.Clear();
        Character.observedCharacter = null;
        Player = Add<Character>("Player");
        Place(Player, 50f);
        Character.localCharacter = Player;
        Gui = Add<GUIManager>("GUIManager");
        GUIManager.instance = Gui;
        Gui.hudCanvas = Add<Canvas>("HUD", typeof(RectTransform));
        Gui.interactNameText = Add<TextMeshProUGUI>("InteractName", typeof(RectTransform));
        Gui.interactNameText.font = new TMP_FontAsset { name = "Game font" };
        GameMaterial = new Material(Shader.Find("TextMeshPro/Distance Field"));
        GameMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, 0f);
        GameMaterial.SetColor(ShaderUtilities.ID_OutlineColor, new Color(1f, 1f, 1f, 1f));
        foreach (string property in new[] { "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness" })
            GameMaterial.SetFloat(Shader.PropertyToID(property), 0f);
        GameMaterial.SetColor(Shader.PropertyToID("_UnderlayColor"), default);
        Gui.interactNameText.fontSharedMaterial = GameMaterial;
    }

    internal StringWriter Log { get; } = new();
    internal string ConfigPath => Path.Combine(_configFolder, Plugin.PluginGuid + ".cfg");
    internal Character Player { get; }
    internal GUIManager Gui { get; }
    internal Material GameMaterial { get; }
    internal Plugin Plugin { get; private set; } = null!;

    /// <summary>The HUD rows shown under the game's canvas, top to bottom.</summary>
    internal List<TextMeshProUGUI> Rows
    {
        get
        {
            var rows = new List<TextMeshProUGUI>();
            void Visit(Transform node)
            {
                var row = node.GetComponent<TextMeshProUGUI>();
                if (row != null && node.gameObject.activeInHierarchy) rows.Add(row);
                for (int i = 0; i < node.childCount; i++) Visit(node.GetChild(i));
            }
            Visit(Gui.hudCanvas.transform);
            return rows;
        }
    }

    internal string Shown => string.Join(" | ", Rows.Select(row => row.text));

    internal T Add<T>(string name, params Type[] types) where T : Component
    {
        var gameObject = new GameObject(name, types);
        _objects.Add(gameObject);
        return gameObject.AddComponent<T>();
    }

    internal Transform Point(string name, float y = 0f)
    {
        var gameObject = new GameObject(name);
        _objects.Add(gameObject);
        gameObject.transform.position = new Vector3(0f, y, 0f);
        return gameObject.transform;
    }

    internal T AddChild<T>(Component parent, string name) where T : Component
    {
        var child = Add<T>(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    internal Plugin Load()
    {
        _host = new GameObject("BepInEx_Manager");
        Plugin = _host.AddComponent<Plugin>();
        return Plugin;
    }

    internal void Unload() => UnityEngine.Object.Destroy(_host);

    internal void Run(float seconds = 0.3f)
    {
        for (int frame = 0; frame < Math.Round(seconds / 0.1f); frame++) PlayerLoop.RunFrame(0.1f);
    }

    /// <summary>Changes a bound setting while the game runs, as an in-game settings menu does.</summary>
    internal void Set<T>(string section, string key, T value) => Plugin.Config.Bind(section, key, value, "").Value = value;

    internal static void Place(Character character, float y, float x = 0f)
    {
        character.Center = new Vector3(x, y, 0f);
        character.Head = new Vector3(x, y + 1f, 0f);
    }

    internal static Color Hex(string html) => ColorUtility.TryParseHtmlString(html, out Color color) ? color : throw new ArgumentException(html);

    /// <summary>A flat fog at height y, past its first of three stops and rising at the given speed.</summary>
    internal Fog FlatFog(float y, float speed = 1f)
    {
        var fog = Add<Fog>("Fog");
        fog.transform.position = new Vector3(0f, y, 0f);
        fog.currentStop = 1;
        fog.stops = new[] { Point("Stop0"), Point("Stop1"), Point("Stop2") };
        fog.fogSpeed = speed;
        return fog;
    }

    internal Campfire Campfire(float burnsFor, float burned)
    {
        var campfire = Add<Campfire>("Campfire");
        campfire.Lit = true;
        campfire.burnsFor = burnsFor;
        campfire.beenBurningFor = burned;
        return campfire;
    }

    internal MapHandler Map(Segment segment)
    {
        MapHandler.Instance = Add<MapHandler>("Map");
        MapHandler.Instance.currentSegment = segment;
        return MapHandler.Instance;
    }

    /// <summary>
    /// A rising field of the kiln segment whose body is at height 0 and rises to 200 over 100 s. Lava has a
    /// surface child with a 100 x 100 footprint; gloom and lost souls have a status volume from 20 to 60.
    /// </summary>
    internal LavaRising RisingField(RisingFieldType type)
    {
        var field = Add<LavaRising>("RisingField");
        Map(Segment.TheKiln).lavaRising = field;
        field.risingFieldType = type;
        field.requiredSegment = Segment.TheKiln;
        field.lava = Add<Rigidbody>("Body");
        field.topTransform = Point("Top", 200f);
        field.travelTime = 100f;
        if (type == RisingFieldType.Lava)
        {
            AddChild<Lava>(field.lava, "Surface").bounds = new Bounds(default, new Vector3(100f, 400f, 100f));
            return field;
        }
        var volume = AddChild<StatusFieldBounds>(field.lava, "Volume");
        volume.transform.position = new Vector3(0f, 60f, 0f);
        volume.size = new Vector3(100f, 40f, 100f);
        volume.bounds = new Bounds(default, volume.size);
        return field;
    }

    public void Dispose()
    {
        UnityEngine.Object.Destroy(_host);
        foreach (GameObject gameObject in _objects) UnityEngine.Object.Destroy(gameObject);
        HudController.Cleanup();
        Console.SetOut(_console);
        Directory.Delete(_configFolder, true);
    }
}
