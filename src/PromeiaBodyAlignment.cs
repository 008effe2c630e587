/*
 * Fits a humanoid suit model to a player's skinned mesh. The foot component looks up the suit's
 * sole markers and reference markers and the player's foot bones, then moves the suit's hip up or
 * down by the gap between the lower player reference point and the lower suit sole. The hand
 * component turns the suit's upper and lower arms so that each segment points the same way as the
 * player's matching segment, while keeping the hand's world rotation. Both components look up
 * bones once for each player renderer and look them up again when a different renderer is passed.
 */
using UnityEngine;

namespace PromeiaSuit;

public class PromeiaFootAlignment : MonoBehaviour
{
    /// <summary>
    /// Holds the vertical offset from the last measurement; it is stored before the finiteness
    /// check, so it can hold NaN or infinity when the hip was not moved.
    /// </summary>
    public float LastCorrection { get; private set; }
    private Transform hip, leftSole, rightSole, playerLeft, playerRight;
    /// <summary>
    /// Local offsets of the suit's reference markers from their parents, read once when binding and
    /// then applied in the player's foot bone space.
    /// </summary>
    private Vector3 leftReference, rightReference;
    private SkinnedMeshRenderer source;
    /// <summary>
    /// True only when all seven transforms were found; while it is false, every call tries the
    /// lookup again.
    /// </summary>
    private bool ready;

    public void Align(SkinnedMeshRenderer player)
    {
        if (!player) return;
        // A different renderer, or an earlier lookup that failed, forces a new lookup.
        if (!ready || source != player)
        {
            source = player;
            var animator = GetComponent<Animator>();
            if (!animator || !animator.isHuman) return;
            hip = animator.GetBoneTransform(HumanBodyBones.Hips);
            var local = GetComponentsInChildren<Transform>(true);
            // FirstOrDefault returns the first transform with this exact name in hierarchy order,
            // or null when no transform has it.
            leftSole = System.Linq.Enumerable.FirstOrDefault(local, t => t.name == "PromeiaSole.L");
            rightSole = System.Linq.Enumerable.FirstOrDefault(local, t => t.name == "PromeiaSole.R");
            var leftReferenceBone = System.Linq.Enumerable.FirstOrDefault(local, t => t.name == "EmployeeSoleReference.L");
            var rightReferenceBone = System.Linq.Enumerable.FirstOrDefault(local, t => t.name == "EmployeeSoleReference.R");
            playerLeft = System.Linq.Enumerable.FirstOrDefault(player.bones, t => t.name == "foot.L");
            playerRight = System.Linq.Enumerable.FirstOrDefault(player.bones, t => t.name == "foot.R");
            ready = hip && leftSole && rightSole && leftReferenceBone && rightReferenceBone && playerLeft && playerRight;
            if (!ready) return;
            leftReference = leftReferenceBone.localPosition;
            rightReference = rightReferenceBone.localPosition;
        }
        // The lower of the two feet sets the height. For example, player points at 0.02 and 0.05
        // and suit soles at -0.03 and 0.01 give 0.02 - (-0.03), so the hip rises by 0.05.
        var playerHeight = Mathf.Min(playerLeft.TransformPoint(leftReference).y, playerRight.TransformPoint(rightReference).y);
        var avatarHeight = Mathf.Min(leftSole.position.y, rightSole.position.y);
        LastCorrection = playerHeight - avatarHeight;
        // A non-finite shift would leave the hip position non-finite, so it is not applied.
        if (float.IsNaN(LastCorrection) || float.IsInfinity(LastCorrection)) return;
        // Shift the entire suit, because asset shoes, glue, soles and simplified legs must move together.
        hip.position += Vector3.up * LastCorrection;
    }
}

public class PromeiaHandAlignment : MonoBehaviour
{
    /// <summary>
    /// Index 0 is the left arm and index 1 the right.
    /// </summary>
    private Arm[] arms;
    private SkinnedMeshRenderer source;

    private class Arm
    {
        public Transform Upper, Lower, Hand, PlayerUpper, PlayerLower, PlayerHand;
    }

    public void Align(SkinnedMeshRenderer player)
    {
        if (!player) return;
        // Source is set only after the humanoid check, so a missing or non-humanoid animator makes
        // the next call try again.
        if (arms == null || source != player)
        {
            var animator = GetComponent<Animator>();
            if (!animator || !animator.isHuman) return;
            source = player;
            arms = new Arm[2];
            for (var side = 0; side < 2; side++)
            {
                var left = side == 0;
                var suffix = left ? "L" : "R";
                arms[side] = new Arm
                {
                    Upper = animator.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm),
                    Lower = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm),
                    Hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand),
                    PlayerUpper = System.Linq.Enumerable.FirstOrDefault(player.bones, t => t.name == "arm." + suffix + "_upper"),
                    PlayerLower = System.Linq.Enumerable.FirstOrDefault(player.bones, t => t.name == "arm." + suffix + "_lower"),
                    PlayerHand = System.Linq.Enumerable.FirstOrDefault(player.bones, t => t.name == "hand." + suffix)
                };
            }
        }
        foreach (var arm in arms)
        {
            // Player bones are null when their names are not found, and an arm with any missing
            // bone is left as it is.
            if (!(arm.Upper && arm.Lower && arm.Hand && arm.PlayerUpper && arm.PlayerLower && arm.PlayerHand)) continue;
            // The hand's world rotation is saved before aiming and restored afterwards, so only
            // the arm direction changes.
            var savedHandRotation = arm.Hand.rotation;
            // Aim reads current world positions, so aiming the upper segment first lets the second
            // call measure the lower segment after the first rotation.
            Aim(arm.Upper, arm.Lower, arm.PlayerLower.position - arm.PlayerUpper.position);
            Aim(arm.Lower, arm.Hand, arm.PlayerHand.position - arm.PlayerLower.position);
            arm.Hand.rotation = savedHandRotation;
        }
    }

    /// <summary>
    /// Applies the smallest world-space rotation that turns the joint-to-end vector toward the
    /// target direction; only direction matters, not length. It does nothing when either vector's
    /// squared length is at most 1e-8 (length 1e-4), where the rotation has no defined axis.
    /// </summary>
    private static void Aim(Transform joint, Transform end, Vector3 direction)
    {
        var current = end.position - joint.position;
        if (current.sqrMagnitude <= 0.00000001f || direction.sqrMagnitude <= 0.00000001f) return;
        joint.rotation = Quaternion.FromToRotation(current, direction) * joint.rotation;
    }
}
