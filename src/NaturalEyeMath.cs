using System.Linq;
using UnityEngine;

namespace PromeiaSuit
{
    /// <summary>
    /// Eye aim in degrees: x is yaw (positive to the right), y is pitch (positive up).
    /// </summary>
    public static class NaturalEyeMath
    {
        // A comfortable eye range: eyes turn further down than up, and beyond this the head turns.
        public const float MaximumYaw = 30f;
        public const float MaximumUpPitch = 20f;
        public const float MaximumDownPitch = 25f;
        // Eyes settle faster than the head, which eases at 10 per second.
        public const float Rate = 18f;

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        public static Vector2 Target(Vector3 headLocalDirection)
        {
            var d = headLocalDirection;
            if (!Finite(d.x) || !Finite(d.y) || !Finite(d.z) || d.sqrMagnitude < 1e-8f) return default(Vector2);
            // Yaw about the head's up axis, pitch as elevation above its horizontal plane, so a
            // direction straight ahead gives (0, 0).
            var yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            var pitch = Mathf.Atan2(d.y, Mathf.Sqrt(d.x * d.x + d.z * d.z)) * Mathf.Rad2Deg;
            return new Vector2(Mathf.Clamp(yaw, -MaximumYaw, MaximumYaw),
                Mathf.Clamp(pitch, -MaximumDownPitch, MaximumUpPitch));
        }

        // Frame-rate-independent easing; delta is capped at 0.1 s so a hitch cannot snap the eyes.
        public static Vector2 Smooth(Vector2 current, Vector2 target, float deltaTime)
        {
            var rate = 1f - Mathf.Exp(-Mathf.Clamp(deltaTime, 0f, .1f) * Rate);
            return new Vector2(Mathf.Lerp(current.x, target.x, rate), Mathf.Lerp(current.y, target.y, rate));
        }

        /// <summary>
        /// Turns the eye from its base local rotation by yaw about the world-space up axis and
        /// pitch about the matching right axis, whatever the rig's bone axes are.
        /// </summary>
        public static void Apply(Transform eye, Quaternion baseRotation, Vector3 forward, Vector3 up, Vector2 angles)
        {
            var frame = Quaternion.LookRotation(forward, up);
            // Euler applies pitch (negated, since positive x tips forward down) before yaw, so the
            // turn matches Target's yaw-then-elevation split.
            var turn = frame * Quaternion.Euler(-angles.y, angles.x, 0f) * Quaternion.Inverse(frame);
            // The world-space turn is moved into the parent's space and put on top of the base.
            var parent = eye.parent ? eye.parent.rotation : Quaternion.identity;
            eye.localRotation = Quaternion.Inverse(parent) * turn * parent * baseRotation;
        }
    }

    // PromeiaFace takes each eye's current local rotation as its base at Start, and writes turned
    // rotations from then on. A copy of the model made while the eyes are turned (shadow, view
    // model, corpse) would take that turn as its base, so this remembers the neutral rotations
    // once, at set-up, and Awake (which runs on every copy before Start) puts the eyes back.
    public sealed class NaturalEyeSockets : MonoBehaviour
    {
        public Transform[] Eyes = new Transform[0];
        public Quaternion[] Neutral = new Quaternion[0];

        public static void Ensure(GameObject model)
        {
            if (model.GetComponent<NaturalEyeSockets>()) return;
            var animator = model.GetComponentInChildren<Animator>();
            var eyes = new[] { animator.GetBoneTransform(HumanBodyBones.LeftEye), animator.GetBoneTransform(HumanBodyBones.RightEye) }
                .Where(t => t).ToArray();
            var sockets = model.AddComponent<NaturalEyeSockets>();
            sockets.Eyes = eyes;
            sockets.Neutral = eyes.Select(t => t.localRotation).ToArray();
        }

        void Awake()
        {
            for (var i = 0; i < Eyes.Length; i++)
                if (Eyes[i]) Eyes[i].localRotation = Neutral[i];
        }
    }
}
