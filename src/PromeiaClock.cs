/*
 * Poses three hand bones of a clock from a minute count, late in the frame order. LateUpdate takes
 * minutes from TimeOfDay.Instance when that exists, otherwise reuses LastGameMinutes. It passes
 * them to UpdateClock. UpdateClock poses the hands only while the outfit state's AlternateMask has
 * bit value 4 set, and otherwise puts each bone back to its Neutral rotation.
 */
namespace PromeiaSuit;
using System;
using UnityEngine;

[DefaultExecutionOrder(850)]
public sealed class PromeiaClock : MonoBehaviour
{
    [Serializable]
    public class Hand { public Transform Bone; public Vector3 Axis; public Vector3 Up; public Vector3 RestDirection; public Quaternion Neutral = Quaternion.identity; }
    public Hand Hour, Minute, Second; public float LastGameMinutes = 360f; public bool HasGameTime;
    public void SetMinutes(float minutes) { LastGameMinutes = minutes; Vector3 a = PromeiaClockMath.Angles(minutes); Apply(Hour, a.x); Apply(Minute, a.y); Apply(Second, a.z); }
    static void Apply(Hand hand, float clockwiseDegrees)
    {
        if (hand == null || !hand.Bone) return;
        // The rotations apply right to left: Neutral is the base, FromToRotation swings
        // RestDirection onto Up, and AngleAxis then turns that by the clockwise angle about Axis.
        hand.Bone.localRotation = Quaternion.AngleAxis(clockwiseDegrees, hand.Axis) * Quaternion.FromToRotation(hand.RestDirection, hand.Up) * hand.Neutral;
    }
    public bool SyncEnabled { get; private set; }
    PromeiaOutfitState state;
    static void Restore(Hand hand) { if (hand != null && hand.Bone) hand.Bone.localRotation = hand.Neutral; }
    public void UpdateClock(float minutes)
    {
        if (!state) state = GetComponent<PromeiaOutfitState>();
        LastGameMinutes = minutes;
        // With no PromeiaOutfitState on the object, sync stays off and the hands rest at Neutral.
        SyncEnabled = state && (state.AlternateMask & 4) != 0;
        if (SyncEnabled) SetMinutes(minutes); else { Restore(Hour); Restore(Minute); Restore(Second); }
    }
    void LateUpdate()
    {
        float minutes = LastGameMinutes;
        TimeOfDay time = TimeOfDay.Instance;
        if (time)
        {
            HasGameTime = true; minutes = PromeiaClockMath.Minutes(time.normalizedTimeOfDay, time.numberOfHours);
        }
        UpdateClock(minutes);
    }
}
