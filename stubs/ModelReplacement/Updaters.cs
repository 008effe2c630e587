// Stand-in for ModelReplacementAPI's pose helpers: MeshHelper, AvatarUpdater (body from stock bones) and ViewModelUpdater (first-person arms).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace ModelReplacement.Scripts
{
    public static class MeshHelper
    {
        // The plain conversion keeps the whole model and stops it casting shadows from the first-person view.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject ConvertModelToViewModel(GameObject model)
        {
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) renderer.shadowCastingMode = ShadowCastingMode.Off;
            return model;
        }
    }
}

namespace ModelReplacement.AvatarBodyUpdater
{
    public class AvatarUpdater
    {
        // Humanoid bones and the stock bones that drive them, parents first.
        internal static readonly (HumanBodyBones bone, string stock)[] BoneMap =
        {
            (HumanBodyBones.Hips, "spine"), (HumanBodyBones.Spine, "spine.001"), (HumanBodyBones.Chest, "spine.002"),
            (HumanBodyBones.UpperChest, "spine.003"), (HumanBodyBones.Neck, "spine.003"), (HumanBodyBones.Head, "spine.004"),
            (HumanBodyBones.LeftUpperLeg, "thigh.L"), (HumanBodyBones.LeftLowerLeg, "shin.L"), (HumanBodyBones.LeftFoot, "foot.L"),
            (HumanBodyBones.RightUpperLeg, "thigh.R"), (HumanBodyBones.RightLowerLeg, "shin.R"), (HumanBodyBones.RightFoot, "foot.R"),
            (HumanBodyBones.LeftShoulder, "shoulder.L"), (HumanBodyBones.LeftUpperArm, "arm.L_upper"), (HumanBodyBones.LeftLowerArm, "arm.L_lower"), (HumanBodyBones.LeftHand, "hand.L"),
            (HumanBodyBones.RightShoulder, "shoulder.R"), (HumanBodyBones.RightUpperArm, "arm.R_upper"), (HumanBodyBones.RightLowerArm, "arm.R_lower"), (HumanBodyBones.RightHand, "hand.R"),
        };

        internal struct Pair { public Transform Bone, Stock; public Quaternion BoneRest, StockRest; }

        // Pairs of the model's humanoid bones and the renderer's bones of the same table entry, with their current world rotations as rest.
        internal static List<Pair> Match(GameObject model, SkinnedMeshRenderer stock, IEnumerable<(HumanBodyBones bone, string stock)> map)
        {
            var animator = model.GetComponentInChildren<Animator>(true);
            var stockBones = stock.bones;
            var pairs = new List<Pair>();
            if (!animator || !animator.isHuman) return pairs;
            foreach (var (bone, name) in map)
            {
                var target = animator.GetBoneTransform(bone);
                var source = stockBones.FirstOrDefault(b => b && b.name == name);
                if (target && source) pairs.Add(new Pair { Bone = target, Stock = source, BoneRest = target.rotation, StockRest = source.rotation });
            }
            return pairs;
        }

        // Each model bone takes its stock bone's world turn since rest, over its own rest rotation.
        internal static void Pose(List<Pair> pairs)
        {
            foreach (var p in pairs) p.Bone.rotation = p.Stock.rotation * Quaternion.Inverse(p.StockRest) * p.BoneRest;
        }

        public SkinnedMeshRenderer playerModelRenderer;
        protected GameObject replacement;
        private Transform root;
        private List<Pair> pairs;
        private Vector3 hipsOffset;

        // The player (or any root holding a stock body) drives the replacement; the stock body is its renderer rigged with a "spine".
        public void AssignModelReplacement(GameObject player, GameObject replacement)
        {
            this.replacement = replacement;
            root = player.transform;
            playerModelRenderer = player.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(r => !r.transform.IsChildOf(replacement.transform) && r.bones.Any(b => b && b.name == "spine"));
            if (!playerModelRenderer) return;
            // Both rigs' current poses are the rest that later turns are measured from; the hips keep their offset in the root's frame.
            replacement.transform.position = root.position;
            replacement.transform.rotation = root.rotation;
            pairs = Match(replacement, playerModelRenderer, BoneMap);
            if (pairs.Count > 0 && pairs[0].Stock.name == "spine")
                hipsOffset = Quaternion.Inverse(root.rotation) * (pairs[0].Bone.position - pairs[0].Stock.position);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateModel()
        {
            if (!replacement || !playerModelRenderer || !root) return;
            replacement.transform.position = root.position;
            replacement.transform.rotation = root.rotation;
            Pose(pairs);
            if (pairs.Count > 0 && pairs[0].Stock.name == "spine") pairs[0].Bone.position = pairs[0].Stock.position + root.rotation * hipsOffset;
        }
    }
}

namespace ModelReplacement.Scripts.Player
{
    using ModelReplacement.AvatarBodyUpdater;

    public class ViewModelUpdater
    {
        public GameObject replacementViewModel;
        private SkinnedMeshRenderer arms;
        private List<AvatarUpdater.Pair> pairs;

        // Hangs the view model where the stock first-person arms are.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AssignViewModelReplacement(GameObject player, GameObject viewModel)
        {
            replacementViewModel = viewModel;
            var controller = player.GetComponent<PlayerControllerB>();
            arms = controller ? controller.thisPlayerModelArms : null;
            if (!arms) return;
            if (controller.playerModelArmsMetarig) viewModel.transform.SetParent(controller.playerModelArmsMetarig.parent, false);
            pairs = AvatarUpdater.Match(viewModel, arms, AvatarUpdater.BoneMap.Where(e => e.stock.StartsWith("arm.") || e.stock.StartsWith("hand.")));
        }

        // The plain pose: the view model's arm bones take the stock arms' turns, and its upper arms sit on the stock upper arms.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateViewModel()
        {
            if (!replacementViewModel || !arms) return;
            AvatarUpdater.Pose(pairs);
            foreach (var p in pairs) if (p.Stock.name.EndsWith("_upper")) p.Bone.position = p.Stock.position;
        }
    }
}
