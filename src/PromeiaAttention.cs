using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace PromeiaSuit
{
    /// <summary>
    /// Picks what a body looks at: the nearest other speaking player, else the nearest live enemy,
    /// else the nearest loose item, each within its configured range, and eases the direction
    /// toward it.
    /// </summary>
    public sealed class PromeiaAttention
    {
        // Players are aimed at roughly eye height above their feet; enemies and items at their
        // position.
        public const float PlayerHeadHeight = 1.6f;
        // The direction eases at 8 per second, so switching targets does not snap.
        public const float Rate = 8f;

        // Players who may be looked at this frame, shared by every body.
        private static readonly List<PlayerControllerB> speakers = new List<PlayerControllerB>();
        private static float speakersTime = float.NaN;

        private Vector3 current;
        private float last;
        private bool active;

        public bool Resolve(PlayerControllerB player, Transform self, Vector3 headPosition, Vector3 forward, float time, out Vector3 direction)
        {
            direction = forward;
            if (!Find(player, self, headPosition, time, out var point)) { Reset(); return false; }
            // With no previous target the turn starts from the given forward direction.
            if (!active) { current = forward; last = time; active = true; }
            var rate = 1f - Mathf.Exp(-Mathf.Clamp(time - last, 0f, .1f) * Rate);
            last = time;
            var wanted = (point - headPosition).normalized;
            current = Vector3.RotateTowards(current, wanted, Vector3.Angle(current, wanted) * Mathf.Deg2Rad * rate, 0f);
            direction = current;
            return true;
        }

        private static bool Find(PlayerControllerB player, Transform self, Vector3 head, float time, out Vector3 point)
        {
            var best = float.PositiveInfinity;
            point = head;
            foreach (var other in Speakers(time))
                if (other != player)
                    Nearer(head, other.transform.position + Vector3.up * PlayerHeadHeight, Plugin.TalkingPlayersRange.Value, ref best, ref point);
            if (best < float.PositiveInfinity) return true;
            // An enemy carrying this body (a masked enemy wearing the suit) is not a target.
            foreach (var enemy in PromeiaSceneCache.Enemies(time))
                if (enemy && !enemy.isEnemyDead && !self.IsChildOf(enemy.transform))
                    Nearer(head, enemy.transform.position, Plugin.EnemiesRange.Value, ref best, ref point);
            if (best < float.PositiveInfinity) return true;
            foreach (var item in PromeiaSceneCache.Items(time))
                if (item && !item.isHeld)
                    Nearer(head, item.transform.position, Plugin.ItemsRange.Value, ref best, ref point);
            return best < float.PositiveInfinity;
        }

        private static void Nearer(Vector3 head, Vector3 candidate, float range, ref float best, ref Vector3 point)
        {
            // A point on the head itself gives no direction, so it is skipped.
            var distance = Vector3.Distance(head, candidate);
            if (distance > 1e-3f && distance <= range && distance < best) { best = distance; point = candidate; }
        }

        // Live, controlled players speaking now or within SpeechPauseHold, found once per time value.
        private static List<PlayerControllerB> Speakers(float time)
        {
            if (time == speakersTime) return speakers;
            speakersTime = time;
            speakers.Clear();
            var round = StartOfRound.Instance;
            if (round && round.allPlayerScripts != null)
                foreach (var other in round.allPlayerScripts)
                    if (other && other.isPlayerControlled && !other.isPlayerDead && PromeiaVoiceActivity.Speaking(other, time))
                        speakers.Add(other);
            return speakers;
        }

        public void Reset() { active = false; }

        public static void ClearSceneCache() { speakers.Clear(); speakersTime = float.NaN; }
    }
}
