/*
 * Exercises the reaction face and the outfit mask, first on one local player and then across a
 * host and a client that exchange records on two named-message channels. Shows checks a model
 * against an expected expression. Serve and Manager bring up the host and clients. Listen and Send
 * read and write the same fixed record layout. Until steps the host until a condition holds. Both
 * network tests rely on Serve zeroing the static nextCheck stamps before the first step, so the
 * first periodic check is not put off by an earlier test's clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PromeiaSuit.Tests;

public class ExpressionAndOutfitTests
{
    /// <summary>
    /// NoBlink switches blinking off, so the blink shape cannot disturb the Shows comparisons.
    /// Expressions and Outfits are the channel names, one for each record kind.
    /// </summary>
    const string NoBlink = "[Face]\nBlinking = false\n", Expressions = "GarneNex.Promeia.Expressions1", Outfits = "GarneNex.Promeia.Outfits1";

    static void Shows(GameObject model, PromeiaExpression e)
    {
        // Profile weights are fractions, and the model reports 0 to 100. A profile weight of .6
        // must therefore read 60, within 1.5.
        var want = PromeiaExpressionProfiles.Weights(e);
        // Every shape used by any expression is checked, not only the wanted ones. A shape missing
        // from want gets the default entry with weight 0, so leftover weights from the previous
        // expression fail the test.
        foreach (var shape in Enum.GetValues<PromeiaExpression>().SelectMany(PromeiaExpressionProfiles.Weights).Select(w => w.Shape).Distinct())
        {
            float expected = want.FirstOrDefault(w => w.Shape == shape).Weight * 100, actual = model.Weight(shape);
            Assert.True(Math.Abs(expected - actual) < 1.5f, $"{e} {shape}: {actual} != {expected}");
        }
    }

    static NetworkManager Manager(int port = 0)
    {
        var m = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        m.Address = "localhost"; m.Port = port;
        // Port 0 makes the host, and any other port connects a client to it. A start that returns
        // false fails the test here.
        Assert.True(port == 0 ? m.StartHost() : m.StartClient());
        return m;
    }

    // Host manager (the Singleton), the networks' recheck stamps rewound with the reset clock, two Promeia players (player 1 is client 1's).
    static (NetworkManager, PromeiaBody[]) Serve(string config = null)
    {
        // Two players: player 0 belongs to the host, and player 1 belongs to the first client to
        // connect.
        var round = Host.Start(2, config);
        var host = Manager();
        // The check stamps are zeroed before the first step. Otherwise the networks would wait
        // until a stamp left by an earlier test's clock had passed.
        foreach (var t in new[] { typeof(PromeiaOutfitNetwork), typeof(PromeiaExpressionNetwork) }) AccessTools.Field(t, "nextCheck").SetValue(null, 0f);
        Host.Step();
        // The suit is worn only after one step, so it goes on bodies that the started round has
        // already set up.
        return (host, round.allPlayerScripts.Select(Host.Wear).ToArray());
    }

    static List<(ulong Player, ulong Owner, byte Value, uint Rev)> Listen(NetworkManager m, string channel)
    {
        var got = new List<(ulong, ulong, byte, uint)>();
        m.CustomMessagingManager.RegisterNamedMessageHandler(channel, (sender, r) =>
        {
            // Fields are read in exactly the order Send writes them. Version and character are
            // read only to move the reader past them.
            r.ReadValueSafe(out byte version); r.ReadValueSafe(out byte kind); r.ReadValueSafe(out ulong player); r.ReadValueSafe(out ulong owner);
            r.ReadValueSafe(out byte character); r.ReadValueSafe(out byte value); r.ReadValueSafe(out uint rev);
            // Only kind 0 records are kept. The handler runs on message arrival, so callers poll
            // the returned list through Until.
            if (kind == 0) got.Add((player, owner, value, rev));
        });
        return got;
    }

    static void Send(NetworkManager m, string channel, ulong player, ulong owner, byte value, uint rev)
    {
        // 24 bytes is the exact record size: 1 + 1 + 8 + 8 + 1 + 1 + 4.
        using var w = new FastBufferWriter(24, Allocator.Temp);
        byte version = 1, kind = 0, character = 0;
        w.WriteValueSafe(ref version); w.WriteValueSafe(ref kind); w.WriteValueSafe(ref player); w.WriteValueSafe(ref owner);
        w.WriteValueSafe(ref character); w.WriteValueSafe(ref value); w.WriteValueSafe(ref rev);
        // Records go to the server id, so each one passes through the host's store rules before it
        // can be relayed.
        m.CustomMessagingManager.SendNamedMessage(channel, NetworkManager.ServerClientId, w);
    }

    static void Until(Func<bool> done)
    {
        // Allows at most 400 rounds of a 2 ms sleep plus one host step, giving the network time to
        // deliver. The final assert fails the test if the condition never came true.
        for (var i = 0; i < 400 && !done(); i++) { Thread.Sleep(2); Host.Step(); }
        Assert.True(done());
    }

    // Damage, fear, enemies, pick-ups, emotes, critical health and death drive the face; the corpse keeps it.
    [Fact]
    public void ReactionFaceFollowsPlayerEvents()
    {
        var round = Host.Start(1, NoBlink);
        var p = round.allPlayerScripts[0];
        var model = Host.Wear(p).Model();
        // Thirty steps let the face settle before the first event.
        Host.Step(30); Shows(model, PromeiaExpression.Neutral);
        p.DamagePlayer(10);
        // Still Hurt after 114 steps and Neutral after 36 more, so an ordinary hit's face ends
        // between step 114 and step 150.
        Host.Step(114); Shows(model, PromeiaExpression.Hurt);
        Host.Step(36); Shows(model, PromeiaExpression.Neutral);
        round.fearLevel = 1; Host.Step(30); Shows(model, PromeiaExpression.Frightened);
        round.fearLevel = 0; Host.Step(30); Shows(model, PromeiaExpression.Neutral);
        // A living enemy 3 m in front of the player turns the face Frightened.
        var enemy = EnemyAI.Create<EnemyAI>("Enemy", new Vector3(0, 0, 3));
        Host.Step(90); Shows(model, PromeiaExpression.Frightened);
        enemy.isEnemyDead = true; Host.Step(30); Shows(model, PromeiaExpression.Neutral);
        // A pick-up worth 100, and a 500-value object created with the flag false, both leave the
        // face Neutral.
        GrabbableObject.Create("Cheap", Vector3.zero, 100); p.BeginGrabObject();
        GrabbableObject.Create("Junk", Vector3.zero, 500, false); p.BeginGrabObject();
        Host.Step(30); Shows(model, PromeiaExpression.Neutral);
        // A single pick-up worth 150 gives Surprised.
        GrabbableObject.Create("Gold", Vector3.zero, 150); p.BeginGrabObject();
        Host.Step(30); Shows(model, PromeiaExpression.Surprised);
        // A second 150 pick-up gives VeryHappy, which holds for 204 steps and is gone 36 steps
        // later.
        GrabbableObject.Create("Ruby", Vector3.zero, 150); p.BeginGrabObject();
        Host.Step(204); Shows(model, PromeiaExpression.VeryHappy);
        Host.Step(36); Shows(model, PromeiaExpression.Neutral);
        // Emote 1 with empty hands shows Happy.
        p.DiscardHeldObject(); p.PerformEmote(default, 1);
        Host.Step(30); Shows(model, PromeiaExpression.Happy);
        // After 95 damage in total the face is still Hurt at 150 steps, past the point where the
        // first hit's face had ended.
        p.DamagePlayer(85); Host.Step(150); Shows(model, PromeiaExpression.Hurt);
        p.KillPlayer(Vector3.zero); Host.Step(2);
        // Dead holds the blink shape at 100, keeping the eyes shut.
        Shows(model, PromeiaExpression.Dead); Assert.Equal(100f, model.Weight("blink"));
        // The corpse has its own PromeiaDeathFace, and 30 steps later it still shows Dead with
        // closed eyes.
        var corpse = p.deadBody.GetComponentInChildren<PromeiaDeathFace>().gameObject;
        Host.Step(30);
        Shows(corpse, PromeiaExpression.Dead); Assert.Equal(100f, corpse.Weight("blink"));
    }

    // Sync: the owner's face reaches a client, a client's record shows on the host, foreign and stale records do not.
    [Fact]
    public void ExpressionsSyncThroughServerWithStoreRules()
    {
        var (host, bodies) = Serve(NoBlink);
        var client = Manager(host.Port);
        var got = Listen(client, Expressions);
        // Nothing is sent before the host's first broadcast for player 0 arrives, and that
        // record's rev becomes the baseline.
        Until(() => got.Any(r => r.Player == 0));
        var rev = got.First(r => r.Player == 0).Rev;
        // The first record names owner 1 for player 0. The second names the real owner but comes
        // from client 1. Neither may change player 0's face.
        Send(client, Expressions, 0, 1, (byte)PromeiaExpression.VeryHappy, 99);
        Send(client, Expressions, 0, 0, (byte)PromeiaExpression.VeryHappy, 99);
        // Client 1's own player with rev 1 is accepted and relayed, and Single proves the relay
        // happened exactly once.
        Send(client, Expressions, 1, 1, (byte)PromeiaExpression.Happy, 1);
        Until(() => got.Any(r => r.Player == 1));
        Assert.Equal((1ul, 1ul, (byte)PromeiaExpression.Happy, 1u), got.Single(r => r.Player == 1));
        Host.Step(30);
        Shows(bodies[1].Model(), PromeiaExpression.Happy);
        var before = got.Count(r => r.Player == 0);
        // Sixteen steps of .5 s give about 8 s of game time. Player 1's Happy has reverted to
        // Neutral by then, and the host has rebroadcast player 0 at least twice.
        for (var i = 0; i < 16; i++) { Thread.Sleep(2); Host.Step(1, .5f); }
        Shows(bodies[1].Model(), PromeiaExpression.Neutral);
        Assert.True(got.Count(r => r.Player == 0) >= before + 2);
        // Every record for player 0 still carries Neutral and the baseline rev, so the rev-99
        // records never entered the store.
        Assert.All(got.Where(r => r.Player == 0), r => Assert.Equal(((byte)PromeiaExpression.Neutral, rev), (r.Value, r.Rev)));
        bodies[0].controller.DamagePlayer(10);
        Until(() => got.Any(r => r.Player == 0 && r.Value == (byte)PromeiaExpression.Hurt));
        // A real change on the owner's side advances the rev by exactly one.
        Assert.Equal(rev + 1, got.Last(r => r.Player == 0).Rev);
    }

    // F6 flips the mask only when the player may act; cuffed pose (an arm without a target keeps its own), cloak and spark; actions and death release it.
    [Fact]
    public void F6TogglesCuffedPoseAndCloak()
    {
        var p = Host.Start().allPlayerScripts[0];
        var body = Host.Wear(p);
        var model = body.Model();
        var state = model.GetComponent<PromeiaOutfitState>();
        var pose = model.GetComponent<PromeiaCuffedPose>();
        var cloak = model.Renderer("Cloak");
        var flash = model.Renderer("Promeia White Flash Overlay");
        var hands = body.View().Renderer("Body");
        // The first arm loses its target, so the pose must leave that arm's own rotation alone.
        var free = pose.Arms[0];
        free.Target = null;
        // The cloak appears only once the cuffed blend passes .98. The white flash stays off while
        // the pose first blends in.
        for (var i = 0; i < 20; i++) { Host.Step(); Assert.Equal(pose.Blend > .98f, cloak.enabled); Assert.False(flash.enabled); }
        Assert.True(state.EffectiveCuffed && cloak.enabled);
        // The first-person hands are hidden while cuffed.
        Assert.False(hands.enabled);
        // One press sets mask 1. This uncuffs the pose, hides the cloak, shows the hands and
        // starts the flash.
        Keyboard.Press("f6"); Host.Step();
        Assert.Equal(1, state.AlternateMask);
        Assert.False(state.EffectiveCuffed || cloak.enabled);
        Assert.True(flash.enabled && hands.enabled);
        // The flash is gone within 20 steps.
        Host.Step(20); Assert.False(flash.enabled);
        // The free arm's rotation is taken while uncuffed, so it can be compared once the pose is
        // back.
        var uncuffed = free.Upper.localRotation;
        foreach (var block in new Action<bool>[] { b => p.isTypingChat = b, b => p.inTerminalMenu = b, b => p.quickMenuManager.isMenuOpen = b })
        {
            // A press is ignored while typing in chat, inside the terminal or with the quick menu
            // open. The block is cleared straight after each step.
            block(true); Keyboard.Press("f6"); Host.Step(); block(false);
            Assert.Equal(1, state.AlternateMask);
        }
        Keyboard.Press("f6");
        // Pressing again restores the cuffed pose. The cloak returns only after the blend has
        // risen again, and the flash runs again.
        Until(() => cloak.enabled);
        Assert.True(flash.enabled && pose.Blend > .98f);
        pose.enabled = false;
        // With the pose off for a moment, the free arm matches its uncuffed rotation, so the
        // cuffed pose never wrote to it.
        Assert.True(Quaternion.Angle(uncuffed, free.Upper.localRotation) < .1f);
        pose.enabled = true;
        Assert.Equal(0, state.AlternateMask);
        // Grabbing drops the blend to 0 at once and hides the cloak. The pose comes back within 45
        // steps.
        p.BeginGrabObject();
        Assert.Equal(0f, pose.Blend);
        Assert.False(state.EffectiveCuffed || cloak.enabled);
        Host.Step(45); Assert.True(state.EffectiveCuffed);
        // An emote uncuffs, and the pose stays off for as long as performingEmote is true.
        p.PerformEmote(default, 1);
        Assert.False(state.EffectiveCuffed);
        Host.Step(45); Assert.False(state.EffectiveCuffed);
        p.performingEmote = false; Host.Step(45); Assert.True(state.EffectiveCuffed);
        p.KillPlayer(Vector3.zero); Host.Step(2);
        // After death a press no longer changes the mask.
        Keyboard.Press("f6"); Host.Step(30);
        Assert.Equal(0, state.AlternateMask);
        var corpse = p.deadBody.GetComponentInChildren<PromeiaOutfitState>();
        // The corpse has its own state, marked Corpse, with no cuffed pose and no cloak.
        Assert.True(corpse.Corpse);
        Assert.False(corpse.EffectiveCuffed || corpse.gameObject.Renderer("Cloak").enabled);
    }

    // Network: snapshot on join, relay of owner masks only, refusal of a mask for another player, departed owner removed.
    [Fact]
    public void OutfitMasksSyncOnlyFromRealOwner()
    {
        var (host, bodies) = Serve();
        var states = bodies.Select(b => b.Model().GetComponent<PromeiaOutfitState>()).ToArray();
        // On the host, F6 changes only the host's own player, player 0.
        Keyboard.Press("f6"); Host.Step(2);
        Assert.Equal(new byte[] { 1, 0 }, states.Select(s => s.AlternateMask));
        var client = Manager(host.Port);
        var got = Listen(client, Outfits);
        Until(() => got.Count > 0);
        // A client joining after the change gets a snapshot of player 0's mask 1 at rev 1.
        Assert.Equal((0ul, 0ul, (byte)1, 1u), got[0]);
        Keyboard.Press("f6");
        Until(() => got.Count > 1);
        // A later toggle is relayed with rev 2.
        Assert.Equal((0ul, 0ul, (byte)0, 2u), got[1]);
        // Only the third record comes from the real owner of the player it names.
        Send(client, Outfits, 0, 1, 1, 50);
        Send(client, Outfits, 0, 0, 1, 50);
        Send(client, Outfits, 1, 1, 1, 1);
        Until(() => got.Count > 2);
        Host.Step(2);
        Assert.Equal((1ul, 1ul, (byte)1, 1u), got.Last());
        // Exactly three records arrived, so the two refused ones were never relayed.
        Assert.Equal(3, got.Count);
        Assert.Equal(new byte[] { 0, 1 }, states.Select(s => s.AlternateMask));
        // Mask 1 applied on the host uncuffs player 1 as well.
        Assert.False(states[1].EffectiveCuffed);
        client.Shutdown();
        // Waits until the host counts only itself, so the departed client's record has been
        // dropped.
        Until(() => host.ConnectedClientsIds.Count == 1);
        var late = Manager(host.Port);
        var snapshot = Listen(late, Outfits);
        Until(() => snapshot.Count > 0);
        Host.Step(5);
        // The late joiner's snapshot holds player 0's latest record only. Nothing remains for the
        // departed owner.
        Assert.Equal(new[] { (0ul, 0ul, (byte)0, 2u) }, snapshot);
    }
}
