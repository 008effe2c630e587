/*
 * Copies the pose of a source model onto a copy of it: every LateUpdate, and when enabled, it
 * copies the local position and rotation of paired bones and the blend shape weights of paired
 * renderers. Initialize pairs each bone on the path from a source deform bone up to the source
 * root with a same-named transform here. It pairs renderers by name and identical shared mesh,
 * skipping ink outline renderers. The execution order of 500 makes the copy run after scripts with
 * a lower order in the same frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PromeiaSuit
{
    [DefaultExecutionOrder(500)]
    public class PromeiaShadowPose : MonoBehaviour
    {
        private Transform[] sourceBones;
        private Transform[] targetBones;
        private SkinnedMeshRenderer[] sourceFaces;
        private SkinnedMeshRenderer[] targetFaces;
        private int[] shapeCounts;

        public int CopiedBones => sourceBones == null ? 0 : sourceBones.Length;

        public void Initialize(GameObject source)
        {
            GetComponent<PromeiaAdaptiveLighting>()?.InheritContext(source.GetComponent<PromeiaAdaptiveLighting>());
            var local = new Dictionary<string, Transform>();
            // When names repeat, the first transform in hierarchy order wins.
            foreach (var transform in GetComponentsInChildren<Transform>(true))
                if (!local.ContainsKey(transform.name)) local.Add(transform.name, transform);

            var sourceList = new List<Transform>();
            var targetList = new List<Transform>();
            var seen = new HashSet<Transform>();
            foreach (var renderer in source.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (var deform in renderer.bones)
                    for (var bone = deform;
                        bone && bone != source.transform;
                        bone = bone.parent)
                    {
                        // A bone already seen means its ancestors were handled too, so the walk
                        // stops here.
                        if (!seen.Add(bone)) break;
                        // An unmatched bone is skipped, but the walk still goes on to its parent.
                        if (!local.TryGetValue(bone.name, out var target)) continue;
                        sourceList.Add(bone);
                        targetList.Add(target);
                    }
            sourceBones = sourceList.ToArray();
            targetBones = targetList.ToArray();

            var renderers = new Dictionary<string, SkinnedMeshRenderer>();
            foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                renderers[renderer.name] = renderer;

            var sourceFaceList = new List<SkinnedMeshRenderer>();
            var targetFaceList = new List<SkinnedMeshRenderer>();
            foreach (var renderer in source
                .GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!renderer.sharedMesh || PromeiaInkOutline.IsInk(renderer)
                    || !renderers.TryGetValue(renderer.name, out var target)
                    || target.sharedMesh != renderer.sharedMesh) continue;
                sourceFaceList.Add(renderer);
                targetFaceList.Add(target);
            }
            sourceFaces = sourceFaceList.ToArray();
            targetFaces = targetFaceList.ToArray();
            shapeCounts = new int[sourceFaces.Length];
            for (var i = 0; i < shapeCounts.Length; i++)
                shapeCounts[i] = sourceFaces[i].sharedMesh.blendShapeCount;
            // Copies once right away so that the copy matches before its first LateUpdate.
            Step();
        }

        public void Step()
        {
            // AddComponent runs OnEnable before Initialize is called, so the arrays can still be
            // null here.
            if (sourceBones == null) return;
            for (var i = 0; i < sourceBones.Length; i++)
                if (sourceBones[i] && targetBones[i])
                {
                    // Only local values are copied; world poses match only where the parent chains
                    // match too.
                    targetBones[i].localPosition = sourceBones[i].localPosition;
                    targetBones[i].localRotation = sourceBones[i].localRotation;
                }
            if (sourceFaces == null) return;
            for (var i = 0; i < sourceFaces.Length; i++)
                if (sourceFaces[i] && targetFaces[i])
                    for (var shape = 0; shape < shapeCounts[i]; shape++)
                    {
                        var weight = sourceFaces[i].GetBlendShapeWeight(shape);
                        // A weight is written only when it differs from the copy's current value.
                        if (targetFaces[i].GetBlendShapeWeight(shape) != weight)
                            targetFaces[i].SetBlendShapeWeight(shape, weight);
                    }
        }

        private void LateUpdate() { Step(); }
        private void OnEnable() { Step(); }
    }
}
