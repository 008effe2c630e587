/*
 * Tests the living face and attention behaviour of a worn model. Blinks are timed, the mouth opens
 * from voice amplitude, the eyes take up what the head cannot reach, and the head eases toward a
 * speaker, an enemy or an item within set ranges. Each test wears the suit on one player of a
 * two-player round and steps frames, driving the voice chat module and the positions of players
 * and objects. The expected values come from the easing rates, clamps and gains stated in each
 * test's comment. Yaw, Pitch and Gaze turn those directions into angles in degrees.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
namespace PromeiaSuit.Tests;

public class FaceAndAttentionTests
{
    /// <summary>
    /// The frame length used where easing is checked, so rates turn into one-frame factors. At rate
    /// 8 one frame closes 1 - exp(-8/30), about 23% of the remaining angle.
    /// </summary>
    const float Dt = 1f / 30f;
    /// <summary>
    /// These voice states keep IsSpeaking as a private field and Amplitude as a private property on
    /// a derived class. Mute has no Amplitude at all.
    /// </summary>
    class Hidden { bool IsSpeaking = true; }
    class HiddenVoice : Hidden { double Amplitude { get; set; } = .03; }
    class Mute : Hidden { }

    /// <summary>
    /// The suit goes on only the chosen wearer. The other player is free to act as speaker.
    /// </summary>
    static (StartOfRound, GameObject, PromeiaHeadTracking) Wear(int wearer, string config = null)
    {
        var round = Host.Start(2, config);
        var model = Host.Wear(round.allPlayerScripts[wearer]).Model();
        return (round, model, model.GetComponent<PromeiaHeadTracking>());
    }
    /// <summary>
    /// Angles are measured from +z: a direction of (1, 0, 1) gives yaw 45, and +x gives yaw 90.
    /// </summary>
    static float Yaw(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
    /// <summary>
    /// Elevation above the horizontal plane: a direction of (0, 1, 1) gives pitch 45.
    /// </summary>
    static float Pitch(Vector3 d) => Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
    /// <summary>
    /// The left eye's local forward is its turn relative to the head, not a world direction.
    /// </summary>
    static Vector3 Gaze(GameObject model) => model.Find("LeftEye").localRotation * Vector3.forward;

    static void Aims(PromeiaHeadTracking t, Vector3 head, Vector3 point)
    {
        var d = point - head;
        Assert.True(t.HasAttentionTarget);
        // A point 3 m aside at head height has a yaw of 90, which the head clamps to 50.
        Assert.Equal(Mathf.Clamp(Yaw(d), -50f, 50f), t.CurrentYaw, .5f);
        Assert.Equal(Mathf.Clamp(Pitch(d), -45f, 35f), t.CurrentPitch, .5f);
        Assert.Equal(t.CurrentYaw, Yaw(t.LookForward), .5f);
        Assert.Equal(t.CurrentPitch, Pitch(t.LookForward), .5f);
    }

    [Fact] // A living body blinks, a 0.18 s half-sine up to 100, every 2.5 to 6 s.
    public void BodyBlinksAtNaturalIntervals()
    {
        var (_, model, _) = Wear(0);
        // 600 steps of .02 s cover 12 s, enough for at least two blinks at the longest 6 s gap.
        float dt = .02f, last = 0f;
        var starts = new List<float>();
        for (var i = 0; i < 600; i++)
        {
            Host.Step(1, dt);
            var w = model.Weight("blink");
            // A blink starts where the weight leaves 0. The start is taken one step back, because
            // the first nonzero sample is already dt into the blink.
            if (w != 0f && last == 0f) starts.Add(Time.time - dt);
            last = w;
            if (w == 0f) continue;
            Assert.InRange(Time.time - starts[^1], 0f, .18f);
            // Halfway through, at .09 s, the weight is sin(pi / 2) x 100 = 100.
            Assert.Equal(Mathf.Sin((Time.time - starts[^1]) / .18f * Mathf.PI) * 100f, w, .5f);
        }
        Assert.True(starts.Count >= 2);
        // The gap bounds are widened by one step to allow for the sampling grid.
        for (var i = 1; i < starts.Count; i++) Assert.InRange(starts[i] - starts[i - 1], 2.5f - dt, 6f + dt);
    }

    [Fact] // speech_open = openness x 85, speech_round = openness(1 - openness) x 30, openness = amplitude x VoiceGain; a dead face neither blinks nor speaks.
    public void MouthFollowsEachPlayersVoiceAndDeadFaceStaysStill()
    {
        // With VoiceGain 10, an amplitude of .05 gives openness .5, so speech_open is 42.5 and
        // speech_round is .5 x .5 x 30 = 7.5.
        var round = Host.Start(2, "[Face]\nVoiceGain = 10");
        var p = round.allPlayerScripts;
        GameObject local = Host.Wear(p[0]).Model(), remote = Host.Wear(p[1]).Model();
        var voice = round.voiceChatModule;
        voice.SetSpeaking("Voice Player1", true, .05f);
        Host.Step(60);
        Assert.Equal(42.5f, remote.Weight("speech_open"), .1f);
        Assert.Equal(7.5f, remote.Weight("speech_round"), .1f);
        // Player1's voice moves only Player1's mouth, so the wearer's mouth stays shut.
        Assert.Equal(0f, local.Weight("speech_open"));
        // An amplitude of .2 gives openness 2, which is taken as 1: fully open at 85 with no
        // rounding. An amplitude of .02 gives .2: 17 open and .2 x .8 x 30 = 4.8 round.
        voice.SetSpeaking("Voice Player1", true, .2f);
        voice.SetSpeaking("Voice Player0", true, .02f);
        Host.Step(60);
        Assert.Equal(85f, remote.Weight("speech_open"), .1f);
        Assert.Equal(0f, remote.Weight("speech_round"), .1f);
        Assert.Equal(17f, local.Weight("speech_open"), .1f);
        Assert.Equal(4.8f, local.Weight("speech_round"), .1f);
        p[0].KillPlayer(default);
        // The reaction face is switched off, so only blinking and speech could move the dead face.
        local.GetComponent<PromeiaReactionFace>().enabled = false;
        var blink = 0f;
        // 124 steps of .05 s cover 6.2 s, longer than the longest blink gap of 6 s.
        for (var i = 0; i < 124; i++) { Host.Step(1, .05f); blink = Mathf.Max(blink, local.Weight("blink")); }
        Assert.Equal(0f, blink);
        Assert.Equal(0f, local.Weight("speech_open"), .01f);
    }

    [Fact] // Rule: voice members are read by name, private and inherited ones too, a double amplitude as float, a missing one as absent.
    public void VoiceMembersAreReadByNameAndMissingOnesCloseTheMouth()
    {
        var round = Host.Start(2);
        var speaker = round.allPlayerScripts[1];
        speaker.voicePlayerState = new HiddenVoice();
        var model = Host.Wear(speaker).Model();
        Host.Step(60);
        // An amplitude of .03 read from the private double property gives openness .54 with no
        // VoiceGain set, so speech_open is 45.9.
        Assert.Equal(.54f * 85f, model.Weight("speech_open"), .1f);
        Assert.Equal(.54f * .46f * 30f, model.Weight("speech_round"), .1f);
        speaker.voicePlayerState = new Mute();
        // Mute still reports IsSpeaking, but without Amplitude the mouth closes.
        Host.Step(120);
        Assert.Equal(0f, model.Weight("speech_open"), .01f);
    }

    [Fact] // The eyes take up what the head cannot reach, clamped to 30 aside, 20 up and 25 down, and ease back at rate 18 without a target.
    public void EyesFollowAttentionWithinNaturalRangeAndEaseBack()
    {
        var (round, model, t) = Wear(0);
        var speaker = round.allPlayerScripts[1].transform;
        round.voiceChatModule.SetSpeaking("Voice Player1", true, .1f);
        // The speaker is far enough aside that the head stops at 50 and the eyes stop at 30, while
        // their pitch stays level.
        Host.Step(60, Dt);
        Assert.Equal(50f, t.CurrentYaw, .1f);
        Assert.Equal(30f, Yaw(Gaze(model)), .5f);
        Assert.InRange(Pitch(Gaze(model)), -3f, 3f);
        speaker.position = new Vector3(0f, 4f, 1f);
        Host.Step(60, Dt);
        // A speaker high and close pushes the eyes to their upward limit of 20.
        Assert.Equal(20f, Pitch(Gaze(model)), .5f);
        speaker.position = new Vector3(0f, -5f, 1f);
        // A speaker straight ahead and low gives yaw 0 and the downward limit of -25.
        Host.Step(60, Dt);
        Assert.Equal(0f, Yaw(Gaze(model)), .5f);
        Assert.Equal(-25f, Pitch(Gaze(model)), .5f);
        round.voiceChatModule.SetSpeaking("Voice Player1", false);
        // Steps only until the target is dropped, so the check below sees a single easing step.
        for (var i = 0; i < 120 && t.HasAttentionTarget; i++) Host.Step();
        // One default step eases by exp(-18 / 60), about .741, taking the pitch from -25 to about
        // -18.5.
        Assert.Equal(-25f * Mathf.Exp(-18f / 60f), Pitch(Gaze(model)), .3f);
        Host.Step(60);
        Assert.Equal(0f, Pitch(Gaze(model)), .1f);
    }

    [Fact] // Blinking, AudioReactiveMouth and EyeTracking set to false in the .cfg turn each off.
    public void FaceSwitchesInConfigTurnEachOff()
    {
        // Every switch is off on the second player, and both players speak loudly.
        var (round, model, t) = Wear(1, "[Face]\nBlinking = false\nAudioReactiveMouth = false\nEyeTracking = false");
        round.voiceChatModule.SetSpeaking("Voice Player0", true, .5f);
        round.voiceChatModule.SetSpeaking("Voice Player1", true, .5f);
        var moved = 0f;
        // 6.5 s is longer than any blink gap, so an active blink would have been caught here.
        for (var i = 0; i < 130; i++)
        {
            Host.Step(1, .05f);
            moved = Mathf.Max(Mathf.Max(moved, model.Weight("blink")), Mathf.Max(model.Weight("speech_open"), Mathf.Abs(Yaw(Gaze(model)))));
        }
        // Attention still finds a target, so only the eye, blink and mouth outputs are turned off.
        Assert.True(t.HasAttentionTarget);
        Assert.Equal(0f, moved, .01f);
    }

    [Fact] // The head turns to a speaker 3 m aside (not itself; held through a short pause), then a nearer enemy, then a nearer item, eased at rate 8, within yaw 50 and pitch 35 up / 45 down, the neck taking 30%; it eases back at rate 10 when none is left.
    public void HeadFollowsSpeakerThenEnemyThenItem()
    {
        var (round, model, t) = Wear(0);
        Transform head = model.Find("Head"), neck = model.Find("Neck");
        Quaternion headRest = head.rotation, neckRest = neck.rotation;
        var rest = head.position;
        var voice = round.voiceChatModule;
        var speaker = round.allPlayerScripts[1].transform;
        // The other player stands 3 m to the right. The wearer also speaks, but must never be
        // chosen as its own target.
        speaker.position = new Vector3(3f, 0f, 0f);
        var enemy = EnemyAI.Create<EnemyAI>("Enemy", new Vector3(-.5f, 3.5f, 1f));
        var item = GrabbableObject.Create("Item", new Vector3(.5f, 0f, 1f));
        voice.SetSpeaking("Voice Player0", true, .1f);
        voice.SetSpeaking("Voice Player1", true, .1f);
        // The aim point is the speaker's position raised 1.6 m.
        var talker = speaker.position + Vector3.up * 1.6f;
        Host.Step(2, Dt);
        // After the first frame only 1 - exp(-8/30), about 23% of the angle to the speaker, has
        // been covered.
        Assert.Equal(Vector3.Angle(Vector3.forward, talker - rest) * (1f - Mathf.Exp(-8f * Dt)), Vector3.Angle(Vector3.forward, t.AttentionDirection), .5f);
        Host.Step(58, Dt);
        Aims(t, rest, talker);
        Assert.Equal(Vector3.Angle(Vector3.forward, t.LookForward), t.LastCorrectionAngle, .5f);
        Assert.Equal(t.LastCorrectionAngle, Quaternion.Angle(headRest, head.rotation), .5f);
        // The head carries the whole correction and the neck 30% of it.
        Assert.Equal(.3f * t.LastCorrectionAngle, Quaternion.Angle(neckRest, neck.rotation), .5f);
        voice.SetSpeaking("Voice Player1", false);
        // 0.6 s of silence is inside the speech pause hold, so the head stays at full yaw.
        Host.Step(18, Dt);
        Assert.Equal(50f, t.CurrentYaw, .5f);
        voice.SetSpeaking("Voice Player1", true, .1f);
        Host.Step(3, Dt);
        voice.SetSpeaking("Voice Player1", false);
        voice.SetSpeaking("Voice Player0", false);
        // After 3 s with both players silent, the enemy becomes the target.
        Host.Step(90, Dt);
        Aims(t, rest, enemy.transform.position);
        // Once the enemy is dead, the item is next.
        enemy.isEnemyDead = true;
        Host.Step(60, Dt);
        Aims(t, rest, item.transform.position);
        var aimed = t.LastCorrectionAngle;
        // Picking up the item leaves no target, and one frame eases the correction by exp(-10/30),
        // about .717.
        round.allPlayerScripts[0].BeginGrabObject();
        Host.Step(1, Dt);
        Assert.False(t.HasAttentionTarget);
        Assert.Equal(aimed * Mathf.Exp(-10f * Dt), t.LastCorrectionAngle, .5f);
        Host.Step(45, Dt);
        Assert.True(Quaternion.Angle(headRest, head.rotation) < .5f);
        // Without a gaze frame the gaze axis is the forward of the model, here turned aside.
        round.allPlayerScripts[0].transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Host.Step(1, Dt);
        // The gaze frame is renamed before cloning, so the clone has none and falls back to the
        // model's forward, which is now turned 90 degrees.
        model.Find("PromeiaGazeFrame").name = "Frame";
        Assert.True(Vector3.Angle(model.transform.forward, Object.Instantiate(model).GetComponent<PromeiaHeadTracking>().LookForward) < .5f);
    }

    [Fact] // HeadTracking = false in the .cfg leaves the head unaimed; an uncontrolled or dead wearer tracks nothing and its aim fades.
    public void HeadTrackingOffOrUncontrolledOrDeadTracksNothing()
    {
        // With head tracking off, a speaker sets no target and the head is never corrected.
        var (round, _, t) = Wear(0, "[Face]\nHeadTracking = false");
        round.voiceChatModule.SetSpeaking("Voice Player1", true, .1f);
        Host.Step(30, Dt);
        Assert.False(t.HasAttentionTarget);
        Assert.Equal(0f, t.LastCorrectionAngle);
        (round, _, t) = Wear(0);
        var player = round.allPlayerScripts[0];
        // An uncontrolled wearer ignores a speaker. Once control returns, 30 frames bring the aim
        // past 40 degrees.
        player.isPlayerControlled = false;
        round.voiceChatModule.SetSpeaking("Voice Player1", true, .1f);
        Host.Step(30, Dt);
        Assert.False(t.HasAttentionTarget);
        Assert.Equal(0f, t.LastCorrectionAngle);
        player.isPlayerControlled = true;
        Host.Step(30, Dt);
        var aimed = t.LastCorrectionAngle;
        Assert.True(t.HasAttentionTarget && aimed > 40f);
        // Death drops the target, and the aim fades by one frame's exp(-10/30).
        player.isPlayerDead = true;
        Host.Step(1, Dt);
        Assert.False(t.HasAttentionTarget);
        Assert.Equal(aimed * Mathf.Exp(-10f * Dt), t.LastCorrectionAngle, .5f);
    }
}
