// Stand-in for the game's enemies, items and corpses: EnemyAI, MaskedPlayerEnemy, GrabbableObject, Item, DeadBodyInfo.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead, movingTowardsTargetPlayer;
    public PlayerControllerB targetPlayer;

    // Host factory: an enemy of type T standing at position.
    public static T Create<T>(string name, Vector3 position) where T : EnemyAI
    {
        var go = new GameObject(name);
        go.transform.position = position;
        return go.AddComponent<T>();
    }
}

// A masked enemy: a stock player body that takes the suit of the player it mimics.
public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public SkinnedMeshRenderer bodyRenderer;
    public int currentSuitID;

    // Host factory: a masked enemy at position, mimicking a player (or nobody); it takes that player's suit when it starts.
    public static MaskedPlayerEnemy Create(Vector3 position, PlayerControllerB mimicking = null)
    {
        var go = new GameObject("MaskedPlayerEnemy");
        go.transform.position = position;
        var body = StockRig.Body(go.transform, "MaskedModel");
        var enemy = go.AddComponent<MaskedPlayerEnemy>();
        enemy.bodyRenderer = body;
        enemy.mimickingPlayer = mimicking;
        return enemy;
    }

    private void Start() { if (mimickingPlayer) SetSuit(mimickingPlayer.currentSuitID); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSuit(int suitId)
    {
        currentSuitID = suitId;
        var suits = StartOfRound.Instance ? StartOfRound.Instance.unlockablesList.unlockables : null;
        if (suits != null && suitId >= 0 && suitId < suits.Count && suits[suitId]?.suitMaterial) bodyRenderer.sharedMaterial = suits[suitId].suitMaterial;
    }
}

[Serializable]
public class Item
{
    public bool isScrap;
}

public class GrabbableObject : NetworkBehaviour
{
    public int scrapValue;
    public Item itemProperties = new Item();
    public bool isHeld;
    public PlayerControllerB playerHeldBy;

    // Host factory: a loose item lying at position.
    public static GrabbableObject Create(string name, Vector3 position, int scrapValue = 0, bool isScrap = true)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var item = go.AddComponent<GrabbableObject>();
        item.scrapValue = scrapValue;
        item.itemProperties.isScrap = isScrap;
        return item;
    }

    // Picked up: the item rides in its holder's right hand.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabItem()
    {
        if (!playerHeldBy) return;
        var hand = playerHeldBy.thisPlayerModel.bones.FirstOrDefault(b => b && b.name == "hand.R");
        transform.SetParent(hand ? hand : playerHeldBy.transform, false);
        transform.localPosition = Vector3.zero;
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
}
