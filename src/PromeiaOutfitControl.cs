/*
 * Keeps one outfit binding per player for PromeiaBody replacements and pushes the current
 * alternate mask into their models every frame. A Harmony postfix on BodyReplacementBase.Awake
 * runs Attach. Attach reads the private source, shadow and view model fields. It binds each
 * model's PromeiaOutfitState to the player and character, points the helper models at the source
 * state, stores an Entry and, for the owning player, publishes the starting mask. Prefixes on
 * player action methods call Pulse so the pose drops before the frame's evaluation. Tick reads the
 * networked mask, flips it on the owner's toggle press, publishes the change and applies the mask
 * to the source state, then prunes dead entries.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using ModelReplacement;

namespace PromeiaSuit {
	public static class PromeiaOutfitControl {
		/// <summary>
		/// Character is kept apart from Body so Tick and AttachView can look up the networked mask
		/// through the same id that Attach bound.
		/// </summary>
		private sealed class Entry { public PromeiaBody Body; public PlayerControllerB Player; public PromeiaOutfitState Source; public string Character; }
		private static readonly Dictionary<PlayerControllerB, Entry> players = new Dictionary<PlayerControllerB, Entry>();
		/// <summary>
		/// Tick collects dead keys here and removes them after the loop, because removing from
		/// players while enumerating it would throw.
		/// </summary>
		private static readonly List<PlayerControllerB> stale = new List<PlayerControllerB>();
		/// <summary>
		/// The field is read by reflection; if the lookup fails, the null-conditional GetValue
		/// yields null and Attach returns early.
		/// </summary>
		private static readonly FieldInfo sourceField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModel");
		private static readonly FieldInfo shadowField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModelShadow");
		private static readonly FieldInfo viewField = AccessTools.Field(typeof(BodyReplacementBase), "replacementViewModel");
		private static PromeiaInput input;

		public static void Configure(ConfigFile config) { input = new PromeiaInput(); input.Enable(); }
		public static void Install(Harmony harmony) {
			harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "Awake"), postfix: new HarmonyMethod(typeof(PromeiaOutfitControl), "Created"));
			// The first missing method in this list throws and stops Install. The OnDestroy and
			// LoadRagdollReplacement patches below are skipped when their methods are absent.
			foreach (string method in new[] { "Interact_performed", "BeginGrabObject", "SwitchToItemSlot", "ActivateItem_performed", "ItemSecondaryUse_performed", "ItemTertiaryUse_performed", "PerformEmote", "DiscardHeldObject" }) {
				MethodInfo target = AccessTools.Method(typeof(PlayerControllerB), method);
				if (target == null) throw new System.MissingMethodException(typeof(PlayerControllerB).FullName, method);
				harmony.Patch(target, prefix: new HarmonyMethod(typeof(PromeiaOutfitControl), "ActionStarted"));
			}
			MethodInfo destroyed = AccessTools.Method(typeof(BodyReplacementBase), "OnDestroy");
			if (destroyed != null) harmony.Patch(destroyed, prefix: new HarmonyMethod(typeof(PromeiaOutfitControl), "Destroyed"));
			MethodInfo ragdoll = AccessTools.Method(typeof(BodyReplacementBase), "LoadRagdollReplacement");
			if (ragdoll != null) harmony.Patch(ragdoll, postfix: new HarmonyMethod(typeof(PromeiaOutfitControl), "Ragdoll"));
		}
		/// <summary>
		/// The Unity bool check on __instance skips destroyed players, and players without a
		/// registered entry are ignored.
		/// </summary>
		private static void ActionStarted(PlayerControllerB __instance) { Entry entry; if (__instance && players.TryGetValue(__instance, out entry) && entry.Source) entry.Source.Pulse(); }

		public static void Attach(PromeiaBody body) {
			if (!body || !body.controller) return;
			PlayerControllerB player = body.controller;
			GameObject source = sourceField?.GetValue(body) as GameObject, shadow = shadowField?.GetValue(body) as GameObject, view = viewField?.GetValue(body) as GameObject;
			if (!source) return;
			PromeiaOutfitState sourceState = source.GetComponent<PromeiaOutfitState>(); if (!sourceState) return;
			// Uses the stored network record when one exists, and otherwise the source prefab's
			// serialized mask.
			byte mask = PromeiaOutfitNetwork.Mask(player.playerClientId, body.CharacterId, sourceState.AlternateMask);
			// Bind ignores null or destroyed models, so a body without a shadow or view model
			// still binds its source.
			foreach (GameObject model in new[] { source, shadow, view }) {
				Bind(model, player.playerClientId, body.CharacterId, mask);
				if (model && model != source) {
					PromeiaOutfitState state = model.GetComponent<PromeiaOutfitState>();
					if (state) state.SourceState = sourceState;
					PromeiaLanternLight lantern = model.GetComponent<PromeiaLanternLight>();
					if (lantern) lantern.SourceState = source.GetComponent<PromeiaLanternLight>();
				}
			}
			sourceState.BindController(player);
			// The shadow copies the source's pose, and the view model is set up to drive
			// first-person hand renderers only.
			foreach (GameObject helper in new[] { shadow, view }) if (helper) { PromeiaOutfitState state = helper.GetComponent<PromeiaOutfitState>(); if (state) { state.CopyPose = helper == shadow; state.ViewOnly = helper == view; if (state.ViewOnly) state.ConfigureFirstPersonView(); } }
			// Replaces any earlier entry for the same player, so a later body for that player
			// takes over.
			players[player] = new Entry { Body = body, Player = player, Source = sourceState, Character = body.CharacterId };
			// Passing changed as false keeps the stored revision, so reattaching does not count as
			// a new toggle.
			if (player.IsOwner) PromeiaOutfitNetwork.Publish(player, body.CharacterId, mask, false);
		}
		public static void Bind(GameObject model, ulong player, string character, byte mask) {
			if (!model) return;
			PromeiaOutfitState state = model.GetComponent<PromeiaOutfitState>(); if (!state) return;
			state.BindPlayer(player, character); state.Rebind(); state.Apply(mask);
		}
		private static void Created(BodyReplacementBase __instance) { PromeiaBody body = __instance as PromeiaBody; if (body != null) Attach(body); }
		/// <summary>
		/// Removes the entry only if it still belongs to this body, so a stale body being destroyed
		/// cannot unregister a newer body of the same player.
		/// </summary>
		private static void Destroyed(BodyReplacementBase __instance) { PromeiaBody body = __instance as PromeiaBody; Entry entry; if (body == null || !body.controller || !players.TryGetValue(body.controller, out entry) || entry.Body != body) return; players.Remove(body.controller); }
		/// <summary>
		/// The ragdoll gets a mask of 0 when no record exists. Corpse makes LateUpdate treat it as
		/// dead, so it is never cuffed. Clearing SourceState stops it mirroring the living model.
		/// </summary>
		private static void Ragdoll(BodyReplacementBase __instance, GameObject __result) { PromeiaBody body = __instance as PromeiaBody; if (body != null && body.controller) { Bind(__result, body.controller.playerClientId, body.CharacterId, PromeiaOutfitNetwork.Mask(body.controller.playerClientId, body.CharacterId)); if (__result) { PromeiaOutfitState state = __result.GetComponent<PromeiaOutfitState>(); if (state) { state.Corpse = true; state.SourceState = null; state.Apply(state.AlternateMask); } } } }
		/// <summary>
		/// Binds a view model created after Attach, using the same mask lookup as Attach with the
		/// source state's mask as fallback. It links the view model's state and lantern to the
		/// source and configures first-person hands.
		/// </summary>
		public static void AttachView(GameObject playerObject, GameObject view) { if (!playerObject || !view) return; PromeiaLightingControl.AttachView(playerObject, view); PlayerControllerB player = playerObject.GetComponent<PlayerControllerB>(); if (!player) return; Entry entry; if (players.TryGetValue(player, out entry)) { Bind(view, player.playerClientId, entry.Character, PromeiaOutfitNetwork.Mask(player.playerClientId, entry.Character, entry.Source.AlternateMask)); PromeiaOutfitState state = view.GetComponent<PromeiaOutfitState>(); if (state) { state.SourceState = entry.Source; state.ConfigureFirstPersonView(); } PromeiaLanternLight lantern = view.GetComponent<PromeiaLanternLight>(); if (lantern) lantern.SourceState = entry.Source.GetComponent<PromeiaLanternLight>(); } }
		private static bool CanInput(PlayerControllerB player) {
			if (!player || !player.IsOwner || !player.isPlayerControlled || player.isPlayerDead || player.isTypingChat || player.inTerminalMenu) return false;
			// If the quick menu flag cannot be read, input is allowed; only a readable, open menu
			// blocks the toggle.
			bool open; return !PromeiaRuntimeMembers.TryRead(PromeiaRuntimeMembers.Read(player, "quickMenuManager"), "isMenuOpen", out open) || !open;
		}
		public static void Tick() {
			PromeiaOutfitNetwork.Tick(); stale.Clear();
			foreach (KeyValuePair<PlayerControllerB, Entry> pair in players) {
				Entry entry = pair.Value; PlayerControllerB player = pair.Key;
				if (!player || !entry.Body || !entry.Source) { stale.Add(player); continue; }
				// Every entry is refreshed from the store each frame, so masks published by remote
				// players reach their source state here.
				byte state = PromeiaOutfitNetwork.Mask(player.playerClientId, entry.Character, entry.Source.AlternateMask); bool changed = false;
				int character = PromeiaOutfitProtocol.CharacterIndex(entry.Character);
				// Example: stored mask 0, toggle pressed → Next(0, 0, 0) = 1. For an unknown
				// character (index -1), Next returns 0 and changed is still set.
				if (input != null && input.Toggle != null && input.Toggle.WasPressedThisFrame() && CanInput(player)) { state = PromeiaOutfitProtocol.Next(character, 0, state); changed = true; }
				// Publishing with changed set bumps the revision, so the server and other clients
				// can order this toggle after earlier ones.
				if (player.IsOwner && changed) PromeiaOutfitNetwork.Publish(player, entry.Character, state, true);
				entry.Source.Apply(state);
			}
			foreach (PlayerControllerB player in stale) players.Remove(player);
		}
		public static void Clear() { input?.Disable(); players.Clear(); stale.Clear(); PromeiaOutfitNetwork.Clear(); }
	}
}
