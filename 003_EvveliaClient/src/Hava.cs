using System;

namespace Evvelia.Client;

/// <summary>
/// Hava: the weather of the open zones, a fixed pattern per game day so every client sees the same
/// sky at the same hour. Some days bring a spell of rain, some mornings a fog that lifts by nine;
/// ForceRain/ForceFog pin either for shots and tests.
/// </summary>
public static class Hava
{
    /// <summary>Rain 0..1 that overrides the pattern; null follows it.</summary>
    public static float? ForceRain { get; set; }
    /// <summary>Fog 0..1 that overrides the pattern; null follows it.</summary>
    public static float? ForceFog { get; set; }

    /// <summary>Which game day it is: the number of whole game days since the Unix epoch, counted from
    /// the moment the current one began (the clock at <paramref name="hour"/> on a day of
    /// <paramref name="dayLengthSeconds"/> real seconds).</summary>
    public static double DayKey(double unixSeconds, float hour, float dayLengthSeconds)
        => Math.Floor((unixSeconds - hour / 24.0 * dayLengthSeconds) / dayLengthSeconds);

    /// <summary>Rain and fog (0..1) at <paramref name="hour"/> of game day <paramref name="day"/>.</summary>
    public static (float rain, float fog) At(double day, float hour)
        => (ForceRain ?? Rain(day, hour), ForceFog ?? Fog(day, hour));

    /// <summary>About one day in three has a spell of rain: it starts between 8 and 16, lasts 2 to 6
    /// hours at 0.4–1 strength, and comes and goes over half an hour.</summary>
    private static float Rain(double day, float hour)
    {
        if (Roll(day, 1) > 0.3f) return 0f;
        float start = 8f + Roll(day, 2) * 8f;
        float end = start + 2f + Roll(day, 3) * 4f;
        float strength = 0.4f + Roll(day, 4) * 0.6f;
        return strength * Ramp(hour, start, end, 0.5f);
    }

    /// <summary>About two mornings in five are foggy: thickest near 6, gone by 9.</summary>
    private static float Fog(double day, float hour)
    {
        if (Roll(day, 5) > 0.4f) return 0f;
        float strength = 0.5f + Roll(day, 6) * 0.5f;
        return strength * Ramp(hour, 3.5f, 9f, 1.5f);
    }

    /// <summary>1 between from and to, easing in and out over <paramref name="edge"/> hours.</summary>
    private static float Ramp(float hour, float from, float to, float edge)
    {
        float rise = Math.Clamp((hour - from) / edge, 0f, 1f);
        float fall = Math.Clamp((to - hour) / edge, 0f, 1f);
        return Math.Min(rise, fall);
    }

    /// <summary>A fixed 0..1 value for the day and salt (a SplitMix64 step).</summary>
    private static float Roll(double day, int salt)
    {
        ulong h = unchecked((ulong)(long)day * 0x9E3779B97F4A7C15UL + (ulong)salt * 0xBF58476D1CE4E5B9UL);
        h = (h ^ (h >> 30)) * 0xBF58476D1CE4E5B9UL;
        h = (h ^ (h >> 27)) * 0x94D049BB133111EBUL;
        h ^= h >> 31;
        return (h >> 40) / (float)(1UL << 24);
    }
}
