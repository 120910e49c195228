/*
 * Declares the value sets shared by the HUD: hazard kind and phase, screen anchor, distance unit,
 * resolved language, configured language preference, and text tone.
 */
namespace PeakFogDistance;

public enum HazardKind
{
    None,
    Fog,
    Lava,
    Gloom,
    LostSouls
}

public enum HazardPhase
{
    None,
    WaitingForTeam,
    WaitingForTrigger,
    Countdown,
    Moving,
    Receding,
    Paused,
    Stopped,
    Unavailable,
    OutOfReach,
    Protected
}

internal enum HudAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    Center,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}

public enum HudDistanceUnit
{
    Meters,
    Feet
}

public enum HudLanguage
{
    English,
    Russian,
    Ukrainian
}

/// <summary>
/// Auto shifts every later value by one, so these cannot be cast to HudLanguage;
/// PluginConfig.ResolveLanguage maps them by name.
/// </summary>
internal enum HudLanguagePreference
{
    Auto,
    English,
    Russian,
    Ukrainian
}

public enum HudTone
{
    Neutral,
    Safe,
    Warning,
    Danger,
    Muted
}
