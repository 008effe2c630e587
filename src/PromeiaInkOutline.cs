/*
 * Keeps every ink outline renderer matched to the skinned renderer on its parent. Pairs are
 * collected once, from renderers whose names start with Prefix and whose parent holds a
 * SkinnedMeshRenderer. Each LateUpdate, at a late execution order, copies enabled state, layer,
 * mesh and local bounds, writing only values that changed. Blend-shape weights are copied when the
 * ink is enabled and either renderer is visible, or when Step is called with forceShapes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PromeiaSuit
{
    // Mirror each source renderer's visibility, layer, mesh, bounds and
    // blend-shape weights onto its ink outline child, late in LateUpdate.
    // Blend shapes are copied only while either renderer is visible.
    [DefaultExecutionOrder(1000)]
    public sealed class PromeiaInkOutline : MonoBehaviour
    {
        public const string Prefix = "Promeia Ink ";
        bool initialized;

        public static bool IsInk(SkinnedMeshRenderer r)
            => r && r.name.StartsWith(Prefix, System.StringComparison.Ordinal);

        public void Initialize()
        {
            if (initialized) return;
            // Set before the scan so repeated calls never add pairs twice; ink renderers created
            // after the first call are not paired.
            initialized = true;
            foreach (var ink in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!IsInk(ink) || !ink.transform.parent) continue;
                var source = ink.transform.parent.GetComponent<SkinnedMeshRenderer>();
                if (source) pairs.Add(new Pair { Source = source, Ink = ink });
            }
        }

        public void Step(bool forceShapes = false)
        {
            Initialize();
            foreach (var pair in pairs)
            {
                if (!pair.Source || !pair.Ink) continue;
                var source = pair.Source;
                var ink = pair.Ink;
                // A source that draws only shadows counts as hidden, so its ink is disabled too.
                bool shown = source.enabled && source.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
                if (ink.enabled != shown) ink.enabled = shown;
                int layer = source.gameObject.layer;
                if (ink.gameObject.layer != layer) ink.gameObject.layer = layer;
                // A mesh swap reassigns the ink mesh and recounts blend shapes; a null mesh gives
                // zero shapes and skips the copy loop.
                if (pair.Mesh != source.sharedMesh)
                {
                    pair.Mesh = source.sharedMesh;
                    ink.sharedMesh = pair.Mesh;
                    pair.Shapes = pair.Mesh ? pair.Mesh.blendShapeCount : 0;
                }
                Bounds bounds = source.localBounds;
                if (pair.Bounds != bounds)
                {
                    pair.Bounds = bounds;
                    ink.localBounds = bounds;
                }
                // Reads as: skip when the ink is disabled, or when shapes aren't forced and
                // neither renderer is visible.
                if (!ink.enabled || !forceShapes && !source.isVisible && !ink.isVisible) continue;
                // Indices follow the source mesh, which the ink now shares, so each index names
                // the same shape on both.
                for (int i = 0; i < pair.Shapes; i++)
                {
                    float weight = source.GetBlendShapeWeight(i);
                    // Weights are written only when they differ, which avoids redundant
                    // blend-shape updates.
                    if (ink.GetBlendShapeWeight(i) != weight) ink.SetBlendShapeWeight(i, weight);
                }
            }
        }

        void Awake() { Initialize(); }

        void LateUpdate() { Step(); }

        /// <summary>
        /// Counts the pairs after making sure the scan has run.
        /// </summary>
        public int RendererPairs { get { Initialize(); return pairs.Count; } }

        sealed class Pair
        {
            public SkinnedMeshRenderer Source, Ink;
            public Mesh Mesh;
            public int Shapes;
            public Bounds Bounds;
        }
        readonly List<Pair> pairs = new List<Pair>();
    }
}
