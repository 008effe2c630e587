using System.Linq;
using UnityEngine;

namespace PromeiaSuit;

/// <summary>
/// Poses the first-person view model on the stock first-person arms: the root is turned and moved
/// so its shoulders meet the stock shoulders, each arm is aimed along the stock arm, and each hand
/// takes the stock hand's turn relative to its forearm.
/// </summary>
public sealed class PromeiaViewModelPose : MonoBehaviour
{
    /// <summary>
    /// Taken from the model's rotation grant before the conversion destroys it; applied after the
    /// arms are posed.
    /// </summary>
    public PromeiaSourceRotationGrant.Grant[] SourceGrants;
    private Arm[] arms;
    private SkinnedMeshRenderer stockArms;
    private Transform metarig;
    private bool bound;

    private sealed class Arm
    {
        public Transform Upper, Lower, Hand, StockUpper, StockLower, StockHand;
        public Quaternion UpperRest, LowerRest, HandRest, StockHandRest;
        public bool Ready => Upper && Lower && Hand && StockUpper && StockLower && StockHand;
    }

    /// <summary>
    /// Finds the humanoid arm bones and keeps their current local rotations as the rest pose every
    /// Step starts from.
    /// </summary>
    public void Initialize()
    {
        var animator = GetComponentInChildren<Animator>(true);
        if (!animator || !animator.isHuman) { arms = null; return; }
        arms = new Arm[2];
        for (var side = 0; side < 2; side++)
        {
            var left = side == 0;
            var arm = arms[side] = new Arm
            {
                Upper = animator.GetBoneTransform(left ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm),
                Lower = animator.GetBoneTransform(left ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm),
                Hand = animator.GetBoneTransform(left ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand)
            };
            if (arm.Upper) arm.UpperRest = arm.Upper.localRotation;
            if (arm.Lower) arm.LowerRest = arm.Lower.localRotation;
            if (arm.Hand) arm.HandRest = arm.Hand.localRotation;
        }
        if (stockArms) Bind(stockArms, metarig);
    }

    /// <summary>
    /// The stock hands' rotations relative to their forearms at bind time are the reference that
    /// later hand turns are measured from.
    /// </summary>
    public void Bind(SkinnedMeshRenderer stockArms, Transform metarig)
    {
        this.stockArms = stockArms;
        this.metarig = metarig;
        bound = false;
        if (!stockArms || arms == null) return;
        var bones = stockArms.bones;
        for (var side = 0; side < 2; side++)
        {
            var suffix = side == 0 ? "L" : "R";
            var arm = arms[side];
            arm.StockUpper = bones.FirstOrDefault(t => t && t.name == "arm." + suffix + "_upper");
            arm.StockLower = bones.FirstOrDefault(t => t && t.name == "arm." + suffix + "_lower");
            arm.StockHand = bones.FirstOrDefault(t => t && t.name == "hand." + suffix);
            if (arm.Ready) arm.StockHandRest = Quaternion.Inverse(arm.StockLower.rotation) * arm.StockHand.rotation;
        }
        bound = true;
    }

    public bool Step()
    {
        if (!bound || !stockArms || arms == null || !arms[0].Ready || !arms[1].Ready) return false;
        foreach (var arm in arms)
        {
            arm.Upper.localRotation = arm.UpperRest;
            arm.Lower.localRotation = arm.LowerRest;
            arm.Hand.localRotation = arm.HandRest;
        }
        Place();
        foreach (var arm in arms)
        {
            PromeiaCuffedPose.Aim(arm.Upper, arm.Lower, arm.StockLower.position - arm.StockUpper.position);
            PromeiaCuffedPose.Aim(arm.Lower, arm.Hand, arm.StockHand.position - arm.StockLower.position);
            // The stock hand's turn since binding, measured in its forearm's frame, is carried
            // over to world space and applied on top of the view hand's rest pose.
            var change = Quaternion.Inverse(arm.StockLower.rotation) * arm.StockHand.rotation * Quaternion.Inverse(arm.StockHandRest);
            arm.Hand.rotation = arm.StockLower.rotation * change * Quaternion.Inverse(arm.StockLower.rotation) * arm.Hand.rotation;
        }
        PromeiaSourceRotationGrant.Apply(SourceGrants);
        return true;
    }

    /// <summary>
    /// Turns the root so its shoulder line lies along the stock shoulder line with its up towards
    /// the metarig's up, then moves it so the shoulder midpoints meet.
    /// </summary>
    private void Place()
    {
        var up = (metarig ? metarig : stockArms.transform).up;
        var right = arms[1].StockUpper.position - arms[0].StockUpper.position;
        var modelRight = transform.InverseTransformDirection(arms[1].Upper.position - arms[0].Upper.position);
        var forward = Vector3.Cross(right, up);
        var modelForward = Vector3.Cross(modelRight, Vector3.up);
        // A shoulder line along the up axis gives no usable frame, so only the position is set.
        if (forward.sqrMagnitude > 1e-10f && modelForward.sqrMagnitude > 1e-10f)
            transform.rotation = Quaternion.LookRotation(forward, Vector3.Cross(forward, right))
                * Quaternion.Inverse(Quaternion.LookRotation(modelForward, Vector3.Cross(modelForward, modelRight)));
        var stockMiddle = (arms[0].StockUpper.position + arms[1].StockUpper.position) * .5f;
        var middle = (arms[0].Upper.position + arms[1].Upper.position) * .5f;
        transform.position += stockMiddle - middle;
    }
}
