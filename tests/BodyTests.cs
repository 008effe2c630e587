/*
 * Checks how a worn Promeia body behaves on a player: feet and arms lined up with the stock body,
 * the first-person arm view cut down to arm-only geometry, the shadow copy, hair spring motion and
 * the sleeve rotation grant. Each test starts a round with Host.Start and puts the body on with
 * Host.Wear. It then poses stock bones or moves the player, runs frames with Host.Step and
 * compares transforms. Rest poses come from the "Promeia" entry in Plugin's private static Models
 * dictionary. Swing and Sleeve therefore measure turns against that untouched model rather than
 * the worn instance.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PromeiaSuit.Tests;

public class BodyTests
{
    /// <summary>
    /// First throws if no bone has the name, so a renamed stock bone fails the test at lookup
    /// rather than at an assertion.
    /// </summary>
    static Transform Bone(SkinnedMeshRenderer r, string name) => r.bones.First(b => b.name == name);
    /// <summary>
    /// Reads the private static field by reflection; the "Promeia" entry must already exist, or the
    /// indexer throws KeyNotFoundException.
    /// </summary>
    static Transform Rest(string name) => ((System.Collections.Generic.Dictionary<string, GameObject>)HarmonyLib.AccessTools.Field(typeof(Plugin), "Models").GetValue(null))["Promeia"].Find(name);
    /// <summary>
    /// Degrees between a bone's local rotation and its rest bone of the same name; 0 means at rest,
    /// and turns of parent bones are not counted.
    /// </summary>
    static float Swing(Transform bone) => Quaternion.Angle(bone.localRotation, Rest(bone.name).localRotation);
    /// <summary>
    /// Compares only the direction of the two segments, within half a degree, so differing bone
    /// lengths between the models do not matter.
    /// </summary>
    static void Along(Transform a, Transform b, Transform stockA, Transform stockB) =>
        Assert.InRange(Vector3.Angle(b.position - a.position, stockB.position - stockA.position), 0f, 0.5f);
    static void Arms(GameObject model, SkinnedMeshRenderer stock)
    {
        foreach (var (s, side) in new[] { ("L", "Left"), ("R", "Right") })
        {
            // Elbow and wrist are both checked: upper to lower arm, then lower arm to hand,
            // against arm.L_upper, arm.L_lower and hand.L (R on the right).
            Along(model.Find(side + "UpperArm"), model.Find(side + "LowerArm"), Bone(stock, $"arm.{s}_upper"), Bone(stock, $"arm.{s}_lower"));
            Along(model.Find(side + "LowerArm"), model.Find(side + "Hand"), Bone(stock, $"arm.{s}_lower"), Bone(stock, $"hand.{s}"));
        }
    }

    /// <summary>
    /// Expected Sleeve.L rotation: LeftLowerArm's turn from rest in its own frame, scaled by the
    /// grant weight and applied on top of the sleeve's rest rotation. For example, weight 0.5 and a
    /// 40 degree turn give 20 degrees about the same axis.
    /// </summary>
    static void Sleeve(GameObject target, PromeiaBody body)
    {
        // Single throws unless exactly one grant drives Sleeve.L.
        var weight = body.Model().GetComponent<PromeiaSourceRotationGrant>().grants.Single(g => g.Bone.name == "Sleeve.L").Weight;
        var turn = Quaternion.Inverse(Rest("LeftLowerArm").localRotation) * target.Find("LeftLowerArm").localRotation;
        // Requiring more than 10 degrees stops a sleeve that never moved from passing by simply
        // matching rest.
        Assert.True(Quaternion.Angle(turn, Quaternion.identity) > 10f);
        var expected = Rest("Sleeve.L").localRotation * Quaternion.SlerpUnclamped(Quaternion.identity, turn, weight);
        Assert.InRange(Quaternion.Angle(expected, target.Find("Sleeve.L").localRotation), 0f, .05f);
    }

    // Body: model scripts added; each frame the lower sole meets the lower stock sole reference and arms follow the stock arms.
    [Fact]
    public void BodyAlignsFeetAndArmsOnStockBody()
    {
        var player = Host.Start().allPlayerScripts[0];
        var model = Host.Wear(player).Model();
        Assert.False(model.GetComponentInChildren<Animator>().enabled);
        Assert.NotNull(model.GetComponent<PromeiaHeadTracking>());
        Assert.NotNull(model.GetComponent<PromeiaFace>());
        Assert.NotNull(model.GetComponent<PromeiaToonFrame>());
        Assert.NotNull(model.GetComponent<PromeiaReactionFace>());
        var stock = player.thisPlayerModel;
        for (var step = 0; step < 2; step++)
        {
            // Step 0 turns the left thigh -70 degrees about x and the right -20; step 1 swaps
            // them, so the lower foot changes side between the two checks.
            Bone(stock, "thigh.L").localRotation = Quaternion.Euler(step == 0 ? -70f : -20f, 0f, 0f);
            Bone(stock, "thigh.R").localRotation = Quaternion.Euler(step == 0 ? -20f : -70f, 0f, 0f);
            // Adds nothing on step 0; on step 1 it raises the player by 0.3, so the alignment must
            // also follow a height change.
            player.transform.position += Vector3.up * .3f * step;
            Host.Step();
            // World height of a stock sole reference: the model's EmployeeSoleReference local
            // position, read as a point in the stock foot bone's space.
            float Reference(string s) => Bone(stock, "foot." + s).TransformPoint(model.Find("EmployeeSoleReference." + s).localPosition).y;
            // The lower Promeia sole must sit at the lower stock reference to 4 decimals;
            // comparing minima lets either foot be the lowest.
            Assert.Equal(Mathf.Min(Reference("L"), Reference("R")), Mathf.Min(model.Find("PromeiaSole.L").position.y, model.Find("PromeiaSole.R").position.y), 4);
            // A nonzero LastCorrection shows the alignment really moved the model and did not
            // match by chance.
            Assert.True(Mathf.Abs(model.GetComponent<PromeiaFootAlignment>().LastCorrection) > .005f);
            Arms(model, stock);
        }
    }

    // First-person arms: only arm-weighted triangles and opt_ shapes, no simulation, posed on the stock arms, hands hidden while cuffed.
    [Fact]
    public void ViewModelHoldsArmsAndFollowsStockArms()
    {
        var player = Host.Start().allPlayerScripts[0];
        var body = Host.Wear(player);
        var view = body.View();
        var source = body.Model().Renderer("Body");
        var arms = view.Renderer("Body");
        // Walks up the parents; a bone is an arm bone if it or any ancestor is LeftShoulder or
        // RightShoulder.
        bool ArmBone(Transform b) { for (; b; b = b.parent) if (b.name is "LeftShoulder" or "RightShoulder") return true; return false; }
        // A vertex is on the arm when every influence with positive weight uses an arm bone; slots
        // with zero weight are ignored whatever their index.
        bool OnArm(SkinnedMeshRenderer r, BoneWeight w) => new[] { (w.boneIndex0, w.weight0), (w.boneIndex1, w.weight1), (w.boneIndex2, w.weight2), (w.boneIndex3, w.weight3) }
            .All(p => p.Item2 <= 0f || ArmBone(r.bones[p.Item1]));
        int Triangles(Mesh m) => Enumerable.Range(0, m.subMeshCount).Sum(i => m.GetTriangles(i).Length) / 3;
        string[] Shapes(Mesh m) => Enumerable.Range(0, m.blendShapeCount).Select(m.GetBlendShapeName).ToArray();
        var sm = source.sharedMesh;
        var vm = arms.sharedMesh;
        Assert.All(vm.boneWeights, w => Assert.True(OnArm(arms, w)));
        // Chunk(3) groups the index list into triangles, and only triangles whose three vertices
        // are all on the arm are counted. This is the count the view mesh must hold.
        var kept = Enumerable.Range(0, sm.subMeshCount).SelectMany(sm.GetTriangles).Chunk(3).Count(t => t.All(v => OnArm(source, sm.boneWeights[v])));
        // At least one triangle is kept and at least one dropped, so the filter is shown to do
        // both.
        Assert.InRange(kept, 1, Triangles(sm) - 1);
        Assert.Equal(kept, Triangles(vm));
        Assert.NotEmpty(Shapes(vm));
        // The view keeps exactly the opt_ blend shapes, in source order.
        Assert.Equal(Shapes(sm).Where(n => n.StartsWith("opt_")), Shapes(vm));
        Assert.Empty(view.GetComponentsInChildren<PromeiaSecondaryMotion>(true));
        Assert.Empty(view.GetComponentsInChildren<PromeiaSourceRotationGrant>(true));
        var stock = player.thisPlayerModelArms;
        // Turning and shifting the stock upper arm gives the view a non-rest pose to follow during
        // the 15 frames below.
        Bone(stock, "arm.L_upper").localRotation = Quaternion.Euler(30f, 20f, 0f);
        Bone(stock, "arm.L_upper").position += new Vector3(0f, .05f, .02f);
        Host.Step(15);
        Arms(view, stock);
        Sleeve(view, body);
        // The sums of the two upper-arm positions are twice their midpoints, so this checks that
        // the view's shoulders are centred on the stock ones within 0.002.
        Assert.InRange(Vector3.Distance(view.Find("LeftUpperArm").position + view.Find("RightUpperArm").position,
            Bone(stock, "arm.L_upper").position + Bone(stock, "arm.R_upper").position), 0f, .002f);
        // The arms renderer starts disabled; pressing F6 and running two frames must turn it on.
        Assert.False(arms.enabled);
        Keyboard.Press("f6");
        Host.Step(2);
        Assert.True(arms.enabled);
    }

    // Shadow: copies the visible model's bone pose (including swinging hair) and blend-shape weights each frame.
    [Fact]
    public void ShadowCopiesModelPoseAndFace()
    {
        var round = Host.Start();
        var player = round.allPlayerScripts[0];
        var body = Host.Wear(player);
        // Speaking at level 0.6 should drive face blend shapes, which the check for a weight above
        // 1 below relies on.
        round.voiceChatModule.SetSpeaking("Voice " + player.playerUsername, true, .6f);
        Bone(player.thisPlayerModel, "arm.L_upper").localRotation = Quaternion.Euler(0f, 0f, 40f);
        // Ten frames of sideways movement, 0.1 per frame, should set the hair swinging before the
        // pose is compared.
        for (var i = 0; i < 10; i++) { player.transform.position += Vector3.right * .1f; Host.Step(); }
        var model = body.Model();
        var shadow = body.Shadow();
        var face = model.Renderer("Body");
        var copy = shadow.Renderer("Body");
        var shapes = Enumerable.Range(0, face.sharedMesh.blendShapeCount).ToArray();
        Assert.Contains(shapes, i => face.GetBlendShapeWeight(i) > 1f);
        // Weights must match exactly, with no tolerance.
        Assert.All(shapes, i => Assert.Equal(face.GetBlendShapeWeight(i), copy.GetBlendShapeWeight(i)));
        Assert.True(Swing(model.Find("Hair2")) > 1f);
        foreach (var bone in face.bones)
        {
            // Assert.Equal uses Vector3.Equals here, so positions must match exactly, while
            // rotations may differ by 0.01 degree.
            Assert.Equal(bone.localPosition, shadow.Find(bone.name).localPosition);
            Assert.InRange(Quaternion.Angle(bone.localRotation, shadow.Find(bone.name).localRotation), 0f, .01f);
        }
    }

    // Spring bones: the hair chain swings when the body moves, stays in its chain cone and settles back to rest.
    [Fact]
    public void HairSwingsWithinConeAndSettles()
    {
        var player = Host.Start().allPlayerScripts[0];
        var model = Host.Wear(player).Model();
        // Only nodes with a positive maxChainAngle have a cone limit to check.
        var hair = model.GetComponent<PromeiaSecondaryMotion>().nodes.Where(n => n.maxChainAngle > 0f).ToArray();
        // The rest tip vector goes to world through the rest bone, into the rest anchor's local
        // space, then out through the live anchor. The angle from there to the tip's current world
        // direction is the swing inside the cone.
        float Cone(PromeiaSecondaryMotion.Node n) => Vector3.Angle(n.anchor.TransformDirection(
            Rest(n.anchor.name).InverseTransformDirection(Rest(n.bone.name).TransformVector(n.tip))), n.bone.TransformVector(n.tip));
        var widest = 0f;
        for (var i = 0; i < 20; i++)
        {
            // Ten frames to the right then ten to the left, 0.2 each, with a 20 degree yaw every
            // frame.
            player.transform.position += Vector3.right * (i < 10 ? .2f : -.2f);
            player.transform.rotation *= Quaternion.Euler(0f, 20f, 0f);
            Host.Step();
            // Allows 0.1 degree past the limit for float rounding.
            Assert.All(hair, n => Assert.InRange(Cone(n), 0f, n.maxChainAngle + .1f));
            widest = Mathf.Max(widest, hair.Max(Cone));
        }
        // Some node must have swung past 20 degrees at some frame, so a chain stuck at rest cannot
        // pass.
        Assert.True(widest > 20f);
        // After 180 idle frames every node must be back within 1 degree of rest.
        Host.Step(180);
        Assert.All(hair, n => Assert.InRange(Cone(n), 0f, 1f));
    }

    // Spring bones: a non-owned body whose renderers are all culled stays at rest; visible it swings; a teleport restarts from rest.
    [Fact]
    public void HairSuspendsWhileCulledAndRestartsAfterTeleport()
    {
        // Index 1 picks the second of two players.
        var player = Host.Start(2).allPlayerScripts[1];
        var model = Host.Wear(player).Model();
        var hair = model.Find("Hair1");
        var renderers = model.GetComponentsInChildren<Renderer>(true);
        void Run(bool culled)
        {
            // Includes inactive renderers, so no renderer of the body reads as visible while
            // culled.
            foreach (var r in renderers) r.culled = culled;
            for (var i = 0; i < 10; i++) { player.transform.position += Vector3.right * .15f; Host.Step(); }
        }
        Run(true);
        // Ten frames of movement while culled must leave the hair within 0.01 degree of rest.
        Assert.InRange(Swing(hair), 0f, .01f);
        Run(false);
        Assert.True(Swing(hair) > 2f);
        // A 5 unit jump in one frame; afterwards the swing must stay under 0.5 degree, far below
        // the more than 2 degrees just seen.
        player.transform.position += Vector3.right * 5f;
        Host.Step();
        Assert.InRange(Swing(hair), 0f, .5f);
    }

    // Source rotation grant: Sleeve.L takes LeftLowerArm's turn from rest scaled by the grant weight.
    [Fact]
    public void SleeveFollowsLowerArmWithWeight()
    {
        var player = Host.Start().allPlayerScripts[0];
        var body = Host.Wear(player);
        // Turns the stock lower arm 50 degrees about x and 30 about z for one frame before Sleeve
        // checks the model's sleeve against the grant weight.
        Bone(player.thisPlayerModel, "arm.L_lower").localRotation = Quaternion.Euler(50f, 0f, 30f);
        Host.Step();
        Sleeve(body.Model(), body);
    }
}
