using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using PromeiaSuit;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PromeiaSuit.Tests;

/// <summary>
/// Does the host's part for the tests: a fresh engine, the plug-in loaded through the chainloader with a config file
/// of its own, a round, and the Promeia suit put on.
/// </summary>
public static class Host
{
    public static Plugin Plugin;
    public static StartOfRound Round;

    /// <summary>Resets the engine and loads the plug-in; `config` is written into its .cfg file first.</summary>
    public static Plugin Load(string config = null)
    {
        EngineLoop.Reset();
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "promeia-tests", Guid.NewGuid().ToString("N"));
        if (config != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "GarneNex.ZZZ.Promeia.cfg"), config);
        }
        Plugin = Chainloader.LoadPlugins(typeof(Plugin).Assembly).OfType<Plugin>().Single();
        Step(5);
        return Plugin;
    }

    /// <summary>Loads the plug-in and starts a round of `players` players, player 0 local.</summary>
    public static StartOfRound Start(int players = 1, string config = null)
    {
        Load(config);
        Round = StartOfRound.CreateRound(players);
        Step();
        return Round;
    }

    /// <summary>Puts the Promeia suit on the player and runs the frames that build its body.</summary>
    public static PromeiaBody Wear(PlayerControllerB player)
    {
        player.ChangeSuit(Round.SuitID("Promeia"));
        Step(2);
        return player.GetComponent<PromeiaBody>();
    }

    public static void Step(int frames = 1, float deltaTime = 1f / 60f)
    {
        for (var i = 0; i < frames; i++) EngineLoop.Step(deltaTime);
    }

    public static GameObject Model(this BodyReplacementBase body) => Field(body, "replacementModel");
    public static GameObject Shadow(this BodyReplacementBase body) => Field(body, "replacementModelShadow");
    public static GameObject View(this BodyReplacementBase body) => Field(body, "replacementViewModel");
    static GameObject Field(BodyReplacementBase body, string name) => (GameObject)AccessTools.Field(typeof(BodyReplacementBase), name).GetValue(body);

    public static Transform Find(this GameObject root, string name) => root.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    public static SkinnedMeshRenderer Renderer(this GameObject root, string name) => root.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == name);
    public static float Weight(this GameObject root, string shape, string renderer = "Body")
    {
        var r = root.Renderer(renderer);
        return r.GetBlendShapeWeight(r.sharedMesh.GetBlendShapeIndex(shape));
    }
}
