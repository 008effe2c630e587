/*
 * Covers the plug-in's load and unload: config binding, Harmony patches, model loading, mesh
 * priming and suit registration, along with the suit-rack entry it adds to a round. It also checks
 * the material property blocks the worn body writes for inside lighting, the lantern light, the
 * face forward and the ink outline, and the clock's hand rotations. Private statics such as the
 * loaded model table and the suit registry are reached through AccessTools, so tests can clear
 * them or count their contents. Property values are read back from each renderer's
 * MaterialPropertyBlock.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using Xunit;

namespace PromeiaSuit.Tests;

public class LoadingAndLightingTests
{
    /// <summary>
    /// This id is both the Harmony owner checked below and the base name of the config file.
    /// </summary>
    const string Id = "GarneNex.ZZZ.Promeia";
    static IDictionary Models => (IDictionary)AccessTools.Field(typeof(Plugin), "Models").GetValue(null);
    /// <summary>
    /// Clearing the registry first means a later successful Wear can only come from a registration
    /// made in this test.
    /// </summary>
    static void Unregister() => ((IDictionary)AccessTools.Field(typeof(ModelReplacementAPI), "suits").GetValue(null)).Clear();
    static MaterialPropertyBlock Block(Renderer r, int slot = -1) { var b = new MaterialPropertyBlock(); r.GetPropertyBlock(b, slot); return b; }
    /// <summary>
    /// Vectors count as equal when their difference is shorter than 1e-3.
    /// </summary>
    static void Near(Vector4 a, Vector4 b) => Assert.True((a - b).magnitude < 1e-3f, a + " vs " + b);
    /// <summary>
    /// The inside flag is set before wearing, so the body starts in that context.
    /// </summary>
    static PromeiaBody Worn(bool inside = false) { var round = Host.Start(); round.allPlayerScripts[0].isInsideFactory = inside; return Host.Wear(round.allPlayerScripts[0]); }
    /// <summary>
    /// A Harmony prefix. For the suit bundle's name it returns false, which skips the original, and
    /// hands back a null stream. Any other name runs normally.
    /// </summary>
    static bool NoResource(string name, ref Stream __result) { if (name != "PromeiaSuit.promeiasuits") return true; __result = null; return false; }

    // Config bound into the .cfg (file values kept/clamped), patches, bundle, primed meshes, suit registered.
    [Fact]
    public void LoadingBindsConfigPatchesLoadsAndRegisters()
    {
        Unregister();
        // The file's VoiceGain of 100 must come back as 60, while EnemiesRange 9.5 is kept.
        Host.Start(1, "[Face]\nVoiceGain = 100\n\n[Attention]\nEnemiesRange = 9.5\n");
        var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Id + ".cfg"));
        foreach (var key in new[] { "[Face]", "EyeTracking = true", "AudioReactiveMouth = true", "Blinking = true", "HeadTracking = true",
            "VoiceGain = 60", "[Attention]", "TalkingPlayersRange = 8", "EnemiesRange = 9.5", "ItemsRange = 3", "SpeechPauseHold = 1.2" })
            Assert.Contains(key, cfg);
        Assert.True(Harmony.HasAnyPatches(Id));
        Assert.Contains(Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(StartOfRound), "Start")).Owners);
        var prefab = (GameObject)Models["Promeia"];
        Assert.Equal("Promeia_Promeia", prefab.name);
        // Every distinct shared mesh of the prefab, inactive renderers included, is primed exactly
        // once.
        Assert.Equal(prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.sharedMesh).Distinct().Count(), PromeiaFirstPersonMesh.CachedMeshes);
        Assert.NotNull(Host.Wear(Host.Round.allPlayerScripts[0]));
    }

    // Without the embedded resource the plug-in logs the error and registers nothing.
    [Fact]
    public void MissingResourceLogsAndRegistersNothing()
    {
        Unregister();
        var harmony = new Harmony("t1.noresource");
        // The patch goes on the runtime type of the plug-in's assembly, so the plug-in's own
        // resource lookup is the one intercepted.
        harmony.Patch(typeof(Plugin).Assembly.GetType().GetMethod("GetManifestResourceStream", new[] { typeof(string) }), new HarmonyMethod(typeof(LoadingAndLightingTests), nameof(NoResource)));
        var console = Console.Out;
        var log = new StringWriter();
        // Console output is captured for the log text. The finally block restores it and removes
        // the patch even if starting throws.
        Console.SetOut(log);
        try { Host.Start(); }
        finally { Console.SetOut(console); harmony.UnpatchAll("t1.noresource"); }
        Assert.Contains("Missing embedded Promeia models", log.ToString());
        Assert.Empty(Models);
        Assert.Equal(0, PromeiaFirstPersonMesh.CachedMeshes);
        Assert.Null(Host.Wear(Host.Round.allPlayerScripts[0]));
    }

    // The Promeia suit takes the type-753 slot, cloned from the unlocked suit with its own colour texture.
    [Fact]
    public void SuitRackReplacesSlot753WithOwnColouredClone()
    {
        // The round holds the template suit and a type-753 entry, which the Promeia suit replaces.
        var suits = Host.Start().unlockablesList.unlockables;
        var template = suits[0];
        Assert.Equal(2, suits.Count);
        var suit = suits[1];
        Assert.Equal("Promeia", suit.unlockableName);
        Assert.True(suit.alreadyUnlocked && suit.hasBeenUnlockedByPlayer);
        Assert.NotSame(template.suitMaterial, suit.suitMaterial);
        var texture = (Texture2D)suit.suitMaterial.mainTexture;
        Assert.NotSame(template.suitMaterial.mainTexture, texture);
        // The clone's pixels are read from a private field, and every one must be the suit colour.
        var pixels = (Color[])AccessTools.Field(typeof(Texture2D), "pixels").GetValue(texture);
        Assert.All(pixels, p => Assert.Equal(new Color32(255, 165, 58, 255), (Color32)p));
        Assert.Equal("Orange suit", template.unlockableName);
    }

    // Rules: no 753 entry appends at the end; no unlocked suit logs the error and the round still starts.
    [Fact]
    public void SuitRackAppendsOrLogsWhenNoTemplate()
    {
        Host.Load();
        var round = StartOfRound.CreateRound(1);
        // Removing the 753 entry leaves one suit, so the appended Promeia suit takes index 1.
        round.unlockablesList.unlockables.RemoveAt(1);
        Host.Step();
        Assert.Equal(1, round.SuitID("Promeia"));
        Host.Load();
        round = StartOfRound.CreateRound(1);
        round.unlockablesList.unlockables[0].alreadyUnlocked = false;
        string error = null;
        // Only error-type messages are kept, and the handler is removed in finally.
        Application.LogCallback grab = (text, _, type) => { if (type == LogType.Error) error = text; };
        Application.logMessageReceived += grab;
        try { Host.Step(); }
        finally { Application.logMessageReceived -= grab; }
        Assert.Contains("Could not add suits", error);
        Assert.Same(round, StartOfRound.Instance);
        // The round continues without a Promeia suit, so the lookup returns -1.
        Assert.Equal(-1, round.SuitID("Promeia"));
    }

    // Destroying the plug-in removes its patches and clears its caches.
    [Fact]
    public void UnloadingRemovesPatchesAndCaches()
    {
        Host.Load();
        Assert.NotEmpty(Models);
        // Destroy takes effect on the next step, so the checks come after it.
        UnityEngine.Object.Destroy(Host.Plugin);
        Host.Step();
        Assert.False(Harmony.HasAnyPatches(Id));
        Assert.Empty(Models);
        Assert.Equal(0, PromeiaFirstPersonMesh.CachedMeshes);
        var round = StartOfRound.CreateRound(1);
        Host.Step();
        Assert.Equal(-1, round.SuitID("Promeia"));
    }

    // The inside context reaches the body, its shadow copy and the converted view.
    [Fact]
    public void AdaptiveLightingFollowsSourceBody()
    {
        var body = Worn(true);
        var player = body.controller;
        foreach (var inside in new[] { true, false })
        {
            player.isInsideFactory = inside;
            Host.Step();
            // The model, its shadow copy and the first-person view must all agree.
            foreach (var root in new[] { body.Model(), body.Shadow(), body.View() })
            {
                var renderers = root.GetComponentsInChildren<Renderer>(true);
                Assert.NotEmpty(renderers);
                Assert.All(renderers, r => Assert.Equal(inside ? 1f : 0f, Block(r).GetFloat("_PromeiaInside")));
            }
        }
    }

    // The lantern feeds position (w = clamped range) and colour to every receiver slot, black when off; the view follows.
    [Fact]
    public void LanternFeedsReceiversAndViewFollows()
    {
        var body = Worn();
        var lantern = body.Model().GetComponent<PromeiaLanternLight>();
        var light = lantern.Source;
        // A range of 5 is expected to appear in w as .6.
        light.range = 5f;
        Host.Step();
        var position = (Vector4)light.transform.position;
        position.w = .6f;
        // The colour is the light's linear colour scaled by its intensity.
        var colour = (Vector4)(light.color.linear * light.intensity);
        foreach (var r in lantern.Receivers)
            for (var slot = 0; slot < r.sharedMaterials.Length; slot++)
            {
                Near(position, Block(r, slot).GetVector("_PromeiaLanternLightPositionWS"));
                Near(colour, Block(r, slot).GetVector("_PromeiaLanternLightColor"));
            }
        var view = body.View().Renderer("Body");
        Near(position, Block(view, 0).GetVector("_PromeiaLanternLightPositionWS"));
        lantern.enabled = false;
        Host.Step();
        // A disabled lantern writes black, so its last colour does not stay lit.
        Assert.All(lantern.Receivers, r => Near(Color.black, Block(r, 0).GetVector("_PromeiaLanternLightColor")));
        Near(Color.black, Block(view, 0).GetVector("_PromeiaLanternLightColor"));
    }

    // The toon frame writes the gaze frame's forward, following the player's turn.
    [Fact]
    public void ToonFrameWritesGazeForward()
    {
        var body = Worn();
        // A 90-degree turn makes the gaze frame face +x.
        body.controller.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Host.Step();
        var forward = (Vector4)body.Model().Find("PromeiaGazeFrame").forward;
        Near(Vector3.right, forward);
        Near(forward, Block(body.Model().Renderer("Body")).GetVector("_GflFaceForward"));
    }

    // The ink outline mirrors visibility, layer, mesh and blend-shape weights (copied only while seen).
    [Fact]
    public void InkOutlineMirrorsSource()
    {
        var model = Worn().Model();
        var source = model.Renderer("Body");
        var ink = model.Renderer("Promeia Ink Body");
        var shape = source.sharedMesh.GetBlendShapeIndex("opt_sleeve");
        source.gameObject.layer = 5;
        source.SetBlendShapeWeight(shape, 40f);
        Host.Step();
        Assert.Equal(5, ink.gameObject.layer);
        Assert.Equal(40f, ink.GetBlendShapeWeight(shape));
        // While both renderers are culled, weights are not copied, so the ink keeps 40.
        source.culled = ink.culled = true;
        source.SetBlendShapeWeight(shape, 70f);
        Host.Step();
        Assert.Equal(40f, ink.GetBlendShapeWeight(shape));
        // A new mesh and the disabled state are still mirrored while culled.
        source.sharedMesh = model.Renderer("Cloak").sharedMesh;
        source.enabled = false;
        Host.Step();
        Assert.Same(source.sharedMesh, ink.sharedMesh);
        Assert.False(ink.enabled);
    }

    // The clock stays neutral while the clock bit is clear; SetMinutes turns the hands to the time.
    [Fact]
    public void ClockNeutralUntilSetMinutes()
    {
        var clock = Worn().Model().GetComponent<PromeiaClock>();
        TimeOfDay.Instance.normalizedTimeOfDay = .5f;
        Host.Step();
        // Game minutes start at 360 and add the elapsed fraction of the day's hours x 60.
        Assert.Equal(360f + .5f * TimeOfDay.Instance.numberOfHours * 60f, clock.LastGameMinutes);
        // With sync off, the hour hand stays at its neutral rotation.
        Assert.False(clock.SyncEnabled);
        Assert.Equal(0f, Quaternion.Angle(clock.Hour.Neutral, clock.Hour.Bone.localRotation), 2);
        clock.SetMinutes(3 * 60 + 30);
        // 210 minutes puts the hour hand at 3.5 x 30 = 105 degrees and the minute hand at 30 x 6 =
        // 180 degrees.
        Assert.Equal(0f, Quaternion.Angle(Quaternion.AngleAxis((3 + 30 / 60f) * 30f, clock.Hour.Axis), clock.Hour.Bone.localRotation), 2);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.AngleAxis(30 * 6f, clock.Minute.Axis), clock.Minute.Bone.localRotation), 2);
        Host.Step();
        // The next step returns the hand to neutral, because sync is still off.
        Assert.Equal(0f, Quaternion.Angle(clock.Hour.Neutral, clock.Hour.Bone.localRotation), 2);
    }
}
