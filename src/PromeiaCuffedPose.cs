/*
 * Bends each arm chain toward a target with a two-bone solve, fading the result in over time. Step
 * first calls Prepare to write back the local rotations saved on the previous call. It then saves
 * the current locals again, solves the elbow from Target and Hint, and writes world rotations
 * blended from the unsolved pose. Prepare, and therefore OnDisable, undoes only a pose that Step
 * marked as applied.
 */
namespace PromeiaSuit;
using System;
using UnityEngine;

public sealed class PromeiaCuffedPose : MonoBehaviour
{
    [Serializable]
    public sealed class Arm
    {
        public Transform Upper, Lower, Hand, Target, Hint;
        [NonSerialized] public Quaternion UpperBefore, LowerBefore, HandBefore;
        public Quaternion PalmOffset = Quaternion.identity;
    }
    public Arm[] Arms = new Arm[0];
    bool applied;
    float blend;
    public float Blend { get { return blend; } }
    public void Prepare()
    {
        if (!applied) return;
        foreach (Arm arm in Arms) if (arm.Upper && arm.Lower && arm.Hand) { arm.Upper.localRotation = arm.UpperBefore; arm.Lower.localRotation = arm.LowerBefore; arm.Hand.localRotation = arm.HandBefore; }
        applied = false;
    }
    public void Step(bool cuffed, float dt, bool immediate = false)
    {
        if (!cuffed) { Prepare(); blend = 0f; return; }
        Prepare();
        // Blend rises by 6 per second of dt. For example, dt 0.05 adds 0.3, so full strength
        // arrives after about 1/6 of a unit of dt.
        blend = immediate ? 1f : Mathf.MoveTowards(blend, 1f, Mathf.Max(0f, dt) * 6f);
        foreach (Arm arm in Arms)
        {
            if (!arm.Upper || !arm.Lower || !arm.Hand) continue;
            // Locals are saved before the Target/Hint check, so Prepare also restores arms that
            // this call does not solve.
            arm.UpperBefore = arm.Upper.localRotation; arm.LowerBefore = arm.Lower.localRotation; arm.HandBefore = arm.Hand.localRotation;
            if (!arm.Target || !arm.Hint) continue;
            Quaternion uB = arm.Upper.rotation, lB = arm.Lower.rotation, hB = arm.Hand.rotation;
            Vector3 a = arm.Upper.position; float l1 = Vector3.Distance(a, arm.Lower.position), l2 = Vector3.Distance(arm.Lower.position, arm.Hand.position);
            // Reach is kept just inside the reachable band. With l1 0.3 and l2 0.25, it stays
            // between 0.0501 and 0.5499.
            Vector3 delta = arm.Target.position - a; float reach = Mathf.Clamp(delta.magnitude, Mathf.Abs(l1-l2)+.0001f, l1+l2-.0001f);
            if (l1 < .0001f || l2 < .0001f || delta.sqrMagnitude < 1e-10f) continue;
            Vector3 toward = delta.normalized; Vector3 pole = Vector3.ProjectOnPlane(arm.Hint.position - a, toward);
            // When the hint lies on the shoulder-to-target line, the component's right axis,
            // flattened the same way, serves as the bend direction.
            if (pole.sqrMagnitude < 1e-8f) pole = Vector3.ProjectOnPlane(transform.right, toward); pole.Normalize();
            // Law of cosines: x is the elbow's distance along the reach line and y its offset
            // toward the pole. Example: l1 0.3, l2 0.25 and reach 0.5 give x = 0.2775 and y ≈
            // 0.114.
            float x = (l1*l1-l2*l2+reach*reach)/(2f*reach), y = Mathf.Sqrt(Mathf.Max(0,l1*l1-x*x)); Vector3 elbow = a + toward*x + pole*y;
            // The second Aim reads Lower's position after the first Aim has moved it to the solved
            // elbow.
            Aim(arm.Upper, arm.Lower, elbow - a); Aim(arm.Lower, arm.Hand, a + toward*reach - arm.Lower.position);
            Quaternion uT = arm.Upper.rotation, lT = arm.Lower.rotation, hT = arm.Target.rotation*arm.PalmOffset;
            arm.Upper.rotation = Quaternion.Slerp(uB, uT, blend); arm.Lower.rotation = Quaternion.Slerp(lB, lT, blend); arm.Hand.rotation = Quaternion.Slerp(hB, hT, blend);
        }
        applied = true;
    }
    /// <summary>
    /// Turns a by the shortest rotation that carries the a-to-b vector onto direction. Near-zero
    /// vectors leave a untouched.
    /// </summary>
    internal static void Aim(Transform a,Transform b,Vector3 direction){Vector3 current=b.position-a.position;if(current.sqrMagnitude>1e-10f&&direction.sqrMagnitude>1e-10f)a.rotation=Quaternion.FromToRotation(current,direction)*a.rotation;}
    void OnDisable() { Prepare(); blend = 0f; }
}
