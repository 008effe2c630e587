/*
 * Loads the suit's embedded asset bundle and registers its model with the model replacement API,
 * and drives the replaced model's face. Awake binds the config entries first, because patches and
 * components read them through the static fields. It then installs every Harmony patch and starts
 * the Load coroutine. Load must fill Models before registering a suit, because PromeiaBody pulls
 * its prefab from that dictionary. Each replacement model gets PromeiaFace (mouth, blinks, eyes)
 * and the other per-model components. PromeiaTrackingPatch wraps the API's avatar update so that
 * those components prepare before the bone pose is copied and align after it.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;

namespace PromeiaSuit
{
    [BepInPlugin("GarneNex.ZZZ.Promeia", "ZZZ Promeia", "1.0.0")]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rune580.LethalCompanyInputUtils", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static config handles shared with the patches and components; they stay null until Awake
        /// has run.
        /// </summary>
        internal static ConfigEntry<bool> Eyes;
        internal static ConfigEntry<bool> Mouth, Blink, HeadTracking;
        internal static ConfigEntry<float> TalkingPlayersRange;
        internal static ConfigEntry<float> EnemiesRange;
        internal static ConfigEntry<float> ItemsRange;
        internal static ConfigEntry<float> SpeechPauseHold;
        internal static ConfigEntry<float> VoiceGain;
        internal static AssetBundle Bundle;
        internal static Stream Resource;
        internal static readonly Dictionary<string, GameObject> Models = new Dictionary<string, GameObject>();
        /// <summary>
        /// Ids, Names and the local types array in Load are read at the same index, so they must
        /// stay the same length and order.
        /// </summary>
        internal static readonly string[] Ids = { "Promeia" };
        internal static readonly string[] Names = { "Promeia" };

        private Harmony harmony;

        void Awake()
        {
            Eyes = Config.Bind("Face", "EyeTracking", true,
                "Look toward the current attention target.");
            Mouth = Config.Bind("Face", "AudioReactiveMouth", true,
                "Move the mouth using player voice amplitude.");
            Blink = Config.Bind("Face", "Blinking", true,
                "Blink at natural randomized intervals.");
            HeadTracking = Config.Bind("Face", "HeadTracking", true,
                "Look toward nearby speaking players, enemies, and items.");
            // Gain is limited to 1 through 60; PromeiaFace multiplies raw voice amplitude by it
            // before clamping to 0..1.
            VoiceGain = Config.Bind("Face", "VoiceGain", 18f,
                new ConfigDescription("Voice amplitude multiplier.",
                    new AcceptableValueRange<float>(1f, 60f)));
            TalkingPlayersRange = Config.Bind("Attention", "TalkingPlayersRange", 8f);
            EnemiesRange = Config.Bind("Attention", "EnemiesRange", 6f);
            ItemsRange = Config.Bind("Attention", "ItemsRange", 3f);
            SpeechPauseHold = Config.Bind("Attention", "SpeechPauseHold", 1.2f);
            // Outfit config is bound before the patches below are installed.
            PromeiaOutfitControl.Configure(Config);
            harmony = new Harmony("GarneNex.ZZZ.Promeia");
            MaskedAppearanceCompatibility.Install(harmony);
            PromeiaOutfitControl.Install(harmony);
            PromeiaSuitAvailability.Install(harmony);
            PromeiaTrackingPatch.Install(harmony);
            PromeiaFirstPersonPatch.Install(harmony);
            PromeiaLightingControl.Install(harmony);
            PromeiaExpressionEvents.Install(harmony);
            // Loading runs as a coroutine so the bundle and prefab reads can be awaited across
            // frames.
            StartCoroutine(Load());
        }

        IEnumerator Load()
        {
            // A null stream means the resource is absent from the assembly; nothing is registered
            // in that case.
            Resource = typeof(Plugin).Assembly.GetManifestResourceStream("PromeiaSuit.promeiasuits");
            if (Resource == null)
            {
                Logger.LogError("Missing embedded Promeia models. Reinstall PromeiaSuit.dll.");
                yield break;
            }
            var load = AssetBundle.LoadFromStreamAsync(Resource);
            yield return load;
            Bundle = load.assetBundle;
            if (!Bundle)
            {
                Logger.LogError("Promeia asset bundle failed to load.");
                yield break;
            }
            var types = new[] { typeof(Promeia) };
            // Registration happens only after the prefab is stored in Models and its first-person
            // mesh is primed. A missing prefab ends the whole loop, so later ids are not
            // registered either.
            for (var i = 0; i < Ids.Length; i++)
            {
                var asset = Bundle.LoadAssetAsync<GameObject>("Promeia_" + Ids[i]);
                yield return asset;
                var prefab = asset.asset as GameObject;
                if (!prefab)
                {
                    Logger.LogError("Missing model " + Ids[i]);
                    yield break;
                }
                Models[Ids[i]] = prefab;
                yield return PromeiaFirstPersonMesh.PrimeIncremental(prefab);
                ModelReplacementAPI.RegisterSuitModelReplacement(Names[i], types[i]);
                yield return null;
            }
            Logger.LogInfo("Promeia assets loaded and registered; gameplay verification still required.");
        }

        private void Update()
        {
            PromeiaExpressionNetwork.Tick();
            PromeiaOutfitControl.Tick();
        }

        /// <summary>
        /// Harmony patches are removed before the static caches are cleared, so patched methods
        /// stop reaching the shared state being emptied.
        /// </summary>
        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            PromeiaOutfitControl.Clear();
            PromeiaLightingControl.Clear();
            PromeiaExpressionNetwork.Clear();
            PromeiaReactionFace.Clear();
            PromeiaFirstPersonMesh.Clear();
            PromeiaRuntimeMembers.Clear();
            PromeiaVoiceActivity.Clear();
            PromeiaAttention.ClearSceneCache();
            PromeiaSceneCache.Clear();
            Models.Clear();
        }
    }

    /// <summary>
    /// Base replacement that returns the preloaded prefab for AssetId. It throws
    /// KeyNotFoundException if Load has not stored that id yet.
    /// </summary>
    public abstract class PromeiaBody : BodyReplacementBase
    {
        protected abstract string AssetId { get; }
        public string CharacterId => AssetId;
        protected override GameObject LoadAssetsAndReturnModel() { return Plugin.Models[AssetId]; }
        protected override void AddModelScripts()
        {
            NaturalEyeSockets.Ensure(replacementModel);
            replacementModel.GetComponentInChildren<Animator>().enabled = false;
            var motion = replacementModel.GetComponent<PromeiaSecondaryMotion>();
            // Secondary motion is forced visible only for the locally owned player's model.
            if (motion) motion.ForceVisible = controller && controller.IsOwner;
            replacementModel.AddComponent<PromeiaHeadTracking>().Player = controller;
            replacementModel.AddComponent<PromeiaFace>().Player = controller;
            replacementModel.AddComponent<PromeiaToonFrame>();
            replacementModel.AddComponent<PromeiaReactionFace>().Initialize(this, controller, CharacterId);
        }
    }
    public class Promeia : PromeiaBody { protected override string AssetId => "Promeia"; }

    /// <summary>
    /// Execution order 250 makes this LateUpdate run after scripts with a lower order, including
    /// default-order ones.
    /// </summary>
    [DefaultExecutionOrder(250)]
    public class PromeiaFace : MonoBehaviour
    {
        public PlayerControllerB Player;
        private SkinnedMeshRenderer[] faces;
        /// <summary>
        /// One row per face renderer: slot 0 is "blink", slot 1 "speech_open", slot 2
        /// "speech_round". An entry of -1 means that mesh lacks the shape.
        /// </summary>
        private int[][] indices;
        private PromeiaHeadTracking tracking;
        private Transform[] eyes;
        private Quaternion[] bases;
        private Transform head;
        private Quaternion headFrame;
        /// <summary>
        /// blinkStart starts at -10 so the blink curve is zero until the first scheduled blink.
        /// </summary>
        private float openness, blinkStart = -10f, x, y;
        private float nextBlink, nextResolve;
        private object voice;

        internal static object Read(object instance, string name) =>
            PromeiaRuntimeMembers.Read(instance, name);

        private void Start()
        {
            // Only non-ink meshes that have a "blink" shape count as faces; the other two shapes
            // may still be missing on them.
            faces = GetComponentsInChildren<SkinnedMeshRenderer>()
                .Where(r => r.sharedMesh && !PromeiaInkOutline.IsInk(r)
                    && r.sharedMesh.GetBlendShapeIndex("blink") >= 0).ToArray();
            indices = faces.Select(r => new[]
            {
                r.sharedMesh.GetBlendShapeIndex("blink"),
                r.sharedMesh.GetBlendShapeIndex("speech_open"),
                r.sharedMesh.GetBlendShapeIndex("speech_round")
            }).ToArray();
            tracking = GetComponent<PromeiaHeadTracking>();
            var animator = GetComponentInChildren<Animator>();
            eyes = new[] { animator.GetBoneTransform(HumanBodyBones.LeftEye), animator.GetBoneTransform(HumanBodyBones.RightEye) };
            bases = eyes.Select(t => t ? t.localRotation : Quaternion.identity).ToArray();
            head = animator.GetBoneTransform(HumanBodyBones.Head);
            // Captures the offset from the head bone to the model root at the start pose. Later,
            // head.rotation * headFrame follows the head while matching the root's axes.
            headFrame = Quaternion.Inverse(head.rotation) * transform.rotation;
            // This is the integer overload, so the first blink comes 2, 3 or 4 seconds after
            // Start.
            nextBlink = Time.time + Random.Range(2, 5);
        }

        /// <summary>
        /// Writes one shape slot on every face renderer. Destroyed renderers and meshes lacking
        /// that shape are skipped.
        /// </summary>
        private void Weight(int slot, float value)
        {
            for (var i = 0; i < faces.Length; i++)
                if (faces[i] && indices[i][slot] >= 0)
                    faces[i].SetBlendShapeWeight(indices[i][slot], value);
        }

        /// <summary>
        /// Tries the player's own voice state fields first, then the voice module's FindPlayer by
        /// name. The local name is used for the owner and the player's voice name for others. Any
        /// failure in the lookup yields null, which leaves the mouth closed.
        /// </summary>
        internal static object ResolveVoice(PlayerControllerB player)
        {
            var voice = Read(player, "voicePlayerState")
                ?? Read(Read(player, "currentVoiceChatIngameSettings"), "_playerState");
            if (voice != null) return voice;
            var module = Read(StartOfRound.Instance, "voiceChatModule");
            if (module == null) return null;
            var name = (player.IsOwner ? Read(module, "LocalPlayerName") : Read(player, "voicePlayerName")) as string;
            if (string.IsNullOrEmpty(name)) return null;
            try { return PromeiaRuntimeMembers.CallString(module, "FindPlayer", name); }
            catch { return null; }
        }

        private void LateUpdate()
        {
            // faces is null until Start has run.
            if (!Player || faces == null) return;
            var targetOpenness = 0f;
            if (Plugin.Mouth.Value && !Player.isPlayerDead)
            {
                // The voice state is re-resolved at most once per unscaled second instead of every
                // frame.
                if (Time.unscaledTime >= nextResolve)
                {
                    nextResolve = Time.unscaledTime + 1f;
                    voice = ResolveVoice(Player);
                }
                // The mouth opens only while speaking with a finite amplitude. For example,
                // amplitude 0.03 at gain 18 gives an openness target of 0.54.
                if (PromeiaRuntimeMembers.TryRead<bool>(voice, "IsSpeaking", out var speaking) && speaking
                    && PromeiaRuntimeMembers.TryRead<float>(voice, "Amplitude", out var amplitude)
                    && !float.IsNaN(amplitude) && !float.IsInfinity(amplitude))
                    targetOpenness = Mathf.Clamp01(amplitude * Plugin.VoiceGain.Value);
            }
            // Frame-rate independent easing with delta time capped at 0.1 s. Opening uses rate 24
            // and closing uses 12. At 60 fps that closes about 33% of the gap per frame when
            // opening and about 18% when closing.
            openness = Mathf.Lerp(openness, targetOpenness, 1f - Mathf.Exp(-Mathf.Min(Time.deltaTime, .1f) * (targetOpenness > openness ? 24 : 12)));
            Weight(1, openness * 85f);
            // The round shape peaks at openness 0.5 (weight 7.5) and is zero when the mouth is
            // shut or fully open.
            Weight(2, openness * (1 - openness) * 30f);
            if (Time.time >= nextBlink)
            {
                blinkStart = Time.time;
                nextBlink = Time.time + Random.Range(2.5f, 6f);
            }
            var blink = Time.time - blinkStart;
            // The blink is a half sine over 0.18 s, reaching full weight 100 at 0.09 s.
            Weight(0, Plugin.Blink.Value && !Player.isPlayerDead && blink >= 0f && blink < .18f
                ? Mathf.Sin(blink / .18f * Mathf.PI) * 100f : 0f);
            var targetX = 0f;
            var targetY = 0f;
            // Without an attention target both targets stay 0, so the eyes ease back to centre.
            if (Plugin.Eyes.Value && !Player.isPlayerDead)
            {
                var direction = tracking && tracking.HasAttentionTarget
                    ? tracking.AttentionDirection
                    : head.rotation * headFrame * Vector3.forward;
                if (tracking && tracking.HasAttentionTarget)
                {
                    var headRotation = tracking && tracking.Ready
                        ? Quaternion.LookRotation(tracking.LookForward,
                            tracking.LookUp)
                        : head.rotation * headFrame;
                    // The look direction is moved into head space before conversion to the eye
                    // offset. The tracker's own look frame is used once it reports Ready.
                    var target = NaturalEyeMath.Target(
                        Quaternion.Inverse(headRotation) * direction);
                    targetX = target.x;
                    targetY = target.y;
                }
            }
            var smoothed = NaturalEyeMath.Smooth(new Vector2(x, y),
                new Vector2(targetX, targetY), Time.deltaTime);
            x = smoothed.x;
            y = smoothed.y;
            // Eyes are always rotated, even when disabled or dead, so a zero offset returns them
            // to their rest pose.
            var reference = tracking && tracking.Ready
                ? Quaternion.LookRotation(tracking.LookForward,
                    tracking.LookUp)
                : head.rotation * headFrame;
            for (var i = 0; i < eyes.Length; i++)
                if (eyes[i])
                    NaturalEyeMath.Apply(eyes[i], bases[i],
                        reference * Vector3.forward,
                        reference * Vector3.up, new Vector2(x, y));
        }
    }

    /// <summary>
    /// Wraps the replacement API's per-frame model update. Parts must be prepared before the pose
    /// is copied, then aligned and head-tracked after it.
    /// </summary>
    public static class PromeiaTrackingPatch
    {
        public static void Install(Harmony harmony)
        {
            var avatarUpdate = AccessTools.Method(
                typeof(ModelReplacement.AvatarBodyUpdater.AvatarUpdater),
                "UpdateModel");
            // If the API's method cannot be found, no patch is applied and tracking, alignment and
            // pose preparation are skipped.
            if (avatarUpdate != null)
                harmony.Patch(avatarUpdate,
                    new HarmonyMethod(typeof(PromeiaTrackingPatch), nameof(Before)),
                    new HarmonyMethod(typeof(PromeiaTrackingPatch), nameof(After)));
        }

        /// <summary>
        /// Harmony fills the triple-underscore parameters from the patched instance's private
        /// fields. The name prefix limits the work to this suit's models.
        /// </summary>
        static void Before(GameObject ___replacement)
        {
            if (!___replacement || !___replacement.name.StartsWith("Promeia_",
                    System.StringComparison.Ordinal)) return;
            ___replacement.GetComponent<PromeiaCuffedPose>()?.Prepare();
            ___replacement.GetComponent<PromeiaSecondaryMotion>()?.PrepareForAvatarPose();
            ___replacement.GetComponent<PromeiaHeadTracking>()?.PrepareForAvatarPose();
        }

        /// <summary>
        /// Foot and hand alignment components are added on first use. Head tracking steps after
        /// them, so it works on the aligned pose.
        /// </summary>
        static void After(GameObject ___replacement, SkinnedMeshRenderer ___playerModelRenderer)
        {
            if (!___replacement || !___replacement.name.StartsWith("Promeia_",
                    System.StringComparison.Ordinal)) return;
            (___replacement.GetComponent<PromeiaFootAlignment>()
                ?? ___replacement.AddComponent<PromeiaFootAlignment>())
                .Align(___playerModelRenderer);
            (___replacement.GetComponent<PromeiaHandAlignment>()
                ?? ___replacement.AddComponent<PromeiaHandAlignment>())
                .Align(___playerModelRenderer);
            ___replacement.GetComponent<PromeiaHeadTracking>()?.Step();
        }
    }
}
