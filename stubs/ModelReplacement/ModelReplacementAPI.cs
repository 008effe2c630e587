// Stand-in for ModelReplacementAPI's registry and body component: registered suits give their wearer a replacement body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using ModelReplacement.AvatarBodyUpdater;
using ModelReplacement.Scripts;
using ModelReplacement.Scripts.Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        static SuitWatcher watcher;

        public static void RegisterSuitModelReplacement(string suitName, Type bodyReplacement)
        {
            suits[suitName] = bodyReplacement;
            if (!watcher) watcher = new GameObject("ModelReplacementAPI").AddComponent<SuitWatcher>();
        }

        // The body type registered for the suit the player wears, or null.
        internal static Type BodyFor(PlayerControllerB player)
        {
            var list = StartOfRound.Instance ? StartOfRound.Instance.unlockablesList.unlockables : null;
            var id = player.currentSuitID;
            if (list == null || id < 0 || id >= list.Count || list[id] == null || list[id].unlockableName == null) return null;
            return suits.TryGetValue(list[id].unlockableName, out var type) ? type : null;
        }
    }

    // Each frame, gives every player the body of their suit and removes a body whose suit was taken off.
    internal sealed class SuitWatcher : MonoBehaviour
    {
        private void Update()
        {
            var round = StartOfRound.Instance;
            if (!round) return;
            foreach (var player in round.allPlayerScripts)
            {
                if (!player) continue;
                var wanted = ModelReplacementAPI.BodyFor(player);
                var body = player.GetComponent<BodyReplacementBase>();
                if (body && body.GetType() == wanted) continue;
                if (body) Destroy(body);
                if (wanted != null) player.gameObject.AddComponent(wanted);
            }
        }
    }

    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        protected GameObject replacementModel, replacementModelShadow, replacementViewModel;
        private AvatarUpdater avatar, shadowAvatar, ragdollAvatar;
        private ViewModelUpdater viewModelUpdater;
        private GameObject ragdoll;
        private SkinnedMeshRenderer corpseRenderer;
        private bool ragdollLoaded;

        protected abstract GameObject LoadAssetsAndReturnModel();
        protected abstract void AddModelScripts();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            replacementModel = Instantiate(LoadAssetsAndReturnModel());
            replacementModel.transform.position = transform.position;
            replacementModel.transform.rotation = transform.rotation;
            AddModelScripts();
            replacementModelShadow = Instantiate(LoadAssetsAndReturnModel());
            foreach (var renderer in replacementModelShadow.GetComponentsInChildren<Renderer>(true)) renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            replacementViewModel = MeshHelper.ConvertModelToViewModel(Instantiate(LoadAssetsAndReturnModel()));
            // The stock body is hidden (its bones still drive the models); the owner's stock first-person arms give way to the view model.
            controller.thisPlayerModel.enabled = false;
            if (controller.IsOwner) controller.thisPlayerModelArms.enabled = false;
            viewModelUpdater = new ViewModelUpdater();
            viewModelUpdater.AssignViewModelReplacement(gameObject, replacementViewModel);
            avatar = new AvatarUpdater();
            avatar.AssignModelReplacement(gameObject, replacementModel);
            shadowAvatar = new AvatarUpdater();
            shadowAvatar.AssignModelReplacement(gameObject, replacementModelShadow);
        }

        private void LateUpdate()
        {
            if (!controller) return;
            avatar.UpdateModel();
            shadowAvatar.UpdateModel();
            viewModelUpdater.UpdateViewModel();
            if (!ragdollLoaded && controller.isPlayerDead && controller.deadBody)
            {
                ragdollLoaded = true;
                ragdoll = LoadRagdollReplacement();
                // The living body's model and shadow stop showing; the view model goes away with the first-person view.
                foreach (var model in new[] { replacementModel, replacementModelShadow })
                    if (model) foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                if (replacementViewModel) replacementViewModel.SetActive(false);
            }
            if (ragdoll) ragdollAvatar?.UpdateModel();
        }

        // The corpse's model: a copy of the model on the dead body, posed from the corpse's rig, which it hides.
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected GameObject LoadRagdollReplacement()
        {
            var corpse = controller.deadBody;
            var model = Instantiate(LoadAssetsAndReturnModel(), corpse.transform);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            ragdollAvatar = new AvatarUpdater();
            ragdollAvatar.AssignModelReplacement(corpse.gameObject, model);
            ragdollAvatar.UpdateModel();
            corpseRenderer = ragdollAvatar.playerModelRenderer;
            if (corpseRenderer) corpseRenderer.enabled = false;
            return model;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            foreach (var model in new[] { replacementModel, replacementModelShadow, replacementViewModel, ragdoll }) if (model) Destroy(model);
            if (corpseRenderer) corpseRenderer.enabled = true;
            // A newer body on the same player keeps the stock renderers hidden.
            if (!controller || controller.GetComponents<BodyReplacementBase>().Any(b => b != this)) return;
            if (controller.thisPlayerModel) controller.thisPlayerModel.enabled = true;
            if (controller.thisPlayerModelArms) controller.thisPlayerModelArms.enabled = true;
        }
    }
}
