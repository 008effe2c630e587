using System.Collections.Generic;
using GameNetcodeStuff;

namespace PromeiaSuit
{
    /// <summary>
    /// Who is talking: a player counts as speaking while the voice chat says so and for
    /// SpeechPauseHold seconds after, so short pauses between words do not drop attention.
    /// </summary>
    public static class PromeiaVoiceActivity
    {
        private sealed class Entry { public object Voice; public float Resolved = float.NegativeInfinity, Spoke = float.NegativeInfinity; }
        private static readonly Dictionary<PlayerControllerB, Entry> players = new Dictionary<PlayerControllerB, Entry>();

        public static bool Speaking(PlayerControllerB player, float time)
        {
            if (!players.TryGetValue(player, out var entry)) players[player] = entry = new Entry();
            // The voice state is looked up again at most once a second, as the face does.
            if (time - entry.Resolved >= 1f || time < entry.Resolved)
            {
                entry.Resolved = time;
                entry.Voice = PromeiaFace.ResolveVoice(player);
            }
            if (PromeiaRuntimeMembers.TryRead<bool>(entry.Voice, "IsSpeaking", out var speaking) && speaking)
                entry.Spoke = time;
            return time >= entry.Spoke && time - entry.Spoke < Plugin.SpeechPauseHold.Value;
        }

        public static void Clear() { players.Clear(); }
    }
}
