// Stand-in for the game's player controller: flags, stock body and first-person arms, suit, items and the patched actions.
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public string playerUsername, voicePlayerName;
        public bool isPlayerDead, isPlayerControlled = true, isTypingChat, inTerminalMenu, isHoldingObject, isGrabbingObjectAnimation,
            activatingItem, isHoldingInteract, inSpecialInteractAnimation, isClimbingLadder, performingEmote, criticallyInjured, isInsideFactory;
        public GrabbableObject currentlyHeldObject, currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot, health = 100, currentSuitID;
        public float grabDistance = 3f;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms;
        public Transform playerModelArmsMetarig;
        public object voicePlayerState;
        public QuickMenuManager quickMenuManager;
        public DeadBodyInfo deadBody;

        // Host factory: a player object as the game builds it, standing at position and facing +z.
        public static PlayerControllerB Create(string username, ulong clientId, Vector3 position)
        {
            var go = new GameObject(username);
            go.transform.position = position;
            var player = go.AddComponent<PlayerControllerB>();
            player.playerUsername = username;
            player.voicePlayerName = "Voice " + username;
            player.playerClientId = player.OwnerClientId = clientId;
            player.thisPlayerModel = StockRig.Body(go.transform, "PlayerModel");
            player.thisPlayerModelArms = StockRig.Arms(go.transform);
            player.playerModelArmsMetarig = player.thisPlayerModelArms.transform.Find("metarig");
            return player;
        }

        // Puts on the suit at this index of StartOfRound.unlockablesList; the stock body takes its material.
        public void ChangeSuit(int suitID)
        {
            currentSuitID = suitID;
            var suits = StartOfRound.Instance ? StartOfRound.Instance.unlockablesList.unlockables : null;
            if (suits != null && suitID >= 0 && suitID < suits.Count && suits[suitID]?.suitMaterial)
                thisPlayerModel.sharedMaterial = thisPlayerModelArms.sharedMaterial = suits[suitID].suitMaterial;
        }

        bool CanAct => isPlayerControlled && !isPlayerDead && !inTerminalMenu && !isTypingChat;

        // Interacting with nothing else in reach picks up the nearest loose item.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (CanAct && !inSpecialInteractAnimation) BeginGrabObject();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            if (!CanAct) return;
            // Takes the nearest loose item within grabDistance by straight distance. The game
            // instead casts a ray from the player's camera and grabs only an item that ray hits.
            var item = FindObjectsOfType<GrabbableObject>().Where(i => !i.isHeld && Vector3.Distance(i.transform.position, transform.position) <= grabDistance)
                .OrderBy(i => Vector3.Distance(i.transform.position, transform.position)).FirstOrDefault();
            var slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : System.Array.FindIndex(ItemSlots, s => s == null);
            if (!item || slot < 0) return;
            item.playerHeldBy = this;
            item.isHeld = true;
            SwitchToItemSlot(slot, item);
            item.GrabItem();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            currentItemSlot = slot;
            currentlyHeldObject = currentlyHeldObjectServer = ItemSlots[slot];
            isHoldingObject = currentlyHeldObjectServer != null;
            activatingItem = false;
        }

        // Using the held item switches it on or off.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateItem_performed(InputAction.CallbackContext context)
        {
            // Only flips activatingItem. The game's handler instead passes the use on to the held
            // item.
            if (CanAct && currentlyHeldObjectServer) activatingItem = !activatingItem;
        }

        // The stand-in's items have no secondary or tertiary use; these stay as the hooks the plug-in patches.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemSecondaryUse_performed(InputAction.CallbackContext context) { if (!CanAct || !currentlyHeldObjectServer) return; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ItemTertiaryUse_performed(InputAction.CallbackContext context) { if (!CanAct || !currentlyHeldObjectServer) return; }

        // Starts an emote; the host clears performingEmote when it ends.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformEmote(InputAction.CallbackContext context, int emoteID)
        {
            if (CanAct && !isHoldingObject) performingEmote = true;
        }

        // Drops the held item at the feet, or places it at placePosition (local to parentObjectTo when given).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var item = currentlyHeldObjectServer;
            if (!item) return;
            ItemSlots[currentItemSlot] = null;
            SwitchToItemSlot(currentItemSlot);
            item.isHeld = false;
            item.playerHeldBy = null;
            var parent = parentObjectTo ? parentObjectTo.transform : null;
            item.transform.SetParent(parent, true);
            item.transform.position = !placeObject ? transform.position : parent ? parent.TransformPoint(placePosition) : placePosition;
            if (placeObject && parent && matchRotationOfParent) item.transform.rotation = parent.rotation;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Max(health - damageNumber, 0);
            criticallyInjured = health < 20;
            if (health == 0) KillPlayer(Vector3.zero);
        }

        // The corpse is a copy of the stock body lying on its back where the player stood.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            DiscardHeldObject();
            performingEmote = false;
            var corpse = new GameObject(playerUsername + " body");
            corpse.transform.position = transform.position + bodyVelocity * .1f;
            corpse.transform.rotation = transform.rotation * Quaternion.Euler(-90f, 0f, 0f);
            var rig = Instantiate(thisPlayerModel.gameObject, corpse.transform);
            rig.transform.localPosition = Vector3.zero;
            rig.transform.localRotation = Quaternion.identity;
            rig.GetComponent<SkinnedMeshRenderer>().enabled = true;
            deadBody = corpse.AddComponent<DeadBodyInfo>();
            deadBody.playerScript = this;
        }
    }
}

// Builds the stock rigs: bone names as the game's, real proportions in the owner's space (soles at y = 0 under ankles at 0.05, facing +z, left is -x).
static class StockRig
{
    static readonly (string name, string parent, float x, float y, float z)[] BodyBones =
    {
        ("spine", null, 0f, .95f, 0f), ("spine.001", "spine", 0f, 1.08f, 0f), ("spine.002", "spine.001", 0f, 1.2f, 0f),
        ("spine.003", "spine.002", 0f, 1.35f, 0f), ("spine.004", "spine.003", 0f, 1.55f, 0f),
        ("thigh.L", "spine", -.1f, .92f, 0f), ("shin.L", "thigh.L", -.1f, .5f, .02f), ("foot.L", "shin.L", -.1f, .05f, 0f),
        ("shoulder.L", "spine.003", -.05f, 1.4f, 0f), ("arm.L_upper", "shoulder.L", -.2f, 1.4f, 0f),
        ("arm.L_lower", "arm.L_upper", -.22f, 1.12f, 0f), ("hand.L", "arm.L_lower", -.24f, .86f, .02f),
    };
    // First-person arms reach forward below the eyes.
    static readonly (string name, string parent, float x, float y, float z)[] ArmBones =
    {
        ("arm.L_upper", null, -.2f, 1.4f, .05f), ("arm.L_lower", "arm.L_upper", -.22f, 1.28f, .32f), ("hand.L", "arm.L_lower", -.18f, 1.3f, .58f),
    };

    internal static SkinnedMeshRenderer Body(Transform owner, string name) => Build(owner, name, BodyBones);
    internal static SkinnedMeshRenderer Arms(Transform owner) => Build(owner, "PlayerModelArms", ArmBones);

    // A renderer object holding a "metarig" child; the mesh has one vertex on each bone, fully weighted to it.
    static SkinnedMeshRenderer Build(Transform owner, string name, (string name, string parent, float x, float y, float z)[] left)
    {
        var all = left.Concat(left.Where(b => b.name.Contains(".L")).Select(b => (name: b.name.Replace(".L", ".R"), parent: b.parent?.Replace(".L", ".R"), x: -b.x, b.y, b.z))).ToArray();
        var root = new GameObject(name).transform;
        root.SetParent(owner, false);
        var metarig = new GameObject("metarig").transform;
        metarig.SetParent(root, false);
        var bones = new Transform[all.Length];
        for (var i = 0; i < all.Length; i++)
        {
            bones[i] = new GameObject(all[i].name).transform;
            bones[i].SetParent(all[i].parent == null ? metarig : bones.First(b => b && b.name == all[i].parent), false);
            bones[i].position = root.TransformPoint(new Vector3(all[i].x, all[i].y, all[i].z));
        }
        var mesh = new Mesh { name = name + " mesh" };
        mesh.vertices = bones.Select(b => root.InverseTransformPoint(b.position)).ToArray();
        mesh.boneWeights = bones.Select((b, i) => new BoneWeight { boneIndex0 = i, weight0 = 1f }).ToArray();
        mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.localToWorldMatrix).ToArray();
        var renderer = root.gameObject.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.bones = bones;
        renderer.rootBone = bones[0];
        return renderer;
    }
}
