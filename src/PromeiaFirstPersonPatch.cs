/*
 * Uses Harmony to hook the ModelReplacement library so that Promeia models get their own
 * first-person mesh and pose. Install finds four library methods by name through reflection and
 * patches them; a missing type, or a missing conversion or update method, throws. The conversion
 * prefix takes over view-model building for objects whose name has the Promeia_ prefix. After a
 * body is created, its shadow copy is stripped and made to follow the model, and the view pose is
 * bound to the player's arms. The update prefix lets the view pose replace the library's own
 * update, and the assignment postfix attaches outfit control and binds the pose again.
 */
using System;
using System.Reflection;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

namespace PromeiaSuit;

public static class PromeiaFirstPersonPatch
{
    public static void Install(Harmony harmony)
    {
        // Passing true makes a missing type throw, so Install fails at once.
        var meshType = typeof(BodyReplacementBase).Assembly.GetType("ModelReplacement.Scripts.MeshHelper", true);
        var convert = AccessTools.Method(meshType, "ConvertModelToViewModel", new[] { typeof(GameObject) });
        if (convert == null) throw new MissingMethodException(meshType.FullName, "ConvertModelToViewModel");
        harmony.Patch(convert, prefix: new HarmonyMethod(typeof(PromeiaFirstPersonPatch), nameof(BeforeConvert)));
        var awake = AccessTools.Method(typeof(BodyReplacementBase), "Awake");
        harmony.Patch(awake, postfix: new HarmonyMethod(typeof(PromeiaFirstPersonPatch), nameof(AfterBodyCreated)));
        var updaterType = typeof(BodyReplacementBase).Assembly.GetType("ModelReplacement.Scripts.Player.ViewModelUpdater", true);
        var update = AccessTools.Method(updaterType, "UpdateViewModel", Type.EmptyTypes);
        if (update == null) throw new MissingMethodException(updaterType.FullName, "UpdateViewModel");
        harmony.Patch(update, prefix: new HarmonyMethod(typeof(PromeiaFirstPersonPatch), nameof(BeforeViewPose)));
        var assign = AccessTools.Method(updaterType, "AssignViewModelReplacement", new[] { typeof(GameObject), typeof(GameObject) });
        harmony.Patch(assign, postfix: new HarmonyMethod(typeof(PromeiaFirstPersonPatch), nameof(AfterViewAssigned)));
    }

    /// <summary>
    /// __0 is the first argument. Returning false skips the original and makes __result its return
    /// value; objects without the prefix go through the original unchanged.
    /// </summary>
    private static bool BeforeConvert(GameObject __0, ref GameObject __result)
    {
        if (!__0 || !__0.name.StartsWith("Promeia_", System.StringComparison.Ordinal)) return true;
        __result = PromeiaFirstPersonMesh.Convert(__0);
        return false;
    }

    private static void AfterBodyCreated(BodyReplacementBase __instance)
    {
        if (__instance is not PromeiaBody) return;
        // Private library fields are read through reflection on each body creation.
        var field = AccessTools.Field(typeof(BodyReplacementBase), "replacementModel");
        var shadowField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModelShadow");
        var model = field.GetValue(__instance) as GameObject;
        var shadow = shadowField.GetValue(__instance) as GameObject;
        if (model && shadow)
        {
            PromeiaFirstPersonMesh.StripSimulation(shadow);
            // The shadow copy loses its own motion components and instead copies the model's pose
            // every frame.
            shadow.AddComponent<PromeiaShadowPose>().Initialize(model);
        }
        var viewField = AccessTools.Field(typeof(BodyReplacementBase), "replacementViewModel");
        var view = viewField.GetValue(__instance) as GameObject;
        // Binding needs both the view model and the player controller.
        if (!view || !__instance.controller) return;
        var pose = view.GetComponent<PromeiaViewModelPose>();
        var arms = __instance.controller.thisPlayerModelArms;
        if (pose && arms) pose.Bind(arms, __instance.controller.playerModelArmsMetarig);
    }

    private static bool BeforeViewPose(ModelReplacement.Scripts.Player.ViewModelUpdater __instance)
    {
        var replacement = __instance.replacementViewModel;
        if (!replacement) return true;
        var promeia = replacement.GetComponent<PromeiaViewModelPose>();
        // Returning false skips the library update, which happens when Step reports that the
        // Promeia pose handled this frame.
        return !promeia || !promeia.Step();
    }

    /// <summary>
    /// __0 is the object holding the player controller and __1 is the view model whose pose gets
    /// bound.
    /// </summary>
    private static void AfterViewAssigned(GameObject __0, GameObject __1)
    {
        if (!__0 || !__1) return;
        PromeiaOutfitControl.AttachView(__0, __1);
        var pose = __1.GetComponent<PromeiaViewModelPose>();
        if (!pose) return;
        var controller = __0.GetComponent<GameNetcodeStuff.PlayerControllerB>();
        if (controller) pose.Bind(controller.thisPlayerModelArms, controller.playerModelArmsMetarig);
    }
}
