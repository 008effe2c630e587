// Example host: loads the plug-in through the BepInEx stand-in, starts a round whose local player wears the Promeia
// suit, runs 60 frames a second, presses the key named by each input line, and prints each Promeia body once a second.
// Usage: dotnet run --project example [-- --host PORT | --client ADDRESS:PORT]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using PromeiaSuit;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

static class Program
{
    static int Main(string[] args)
    {
        // The game always runs a session: alone, it hosts one on a free loopback port.
        var client = args.Length == 2 && args[0] == "--client";
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        network.Address = client ? args[1].Substring(0, args[1].LastIndexOf(':')) : "localhost";
        network.Port = int.Parse(client ? args[1].Substring(args[1].LastIndexOf(':') + 1) : args.Length == 2 && args[0] == "--host" ? args[1] : "0");
        if (!(client ? network.StartClient() : network.StartHost())) return 1;
        Console.WriteLine(client ? "Client " + network.LocalClientId + " joined" : "Hosting on port " + network.Port);

        BepInEx.Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
        Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "PromeiaSuit.dll"));
        var round = StartOfRound.CreateRound(args.Length == 2 ? 2 : 1, network.LocalClientId);
        var lines = new BlockingCollection<string>();
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) lines.Add(line.Trim()); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        for (var frame = 1; !lines.IsCompleted; frame++)
        {
            if (frame == 2) foreach (var player in round.allPlayerScripts) player.ChangeSuit(round.SuitID("Promeia"));
            while (lines.TryTake(out var key)) if (key.Length > 0) Keyboard.Press(key);
            EngineLoop.Step(1f / 60f);
            if (frame % 60 == 0)
                foreach (var state in UnityEngine.Object.FindObjectsOfType<PromeiaOutfitState>().Where(s => s.Player && s.Player.GetComponent<PromeiaBody>()))
                    Console.WriteLine($"t={Time.time:0}s {state.Player.playerUsername}: suit {round.unlockablesList.unlockables[state.Player.currentSuitID].unlockableName}, outfit mask {state.AlternateMask}, cuffed {state.EffectiveCuffed}, cloak shown {state.CloakVisible}");
            Thread.Sleep(16);
        }
        EngineLoop.Reset();
        return 0;
    }
}
