/*
 * Mutable options for HUD output: language, distance unit, spectating indicator, warning
 * thresholds in meters and seconds with hysteresis margins, and switches for the three rows, which
 * all default to shown.
 */
namespace PeakFogDistance;

public sealed class HudPresenterOptions
{
    public HudLanguage Language { get; set; }

    public HudDistanceUnit DistanceUnit { get; set; }

    public bool ShowSpectatingIndicator { get; set; }

    public double WarningDistanceMeters { get; set; } = 10.0;

    public double WarningEtaSeconds { get; set; } = 20.0;

    public double WarningStartSeconds { get; set; } = 10.0;

    public double DistanceHysteresisMeters { get; set; } = 1.0;

    public double EtaHysteresisSeconds { get; set; } = 2.0;

    public bool ShowPrimaryRow { get; set; } = true;

    public bool ShowSecondaryRow { get; set; } = true;

    public bool ShowFireRow { get; set; } = true;
}
