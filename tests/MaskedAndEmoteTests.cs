/*
 * Checks how a worn Promeia outfit behaves on masked enemies and how it reacts to optional emote
 * mods. The Emoter controllers and BoneMapper declared here expose plain fields that the tests
 * flip directly. The plugin is loaded before any test runs. Each test then drives a round through
 * Host and checks cuffing, renderer visibility, bone following and expression weights.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace TooManyEmotes
{
    /// <summary>
    /// On is what IsPerformingCustomEmote reports. Broken makes the call throw instead, which lets
    /// a test reach the failing path.
    /// </summary>
    public abstract class Emoter : MonoBehaviour
    {
        public bool On, Broken;
        public bool IsPerformingCustomEmote() => Broken ? throw new InvalidOperationException("api") : On;
    }
    public class EmoteControllerPlayer : Emoter { }
    public class EmoteControllerMaskedEnemy : Emoter { }
}

/// <summary>
/// Declared outside any namespace. A masked enemy counts as emoting once a test sets currentClip to
/// a non-null value.
/// </summary>
public class BoneMapper : MonoBehaviour { public object currentClip; }

namespace PromeiaSuit.Tests
{
    [BepInPlugin("tests.emotes", "Emotes", "1.0.0")]
    public class EmotePlugin : BaseUnityPlugin
    {
        // The discovery is cached once per process, so the optional mod is loaded and discovered before any test runs.
        [ModuleInitializer]
        internal static void LoadFirst()
        {
            Chainloader.LoadPlugins(typeof(EmotePlugin).Assembly);
            PromeiaOptionalEmotes.BindActor(null, null);
        }
    }

    public class MaskedAndEmoteTests
    {
        // A masked Promeia mimic wears the model on its stock bones, cuffed idle, free while emoting or dead.
        [Fact]
        public void MaskedMimicWearsModel()
        {
            var round = Host.Start();
            var player = round.allPlayerScripts[0];
            Host.Wear(player);
            // The masked enemy copies the player who wears the outfit, so after two steps it
            // carries its own outfit model.
            var enemy = MaskedPlayerEnemy.Create(new Vector3(0, 0, 5), player);
            var emote = enemy.gameObject.AddComponent<TooManyEmotes.EmoteControllerMaskedEnemy>();
            Host.Step(2);
            var state = enemy.GetComponentInChildren<PromeiaOutfitState>();
            var model = state.gameObject;
            // The model hangs directly under the enemy, and the stock body renderer is hidden
            // while the model is worn.
            Assert.Same(enemy.transform, model.transform.parent);
            Assert.False(enemy.bodyRenderer.enabled);
            Assert.True(state.EffectiveCuffed);
            Assert.True(model.Renderer("Cloak").enabled);

            var head = model.GetComponentInChildren<Animator>().GetBoneTransform(HumanBodyBones.Head);
            // Turning the stock spine.004 bone 40 degrees about Y must turn the model's head by
            // the same amount within 0.5 degrees after one step.
            var stock = enemy.bodyRenderer.bones.First(b => b.name == "spine.004");
            var rest = head.rotation;
            var turn = Quaternion.Euler(0, 40, 0);
            stock.rotation = turn * stock.rotation;
            Host.Step();
            Assert.True(Quaternion.Angle(head.rotation, turn * rest) < .5f);

            emote.On = true;
            Host.Step();
            Assert.False(state.EffectiveCuffed);
            Assert.False(model.Renderer("Cloak").enabled);
            emote.On = false;
            Host.Step();
            Assert.True(state.EffectiveCuffed);
            enemy.isEnemyDead = true;
            Host.Step();
            Assert.False(state.EffectiveCuffed);

            // Switching to another suit destroys the model, so Unity's null check on it fails. The
            // stock renderer comes back and no PromeiaOutfitState remains.
            enemy.SetSuit(round.SuitID("Orange suit"));
            Host.Step();
            Assert.False(model);
            Assert.True(enemy.bodyRenderer.enabled);
            Assert.Null(enemy.GetComponentInChildren<PromeiaOutfitState>());
        }

        // An optional emote frees a player's and a masked body's outfit and makes the face dance; a player's controller on an enemy does not count.
        [Fact]
        public void OptionalEmoteCountsAsEmoting()
        {
            var player = Host.Start().allPlayerScripts[0];
            var emote = player.gameObject.AddComponent<TooManyEmotes.EmoteControllerPlayer>();
            var body = Host.Wear(player);
            var model = body.Model();
            var state = model.GetComponent<PromeiaOutfitState>();
            Host.Step(30);
            Assert.True(state.EffectiveCuffed);
            // While idle, the happy brow shape stays at 0, compared to two decimal places.
            Assert.Equal(0f, model.Weight("expr_happy_brows"), 2);

            emote.On = true;
            Host.Step(60);
            Assert.False(state.EffectiveCuffed);
            // Profile weights run from 0 to 1, and blendshape weights are 100 times larger: a
            // weight of 0.4 is expected as 40. Eye and mouth shapes are skipped here.
            foreach (var w in PromeiaExpressionProfiles.Weights(PromeiaExpression.Happy).Where(w => !w.Eyes && !w.Mouth))
                Assert.Equal(w.Weight * 100f, model.Weight(w.Shape), 0);

            var enemy = MaskedPlayerEnemy.Create(new Vector3(0, 0, 20), player);
            // A player controller on an enemy is turned on, yet the enemy stays cuffed after two
            // steps.
            enemy.gameObject.AddComponent<TooManyEmotes.EmoteControllerPlayer>().On = true;
            var mapper = enemy.gameObject.AddComponent<BoneMapper>();
            Host.Step(2);
            var masked = enemy.GetComponentInChildren<PromeiaOutfitState>();
            Assert.True(masked.EffectiveCuffed);
            mapper.currentClip = "dance";
            Host.Step();
            Assert.False(masked.EffectiveCuffed);
        }

        // A throwing emote adapter reports emoting from then on, even after the controller recovers.
        [Fact]
        public void FailingAdapterKeepsEmoting()
        {
            var player = Host.Start().allPlayerScripts[0];
            var emote = player.gameObject.AddComponent<TooManyEmotes.EmoteControllerPlayer>();
            var state = Host.Wear(player).Model().GetComponent<PromeiaOutfitState>();
            Host.Step(30);
            Assert.True(state.EffectiveCuffed);
            // One step with the call throwing is enough. Even after Broken is cleared and On stays
            // false, the outfit is still free 30 steps later.
            emote.Broken = true;
            Host.Step();
            emote.Broken = false;
            Host.Step(30);
            Assert.False(state.EffectiveCuffed);
        }
    }
}
