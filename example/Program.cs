// Plays the plug-in's host: builds a game scene through the stand-ins in stubs/, loads the plug-in as the
// mod loader does, runs frames as the engine does and prints the HUD rows the plug-in shows.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using PeakFogDistance;
using TMPro;
using UnityEngine;

const float FrameSeconds = 0.1f;

// The mod loader's config folder, inside the build output that git ignores.
Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");

// The game: in gameplay on the island, with the local player.
GameHandler.IsInGameplayScene = true;
GameHandler.IsOnIsland = true;
var player = new GameObject("Player").AddComponent<Character>();
player.Center = new Vector3(0f, 50f, 0f);
player.Head = new Vector3(0f, 51f, 0f);
Character.localCharacter = player;

// The game's HUD canvas, and the interact text whose font and material the plug-in copies.
var gui = new GameObject("GUIManager").AddComponent<GUIManager>();
GUIManager.instance = gui;
gui.hudCanvas = new GameObject("HUD", typeof(RectTransform)).AddComponent<Canvas>();
var material = new Material(Shader.Find("TextMeshPro/Distance Field"));
material.SetFloat(ShaderUtilities.ID_OutlineWidth, 0f);
material.SetColor(ShaderUtilities.ID_OutlineColor, new Color(0f, 0f, 0f, 1f));
foreach (string property in new[] { "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness" })
    material.SetFloat(Shader.PropertyToID(property), 0f);
material.SetColor(Shader.PropertyToID("_UnderlayColor"), new Color(0f, 0f, 0f, 0.5f));
gui.interactNameText = new GameObject("InteractName", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
gui.interactNameText.font = new TMP_FontAsset { name = "GameFont SDF" };
gui.interactNameText.fontSharedMaterial = material;

// A flat fog 30 units below the player, past its first stop and rising.
var fog = new GameObject("Fog").AddComponent<Fog>();
fog.transform.position = new Vector3(0f, 20f, 0f);
fog.currentStop = 1;
fog.stops = new[] { new GameObject("Stop0").transform, new GameObject("Stop1").transform, new GameObject("Stop2").transform };
fog.fogSpeed = 1.2f;

// The lit current campfire.
var campfire = new GameObject("Campfire").AddComponent<Campfire>();
campfire.Lit = true;
campfire.burnsFor = 180f;
MapHandler.CurrentCampfire = campfire;

// The mod loader creates the plug-in on its GameObject; the engine sends Awake.
var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();

for (int frame = 1; frame <= 300; frame++)
{
    // The game's own work for this frame: the fog rises and the campfire burns down.
    fog.transform.position += Vector3.up * (fog.fogSpeed * FrameSeconds);
    campfire.beenBurningFor += FrameSeconds;
    campfire.Lit = campfire.beenBurningFor < campfire.burnsFor;
    PlayerLoop.RunFrame(FrameSeconds);
    if (frame % 10 == 0) Console.WriteLine($"{Time.time,5:0}s  {string.Join("  |  ", VisibleRows(gui.hudCanvas.transform))}");
}

// The host shuts down: the plug-in's GameObject is destroyed and the plug-in removes its HUD.
UnityEngine.Object.Destroy(loader);
Console.WriteLine($"Unloaded; HUD rows left: {VisibleRows(gui.hudCanvas.transform).Count}");

static List<string> VisibleRows(Transform root)
{
    var rows = new List<string>();
    var row = root.GetComponent<TextMeshProUGUI>();
    if (row != null && root.gameObject.activeInHierarchy && row.text.Length > 0)
        rows.Add($"{row.text} {Hex(row.color)}");
    for (int i = 0; i < root.childCount; i++) rows.AddRange(VisibleRows(root.GetChild(i)));
    return rows;
}

static string Hex(Color color) =>
    $"#{(int)Math.Round(color.r * 255):X2}{(int)Math.Round(color.g * 255):X2}{(int)Math.Round(color.b * 255):X2}";
