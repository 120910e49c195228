using System;

namespace PeakFogDistance;

/// <summary>
/// Geometry and state rules for hazards.
/// </summary>
internal static class HazardMath
{
    /// <summary>
    /// Speed threshold in units per second below which a flow is treated as not moving.
    /// </summary>
    internal const float MinimumSpeed = 0.001f;
    internal const double SphereStopRadius = 30d;

    /// <summary>Height above the surface of the head probe, or of the center lowered by 0.5 m.</summary>
    internal static double RisingClearance(
        double centerY, double headY, double surfaceY, bool usesHeadProbe) =>
        (usesHeadProbe ? headY : centerY - 0.5) - surfaceY;

    /// <summary>
    /// Signed margin of the head outside the field's horizontal cylinder; positive
    /// when the head is outside it, and never below the protection clearance.
    /// </summary>
    internal static double StatusFieldClearance(
        double headY, double bottomY, double topY,
        double horizontalInset, double protectionClearance) =>
        Math.Max(Math.Max(Math.Max(headY - topY, bottomY - headY),
            -horizontalInset), protectionClearance);

    /// <summary>True when the center lies within 99% of the heat height above the surface.</summary>
    internal static bool InLavaHeat(double centerAboveSurface, double heatHeight) =>
        HudMath.IsFinite(centerAboveSurface) &&
            HudMath.IsFinite(heatHeight) &&
            heatHeight > 0d &&
            centerAboveSurface <= heatHeight * 0.99;

    /// <summary>
    /// A campfire that was lit and is no longer has burned out.
    /// </summary>
    internal static bool CampfireBurnedOut(bool wasLit, bool isLit) => wasLit && !isLit;

    /// <summary>
    /// Gloom's countdown is paused only while its readiness flag is false;
    /// everything else, including readings from before the flag is known, runs.
    /// </summary>
    internal static bool CountdownPaused(HazardKind kind, bool? readyToStart) =>
        kind == HazardKind.Gloom && readyToStart == false;
    /// <summary>
    /// Advances a synchronized countdown. Gloom's counts as paused until its
    /// readiness flag is true, and its readings are trusted while the flag is unknown.
    /// </summary>
    internal static double AdvanceCountdown(
        HazardKind kind, bool? readyToStart, double estimate, double previousObserved,
        double observed, double elapsed, bool authoritative, double maximum) =>
        HudMath.ReconcileSyncedElapsedTimer(
            estimate, previousObserved, observed, elapsed,
            kind == HazardKind.Gloom && readyToStart != true,
            authoritative ||
                (kind == HazardKind.Gloom && readyToStart == null),
            maximum);

    /// <summary>
    /// Classifies a flow from its speed against the distance to its contact clearance.
    /// </summary>
    internal static HazardState Moving(
        HazardKind kind, double contactClearanceUnits, double clearanceMeters,
        bool isDanger, double speed, double? maximumAdvance = null,
        bool contactAtLimit = true)
    {
        // Any non-finite input, including a supplied but non-finite maximum advance, gives
        // Unavailable rather than an estimate built on it.
        if (!HudMath.IsFinite(speed) || !HudMath.IsFinite(contactClearanceUnits) ||
            maximumAdvance.HasValue && !HudMath.IsFinite(maximumAdvance.Value))
        {
            return new HazardState(kind, HazardPhase.Unavailable, clearanceMeters, isDanger);
        }
        // Negative speed means the flow is falling away; the checks run in order, so receding wins
        // before the stopped and reach tests.
        if (speed < -MinimumSpeed)
        {
            return new HazardState(kind, HazardPhase.Receding, clearanceMeters, isDanger);
        }
        // Speeds within MinimumSpeed of zero in either direction count as stopped, so jitter
        // around zero never yields a huge or negative arrival time.
        if (speed <= MinimumSpeed)
        {
            return new HazardState(kind, HazardPhase.Stopped, clearanceMeters, isDanger);
        }
        // Only a hazard not yet in danger can be out of reach. When contactAtLimit is false, a
        // clearance exactly equal to the maximum advance also counts as unreachable, because the
        // flow stops just short of contact.
        if (!isDanger && maximumAdvance.HasValue &&
            (contactClearanceUnits > maximumAdvance.Value ||
             !contactAtLimit && contactClearanceUnits >= maximumAdvance.Value))
        {
            return new HazardState(kind, HazardPhase.OutOfReach, clearanceMeters, false);
        }

        // Arrival estimate is distance over speed, with contact already passed counted as zero;
        // for example 12 units at 0.5 per second gives 24 seconds. Speed is above MinimumSpeed
        // here, so the division is always finite and positive.
        return new HazardState(
            kind, HazardPhase.Moving, clearanceMeters, isDanger,
            Math.Max(0d, contactClearanceUnits) / speed);
    }
}
