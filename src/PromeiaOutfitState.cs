/*
 * Holds per-model outfit state and decides each frame whether the model shows the cuffed pose and
 * cloak. LateUpdate takes the mask from the source state or itself, replaces it with the network
 * record when bound to a player, and normalizes it. A linked model then mirrors the source's
 * EffectiveCuffed. A standalone model judges its player's or masked enemy's activity through
 * PromeiaVisualPolicy. Step drives the pose, cloak renderers, spark effect, first-person hands and
 * breast physics.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace PromeiaSuit {
	public static class PromeiaVisualPolicy {
		public static bool Cuffed(byte preference, bool holding, bool interacting, bool emote, bool dead) {
			// Example: preference 1 is never cuffed, and preference 0 is cuffed only while every
			// activity flag is false.
			return (preference & 1) == 0 && !holding && !interacting && !emote && !dead;
		}
	}

	/// <summary>
	/// Order 200 makes this LateUpdate run after default-order scripts.
	/// </summary>
	[DefaultExecutionOrder(200)]
	public sealed class PromeiaOutfitState : MonoBehaviour {
		[SerializeField] private byte alternateMask;
		public string CharacterId;
		public bool HasPlayerBinding, Corpse, ViewOnly, CopyPose;
		public ulong PlayerClientId;
		public PromeiaCuffedPose Pose;
		[System.NonSerialized] public PromeiaOutfitState SourceState;
		public PromeiaCloakSpark CloakSpark;
		private bool initialVisibilitySettled, firstPersonBound;
		private float pulseUntil, clearSince = -1f;
		private Renderer[] firstPersonHands = new Renderer[0];
		private PromeiaSecondaryMotion secondaryMotion;
		public PlayerControllerB Player; public MaskedPlayerEnemy Enemy; private PromeiaOptionalEmotes.Binding emotes;
		public byte AlternateMask { get { return alternateMask; } }
		public bool EffectiveCuffed { get; private set; }
		public bool CloakVisible { get; private set; }
		public Renderer[] CloakRenderers = new Renderer[0];
		public int BoundDraws { get { return CloakRenderers.Length; } }
		public void BindController(PlayerControllerB player) { Player = player; emotes = PromeiaOptionalEmotes.Bind(player, gameObject); }
		/// <summary>
		/// Masked enemies copy pose and never count as corpses; the component is re-enabled in case
		/// it was turned off.
		/// </summary>
		public void BindMasked(MaskedPlayerEnemy enemy, PlayerControllerB source) { Player = null; Enemy = enemy; CopyPose = true; SourceState = null; Corpse = false; HasPlayerBinding = source; PlayerClientId = source ? source.playerClientId : 0; emotes = PromeiaOptionalEmotes.BindActor(enemy, gameObject); enabled = true; }
		/// <summary>
		/// Extends the busy window to at least 0.3 s from now, resets the idle timer and steps
		/// uncuffed at once.
		/// </summary>
		public void Pulse() { pulseUntil = Mathf.Max(pulseUntil, Time.unscaledTime + .3f); clearSince = -1f; Step(false, 0, false); }
		public void ConfigureFirstPersonView() {
			ViewOnly = true; if (CloakSpark) CloakSpark.DisableFirstPersonVisuals();
			if (firstPersonBound) return;
			var hands = new System.Collections.Generic.List<Renderer>(); var body = new System.Collections.Generic.HashSet<Renderer>(CloakRenderers);
			// Hands are the enabled skinned meshes that are not cloak renderers, excluding the
			// overlay mesh by name; the set is built once per component.
			foreach (SkinnedMeshRenderer skinned in GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (skinned && skinned.enabled && skinned.sharedMesh && !body.Contains(skinned) && skinned.name != "Promeia White Flash Overlay") hands.Add(skinned);
			firstPersonHands = hands.ToArray(); firstPersonBound = true; SetFirstPersonHands((alternateMask & 1) != 0);
		}
		private void SetFirstPersonHands(bool visible) { foreach (Renderer hand in firstPersonHands) if (hand) hand.enabled = visible; }
		public void Rebind() { if (!Pose) Pose = GetComponent<PromeiaCuffedPose>(); if (!secondaryMotion) secondaryMotion = GetComponent<PromeiaSecondaryMotion>(); }
		public void BindPlayer(ulong player, string character) { HasPlayerBinding = true; PlayerClientId = player; CharacterId = character; }
		/// <summary>
		/// An unknown CharacterId normalizes every mask to 0.
		/// </summary>
		public void Apply(byte state) { alternateMask = PromeiaOutfitProtocol.Normalize(PromeiaOutfitProtocol.CharacterIndex(CharacterId), state); }
		public void Step(bool cuffed, float dt, bool immediate = false) {
			EffectiveCuffed = cuffed;
			if (ViewOnly) { if (!firstPersonBound) ConfigureFirstPersonView(); SetFirstPersonHands(!cuffed); }
			if (!CopyPose && !ViewOnly && Pose) Pose.Step(cuffed, dt, immediate);
			// A model that drives its own pose shows the cloak only once Pose.Blend passes 0.98;
			// pose-copying models show it at once.
			bool visible = !ViewOnly && cuffed && (!Pose || CopyPose || Pose.Blend > .98f);
			// The spark plays only after the first stable state, so spawning does not flash the
			// effect.
			if (CloakVisible != visible) { if (initialVisibilitySettled && !ViewOnly && !CopyPose && CloakSpark) CloakSpark.Play(visible); CloakVisible = visible; foreach (Renderer renderer in CloakRenderers) if (renderer) renderer.enabled = visible; }
			else foreach (Renderer renderer in CloakRenderers) if (renderer && renderer.enabled != visible) renderer.enabled = visible;
			// Breast physics stays paused while the cloak is shown.
			if (!ViewOnly) { if (!secondaryMotion) secondaryMotion = GetComponent<PromeiaSecondaryMotion>(); if (secondaryMotion) secondaryMotion.SetBreastPhysicsPaused(visible); }
			// Settles once the first stable state is reached: hands freed by the mask, or cuffed
			// with the cloak shown (the short idle delay after spawn does not count).
			if (!initialVisibilitySettled && ((alternateMask & 1) != 0 || visible)) initialVisibilitySettled = true;
		}
		public void Evaluate(bool holding, bool interacting, bool emote, bool dead, float dt, bool immediate = false) { Step(PromeiaVisualPolicy.Cuffed(alternateMask, holding, interacting, emote, dead), dt, immediate); }
		private void Awake() { Rebind(); }
		private void LateUpdate() {
			byte state = SourceState ? SourceState.AlternateMask : alternateMask;
			if (HasPlayerBinding) state = PromeiaOutfitNetwork.Mask(PlayerClientId, CharacterId, state);
			Apply(state);
			// Linked models skip their own activity checks and follow the source's decision.
			if (SourceState) { Step(SourceState.EffectiveCuffed, Time.deltaTime); return; }
			bool holding = false, interacting = false, emote = false, dead = Corpse;
			if (Player) {
				holding = Player.isHoldingObject || Player.currentlyHeldObject || Player.currentlyHeldObjectServer || Player.isGrabbingObjectAnimation || Player.activatingItem;
				interacting = Player.isHoldingInteract || Player.inSpecialInteractAnimation || Player.isClimbingLadder || Player.inTerminalMenu || Time.unscaledTime < pulseUntil;
				emote = Player.performingEmote || (emotes != null && emotes.Active()); dead |= Player.isPlayerDead;
				if (holding || interacting || emote || dead) clearSince = -1;
				else { if (clearSince < 0) clearSince = Time.unscaledTime; interacting = Time.unscaledTime - clearSince < .15f; }
			} else if (Enemy) {
				dead |= Enemy.isEnemyDead;
				emote = emotes != null && emotes.Active();
			}
			Evaluate(holding, interacting, emote, dead, Time.deltaTime);
		}
	}
}
