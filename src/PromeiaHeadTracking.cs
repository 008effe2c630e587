/*
 * Layers a smoothed head-and-neck aim on top of the animated pose each LateUpdate. Step builds a
 * world direction through PromeiaAttention, falling back to the aim frame's forward, and passes it
 * to StepFromDirection together with whether a target resolved. StepFromDirection first undoes the
 * rotation it wrote the previous time, records the fresh animated pose, and turns the direction
 * into clamped yaw and pitch inside the aim frame. It then eases yaw, pitch and a blend weight
 * toward their goals once per frame token, and splits one capped correction between neck and head.
 * ResetAim, run on disable, undoes the last write and clears all smoothing and attention state.
 */
using UnityEngine;
using GameNetcodeStuff;
using System.Linq;

namespace PromeiaSuit
{
    // ModelReplacementAPI owns the avatar animator. Run in LateUpdate, after that
    // pose, and add a head and neck aim layer on top of it. The player's camera
    // is never read or changed.
    [DefaultExecutionOrder(200)]
    public class PromeiaHeadTracking : MonoBehaviour
    {
        public PlayerControllerB Player;
        /// <summary>
        /// When null, StepFromDirection aims relative to this object's rotation; Step overwrites it
        /// every frame from the player's rotation.
        /// </summary>
        public Quaternion? WorldAimFrame;
        public bool TrackingEnabled = true;

        private readonly PromeiaAttention attention = new PromeiaAttention();
        public bool HasAttentionTarget { get; private set; }
        public Vector3 AttentionDirection { get; private set; }

        private Transform neck, head;
        /// <summary>
        /// Fixed rotation from head-bone space to the gaze axis, so head.rotation * headToLook
        /// gives the gaze in world space as the head moves.
        /// </summary>
        private Quaternion headToLook;
        /// <summary>
        /// Base values are the animated pose captured on each StepFromDirection, Applied values are
        /// what this component last wrote, and Neutral values are the pose at the first successful
        /// Initialize.
        /// </summary>
        private Quaternion neckBase, headBase, neckApplied, headApplied, neutralNeck, neutralHead;
        private bool ready, applied;
        /// <summary>
        /// Starts below any real frame token so the first StepFromDirection always advances
        /// smoothing.
        /// </summary>
        private int previousFrame = int.MinValue;

        public const float MaximumYaw = 50f;
        public const float MaximumUpPitch = 35f;
        public const float MaximumDownPitch = 45f;
        public const float MaximumCorrection = 55f;
        /// <summary>
        /// Share of the correction given to the neck. The head, being the neck's child, inherits
        /// that share and adds the rest about the same axis, so a 40° correction becomes 12° at the
        /// neck plus 28° at the head.
        /// </summary>
        public const float NeckShare = .3f;
        private float yaw;
        private float pitch;
        private float aimWeight;
        public float CurrentYaw { get { return yaw; } }
        public float CurrentPitch { get { return pitch; } }
        public float LastCorrectionAngle { get; private set; }
        public bool Ready { get { return ready; } }
        /// <summary>
        /// Falls back to this object's axes until the neck and head bones are found.
        /// </summary>
        public Vector3 LookForward { get { return ready ? head.rotation * headToLook * Vector3.forward : transform.forward; } }
        public Vector3 LookUp { get { return ready ? head.rotation * headToLook * Vector3.up : transform.up; } }

        void Awake() { Initialize(); }

        void Initialize()
        {
            // Returns early once the bones are found; until then every Step and StepFromDirection
            // retries the search.
            if (ready) return;
            var all = GetComponentsInChildren<Transform>(true);
            var animator = GetComponentInChildren<Animator>();
            neck = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Neck) : null;
            head = animator && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
            // Name lookup is used only when the model has no humanoid Animator or that Animator
            // lacks the bone.
            if (!neck) neck = all.FirstOrDefault(t => t.name == "DEF-spine.005");
            if (!head) head = all.FirstOrDefault(t => t.name == "DEF-spine.006");
            // The neck and head must form a chain, because the split correction depends on the
            // head inheriting the neck's rotation.
            ready = neck && head && head.IsChildOf(neck);
            if (!ready) return;
            // An optional PromeiaGazeFrame transform declares which model axis
            // looks forward.
            var frame = all.FirstOrDefault(t => t.name == "PromeiaGazeFrame");
            // Fixed offset from the head bone to the gaze axis, so LookForward follows the head.
            // Without a PromeiaGazeFrame the gaze axis is the model's forward at Initialize time.
            headToLook = Quaternion.Inverse(head.rotation) * (frame ? frame.rotation : transform.rotation);
            neutralNeck = neckBase = neck.localRotation;
            neutralHead = headBase = head.localRotation;
        }

        static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);

        static bool SameRotation(Quaternion a, Quaternion b)
        {
            // q and -q describe the same rotation, so b is flipped to a's hemisphere before the
            // component-wise comparison.
            float sign = Quaternion.Dot(a, b) < 0f ? -1f : 1f;
            float dx = a.x - sign * b.x, dy = a.y - sign * b.y, dz = a.z - sign * b.z, dw = a.w - sign * b.w;
            return dx * dx + dy * dy + dz * dz + dw * dw < 1e-9f;
        }

        void RestoreAppliedPose()
        {
            if (!ready || !applied) return;
            // Each bone is restored only if it still holds exactly what this component wrote. If
            // anything has posed the bone since, that pose is kept, and the flag is cleared either
            // way.
            if (SameRotation(neck.localRotation, neckApplied)) neck.localRotation = neckBase;
            if (SameRotation(head.localRotation, headApplied)) head.localRotation = headBase;
            applied = false;
        }

        // Remove exactly this component's previous additive delta so the
        // replacement model sees the animated pose.
        public void PrepareForAvatarPose()
        {
            RestoreAppliedPose();
        }

        // Advance the smoothing at most once per frame token, then apply the aim.
        public void StepFromDirection(Vector3 direction, float deltaTime, int frameToken, bool tracking = true)
        {
            Initialize();
            if (!ready) return;
            RestoreAppliedPose();
            // This pose becomes the base that the next RestoreAppliedPose writes back.
            neckBase = neck.localRotation; headBase = head.localRotation;
            // A NaN, infinite or near-zero direction counts as no target, so the aim weight fades
            // out instead of producing a broken angle.
            bool target = tracking && TrackingEnabled && Finite(direction) && direction.sqrMagnitude > 1e-8f;
            Quaternion frame = WorldAimFrame ?? transform.rotation;
            // A second call with the same token reapplies the current aim without easing it
            // further.
            if (previousFrame != frameToken)
            {
                previousFrame = frameToken;
                // Without a target the angles hold their last values, so the head keeps its
                // heading while aimWeight fades to zero.
                float wantedYaw = yaw, wantedPitch = pitch;
                if (target)
                {
                    // Example: a local direction of (1, 0, 1) gives yaw atan2(0.707, 0.707) = 45°,
                    // and a direction straight to the side gives 90°, which is clamped to 50°.
                    Vector3 targetLocal = Quaternion.Inverse(frame) * direction.normalized;
                    wantedYaw = Mathf.Clamp(Mathf.Atan2(targetLocal.x, targetLocal.z) * Mathf.Rad2Deg,
                        -MaximumYaw, MaximumYaw);
                    // Pitch is the elevation above the local horizontal plane, positive upward,
                    // limited to 45° down and 35° up.
                    wantedPitch = Mathf.Clamp(Mathf.Atan2(targetLocal.y,
                        Mathf.Sqrt(targetLocal.x * targetLocal.x + targetLocal.z * targetLocal.z)) * Mathf.Rad2Deg,
                        -MaximumDownPitch, MaximumUpPitch);
                }
                // Exponential smoothing with a 0.1 s time constant. At 60 fps the rate is 1 -
                // e^-0.167 ≈ 0.15 per frame, and deltaTime is capped at 0.1 s so a hitch moves at
                // most about 63% of the way.
                float rate = 1f - Mathf.Exp(-Mathf.Clamp(deltaTime, 0f, .1f) * 10f);
                yaw = Mathf.Lerp(yaw, wantedYaw, rate); pitch = Mathf.Lerp(pitch, wantedPitch, rate);
                aimWeight = Mathf.Lerp(aimWeight, target ? 1f : 0f, rate);
            }
            LastCorrectionAngle = 0f;
            // With tracking off or a negligible weight the bones keep the animated pose and
            // applied stays false.
            if (!TrackingEnabled || aimWeight < 1e-6f) return;
            // Unity's positive X rotation tips forward downward, so pitch is negated to make
            // positive pitch look up.
            Vector3 lookDirection = frame * Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
            Quaternion rotation = Quaternion.FromToRotation(LookForward, lookDirection);
            // The correction from the current gaze to the wanted one is capped at 55°, then scaled
            // by aimWeight.
            rotation = Quaternion.RotateTowards(Quaternion.identity, rotation, MaximumCorrection);
            rotation = Quaternion.Slerp(Quaternion.identity, rotation, aimWeight);
            LastCorrectionAngle = Quaternion.Angle(Quaternion.identity, rotation);
            neck.rotation = Quaternion.Slerp(Quaternion.identity, rotation, NeckShare) * neck.rotation;
            head.rotation = Quaternion.Slerp(Quaternion.identity, rotation, 1f - NeckShare) * head.rotation;
            // Recorded so the next restore can tell whether these bones were changed by anything
            // else.
            neckApplied = neck.localRotation; headApplied = head.localRotation; applied = true;
        }

        // Calculate the target direction and advance all smoothing exactly once for
        // this rendered frame.
        public void Step()
        {
            // The config value is read every frame, so toggling it takes effect on the next
            // LateUpdate.
            TrackingEnabled = Plugin.HeadTracking.Value;
            bool liveTarget = Player && TrackingEnabled && !Player.isPlayerDead && Player.isPlayerControlled;
            Initialize();
            WorldAimFrame = Player ? Player.transform.rotation : null;
            // smoothed starts as the fallback forward and is replaced by Resolve's output only
            // when Resolve runs, which needs a live player and found bones.
            Vector3 desired = (WorldAimFrame ?? transform.rotation) * Vector3.forward, smoothed = desired; HasAttentionTarget =
                liveTarget && ready && attention.Resolve(Player, transform, head.position, desired, Time.unscaledTime, out smoothed);
            AttentionDirection = smoothed;
            // Attention state is cleared whenever the player is missing, dead, not
            // player-controlled or tracking is off.
            if (!liveTarget) attention.Reset();
            StepFromDirection(smoothed, Time.deltaTime, Time.frameCount, HasAttentionTarget);
        }

        // Put the head and neck back into their neutral pose.
        public void PrepareNeutralTrackingPose()
        {
            Initialize();
            if (!ready) return;
            RestoreAppliedPose();
            // Writes the pose captured at Initialize rather than the latest animated pose.
            neck.localRotation = neutralNeck;
            head.localRotation = neutralHead;
        }

        void LateUpdate() { Step(); }

        // Put the chain back to the animated pose and clear all smoothing and
        // attention state.
        public void ResetAim()
        {
            RestoreAppliedPose();
            yaw = pitch = aimWeight = 0f;
            // Resetting the token makes the next StepFromDirection advance smoothing even within
            // the same frame.
            previousFrame = int.MinValue;
            LastCorrectionAngle = 0f;
            HasAttentionTarget = false;
            attention.Reset();
        }
        void OnDisable() { ResetAim(); }
    }
}
