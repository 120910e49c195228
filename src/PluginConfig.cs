/*
 * Binds the HUD's BepInEx settings in six numbered sections and turns their current values into
 * presenter options and visual settings on request. A Revision counter rises on every
 * SettingChanged event from the config file, so callers can compare it with a stored value to know
 * when to rebuild those snapshots. Color strings are parsed through a per-entry cache, and each
 * distinct invalid value is logged once. Language resolution maps explicit choices directly and
 * sends Auto to the game's own setting, falling back to the system language if that read throws.
 * Dispose detaches the change handler.
 */
namespace PeakFogDistance;

using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

internal sealed class PluginConfig : System.IDisposable
{
    /// <summary>
    /// Bind returns the existing entry when the key is already in the file, so saved values win
    /// over these defaults; ranged entries are clamped to their AcceptableValueRange.
    /// </summary>
    internal PluginConfig(ConfigFile config, ManualLogSource log)
    {
        _config = config;
        _log = log;
        Enabled = config.Bind("1 - General", "Enabled", true,
            "Master switch for the HUD. The toggle key only changes visibility for the current session.");
        ToggleKey = config.Bind("1 - General", "ToggleKey", new KeyboardShortcut(KeyCode.F8),
            "Show or hide FogDistance for the current session.");
        UpdateRateHz = config.Bind("1 - General", "UpdateRateHz", 10f,
            new ConfigDescription("How often hazard values and text are refreshed. Ten updates per second is smooth without polling every frame.",
                new AcceptableValueRange<float>(1f, 30f)));
        Language = config.Bind("1 - General", "Language", HudLanguagePreference.Auto,
            "HUD language. Auto follows PEAK's language setting (Russian or Ukrainian when selected there, otherwise English).");
        DistanceUnit = config.Bind("1 - General", "DistanceUnit", HudDistanceUnit.Meters,
            "Display distances in meters or feet.");

        ShowHazard = config.Bind("2 - Content", "ShowHazard", true, "Show fog or lava clearance.");
        ShowTimer = config.Bind("2 - Content", "ShowTimer", true, "Show start countdown, movement ETA, and hazard state.");
        ShowFire = config.Bind("2 - Content", "ShowFire", true, "Show the relevant campfire timer.");
        ShowSpectatingIndicator = config.Bind("2 - Content", "ShowSpectatingIndicator", false,
            "Prefix the HUD while spectating. Disabled by default because PEAK already shows the observed player.");
        FireOutMessageSeconds = config.Bind("2 - Content", "FireOutMessageSeconds", 10f,
            new ConfigDescription("How long FIRE: OUT remains visible after a tracked campfire goes out.",
                new AcceptableValueRange<float>(0f, 60f)));

        HideInPauseMenu = config.Bind("3 - Visibility", "HideInPauseMenu", true, "Hide the HUD while the pause menu is open.");
        HideWhenInputIsBlocked = config.Bind("3 - Visibility", "HideWhenInputIsBlocked", true,
            "Hide the HUD while a PEAK window or full-screen prompt is blocking input.");

        Anchor = config.Bind("4 - Layout", "Anchor", HudAnchor.TopLeft,
            "Screen anchor. At an edge, positive offsets move inward; on a centered axis, positive X/Y move right/down. Negative values move the other way.");
        OffsetX = config.Bind("4 - Layout", "OffsetX", 18f,
            new ConfigDescription("Horizontal offset in canvas pixels: inward from a left/right edge, or right of center.",
                new AcceptableValueRange<float>(-1000f, 1000f)));
        OffsetY = config.Bind("4 - Layout", "OffsetY", 18f,
            new ConfigDescription("Vertical offset in canvas pixels: inward from a top/bottom edge, or below center.",
                new AcceptableValueRange<float>(-1000f, 1000f)));
        Scale = config.Bind("4 - Layout", "Scale", 1f, new ConfigDescription("Overall HUD scale.",
            new AcceptableValueRange<float>(0.5f, 2.5f)));
        FontSize = config.Bind("4 - Layout", "FontSize", 20f, new ConfigDescription("Base text size.",
            new AcceptableValueRange<float>(12f, 40f)));
        OutlineWidth = config.Bind("4 - Layout", "OutlineWidth", 0.22f, new ConfigDescription("Text outline width.",
            new AcceptableValueRange<float>(0f, 1f)));

        WarningDistanceMeters = config.Bind("5 - Alerts", "WarningDistanceMeters", 10f,
            new ConfigDescription("Warn when safe clearance is at or below this many PEAK meters.",
                new AcceptableValueRange<float>(0f, 100f)));
        WarningEtaSeconds = config.Bind("5 - Alerts", "WarningEtaSeconds", 20f,
            new ConfigDescription("Warn when hazard contact ETA is at or below this many seconds.",
                new AcceptableValueRange<float>(0f, 120f)));
        WarningStartSeconds = config.Bind("5 - Alerts", "WarningStartSeconds", 10f,
            new ConfigDescription("Warn when a hazard start countdown is at or below this many seconds.",
                new AcceptableValueRange<float>(0f, 120f)));
        DistanceHysteresisMeters = config.Bind("5 - Alerts", "DistanceHysteresisMeters", 1f,
            new ConfigDescription("Extra safe distance required before a distance warning clears; prevents flicker.",
                new AcceptableValueRange<float>(0f, 20f)));
        EtaHysteresisSeconds = config.Bind("5 - Alerts", "EtaHysteresisSeconds", 2f,
            new ConfigDescription("Extra time required before an ETA or start warning clears; prevents flicker.",
                new AcceptableValueRange<float>(0f, 30f)));

        NeutralColor = BindColor(config, "NeutralColor", "#F2F4F7", "Normal text color.");
        SafeColor = BindColor(config, "SafeColor", "#F2F4F7", "Safe clearance color.");
        WarningColor = BindColor(config, "WarningColor", "#FFB833", "Warning color.");
        DangerColor = BindColor(config, "DangerColor", "#FF4738", "Danger color.");
        MutedColor = BindColor(config, "MutedColor", "#B8BDC7", "Secondary and unavailable-state color.");
        FireColor = BindColor(config, "FireColor", "#FFC74D", "Normal campfire row color.");

        // The handler counts changes to any entry in this file, not only the ones bound here;
        // Dispose must remove it or the ConfigFile keeps this instance alive and counting.
        _config.SettingChanged += OnSettingChanged;
    }

    /// <summary>
    /// Starts at zero and only increases; its value means nothing by itself, only whether it
    /// differs from a revision a caller saw earlier.
    /// </summary>
    internal int Revision { get; private set; }
    internal ConfigEntry<bool> Enabled { get; }
    internal ConfigEntry<KeyboardShortcut> ToggleKey { get; }
    internal ConfigEntry<float> UpdateRateHz { get; }
    internal ConfigEntry<HudLanguagePreference> Language { get; }
    internal ConfigEntry<HudDistanceUnit> DistanceUnit { get; }
    internal ConfigEntry<bool> ShowHazard { get; }
    internal ConfigEntry<bool> ShowTimer { get; }
    internal ConfigEntry<bool> ShowFire { get; }
    internal ConfigEntry<bool> ShowSpectatingIndicator { get; }
    internal ConfigEntry<float> FireOutMessageSeconds { get; }
    internal ConfigEntry<bool> HideInPauseMenu { get; }
    internal ConfigEntry<bool> HideWhenInputIsBlocked { get; }
    internal ConfigEntry<HudAnchor> Anchor { get; }
    internal ConfigEntry<float> OffsetX { get; }
    internal ConfigEntry<float> OffsetY { get; }
    internal ConfigEntry<float> Scale { get; }
    internal ConfigEntry<float> FontSize { get; }
    internal ConfigEntry<float> OutlineWidth { get; }
    internal ConfigEntry<float> WarningDistanceMeters { get; }
    internal ConfigEntry<float> WarningEtaSeconds { get; }
    internal ConfigEntry<float> WarningStartSeconds { get; }
    internal ConfigEntry<float> DistanceHysteresisMeters { get; }
    internal ConfigEntry<float> EtaHysteresisSeconds { get; }
    internal ConfigEntry<string> NeutralColor { get; }
    internal ConfigEntry<string> SafeColor { get; }
    internal ConfigEntry<string> WarningColor { get; }
    internal ConfigEntry<string> DangerColor { get; }
    internal ConfigEntry<string> MutedColor { get; }
    internal ConfigEntry<string> FireColor { get; }

    /// <summary>
    /// Takes the language already resolved, because Auto depends on game state rather than on a
    /// stored value. ShowHazard drives the primary row and ShowTimer the secondary row. Each call
    /// builds a fresh options object from the values at that moment.
    /// </summary>
    internal HudPresenterOptions CreatePresenterOptions(HudLanguage language) => new()
    {
        Language = language,
        DistanceUnit = DistanceUnit.Value,
        WarningDistanceMeters = WarningDistanceMeters.Value,
        WarningEtaSeconds = WarningEtaSeconds.Value,
        WarningStartSeconds = WarningStartSeconds.Value,
        DistanceHysteresisMeters = DistanceHysteresisMeters.Value,
        EtaHysteresisSeconds = EtaHysteresisSeconds.Value,
        ShowPrimaryRow = ShowHazard.Value,
        ShowSecondaryRow = ShowTimer.Value,
        ShowFireRow = ShowFire.Value,
        ShowSpectatingIndicator = ShowSpectatingIndicator.Value
    };

    /// <summary>
    /// Each fallback matches its entry's hex default, used when the text does not parse; for
    /// example WarningColor #FFB833 gives 0xB8/255 ≈ 0.72 and 0x33/255 = 0.2, matching the fallback
    /// (1, 0.72, 0.2). The ref pairs keep one cache per color entry.
    /// </summary>
    internal HudVisualSettings CreateVisualSettings() => new(
        Anchor.Value,
        OffsetX.Value,
        OffsetY.Value,
        Scale.Value,
        FontSize.Value,
        OutlineWidth.Value,
        ReadColor(NeutralColor, new Color(0.95f, 0.96f, 0.97f, 1f), ref _neutralColorText, ref _neutralColor),
        ReadColor(SafeColor, new Color(0.95f, 0.96f, 0.97f, 1f), ref _safeColorText, ref _safeColor),
        ReadColor(WarningColor, new Color(1f, 0.72f, 0.2f, 1f), ref _warningColorText, ref _warningColor),
        ReadColor(DangerColor, new Color(1f, 0.28f, 0.22f, 1f), ref _dangerColorText, ref _dangerColor),
        ReadColor(MutedColor, new Color(0.72f, 0.74f, 0.78f, 1f), ref _mutedColorText, ref _mutedColor),
        ReadColor(FireColor, new Color(1f, 0.78f, 0.3f, 1f), ref _fireColorText, ref _fireColor));

    public void Dispose()
    {
        _config.SettingChanged -= OnSettingChanged;
    }

    /// <summary>
    /// Every color lands in the "6 - Colors" section, and the accepted formats are appended to each
    /// description.
    /// </summary>
    private ConfigEntry<string> BindColor(ConfigFile config, string key, string defaultValue, string description) =>
        config.Bind("6 - Colors", key, defaultValue, description + " Use #RRGGBB or #RRGGBBAA.");

    /// <summary>
    /// Returns the cached color whenever the trimmed text equals the last text seen for this entry,
    /// so parsing and warnings only happen after a value actually changes. A failed parse still
    /// caches the fallback against that text, so a bad value is not reparsed on every refresh.
    /// </summary>
    private Color ReadColor(
        ConfigEntry<string> entry,
        Color fallback,
        ref string? cachedText,
        ref Color cachedColor)
    {
        // A null value becomes empty, which never equals the initial null cache text, so the first
        // call for each entry always parses.
        string trimmed = entry.Value?.Trim() ?? string.Empty;
        if (string.Equals(trimmed, cachedText, System.StringComparison.Ordinal))
            return cachedColor;

        cachedText = trimmed;
        if (ColorUtility.TryParseHtmlString(trimmed, out Color color))
        {
            cachedColor = color;
            return cachedColor;
        }

        cachedColor = fallback;
        // The key includes the value, so every different bad value for an entry warns once; the
        // set is never cleared, so returning to a value that was already reported stays silent.
        string diagnosticKey = entry.Definition.Key + "=" + trimmed;
        if (_reportedInvalidColors.Add(diagnosticKey))
        {
            _log.LogWarning($"Invalid HUD color '{trimmed}' for {entry.Definition.Key}; using its default color.");
        }
        return cachedColor;
    }

    /// <summary>
    /// Explicit preferences bypass the game entirely; Auto and any value outside the enum go
    /// through ResolveGameLanguage.
    /// </summary>
    internal HudLanguage ResolveLanguage()
    {
        return Language.Value switch
        {
            HudLanguagePreference.Russian => HudLanguage.Russian,
            HudLanguagePreference.Ukrainian => HudLanguage.Ukrainian,
            HudLanguagePreference.English => HudLanguage.English,
            _ => ResolveGameLanguage()
        };
    }

    /// <summary>
    /// The game is asked again on every call, so a read that later succeeds takes effect; only the
    /// warning is limited to the first failure for this instance.
    /// </summary>
    private HudLanguage ResolveGameLanguage()
    {
        try
        {
            return ReadGameLanguage();
        }
        catch (System.Exception ex)
        {
            if (!_gameLanguageFailureReported)
            {
                _gameLanguageFailureReported = true;
                _log.LogWarning($"Could not read PEAK's language; Auto uses the system language. {ex.GetType().Name}: {ex.Message}");
            }
            // Fallback used only when reading the game's language threw.
            return Application.systemLanguage switch
            {
                SystemLanguage.Russian => HudLanguage.Russian,
                SystemLanguage.Ukrainian => HudLanguage.Ukrainian,
                _ => HudLanguage.English
            };
        }
    }

    /// <summary>
    /// Every game language other than Russian and Ukrainian shows the HUD in English.
    /// </summary>
    private static HudLanguage ReadGameLanguage() =>
        LocalizedText.CURRENT_LANGUAGE switch
        {
            LocalizedText.Language.Russian => HudLanguage.Russian,
            LocalizedText.Language.Ukrainian => HudLanguage.Ukrainian,
            _ => HudLanguage.English
        };

    /// <summary>
    /// Sender and arguments are ignored, so toggle-key or layout edits bump the revision exactly
    /// like alert settings.
    /// </summary>
    private void OnSettingChanged(object sender, SettingChangedEventArgs args)
    {
        Revision++;
    }

    private readonly ConfigFile _config;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Holds "Key=value" strings already warned about, compared ordinally so case differences count
    /// as separate values.
    /// </summary>
    private readonly HashSet<string> _reportedInvalidColors = new(System.StringComparer.Ordinal);
    private bool _gameLanguageFailureReported;
    /// <summary>
    /// A null text means the entry has not been read yet; each text field pairs with the color
    /// field of the same name below.
    /// </summary>
    private string? _neutralColorText;
    private string? _safeColorText;
    private string? _warningColorText;
    private string? _dangerColorText;
    private string? _mutedColorText;
    private string? _fireColorText;
    private Color _neutralColor;
    private Color _safeColor;
    private Color _warningColor;
    private Color _dangerColor;
    private Color _mutedColor;
    private Color _fireColor;
}
