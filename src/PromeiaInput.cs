/*
 * Declares a rebindable toggle key, a lantern that drives shader lighting values, and optional
 * emote detection. PromeiaLanternLight keeps its Unity Light from lighting anything and writes the
 * light's position, range and colour into per-slot property blocks of each receiver renderer.
 * PromeiaOptionalEmotes searches loaded plugins once for emote types by name and compiles
 * delegates that test whether a component is emoting. A Binding then finds the matching
 * controllers on the actor or model and reports whether an emote is active.
 */
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using LethalCompanyInputUtils.Api;
using System;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PromeiaSuit
{
    // Rebindable key for the cuffed pose / cloak toggle, registered through
    // LethalCompanyInputUtils.
    public sealed class PromeiaInput : LcInputActions
    {
        /// <summary>
        /// Default binding is F6 on the keyboard; players can rebind it through
        /// LethalCompanyInputUtils.
        /// </summary>
        [InputAction("ToggleCuffsCloak", "<Keyboard>/f6", null, Name = "Cuffed pose / cloak")]
        public InputAction Toggle { get; set; }
    }

    // Feeds a lantern light's position and colour to the receiving renderers'
    // materials through property blocks; the Unity light itself lights nothing.
    [DefaultExecutionOrder(650)]
    public sealed class PromeiaLanternLight : MonoBehaviour
    {
        static readonly int PositionId = Shader.PropertyToID("_PromeiaLanternLightPositionWS");
        static readonly int ColorId = Shader.PropertyToID("_PromeiaLanternLightColor");
        public Light Source;
        /// <summary>
        /// When set, this lantern forwards that lantern's position and colour, and its own Light
        /// stays disabled.
        /// </summary>
        [NonSerialized] public PromeiaLanternLight SourceState;
        /// <summary>
        /// Each material slot of each receiver gets its own property block in Step.
        /// </summary>
        public Renderer[] Receivers = new Renderer[0];

        struct Draw { public Renderer Renderer; public int Slot; }
        readonly System.Collections.Generic.List<Draw> draws = new System.Collections.Generic.List<Draw>();
        readonly System.Collections.Generic.List<Material> materials = new System.Collections.Generic.List<Material>();
        MaterialPropertyBlock block;
        bool ready;

        public Vector4 Position
        {
            get
            {
                if (SourceState) return SourceState.Position;
                if (!Source) return Vector4.zero;
                Vector3 p = Source.transform.position;
                // w carries the light range clamped to 0.01–0.6, packed with the world position
                // into one vector property.
                return new Vector4(p.x, p.y, p.z, Mathf.Clamp(Source.range, .01f, .6f));
            }
        }

        public Color LightColor
        {
            get
            {
                // A forwarded source that is disabled or inactive reads as black, so the receivers
                // go dark with it.
                if (SourceState) return SourceState.enabled && SourceState.gameObject.activeInHierarchy ? SourceState.LightColor : Color.black;
                if (!Source) return Color.black;
                // Colour is converted to linear space and scaled by intensity clamped to 0–1, so a
                // Light with intensity 3 contributes the same as intensity 1.
                return Source.color.linear * Mathf.Clamp(Source.intensity, 0f, 1f);
            }
        }

        void Initialize()
        {
            if (ready) return;
            // Receivers and their material counts are read once; Rebind must be called after they
            // change.
            ready = true;
            if (block == null) block = new MaterialPropertyBlock();
            foreach (var renderer in Receivers)
            {
                if (!renderer) continue;
                materials.Clear();
                // The shared list is cleared and refilled for each receiver, and only its count is
                // used to make one draw entry per slot.
                renderer.GetSharedMaterials(materials);
                for (int i = 0; i < materials.Count; i++)
                    draws.Add(new Draw { Renderer = renderer, Slot = i });
            }
        }

        public void Rebind()
        {
            ready = false;
            draws.Clear();
            Step();
        }

        // Update before Unity fills any downstream draw batch in LateUpdate.
        public void Step()
        {
            Initialize();
            if (Source)
            {
                // The Light is neutralised: it culls every layer, casts no shadows and adds no
                // bounce, so all of its effect comes from the shader properties below.
                Source.cullingMask = 0;
                Source.shadows = LightShadows.None;
                Source.bounceIntensity = 0f;
                Source.enabled = !SourceState && enabled && gameObject.activeInHierarchy;
            }
            Vector4 position = Position;
            Color color = LightColor;
            // A disabled or inactive lantern writes black instead of skipping, which overwrites
            // any colour left in the receivers' blocks.
            if (!enabled || !gameObject.activeInHierarchy) color = Color.black;
            foreach (Draw draw in draws)
            {
                if (!draw.Renderer) continue;
                // Reading the slot's existing block first keeps other properties set on that slot.
                draw.Renderer.GetPropertyBlock(block, draw.Slot);
                block.SetVector(PositionId, position);
                block.SetColor(ColorId, color);
                draw.Renderer.SetPropertyBlock(block, draw.Slot);
            }
        }

        void OnEnable() { Step(); }
        void LateUpdate() { Step(); }
        void OnDisable()
        {
            // The Light is switched off before Step writes black to every receiver.
            if (Source) Source.enabled = false;
            Step();
        }
    }

    // Detects emotes from optional emote mods through reflection, so the suit
    // stays loadable when neither of them is installed.
    public static class PromeiaOptionalEmotes
    {
        sealed class Adapter { public Type Type; public Func<Component, bool> Active; }

        /// <summary>
        /// Stay null when the matching type or member is not found in any plugin assembly; a later
        /// match replaces an earlier one.
        /// </summary>
        static Adapter tme, tmeMasked, custom;
        static bool initialized;

        static void Initialize()
        {
            if (initialized) return;
            // Set before scanning, so discovery runs only once even if it throws partway through.
            initialized = true;
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                var plugin = info?.Instance;
                if (!plugin) continue;
                try
                {
                    Assembly assembly = plugin.GetType().Assembly;
                    Type type = assembly.GetType("TooManyEmotes.EmoteControllerPlayer");
                    if (type != null)
                    {
                        var method = type.GetMethod("IsPerformingCustomEmote", Type.EmptyTypes);
                        if (method != null)
                        {
                            // The compiled delegate casts the Component to the found type and
                            // calls its parameterless IsPerformingCustomEmote, avoiding per-call
                            // reflection.
                            var c = Expression.Parameter(typeof(Component));
                            tme = new Adapter { Type = type,
                                Active = Expression.Lambda<Func<Component, bool>>(
                                    Expression.Call(Expression.Convert(c, type), method), c).Compile() };
                        }
                    }
                    type = assembly.GetType("TooManyEmotes.EmoteControllerMaskedEnemy");
                    if (type != null)
                    {
                        var method = type.GetMethod("IsPerformingCustomEmote", Type.EmptyTypes);
                        if (method != null)
                        {
                            var c = Expression.Parameter(typeof(Component));
                            tmeMasked = new Adapter { Type = type,
                                Active = Expression.Lambda<Func<Component, bool>>(
                                    Expression.Call(Expression.Convert(c, type), method), c).Compile() };
                        }
                    }
                    // The null-conditional guard means a missing BoneMapper type simply leaves
                    // custom null.
                    type = assembly.GetType("BoneMapper");
                    var clipField = type?.GetField("currentClip");
                    if (clipField != null)
                    {
                        var c = Expression.Parameter(typeof(Component));
                        // For BoneMapper, any non-null currentClip counts as an active emote.
                        custom = new Adapter { Type = type,
                            Active = Expression.Lambda<Func<Component, bool>>(
                                Expression.NotEqual(Expression.Field(Expression.Convert(c, type), clipField),
                                    Expression.Constant(null, clipField.FieldType)), c).Compile() };
                    }
                }
                catch (Exception exception)
                {
                    // New mod versions may remove helpers; the unused adapter
                    // stays null and PromeiaSuit keeps its supported model path.
                    Debug.LogWarning("[ZZZ Promeia] Skipping unavailable optional emote API: " + exception.Message);
                }
            }
        }

        static Binding SafeBind(Component actor, GameObject model)
        {
            try { Initialize(); }
            catch (Exception exception)
            {
                // A discovery failure must never retain stale delegates or prevent
                // the model from binding.
                tme = tmeMasked = custom = null;
                Debug.LogWarning("[ZZZ Promeia] Optional emote discovery could not finish; model remains enabled: " + exception.Message);
            }
            return new Binding(actor, model);
        }

        public static Binding Bind(GameNetcodeStuff.PlayerControllerB player, GameObject model)
        {
            return SafeBind(player, model);
        }

        public static Binding BindActor(Component actor, GameObject model)
        {
            return SafeBind(actor, model);
        }

        public sealed class Binding
        {
            readonly Component player;
            readonly GameObject model;
            readonly Adapter actorAdapter;
            Component actorController, customController;
            float nextResolve;
            bool failed;
            internal Binding(Component actor, GameObject modelRoot)
            {
                player = actor;
                model = modelRoot;
                // Masked enemies use the masked-enemy adapter and every other actor uses the
                // player one. The choice is fixed when the binding is created.
                actorAdapter = actor is MaskedPlayerEnemy ? tmeMasked : tme;
            }

            // True while the actor performs an emote from an optional framework,
            // and always once an adapter has failed.
            public bool Active()
            {
                if (failed) return true;
                try
                {
                    // nextResolve starts at zero, so the first call looks up the controllers
                    // immediately.
                    if (Time.unscaledTime >= nextResolve)
                    {
                        // Controllers may be added late; resolve missing ones
                        // again at most once per second.
                        nextResolve = Time.unscaledTime + 1f;
                        if (!actorController && actorAdapter != null && player)
                            actorController = player.GetComponentInChildren(actorAdapter.Type, true);
                        if (!customController && custom != null)
                        {
                            // The custom controller is searched on the actor first and then on the
                            // model root.
                            if (player) customController = player.GetComponentInChildren(custom.Type, true);
                            if (!customController && model) customController = model.GetComponentInChildren(custom.Type, true);
                        }
                    }
                    // actorController can only have been found when actorAdapter is non-null, so
                    // the delegate call is guarded by the controller check.
                    return actorController && actorAdapter.Active(actorController)
                        || customController && custom.Active(customController);
                }
                catch (Exception exception)
                {
                    // An incompatible mod version disables the adapter for this
                    // body and reports it as emoting from then on.
                    failed = true;
                    Debug.LogError("[ZZZ Promeia] Optional emote adapter failed: " + exception);
                    return true;
                }
            }
        }
    }
}
