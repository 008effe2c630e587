/*
 * Each frame, writes the forward axis of the "PromeiaGazeFrame" transform into the
 * "_GflFaceForward" shader vector of every non-ink skinned mesh. It runs at execution order 400,
 * after the face and rotation-grant updates.
 */
using System.Linq;
using UnityEngine;

namespace PromeiaSuit
{
    [DefaultExecutionOrder(400)]
    public class PromeiaToonFrame : MonoBehaviour
    {
        private static readonly int Forward = Shader.PropertyToID("_GflFaceForward");
        private Transform gaze;
        private SkinnedMeshRenderer[] renderers;
        private MaterialPropertyBlock block;
        public void Initialize()
        {
            // Setup runs once; block doubles as the initialized flag.
            if (block != null) return;
            gaze = GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "PromeiaGazeFrame");
            renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh != null && !PromeiaInkOutline.IsInk(r)).ToArray();
            block = new MaterialPropertyBlock();
        }
        public void Step()
        {
            Initialize();
            // Without a gaze transform nothing is written, and this check repeats every frame.
            if (!gaze) return;
            var forward = gaze.forward;
            var value = new Vector4(forward.x, forward.y, forward.z, 0f);
            foreach (var renderer in renderers)
            {
                // Reading the existing block first keeps the renderer's other per-renderer
                // properties.
                renderer.GetPropertyBlock(block);
                block.SetVector(Forward, value);
                renderer.SetPropertyBlock(block);
            }
        }
        private void LateUpdate() { Step(); }
    }
}
