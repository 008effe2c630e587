/*
 * Copies part of a source bone's rotation onto another bone. The rotation is measured from each
 * bone's rest rotation, which Configure captures. Configure records rests, passes the same grants
 * to PromeiaSecondaryMotion and applies once. LateUpdate then reapplies the grants every frame at
 * execution order 275.
 */
using UnityEngine;

namespace PromeiaSuit
{
    [DefaultExecutionOrder(275)]
    public sealed class PromeiaSourceRotationGrant : MonoBehaviour
    {
        [System.Serializable]
        public sealed class Grant
        {
            public Transform Bone;
            public Transform Source;
            public float Weight = 1f;
            public Quaternion RestRotation = Quaternion.identity;
            public Quaternion SourceRestRotation = Quaternion.identity;
        }

        public Grant[] grants = new Grant[0];

        public void Configure(Grant[] source)
        {
            // A null argument becomes an empty array, so Apply and secondary motion always get an
            // array.
            grants = source ?? new Grant[0];
            foreach (var entry in grants)
                if (entry != null && entry.Bone && entry.Source)
                {
                    // Rests come from the current local rotations, so Configure must run while
                    // both bones are in their rest pose.
                    entry.RestRotation = entry.Bone.localRotation;
                    entry.SourceRestRotation = entry.Source.localRotation;
                }
            GetComponent<PromeiaSecondaryMotion>()
                ?.ConfigureSourceRotationGrants(grants);
            Step();
        }

        public static void Apply(Grant[] source)
        {
            if (source == null) return;
            foreach (var entry in source)
            {
                if (entry == null || !entry.Bone || !entry.Source)
                    continue;
                if (float.IsNaN(entry.Weight) || float.IsInfinity(entry.Weight))
                    continue;
                // Rotates the bone by Weight times the source's turn since rest. For example, a
                // source turned 40 degrees from rest with Weight 0.5 leaves the bone 20 degrees
                // from its own rest. Weights above 1 overshoot because the slerp is unclamped.
                var delta = Quaternion.Inverse(entry.SourceRestRotation) * entry.Source.localRotation;
                entry.Bone.localRotation = entry.RestRotation * Quaternion.SlerpUnclamped(Quaternion.identity, delta, entry.Weight);
            }
        }

        public void Step()
        {
            Apply(grants);
        }

        private void LateUpdate()
        {
            Step();
        }
    }
}
