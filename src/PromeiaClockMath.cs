namespace PromeiaSuit;
using UnityEngine;

public static class PromeiaClockMath
{
    /// <summary>
    /// Minutes since 0:00; the game's day starts at 6:00 and lasts numberOfHours.
    /// </summary>
    public static float Minutes(float normalizedTimeOfDay, int numberOfHours) { return 360f + normalizedTimeOfDay * numberOfHours * 60f; }
    /// <summary>
    /// Clockwise degrees from 12 of the hour (x), minute (y) and second (z) hands; 3:00 gives x = 90.
    /// </summary>
    public static Vector3 Angles(float minutes) { return new Vector3(minutes / 60f % 12f * 30f, minutes % 60f * 6f, minutes * 60f % 60f * 6f); }
}
