/*
 * Tests the plug-in's parts by calling them directly rather than through the host. It covers
 * hazard phase and time rules, reconciling a networked countdown, turning a snapshot into row text
 * and tones with warning hysteresis, and choosing between hazard sources with cached lookups. It
 * also covers safe-zone reads, parsing and change counting of settings, panel layout, and the
 * reset when gameplay ends. PlayerLoop.RunFrame advances time where a result depends on elapsed
 * seconds or lookup backoff.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using Peak;
using PeakFogDistance;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

// The engine stand-in's state is static and shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeakFogDistance.Tests;

public class HazardMathTests
{
    [Fact]
    public void MovingChecksUnavailableThenRecedingThenStoppedThenReachThenEta()
    {
        // Each line isolates one rule in check order. A NaN last argument gives Unavailable, a
        // negative speed Receding, and a speed of 0.0005 Stopped. With speed 1, a 50 m value
        // against a sixth argument of 10 gives OutOfReach.
        Assert.Equal(HazardPhase.Unavailable, HazardMath.Moving(HazardKind.Fog, 5, 5, false, -1, double.NaN).Phase);
        Assert.Equal(HazardPhase.Receding, HazardMath.Moving(HazardKind.Fog, 50, 50, false, -1, 10).Phase);
        Assert.Equal(HazardPhase.Stopped, HazardMath.Moving(HazardKind.Fog, 50, 50, false, 0.0005, 10).Phase);
        Assert.Equal(HazardPhase.OutOfReach, HazardMath.Moving(HazardKind.Fog, 50, 50, false, 1, 10).Phase);
        // At the limit a flow that stops short of contact is out of reach; one that touches is not.
        Assert.Equal(HazardPhase.OutOfReach, HazardMath.Moving(HazardKind.Fog, 10, 10, false, 1, 10, false).Phase);
        Assert.Equal(HazardPhase.Moving, HazardMath.Moving(HazardKind.Fog, 10, 10, false, 1, 10, true).Phase);
        // Danger is never out of reach.
        Assert.Equal(HazardPhase.Moving, HazardMath.Moving(HazardKind.Fog, 50, 50, true, 1, 10).Phase);

        // Seconds is the first value over the speed: 12 / 0.5 = 24. A negative value with danger
        // set gives 0.
        var moving = HazardMath.Moving(HazardKind.Lava, 12, 6, false, 0.5);
        Assert.Equal(24d, moving.Seconds);
        Assert.Equal(0d, HazardMath.Moving(HazardKind.Lava, -3, -3, true, 0.5).Seconds);
    }
}

public class SyncedTimerTests
{
    /// <summary>
    /// The last argument is the cap: 59.9 + 0.5 = 60.4 is returned as 60.
    /// </summary>
    [Fact]
    public void EstimateRunsLocallyResetsPastToleranceAndIsCapped()
    {
        // Running: the estimate advances by the elapsed time and never falls below the reading.
        Assert.Equal(10.5, HudMath.ReconcileSyncedElapsedTimer(10, 10, 10.2, 0.5, false, false, 60));
        // A reading of 12 is above 10 + 0.5, so it wins. With the fifth argument true, the
        // estimate does not advance past 10.
        Assert.Equal(12, HudMath.ReconcileSyncedElapsedTimer(10, 10, 12, 0.5, false, false, 60));
        Assert.Equal(10, HudMath.ReconcileSyncedElapsedTimer(10, 10, 10, 0.5, true, false, 60));
        // Small backward jitter keeps the estimate; a larger drop is a reset.
        Assert.Equal(10.5, HudMath.ReconcileSyncedElapsedTimer(10, 10, 9.8, 0.5, false, false, 60));
        // A drop from 10 to 9.7 exceeds the tolerance that 9.8 stayed within, so 9.7 is taken.
        // With the sixth argument true, the reading 3 is taken outright.
        Assert.Equal(9.7, HudMath.ReconcileSyncedElapsedTimer(10, 10, 9.7, 0.5, false, false, 60));
        Assert.Equal(3, HudMath.ReconcileSyncedElapsedTimer(10, 10, 3, 0.5, false, true, 60));
        // Capped at the maximum.
        Assert.Equal(60, HudMath.ReconcileSyncedElapsedTimer(59.9, 59.9, 59.9, 0.5, false, false, 60));
    }
}

public class HudPresenterTests
{
    /// <summary>
    /// Wraps a moving fog with a 30 s time and a hidden fire, so only clearance and danger vary.
    /// The same presenter is reused, so its warning state carries from call to call.
    /// </summary>
    private static HudPresentation Fog(HudPresenter presenter, double clearance, bool danger = false) =>
        presenter.Present(new HudSnapshot(new HazardState(HazardKind.Fog, HazardPhase.Moving, clearance, danger, 30), FireState.Hidden, false));

    [Fact]
    public void DistanceWarningTurnsOnAtThresholdAndClearsOnlyPastTheMargin()
    {
        // The warning starts at 10 and, once on, holds until the distance passes 11. So 10.9 stays
        // warned on the way up and stays safe after 11.1 has cleared it. Presenting the same value
        // twice leaves that state as it was.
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
        // A negative clearance means inside, with 2.5 m to safety in warning tone; danger
        // overrides this, putting both rows in danger tone.
        var presenter = new HudPresenter();
        var inside = Fog(presenter, -2.5);
        Assert.Equal(("! FOG: INSIDE", "TO SAFETY: 2.5 m", HudTone.Warning), (inside.PrimaryText, inside.SecondaryText, inside.SecondaryTone));
        var danger = Fog(presenter, -2.5, danger: true);
        Assert.Equal(("FOG: DANGER", HudTone.Danger, HudTone.Danger), (danger.PrimaryText, danger.PrimaryTone, danger.SecondaryTone));
    }
}

public class HazardMonitorTests
{
    /// <summary>
    /// Keeps only the hazard part of a capture taken with the argument 10f.
    /// </summary>
    private static HazardState Capture(HazardMonitor monitor) => monitor.Capture(10f).Hazard;

    [Fact]
    public void OnRisingSegmentsARisingFieldWinsOverOlderLavaOverSphereOverFlatFog()
    {
        using var scene = new Scene();
        var field = scene.RisingField(RisingFieldType.Lava);
        field.started = true;
        var older = scene.Add<MovingLava>("MovingLava");
        scene.AddChild<Lava>(older, "Surface").bounds = new Bounds(default, new Vector3(100f, 400f, 100f));
        var handler = OrbFogHandler.Instance = scene.Add<OrbFogHandler>("OrbFog");
        handler.sphere = scene.AddChild<FogSphere>(handler, "Sphere");
        handler.sphere.currentSize = 100f;
        handler.origins = new[] { scene.Add<FogSphereOrigin>("Origin0") };
        scene.FlatFog(20f);
        var monitor = new HazardMonitor(new ManualLogSource("test"));

        // The sources are disabled one by one, with a 1.1 s frame before each capture. The result
        // falls through from the started rising field to the older lava waiting for its trigger,
        // then to the sphere fog waiting for the team, then to the moving flat fog.
        Assert.Equal((HazardKind.Lava, HazardPhase.Moving), (Capture(monitor).Kind, Capture(monitor).Phase));
        field.enabled = false;
        PlayerLoop.RunFrame(1.1f);
        Assert.Equal((HazardKind.Lava, HazardPhase.WaitingForTrigger), (Capture(monitor).Kind, Capture(monitor).Phase));
        older.enabled = false;
        PlayerLoop.RunFrame(1.1f);
        Assert.Equal((HazardKind.Fog, HazardPhase.WaitingForTeam), (Capture(monitor).Kind, Capture(monitor).Phase));
        handler.enabled = false;
        PlayerLoop.RunFrame(1.1f);
        Assert.Equal((HazardKind.Fog, HazardPhase.Moving), (Capture(monitor).Kind, Capture(monitor).Phase));
        // Off the rising segments lava is not read at all.
        field.enabled = true;
        // On Beach the re-enabled rising field is ignored, and the flat fog stays.
        MapHandler.Instance.currentSegment = Segment.Beach;
        Assert.Equal((HazardKind.Fog, HazardPhase.Moving), (Capture(monitor).Kind, Capture(monitor).Phase));
    }

    [Fact]
    public void ASegmentChangeDropsCachedLookupsSoANewHazardIsFoundAtOnce()
    {
        using var scene = new Scene();
        var map = scene.Map(Segment.Beach);
        var monitor = new HazardMonitor(new ManualLogSource("test"));
        // Nothing is found at first. Fog added 0.1 s later is not picked up, but a segment change
        // drops the cached lookups, so the fog is found at once.
        Assert.Equal(HazardKind.None, Capture(monitor).Kind);
        scene.FlatFog(20f);
        PlayerLoop.RunFrame(0.1f);
        // Nothing was found before, so the next lookup waits out its backoff.
        Assert.Equal(HazardKind.None, Capture(monitor).Kind);
        map.currentSegment = Segment.TheKiln;
        Assert.Equal(HazardKind.Fog, Capture(monitor).Kind);
    }

    [Fact]
    public void MasterClientTakesSyncedCountdownReadingsAsTheyAreAndALowerReadingResets()
    {
        using var scene = new Scene();
        var field = scene.RisingField(RisingFieldType.Lava);
        field.initialWaitTime = 60f;
        field.secondsWaitedToStart = 10f;
        PhotonNetwork.IsMasterClient = true;
        var monitor = new HazardMonitor(new ManualLogSource("test"));
        // As master client, the reading 60 − 10 = 50 is taken as it is and does not count down
        // locally over 2 s.
        Assert.Equal(50d, Capture(monitor).Seconds);
        PlayerLoop.RunFrame(2f);
        Assert.Equal(50d, Capture(monitor).Seconds);

        PhotonNetwork.IsMasterClient = false;
        // As another client, the estimate runs on to 48. A lower reading of 4 is a reset, giving
        // 60 − 4 = 56.
        PlayerLoop.RunFrame(2f);
        Assert.Equal(48d, Capture(monitor).Seconds!.Value, 3);
        field.secondsWaitedToStart = 4f;
        PlayerLoop.RunFrame(2f);
        Assert.Equal(56d, Capture(monitor).Seconds!.Value, 3);
    }
}

public class StatusFieldReaderTests
{
    private static (bool Read, double Clearance) Read(LavaRising field, Vector3 head)
    {
        // Reads with the third argument true and returns only success and clearance.
        bool read = new StatusFieldReader().TryRead(field, head, true, out _, out double clearance);
        return (read, clearance);
    }

    private static GloomSafeZone Zone(Scene scene, float x, float radius, bool lit)
    {
        var zone = scene.Add<GloomSafeZone>("SafeZone");
        zone.transform.position = new Vector3(x, 51f, 0f);
        zone.statusProtectionRadius = radius;
        zone._isLit = lit;
        GloomSafeZone.ALL_GLOOM_SAFE_ZONES.Add(zone);
        return zone;
    }

    [Fact]
    public void TheNearestLitZoneGivesTheProtectionClearance()
    {
        using var scene = new Scene();
        var field = scene.RisingField(RisingFieldType.Gloom);
        var head = new Vector3(0f, 51f, 0f);
        // With no lit zone, the clearance is negative infinity.
        Assert.Equal((true, double.NegativeInfinity), Read(field, head));
        Zone(scene, 1f, 50f, lit: false);
        Zone(scene, 10f, 20f, lit: true);
        Zone(scene, 3f, 2f, lit: true);
        // The nearest lit zone, 3 m away with radius 2, gives 2 − 3 = −1. It is chosen over the
        // wider lit zone 10 m away and the unlit one.
        Assert.Equal((true, -1d), Read(field, head));
    }

    [Fact]
    public void AnUnusableBoxOrAnUnreadableRadiusFailsTheRead()
    {
        using var scene = new Scene();
        var field = scene.RisingField(RisingFieldType.Gloom);
        var head = new Vector3(0f, 51f, 0f);
        // A NaN protection radius fails the read, and so does a status volume with zero height.
        var zone = Zone(scene, 3f, float.NaN, lit: true);
        Assert.False(Read(field, head).Read);
        zone.statusProtectionRadius = 2f;
        var volume = field.lava.GetComponentInChildren<StatusFieldBounds>();
        volume.bounds = new Bounds(default, new Vector3(100f, 0f, 100f));
        Assert.False(Read(field, head).Read);
    }
}

public class PluginConfigTests
{
    [Fact]
    public void AutoLanguageFollowsTheGameAndAnExplicitOneWins()
    {
        using var scene = new Scene();
        var config = new PluginConfig(new ConfigFile(scene.ConfigPath), new ManualLogSource("test"));
        // With no explicit choice, the result follows the game's current language; setting English
        // overrides it.
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.Ukrainian;
        Assert.Equal(HudLanguage.Ukrainian, config.ResolveLanguage());
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.Russian;
        Assert.Equal(HudLanguage.Russian, config.ResolveLanguage());
        config.Language.Value = HudLanguagePreference.English;
        Assert.Equal(HudLanguage.English, config.ResolveLanguage());
    }

    [Fact]
    public void EachDistinctInvalidColourIsWarnedOnceAndTrimmedTextParses()
    {
        using var scene = new Scene();
        var config = new PluginConfig(new ConfigFile(scene.ConfigPath), new ManualLogSource("test"));
        var fallback = new Color(1f, 0.72f, 0.2f, 1f);
        // Two distinct invalid texts, each set twice, all fall back to (1, 0.72, 0.2) but log only
        // two warnings.
        foreach (string text in new[] { "#12", "#12", "#XYZXYZ", "#XYZXYZ" })
        {
            config.WarningColor.Value = text;
            Assert.Equal(fallback, config.CreateVisualSettings().WarningColor);
        }
        Assert.Equal(2, scene.Log.ToString().Split('\n').Count(line => line.Contains("Invalid HUD color")));
        // Surrounding spaces are trimmed, and an alpha byte of 80 hex gives 128 / 255.
        config.WarningColor.Value = " #00FF0080 ";
        Assert.Equal(new Color(0f, 1f, 0f, 128f / 255f), config.CreateVisualSettings().WarningColor);
    }

    [Fact]
    public void RevisionCountsChangesUntilDisposed()
    {
        using var scene = new Scene();
        var config = new PluginConfig(new ConfigFile(scene.ConfigPath), new ManualLogSource("test"));
        // Two value changes give a revision of 2. After Dispose, further changes are no longer
        // counted.
        config.Scale.Value = 2f;
        config.ShowFire.Value = false;
        Assert.Equal(2, config.Revision);
        config.Dispose();
        config.Scale.Value = 1f;
        Assert.Equal(2, config.Revision);
    }
}

public class HudControllerTests
{
    /// <summary>
    /// Three non-empty safe rows, used where only layout matters.
    /// </summary>
    private static readonly HudPresentation ThreeRows =
        new(true, "FOG: 30.0 m", "ETA: 00:30", "FIRE: 01:30", HudTone.Safe, HudTone.Safe, HudTone.Safe);

    private static HudVisualSettings Visual(HudAnchor anchor = HudAnchor.TopLeft, float scale = 1f, float fontSize = 20f)
    {
        // Builds settings with offsets of 30 and 40 and takes the outline and colours from the
        // defaults.
        var d = HudVisualSettings.Default;
        return new HudVisualSettings(anchor, 30f, 40f, scale, fontSize, d.OutlineWidth, d.NeutralColor, d.SafeColor,
            d.WarningColor, d.DangerColor, d.MutedColor, d.FireColor);
    }

    /// <summary>
    /// Reaches the panel as the first child of the canvas's first child, which is its safe-area
    /// container.
    /// </summary>
    private static RectTransform Panel(Scene scene) => (RectTransform)scene.Gui.hudCanvas.transform.GetChild(0).GetChild(0);

    [Fact]
    public void OffsetsPushInwardFromTheAnchor()
    {
        using var scene = new Scene();
        // Left and centre anchors keep OffsetX positive and right anchors negate it. Top anchors
        // negate OffsetY and bottom anchors keep it, while rows always align to the upper edge.
        foreach (var (anchor, point, position, alignment) in new[]
        {
            (HudAnchor.TopLeft, new Vector2(0f, 1f), new Vector2(30f, -40f), TextAnchor.UpperLeft),
            (HudAnchor.TopRight, new Vector2(1f, 1f), new Vector2(-30f, -40f), TextAnchor.UpperRight),
            (HudAnchor.Center, new Vector2(0.5f, 0.5f), new Vector2(30f, -40f), TextAnchor.UpperCenter),
            (HudAnchor.BottomLeft, new Vector2(0f, 0f), new Vector2(30f, 40f), TextAnchor.UpperLeft),
        })
        {
            HudController.Apply(ThreeRows, Visual(anchor));
            var panel = Panel(scene);
            Assert.Equal((point, position), (panel.anchorMax, panel.anchoredPosition));
            Assert.Equal(alignment, panel.GetComponent<VerticalLayoutGroup>().childAlignment);
        }
    }

    [Fact]
    public void ScaleAndFontSizeHaveFloorsAndEmptyRowsAreHidden()
    {
        using var scene = new Scene();
        HudController.SetVisible(true);
        // Scale 0.02 is raised to 0.1 and font size 2 to 8. NaN values fall back to 1 and 20.
        HudController.Apply(new HudPresentation(true, "", "", "FIRE: 01:30", HudTone.Neutral, HudTone.Neutral, HudTone.Safe), Visual(scale: 0.02f, fontSize: 2f));
        Assert.Equal(new Vector3(0.1f, 0.1f, 1f), Panel(scene).localScale);
        // With the rows above it empty the fire row takes the full size.
        Assert.Equal(("FIRE: 01:30", 8f), (scene.Shown, scene.Rows.Single().fontSize));
        HudController.Apply(ThreeRows, Visual(scale: float.NaN, fontSize: float.NaN));
        Assert.Equal(new Vector3(1f, 1f, 1f), Panel(scene).localScale);
        Assert.Equal(20f, scene.Rows[0].fontSize);
    }

    [Fact]
    public void PanelShowsOnlyWhenVisibleWithARowAndACanvas()
    {
        using var scene = new Scene();
        // Apply alone shows nothing until SetVisible(true), and all-empty rows hide the panel.
        HudController.Apply(ThreeRows, Visual());
        Assert.Empty(scene.Rows);
        HudController.SetVisible(true);
        Assert.Equal(3, scene.Rows.Count);
        HudController.Apply(new HudPresentation(true, "", "", "", HudTone.Neutral, HudTone.Neutral, HudTone.Neutral), Visual());
        Assert.Empty(scene.Rows);

        var canvas = scene.Gui.hudCanvas;
        // Without a canvas the panel left under the old canvas is deactivated; restoring the
        // canvas shows three rows again.
        scene.Gui.hudCanvas = null!;
        HudController.Apply(ThreeRows, Visual());
        Assert.False(canvas.transform.GetChild(0).gameObject.activeSelf);
        scene.Gui.hudCanvas = canvas;
        HudController.Apply(ThreeRows, Visual());
        Assert.Equal(3, scene.Rows.Count);
    }
}

public class PluginUpdateTests
{
    [Fact]
    public void LeavingGameplayHidesTheHudAndResetsItsState()
    {
        using var scene = new Scene();
        var fire = MapHandler.CurrentCampfire = scene.Campfire(120f, 30f);
        scene.Load();
        scene.Run();
        fire.Lit = false;
        scene.Run();
        Assert.Equal("FIRE: OUT", scene.Shown);
        // Leaving gameplay hides the HUD. On return, FIRE: OUT does not come back, because its
        // state was reset.
        GameHandler.IsInGameplayScene = false;
        scene.Run();
        Assert.Empty(scene.Rows);
        GameHandler.IsInGameplayScene = true;
        scene.Run();
        Assert.Empty(scene.Rows);
    }
}
