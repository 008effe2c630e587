namespace PromeiaSuit;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;

/// <summary>
/// Feeds game events into the reaction faces: damage, valuable pick-ups, and the dead face on a
/// Promeia corpse.
/// </summary>
public static class PromeiaExpressionEvents
{
    public static void Install(Harmony harmony)
    {
        Postfix(harmony, AccessTools.Method(typeof(PlayerControllerB), "DamagePlayer"), nameof(Damaged));
        Postfix(harmony, AccessTools.Method(typeof(GrabbableObject), "GrabItem"), nameof(Grabbed));
        Postfix(harmony, AccessTools.Method(typeof(BodyReplacementBase), "LoadRagdollReplacement"), nameof(Ragdoll));
    }
    static void Postfix(Harmony harmony, MethodInfo target, string name)
    {
        if (target != null) harmony.Patch(target, postfix: new HarmonyMethod(typeof(PromeiaExpressionEvents), name));
    }
    static void Damaged(PlayerControllerB __instance) { PromeiaReactionFace.Selection(__instance)?.Damage(Time.unscaledTime); }
    // Only scrap counts; the selection itself ignores values of 100 or less.
    static void Grabbed(GrabbableObject __instance)
    {
        if (__instance && __instance.itemProperties != null && __instance.itemProperties.isScrap)
            PromeiaReactionFace.Selection(__instance.playerHeldBy)?.PickedUp(__instance.scrapValue, Time.unscaledTime);
    }
    static void Ragdoll(BodyReplacementBase __instance, GameObject __result)
    {
        if (__instance is PromeiaBody && __result && !__result.GetComponent<PromeiaDeathFace>()) __result.AddComponent<PromeiaDeathFace>().Initialize();
    }
}
