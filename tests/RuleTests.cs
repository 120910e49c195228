using PeakFogDistance;

// The engine stand-in's state is static and shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakFogDistance.Tests;

public class HazardMathTests
{
    [Fact]
    public void MovingChecksUnavailableThenRecedingThenStoppedThenReachThenEta()
    {
        Assert.Equal(HazardPhase.Unavailable, HazardMath.Moving(HazardKind.Fog, 5, 5, false, -1, double.NaN).Phase);
        Assert.Equal(HazardPhase.Receding, HazardMath.Moving(HazardKind.Fog, 50, 50, false, -1, 10).Phase);
        Assert.Equal(HazardPhase.Stopped, HazardMath.Moving(HazardKind.Fog, 50, 50, false, 0.0005, 10).Phase);
        Assert.Equal(HazardPhase.OutOfReach, HazardMath.Moving(HazardKind.Fog, 50, 50, false, 1, 10).Phase);
        // At the limit a flow that stops short of contact is out of reach; one that touches is not.
        Assert.Equal(HazardPhase.OutOfReach, HazardMath.Moving(HazardKind.Fog, 10, 10, false, 1, 10, false).Phase);
        Assert.Equal(HazardPhase.Moving, HazardMath.Moving(HazardKind.Fog, 10, 10, false, 1, 10, true).Phase);
        // Danger is never out of reach.
        Assert.Equal(HazardPhase.Moving, HazardMath.Moving(HazardKind.Fog, 50, 50, true, 1, 10).Phase);

        var moving = HazardMath.Moving(HazardKind.Lava, 12, 6, false, 0.5);
        Assert.Equal(24d, moving.Seconds);
        Assert.Equal(0d, HazardMath.Moving(HazardKind.Lava, -3, -3, true, 0.5).Seconds);
    }
}

public class SyncedTimerTests
{
    [Fact]
    public void EstimateRunsLocallyResetsPastToleranceAndIsCapped()
    {
        // Running: the estimate advances by the elapsed time and never falls below the reading.
        Assert.Equal(10.5, HudMath.ReconcileSyncedElapsedTimer(10, 10, 10.2, 0.5, false, false, 60));
        Assert.Equal(12, HudMath.ReconcileSyncedElapsedTimer(10, 10, 12, 0.5, false, false, 60));
        Assert.Equal(10, HudMath.ReconcileSyncedElapsedTimer(10, 10, 10, 0.5, true, false, 60));
        // Small backward jitter keeps the estimate; a larger drop is a reset.
        Assert.Equal(10.5, HudMath.ReconcileSyncedElapsedTimer(10, 10, 9.8, 0.5, false, false, 60));
        Assert.Equal(9.7, HudMath.ReconcileSyncedElapsedTimer(10, 10, 9.7, 0.5, false, false, 60));
        Assert.Equal(3, HudMath.ReconcileSyncedElapsedTimer(10, 10, 3, 0.5, false, true, 60));
        // Capped at the maximum.
        Assert.Equal(60, HudMath.ReconcileSyncedElapsedTimer(59.9, 59.9, 59.9, 0.5, false, false, 60));
    }
}

public class HudPresenterTests
{
    private static HudPresentation Fog(HudPresenter presenter, double clearance, bool danger = false) =>
        presenter.Present(new HudSnapshot(new HazardState(HazardKind.Fog, HazardPhase.Moving, clearance, danger, 30), FireState.Hidden, false));

    [Fact]
    public void DistanceWarningTurnsOnAtThresholdAndClearsOnlyPastTheMargin()
    {
        var presenter = new HudPresenter(new HudPresenterOptions { WarningDistanceMeters = 10, DistanceHysteresisMeters = 1 });
        Assert.Equal(("FOG: 10.5 m", HudTone.Safe), (Fog(presenter, 10.5).PrimaryText, Fog(presenter, 10.5).PrimaryTone));
        Assert.Equal(("! FOG: 10.0 m", HudTone.Warning), (Fog(presenter, 10).PrimaryText, Fog(presenter, 10).PrimaryTone));
        Assert.Equal(HudTone.Warning, Fog(presenter, 10.9).PrimaryTone);
        Assert.Equal(HudTone.Safe, Fog(presenter, 11.1).PrimaryTone);
        Assert.Equal(HudTone.Safe, Fog(presenter, 10.9).PrimaryTone);
    }

    [Fact]
    public void InsideShowsDistanceToSafetyAndDangerWins()
    {
        var presenter = new HudPresenter();
        var inside = Fog(presenter, -2.5);
        Assert.Equal(("! FOG: INSIDE", "TO SAFETY: 2.5 m", HudTone.Warning), (inside.PrimaryText, inside.SecondaryText, inside.SecondaryTone));
        var danger = Fog(presenter, -2.5, danger: true);
        Assert.Equal(("FOG: DANGER", HudTone.Danger, HudTone.Danger), (danger.PrimaryText, danger.PrimaryTone, danger.SecondaryTone));
    }
}
