namespace PromeiaSuit;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

/// <summary>
/// Order 260 runs after PromeiaFace (250), so this frame's blink and speech weights damp the
/// expression, and before the corpse's PromeiaDeathFace (280) and the shadow copy (500).
/// </summary>
[DefaultExecutionOrder(260)]
public sealed class PromeiaReactionFace : MonoBehaviour
{
    const float FearThreshold = .4f, Republish = 2f;
    static readonly Dictionary<PlayerControllerB, PromeiaReactionFace> faces = new Dictionary<PlayerControllerB, PromeiaReactionFace>();
    readonly PromeiaExpressionSelection selection = new PromeiaExpressionSelection();
    PlayerControllerB player;
    string character;
    PromeiaExpressionMixer mixer;
    PromeiaOptionalEmotes.Binding emotes;
    PromeiaExpression published;
    double nextPublish = double.MinValue;

    public static PromeiaExpressionSelection Selection(PlayerControllerB player)
    {
        PromeiaReactionFace face;
        return player && faces.TryGetValue(player, out face) && face ? face.selection : null;
    }
    public static void Clear() { faces.Clear(); }

    public void Initialize(PromeiaBody body, PlayerControllerB controller, string characterId)
    {
        player = controller; character = characterId;
        mixer = new PromeiaExpressionMixer(gameObject);
        emotes = PromeiaOptionalEmotes.Bind(controller, gameObject);
        // The newest body of a player receives that player's events.
        if (controller) faces[controller] = this;
    }

    PromeiaExpressionContext Context()
    {
        PromeiaExpressionContext c = new PromeiaExpressionContext { Dead = player.isPlayerDead, Critical = player.criticallyInjured };
        // fearLevel belongs to the local player, who is the owner here.
        c.Fear = StartOfRound.Instance && StartOfRound.Instance.fearLevel > FearThreshold;
        c.Dancing = player.performingEmote || (emotes != null && emotes.Active());
        float range = Plugin.EnemiesRange.Value;
        Vector3 position = player.transform.position;
        foreach (EnemyAI enemy in PromeiaSceneCache.Enemies(Time.unscaledTime))
        {
            if (!enemy || enemy.isEnemyDead) continue;
            c.EnemyNear |= (enemy.transform.position - position).sqrMagnitude <= range * range;
            c.Chased |= enemy.targetPlayer == player && enemy.movingTowardsTargetPlayer;
        }
        return c;
    }

    void LateUpdate()
    {
        // Copies made by instantiation carry no player and stay idle.
        if (!player || mixer == null) return;
        double now = Time.unscaledTime;
        PromeiaExpression shown = PromeiaExpression.Neutral;
        if (player.IsOwner)
        {
            shown = selection.Choose(Context(), now);
            // A change is sent at once; an unchanged expression is sent again every 2 s so
            // the other peers' copy never reaches the store's 5 s age limit.
            if (shown != published || now >= nextPublish)
            {
                PromeiaExpressionNetwork.Publish(player, character, shown);
                published = shown; nextPublish = now + Republish;
            }
        }
        else
        {
            PromeiaExpressionRecord record;
            if (PromeiaExpressionNetwork.TryGet(player.playerClientId, out record)) shown = record.Expression;
        }
        mixer.Step(shown, Time.deltaTime);
    }

    void OnDestroy()
    {
        // Checked by reference: the player may be destroyed in the same frame.
        PromeiaReactionFace face;
        if ((object)player != null && faces.TryGetValue(player, out face) && (object)face == this) faces.Remove(player);
    }
}
