// Stand-in for the game's round: StartOfRound (players, suit list, voice chat, fear), TimeOfDay, suits, quick menu and voice states.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public UnlockablesList unlockablesList = new UnlockablesList();
    [NonSerialized] public VoiceChatModule voiceChatModule;
    public float fearLevel;

    // The round begins: the local player is the owned one, and remote players are bound to their voice states.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Instance = this;
        if (!localPlayerController) localPlayerController = allPlayerScripts.FirstOrDefault(p => p && p.IsOwner);
        foreach (var player in allPlayerScripts)
            if (player && player != localPlayerController) player.voicePlayerState = voiceChatModule?.FindPlayer(player.voicePlayerName);
    }

    private void OnDestroy() { if (Instance == this) Instance = null; }

    // Index of the suit with this name (any case) in unlockablesList, or -1.
    public int SuitID(string unlockableName) =>
        unlockablesList.unlockables.FindIndex(u => u != null && string.Equals(u.unlockableName, unlockableName, StringComparison.OrdinalIgnoreCase));

    // Host factory: a round as the game sets it up, with players 0..players-1 (player i owned by client i, standing 2 m apart
    // on x), the default suit and a type-753 slot left by an extra-suits mod, a TimeOfDay, a quick menu and the voice chat.
    // The round starts (Start, Instance) on the next frame.
    public static StartOfRound CreateRound(int players, ulong localClientId = 0)
    {
        var round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
        var suit = new Material("Orange suit material") { mainTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false) };
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Orange suit", suitMaterial = suit, alreadyUnlocked = true });
        round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "Suit slot 753", unlockableType = 753 });
        var menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();
        round.voiceChatModule = new VoiceChatModule();
        round.allPlayerScripts = new PlayerControllerB[players];
        for (var i = 0; i < players; i++)
        {
            var player = round.allPlayerScripts[i] = PlayerControllerB.Create("Player" + i, (ulong)i, new Vector3(i * 2f, 0f, 0f));
            player.quickMenuManager = menu;
            player.thisPlayerModel.sharedMaterial = player.thisPlayerModelArms.sharedMaterial = suit;
            round.voiceChatModule.AddPlayer(player.voicePlayerName);
            if ((ulong)i == localClientId) round.localPlayerController = player;
        }
        round.voiceChatModule.LocalPlayerName = round.localPlayerController ? round.localPlayerController.voicePlayerName : null;
        return round;
    }
}

[Serializable]
public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public Material suitMaterial;
    public bool alreadyUnlocked, hasBeenUnlockedByPlayer, hasBeenMoved;
    public Vector3 placedPosition, placedRotation;
    public int unlockableType;
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    // Part of the working day gone by (0..1), and the hours it lasts.
    public float normalizedTimeOfDay;
    public int numberOfHours = 18;
    private void Awake() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

// The voice chat: one state per player voice name.
public class VoiceChatModule
{
    readonly List<VoicePlayerState> players = new List<VoicePlayerState>();
    public string LocalPlayerName { get; set; }
    public VoicePlayerState FindPlayer(string name) => players.Find(p => p.Name == name);
    public VoicePlayerState AddPlayer(string name) { var state = FindPlayer(name) ?? new VoicePlayerState(name); if (!players.Contains(state)) players.Add(state); return state; }
    // Host call: what the voice chat hears from a player now (amplitude 0..1).
    public void SetSpeaking(string name, bool speaking, float amplitude = 0f)
    {
        var state = FindPlayer(name) ?? AddPlayer(name);
        state.IsSpeaking = speaking;
        state.Amplitude = speaking ? amplitude : 0f;
    }
}

public class VoicePlayerState
{
    public VoicePlayerState(string name) { Name = name; }
    public string Name { get; }
    public bool IsSpeaking { get; set; }
    public float Amplitude { get; set; }
}
