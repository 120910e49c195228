/*
 * Runs the whole plug-in end to end. Each test builds a Scene, optionally from settings-file text,
 * adds game objects and calls Load. Run then advances frames, and the test checks the joined text
 * in Shown, the row components in Rows, or the Log. Game state such as MapHandler, Character,
 * GUIManager, RunSettings and LocalizedText is changed through static fields between runs, so
 * every assertion shows what the next sample read. The readings fit a player standing at height
 * 50: a flat fog at height h reads 50 − h metres, so FlatFog(20f) shows 30.0 m.
 */
using Peak;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PeakFogDistance.Tests;

/// <summary>One test per job of shared/JOBS.md, each through the plug-in as the host loads and runs it.</summary>
public class JobTests
{
    /// <summary>
    /// Warning-tone colour, compared exactly against the lava heat row and the distance and
    /// countdown warnings below.
    /// </summary>
    private static readonly Color Warning = Scene.Hex("#FFB833");

    /// <summary>
    /// Values given in the settings text are kept in the written file alongside every default
    /// section and key. The 30 m distance in feet is 30 / 0.3048 ≈ 98.43, shown as 98.4 ft, and
    /// FontSize 30 reaches the first row.
    /// </summary>
    [Fact]
    public void LoadBindsTheSettingsFileReadsUserValuesAndUnloadRemovesThePanel()
    {
        using var scene = new Scene("[1 - General]\nDistanceUnit = Feet\n\n[4 - Layout]\nFontSize = 30\n");
        scene.FlatFog(20f);
        scene.Load();
        scene.Run();

        Assert.Contains("PEAK Fog Distance 1.6.0 loaded. Press F8 to toggle the HUD.", scene.Log.ToString());
        string file = File.ReadAllText(scene.ConfigPath);
        foreach (string section in new[] { "1 - General", "2 - Content", "3 - Visibility", "4 - Layout", "5 - Alerts", "6 - Colors" })
            Assert.Contains("[" + section + "]", file);
        Assert.Contains("ToggleKey = F8", file);
        Assert.Contains("DistanceUnit = Feet", file);
        Assert.Equal("FOG: 98.4 ft | ETA: 00:30", scene.Shown);
        Assert.Equal(30f, scene.Rows[0].fontSize);

        // Unload must leave nothing parented under the game's HUD canvas.
        scene.Unload();
        Assert.Equal(0, scene.Gui.hudCanvas.transform.childCount);
    }

    /// <summary>
    /// Each phase comes from the flat fog's fields, read again at the next Run, while the distance
    /// row stays at 30.0 m throughout.
    /// </summary>
    [Fact]
    public void FlatFogShowsDistanceAndEachPhase()
    {
        using var scene = new Scene();
        var fog = scene.FlatFog(20f);
        scene.Load();
        scene.Run();
        Assert.Equal("FOG: 30.0 m | ETA: 00:30", scene.Shown);

        fog.waiting = true;
        fog.currentStop = 0;
        scene.Run();
        Assert.Equal("FOG: 30.0 m | WAITING FOR TEAM", scene.Shown);
        fog.currentStop = 1;
        // At stop 1, a PhotonView that is not owned gives WAITING TO START with no countdown.
        var view = fog.gameObject.AddComponent<PhotonView>();
        scene.Run();
        Assert.Equal("FOG: 30.0 m | WAITING TO START", scene.Shown);
        // Once the view is owned, START is maxWaitTime − sinceStop = 90 − 15 = 75 s, shown as
        // 01:15.
        view.IsMine = true;
        fog.maxWaitTime = 90f;
        fog.sinceStop = 15f;
        scene.Run();
        Assert.Equal("FOG: 30.0 m | START: 01:15", scene.Shown);

        fog.waiting = false;
        // A negative speed reads RECEDING, reaching stop 3 reads STOPPED, and with null stops the
        // ETA becomes UNKNOWN while the distance still shows.
        fog.fogSpeed = -1f;
        scene.Run();
        Assert.Equal("FOG: 30.0 m | RECEDING", scene.Shown);
        fog.currentStop = 3;
        scene.Run();
        Assert.Equal("FOG: 30.0 m | STOPPED", scene.Shown);
        fog.stops = null!;
        scene.Run();
        Assert.Equal("FOG: 30.0 m | ETA: UNKNOWN", scene.Shown);

        // Fog at 55 lies above the player's 50, so the first row turns to DANGER and the second
        // gives the 5 m climb out.
        fog.transform.position = new Vector3(0f, 55f, 0f);
        scene.Run();
        Assert.Equal("FOG: DANGER | TO SAFETY: 5.0 m", scene.Shown);
    }

    [Fact]
    public void SphereFogShowsClearanceToItsEdgeAndEachPhase()
    {
        using var scene = new Scene();
        var handler = scene.Add<OrbFogHandler>("OrbFog");
        OrbFogHandler.Instance = handler;
        handler.sphere = scene.AddChild<FogSphere>(handler, "Sphere");
        // The player is 80 m from the sphere's centre on a radius of 100, leaving 20 m to its
        // edge.
        handler.sphere.fogPoint = new Vector3(80f, 50f, 0f);
        handler.sphere.currentSize = 100f;
        handler.sphere.ENABLE = 1f;
        handler.origins = new[] { scene.Add<FogSphereOrigin>("Origin0"), scene.Add<FogSphereOrigin>("Origin1") };
        scene.Load();
        scene.Run();
        Assert.Equal("FOG: 20.0 m | WAITING FOR TEAM", scene.Shown);

        // START is maxWaitTime − currentWaitTime = 60 − 15 = 45 s.
        handler.currentID = 1;
        handler.maxWaitTime = 60f;
        handler.currentWaitTime = 15f;
        scene.Run();
        Assert.Equal("FOG: 20.0 m | START: 00:45", scene.Shown);
        // Resting players freeze the countdown, which is marked with · PAUSED.
        handler.PlayersAreResting = true;
        scene.Run();
        Assert.Equal("FOG: 20.0 m | START: 00:45 · PAUSED", scene.Shown);

        // While the sphere moves at 0.5 m/s, 20 m of clearance gives 20 / 0.5 = 40 s.
        handler.isMoving = true;
        handler.speed = 0.5f;
        scene.Run();
        Assert.Equal("FOG: 20.0 m | ETA: 00:40", scene.Shown);
        // At the centre the clearance (100) is beyond what the sphere can shrink before it stops at 30.
        handler.sphere.fogPoint = new Vector3(0f, 50f, 0f);
        scene.Run();
        Assert.Equal("FOG: 100.0 m | NO CONTACT", scene.Shown);
        handler.isMoving = false;
        handler.hasArrived = true;
        scene.Run();
        Assert.Equal("FOG: 100.0 m | STOPPED", scene.Shown);

        // Disabling the origin for the current id, or switching off the ascent's fog, removes
        // every row rather than showing a phase.
        handler.origins[1].disableFog = true;
        scene.Run();
        Assert.Empty(scene.Rows);
        handler.origins[1].disableFog = false;
        Ascents.fogEnabled = false;
        scene.Run();
        Assert.Empty(scene.Rows);
    }

    [Fact]
    public void RisingLavaCountsDownThenShowsDistanceEtaHeatAndStop()
    {
        using var scene = new Scene();
        var field = scene.RisingField(RisingFieldType.Lava);
        field.initialWaitTime = 60f;
        scene.Load();
        scene.Run();
        // With no seconds waited yet, the rising field shows no row at all.
        Assert.Empty(scene.Rows);

        // Waiting began: the countdown runs on between synced readings.
        field.secondsWaitedToStart = 10f;
        scene.Run();
        // START is initialWaitTime − secondsWaitedToStart = 60 − 10 = 50 s. Two more seconds with
        // the same reading count down to 48.
        Assert.Equal("LAVA: 49.5 m | START: 00:50", scene.Shown);
        scene.Run(2f);
        Assert.Equal("LAVA: 49.5 m | START: 00:48", scene.Shown);

        field.started = true;
        scene.Run();
        Assert.Equal("LAVA: 49.5 m | ETA: 00:25", scene.Shown);
        // A lava surface at 60, above the player's 50, adds · HEAT, the ! prefix and the warning
        // colour, while the ETA stays 00:25.
        var surface = field.lava.GetComponentInChildren<Lava>();
        surface.height = 60f;
        scene.Run();
        Assert.Equal("! LAVA: 49.5 m · HEAT | ETA: 00:25", scene.Shown);
        Assert.Equal(Warning, scene.Rows[0].color);
        surface.height = 0f;
        // An ended field reads STOPPED once the surface is back at 0.
        field.ended = true;
        scene.Run();
        Assert.Equal("LAVA: 49.5 m | STOPPED", scene.Shown);

        // At x = 500, at the same height, the player gets no lava row.
        Scene.Place(scene.Player, 50f, x: 500f);
        scene.Run();
        Assert.Empty(scene.Rows);
    }

    [Fact]
    public void OlderMovingLavaWaitsMovesAndStopsHigh()
    {
        using var scene = new Scene();
        // The Kiln segment makes the older MovingLava count. Until timeToMove it waits, and at
        // speed 1 the 49.5 m show an ETA of 00:50.
        scene.Map(Segment.TheKiln);
        var lava = scene.Add<MovingLava>("MovingLava");
        scene.AddChild<Lava>(lava, "Surface").bounds = new Bounds(default, new Vector3(100f, 400f, 100f));
        scene.Load();
        scene.Run();
        Assert.Equal("LAVA: 49.5 m | WAITING TO START", scene.Shown);

        lava.timeToMove = true;
        lava.speed = 1f;
        scene.Run();
        Assert.Equal("LAVA: 49.5 m | ETA: 00:50", scene.Shown);

        // With the lava raised to 1151 and the player at 1200, the row reads STOPPED instead of an
        // ETA.
        lava.transform.position = new Vector3(0f, 1151f, 0f);
        Scene.Place(scene.Player, 1200f);
        scene.Run();
        Assert.Equal("LAVA: 48.5 m | STOPPED", scene.Shown);
    }

    [Fact]
    public void GloomAndLostSoulFieldsAreMeasuredAtTheHeadAgainstTheStatusVolume()
    {
        using var scene = new Scene();
        var field = scene.RisingField(RisingFieldType.Gloom);
        field.started = true;
        scene.Load();
        scene.Run();
        // The head (51) is 9 below the volume's top; gloom harms only with the Sleepy Gloom setting on.
        Assert.Equal("! GLOOM: INSIDE | TO SAFETY: 9.0 m", scene.Shown);
        RunSettings.SetValue(RunSettings.SETTINGTYPE.SleepyGloom, 1);
        scene.Run();
        Assert.Equal("GLOOM: DANGER | TO SAFETY: 9.0 m", scene.Shown);

        // A lit safe zone centred on the head with radius 5 gives 5.0 m of protection and replaces
        // the inside and danger rows.
        var zone = scene.Add<GloomSafeZone>("SafeZone");
        zone.transform.position = scene.Player.Head;
        zone.statusProtectionRadius = 5f;
        zone._isLit = true;
        GloomSafeZone.ALL_GLOOM_SAFE_ZONES.Add(zone);
        scene.Run();
        Assert.Equal("GLOOM: 5.0 m | PROTECTED", scene.Shown);
        // Unlit again, so the next samples measure the field itself.
        zone._isLit = false;

        // Lower down, the reading becomes a positive 14.0 m with NO CONTACT.
        Scene.Place(scene.Player, 5f);
        scene.Run();
        Assert.Equal("GLOOM: 14.0 m | NO CONTACT", scene.Shown);
        field.started = false;
        field.secondsWaitedToStart = 5f;
        field.initialWaitTime = 30f;
        scene.Run();
        // An unstarted field counts initialWaitTime − secondsWaitedToStart = 30 − 5 = 25 s, shown
        // PAUSED.
        Assert.Equal("GLOOM: 14.0 m | START: 00:25 · PAUSED", scene.Shown);

        field.started = true;
        // VoidGhosts fields are labelled LOST SOULS and read as DANGER even with Sleepy Gloom off.
        field.risingFieldType = RisingFieldType.VoidGhosts;
        RunSettings.SetValue(RunSettings.SETTINGTYPE.SleepyGloom, 0);
        Scene.Place(scene.Player, 50f);
        scene.Run();
        Assert.Equal("LOST SOULS: DANGER | TO SAFETY: 9.0 m", scene.Shown);
    }

    [Fact]
    public void CampfireRowFollowsTheLitFireThenShowsOutForAWhile()
    {
        using var scene = new Scene();
        // The current fire shows 120 − 30 = 90 s as 01:30, and CanBurnOut false adds · PAUSED.
        var current = MapHandler.CurrentCampfire = scene.Campfire(120f, 30f);
        var previous = MapHandler.PreviousCampfire = scene.Campfire(300f, 0f);
        scene.Load();
        scene.Run();
        Assert.Equal("FIRE: 01:30", scene.Shown);
        current.CanBurnOut = false;
        scene.Run();
        Assert.Equal("FIRE: 01:30 · PAUSED", scene.Shown);

        // Unlit, the current fire gives way to the previous one: 300 − 0 = 300 s, shown as 05:00.
        current.Lit = false;
        scene.Run();
        Assert.Equal("FIRE: 05:00", scene.Shown);
        // With neither fire lit, FIRE: OUT shows, and it is gone after a further 10 s.
        previous.Lit = false;
        scene.Run();
        Assert.Equal("FIRE: OUT", scene.Shown);
        scene.Run(10f);
        Assert.Empty(scene.Rows);
    }

    [Fact]
    public void SpectatingMeasuresFromTheObservedCharacterAndPrefixesTheFirstRow()
    {
        using var scene = new Scene("[2 - Content]\nShowSpectatingIndicator = true\n");
        scene.FlatFog(20f);
        var friend = scene.Add<Character>("Friend");
        Scene.Place(friend, 45f);
        scene.Load();
        scene.Run();
        Assert.Equal("FOG: 30.0 m | ETA: 00:30", scene.Shown);

        // Measured from the friend at 45, the fog reads 45 − 20 = 25 m and 00:25, and SPECTATING
        // prefixes the first row.
        Character.observedCharacter = friend;
        scene.Run();
        Assert.Equal("SPECTATING · FOG: 25.0 m | ETA: 00:25", scene.Shown);
    }

    [Fact]
    public void ToggleKeyHidesAndShowsTheHudForTheSession()
    {
        using var scene = new Scene();
        scene.FlatFog(20f);
        scene.Load();
        scene.Run();
        // Each F8 press flips visibility; the second press restores the same text without any
        // reload.
        Input.Press(KeyCode.F8);
        scene.Run();
        Assert.Empty(scene.Rows);
        Input.Press(KeyCode.F8);
        scene.Run();
        Assert.Equal("FOG: 30.0 m | ETA: 00:30", scene.Shown);
    }

    [Fact]
    public void HudHidesInMenusAndOutsideGameplayAndASceneLoadResetsState()
    {
        using var scene = new Scene();
        scene.FlatFog(20f);
        var fire = MapHandler.CurrentCampfire = scene.Campfire(120f, 30f);
        scene.Load();
        scene.Run();
        const string shown = "FOG: 30.0 m | ETA: 00:30 | FIRE: 01:30";
        Assert.Equal(shown, scene.Shown);

        // Checks one condition at a time: entering it empties the panel, and leaving it restores
        // the exact three-row text.
        void HiddenWhile(Action enter, Action leave)
        {
            enter();
            scene.Run();
            Assert.Empty(scene.Rows);
            leave();
            scene.Run();
            Assert.Equal(shown, scene.Shown);
        }
        HiddenWhile(() => GUIManager.InPauseMenu = true, () => GUIManager.InPauseMenu = false);
        HiddenWhile(() => scene.Gui.windowBlockingInput = true, () => scene.Gui.windowBlockingInput = false);
        HiddenWhile(() => GameHandler.IsOnIsland = false, () => GameHandler.IsOnIsland = true);
        HiddenWhile(() => Character.localCharacter = null!, () => Character.localCharacter = scene.Player);

        // A fire that went out shows FIRE: OUT for a while; a scene load or unload drops it at once.
        foreach (Action change in new Action[] { () => SceneManager.LoadScene("Cave", LoadSceneMode.Additive), () => SceneManager.UnloadSceneAsync("Cave") })
        {
            // The fire is relit and put out in every pass, so FIRE: OUT is showing again right
            // before each scene change.
            fire.Lit = true;
            scene.Run();
            fire.Lit = false;
            scene.Run();
            Assert.Equal("FOG: 30.0 m | ETA: 00:30 | FIRE: OUT", scene.Shown);
            change();
            scene.Run();
            Assert.Equal("FOG: 30.0 m | ETA: 00:30", scene.Shown);
        }
    }

    [Fact]
    public void AutoLanguageFollowsTheGameAndFeetUseTheLanguagesDecimalMark()
    {
        using var scene = new Scene("[1 - General]\nDistanceUnit = Feet\n");
        scene.FlatFog(20f);
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.Russian;
        // Auto language follows LocalizedText between samples. Russian and Ukrainian differ only
        // in the ETA label, and both write the decimal with a comma, as in 98,4.
        scene.Load();
        scene.Run();
        Assert.Equal("ТУМАН: 98,4 фт | ДО КОНТАКТА: 00:30", scene.Shown);
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.Ukrainian;
        scene.Run();
        Assert.Equal("ТУМАН: 98,4 фт | ДО КОНТАКТУ: 00:30", scene.Shown);
        LocalizedText.CURRENT_LANGUAGE = LocalizedText.Language.English;
        scene.Run();
        Assert.Equal("FOG: 98.4 ft | ETA: 00:30", scene.Shown);
    }

    [Fact]
    public void WarningsTurnRowsToWarningColourAndAnInvalidColourFallsBackOnce()
    {
        // DangerColor 'red' cannot be parsed, so that colour falls back.
        using var scene = new Scene("[6 - Colors]\nDangerColor = red\n");
        var fog = scene.FlatFog(39f);
        scene.Load();
        scene.Run();
        // At 11 m the distance row keeps the colour #F2F4F7, while the 11 s ETA already carries
        // the ! mark and the warning colour.
        Assert.Equal("FOG: 11.0 m | ! ETA: 00:11", scene.Shown);
        Assert.Equal((Scene.Hex("#F2F4F7"), Warning), (scene.Rows[0].color, scene.Rows[1].color));

        // 9.5 m turns the warning on, and 10.5 m keeps it because it clears only past the margin;
        // 11.5 m clears it.
        fog.transform.position = new Vector3(0f, 40.5f, 0f);
        scene.Run();
        Assert.Equal(("! FOG: 9.5 m", Warning), (scene.Rows[0].text, scene.Rows[0].color));
        fog.transform.position = new Vector3(0f, 39.5f, 0f);
        scene.Run();
        Assert.Equal("! FOG: 10.5 m", scene.Rows[0].text);
        fog.transform.position = new Vector3(0f, 38.5f, 0f);
        scene.Run();
        Assert.Equal("FOG: 11.5 m", scene.Rows[0].text);

        fog.waiting = true;
        fog.maxWaitTime = 30f;
        fog.sinceStop = 22f;
        scene.Run();
        // START is 30 − 22 = 8 s, which is marked as a warning.
        Assert.Equal(("! START: 00:08", Warning), (scene.Rows[1].text, scene.Rows[1].color));

        // DANGER takes the fallback colour, and the invalid value is logged once across all the
        // samples of this test.
        fog.transform.position = new Vector3(0f, 55f, 0f);
        scene.Run();
        Assert.Equal(("FOG: DANGER", new Color(1f, 0.28f, 0.22f, 1f)), (scene.Rows[0].text, scene.Rows[0].color));
        Assert.Single(scene.Log.ToString().Split('\n'), line => line.Contains("Invalid HUD color 'red' for DangerColor"));
    }

    [Fact]
    public void LayoutSettingsPlaceAndStyleThePanelInTheSafeArea()
    {
        using var scene = new Scene("[4 - Layout]\nAnchor = BottomRight\nOffsetX = 30\nOffsetY = 40\nScale = 1.5\nFontSize = 24\nOutlineWidth = 0.3\n");
        // The safe area's insets become anchors of 0.05 and 0.95 on the panel's parent, checked at
        // the end.
        Screen.safeArea = new Rect(96f, 54f, 1728f, 972f);
        scene.FlatFog(20f);
        MapHandler.CurrentCampfire = scene.Campfire(120f, 30f);
        scene.Load();
        scene.Run();

        var rows = scene.Rows;
        var panel = (RectTransform)rows[0].transform.parent;
        // BottomRight puts both anchor and pivot at (1, 0). OffsetX is negated to push inward, and
        // OffsetY stays positive.
        Assert.Equal((new Vector2(1f, 0f), new Vector2(1f, 0f)), (panel.anchorMin, panel.pivot));
        Assert.Equal(new Vector2(-30f, 40f), panel.anchoredPosition);
        Assert.Equal(new Vector3(1.5f, 1.5f, 1f), panel.localScale);
        // Row sizes scale from FontSize: 24, then 24 × 0.84 = 20.16 for the second row and 24 ×
        // 0.90 = 21.6 for the fire row, all aligned top right.
        Assert.Equal(new[] { 24f, 24f * 0.84f, 24f * 0.90f }, rows.Select(row => row.fontSize));
        Assert.All(rows, row => Assert.Equal(TextAlignmentOptions.TopRight, row.alignment));

        // All rows use the game's interact font but one material of their own. So OutlineWidth 0.3
        // and the underlay apply while the game's material keeps an outline of 0.
        var material = rows[0].fontSharedMaterial;
        Assert.All(rows, row => Assert.Same(scene.Gui.interactNameText.font, row.font));
        Assert.All(rows, row => Assert.Same(material, row.fontSharedMaterial));
        Assert.NotSame(scene.GameMaterial, material);
        Assert.Equal((0.3f, 0f), (material.GetFloat(ShaderUtilities.ID_OutlineWidth), scene.GameMaterial.GetFloat(ShaderUtilities.ID_OutlineWidth)));
        Assert.True(material.IsKeywordEnabled("UNDERLAY_ON"));

        var safeArea = (RectTransform)panel.parent;
        Assert.Equal((new Vector2(0.05f, 0.05f), new Vector2(0.95f, 0.95f)), (safeArea.anchorMin, safeArea.anchorMax));
    }

    [Fact]
    public void ChangedSettingsTakeEffectAtTheNextSample()
    {
        using var scene = new Scene();
        var fog = scene.FlatFog(20f);
        scene.Load();
        scene.Run();
        // Settings changed during a run are read at the next sample: a single Run later the text
        // is Russian and in feet.
        scene.Set("1 - General", "Language", HudLanguagePreference.Russian);
        scene.Set("1 - General", "DistanceUnit", HudDistanceUnit.Feet);
        scene.Run();
        Assert.Equal("ТУМАН: 98,4 фт | ДО КОНТАКТА: 00:30", scene.Shown);
        // With the hazard row hidden, the ETA becomes the first row and takes the new SafeColor
        // green.
        scene.Set("2 - Content", "ShowHazard", false);
        scene.Set("6 - Colors", "SafeColor", "#00FF00");
        scene.Run();
        Assert.Equal(("ДО КОНТАКТА: 00:30", new Color(0f, 1f, 0f, 1f)), (scene.Shown, scene.Rows[0].color));

        // A rate below the range is clamped to one sample a second.
        scene.Set("1 - General", "UpdateRateHz", 0.5f);
        scene.Run();
        // Fog at 28 gives 50 − 28 = 22 m. After 0.5 s no sample has run yet; after another 0.7 s,
        // 1.2 s in all, one has and shows 00:22.
        fog.transform.position = new Vector3(0f, 28f, 0f);
        scene.Run(0.5f);
        Assert.Equal("ДО КОНТАКТА: 00:30", scene.Shown);
        scene.Run(0.7f);
        Assert.Equal("ДО КОНТАКТА: 00:22", scene.Shown);
    }
}
