/*
 * Immutable value types that describe one moment of HUD input: a hazard state, a fire state and a
 * spectating flag, bundled in HudSnapshot. HazardState.None and FireState.Hidden supply the empty
 * defaults, with no seconds value.
 */
namespace PeakFogDistance;

public readonly struct HazardState
{
    /// <summary>
    /// The optional arguments let callers omit timing and heating, which then default to null and
    /// false.
    /// </summary>
    public HazardState(
        HazardKind kind,
        HazardPhase phase,
        double clearanceMeters,
        bool isDanger,
        double? seconds = null,
        bool isHeating = false)
    {
        Kind = kind;
        Phase = phase;
        ClearanceMeters = clearanceMeters;
        IsDanger = isDanger;
        Seconds = seconds;
        IsHeating = isHeating;
    }

    public HazardKind Kind { get; }

    public HazardPhase Phase { get; }

    public double ClearanceMeters { get; }

    public bool IsDanger { get; }

    /// <summary>
    /// Nullable, so a hazard can be reported without a time value.
    /// </summary>
    public double? Seconds { get; }

    public bool IsHeating { get; }

    public static HazardState None =>
        new(HazardKind.None, HazardPhase.None, 0.0, false, null, false);
}

public readonly struct FireState
{
    /// <summary>
    /// Seconds is nullable, so a visible, paused or out fire can carry no time value.
    /// </summary>
    public FireState(bool visible, bool isOut, bool isPaused, double? seconds)
    {
        Visible = visible;
        IsOut = isOut;
        IsPaused = isPaused;
        Seconds = seconds;
    }

    public bool Visible { get; }

    public bool IsOut { get; }

    public bool IsPaused { get; }

    public double? Seconds { get; }

    public static FireState Hidden => new(false, false, false, null);
}

public readonly struct HudSnapshot
{
    public HudSnapshot(HazardState hazard, FireState fire, bool spectating)
    {
        Hazard = hazard;
        Fire = fire;
        Spectating = spectating;
    }

    public HazardState Hazard { get; }

    public FireState Fire { get; }

    public bool Spectating { get; }
}
