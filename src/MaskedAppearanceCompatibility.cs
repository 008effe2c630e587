using System;
using HarmonyLib;
using ModelReplacement.AvatarBodyUpdater;
using UnityEngine;

namespace PromeiaSuit
{
    /// <summary>
    /// A masked enemy that takes a Promeia suit shows that suit's model, posed from the enemy's
    /// stock bones, with the outfit of the player it mimics.
    /// </summary>
    public static class MaskedAppearanceCompatibility
    {
        public static void Install(Harmony harmony)
        {
            var setSuit = AccessTools.Method(typeof(MaskedPlayerEnemy), "SetSuit", new[] { typeof(int) });
            if (setSuit == null) throw new MissingMethodException(typeof(MaskedPlayerEnemy).FullName, "SetSuit");
            harmony.Patch(setSuit, postfix: new HarmonyMethod(typeof(MaskedAppearanceCompatibility), nameof(AfterSetSuit)));
        }

        /// <summary>
        /// A suit that is not a loaded Promeia model gives the enemy its stock body back.
        /// </summary>
        private static void AfterSetSuit(MaskedPlayerEnemy __instance, int __0)
        {
            if (!__instance || !StartOfRound.Instance) return;
            var suits = StartOfRound.Instance.unlockablesList.unlockables;
            var index = __0 >= 0 && __0 < suits.Count && suits[__0] != null ? Array.IndexOf(Plugin.Names, suits[__0].unlockableName) : -1;
            var appearance = __instance.GetComponent<MaskedPromeiaAppearance>();
            if (index < 0 || !Plugin.Models.TryGetValue(Plugin.Ids[index], out var prefab) || !prefab)
            {
                if (appearance) UnityEngine.Object.Destroy(appearance);
                return;
            }
            if (!appearance) appearance = __instance.gameObject.AddComponent<MaskedPromeiaAppearance>();
            appearance.Show(__instance, prefab, Plugin.Ids[index]);
        }
    }

    /// <summary>
    /// Per-enemy state: the model, the updater posing it and the stock body it hides.
    /// </summary>
    public sealed class MaskedPromeiaAppearance : MonoBehaviour
    {
        private GameObject model;
        private string character;
        private AvatarUpdater updater;
        private SkinnedMeshRenderer stock;

        public void Show(MaskedPlayerEnemy enemy, GameObject prefab, string id)
        {
            if (model && character == id) return;
            Hide();
            character = id;
            model = Instantiate(prefab, enemy.transform);
            // The updater and the pose scripts drive the bones, so the model's animator stays off.
            var animator = model.GetComponentInChildren<Animator>(true);
            if (animator) animator.enabled = false;
            updater = new AvatarUpdater();
            updater.AssignModelReplacement(enemy.gameObject, model);
            stock = updater.playerModelRenderer;
            if (stock) stock.enabled = false;
            updater.UpdateModel();
            var state = model.GetComponent<PromeiaOutfitState>();
            if (!state) return;
            // The mimicked player's synced mask is looked up under the suit's character id.
            state.CharacterId = id;
            state.BindMasked(enemy, enemy.mimickingPlayer);
        }

        private void Hide()
        {
            if (model) Destroy(model);
            if (stock) stock.enabled = true;
            model = null; stock = null; updater = null;
        }

        private void LateUpdate() { updater?.UpdateModel(); }
        private void OnDestroy() { Hide(); }
    }
}
