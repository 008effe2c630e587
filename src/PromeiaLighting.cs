using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace PromeiaSuit
{
    /// <summary>
    /// Binds each Promeia body's lighting to its player, and the first-person view's lighting to
    /// that body's.
    /// </summary>
    public static class PromeiaLightingControl
    {
        private static readonly Dictionary<PlayerControllerB, PromeiaAdaptiveLighting> sources = new Dictionary<PlayerControllerB, PromeiaAdaptiveLighting>();
        private static readonly FieldInfo modelField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModel");
        private static readonly FieldInfo viewField = AccessTools.Field(typeof(BodyReplacementBase), "replacementViewModel");

        public static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "Awake"), postfix: new HarmonyMethod(typeof(PromeiaLightingControl), nameof(Created)));
        }

        /// <summary>
        /// The view model built during Awake follows the body at once; AttachView binds it again
        /// when the library assigns it.
        /// </summary>
        private static void Created(BodyReplacementBase __instance)
        {
            if (__instance is not PromeiaBody || !__instance.controller) return;
            var model = modelField.GetValue(__instance) as GameObject;
            var lighting = model ? model.GetComponent<PromeiaAdaptiveLighting>() : null;
            if (!lighting) return;
            lighting.Player = __instance.controller;
            sources[__instance.controller] = lighting;
            var view = viewField.GetValue(__instance) as GameObject;
            if (view) view.GetComponent<PromeiaAdaptiveLighting>()?.InheritContext(lighting);
        }

        public static void AttachView(GameObject playerObject, GameObject view)
        {
            var player = playerObject ? playerObject.GetComponent<PlayerControllerB>() : null;
            if (!player || !view || !sources.TryGetValue(player, out var source) || !source) return;
            view.GetComponent<PromeiaAdaptiveLighting>()?.InheritContext(source);
        }

        public static void Clear() { sources.Clear(); }
    }

    /// <summary>
    /// Pushes the body's lighting context into every renderer's property block: _PromeiaInside is
    /// 1 while the context's player is inside the facility, else 0. Copies follow a source's
    /// context instead of their own.
    /// </summary>
    [DefaultExecutionOrder(600)]
    public sealed class PromeiaAdaptiveLighting : MonoBehaviour
    {
        private static readonly int InsideId = Shader.PropertyToID("_PromeiaInside");
        [System.NonSerialized] public PlayerControllerB Player;
        private PromeiaAdaptiveLighting source;
        private Renderer[] renderers = new Renderer[0];
        private MaterialPropertyBlock block;

        private PlayerControllerB ContextPlayer => source && source != this ? source.ContextPlayer : Player;
        private bool Inside { get { var player = ContextPlayer; return player && player.isInsideFactory; } }

        public void Rebind() { renderers = GetComponentsInChildren<Renderer>(true); }
        public void InheritContext(PromeiaAdaptiveLighting source) { this.source = source; }

        public void Step()
        {
            if (block == null) block = new MaterialPropertyBlock();
            var inside = Inside ? 1f : 0f;
            foreach (var renderer in renderers)
            {
                // Renderers removed by the first-person conversion are skipped until Rebind.
                if (!renderer) continue;
                // The existing block is read first, so values set by other scripts are kept.
                renderer.GetPropertyBlock(block);
                block.SetFloat(InsideId, inside);
                renderer.SetPropertyBlock(block);
            }
        }

        private void Awake() { Rebind(); }
        private void LateUpdate() { Step(); }
    }
}
