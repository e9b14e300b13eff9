using System;
using Evvelia.Shared.Protocol;

namespace Evvelia.Shared;

/// <summary>
/// Oyun formülleri. Sunucu da aynı kodu kullanır; istemcinin gösterdiği değer sunucunun
/// hesapladığıyla aynı olsun diye burada durur.
/// </summary>
public static class Formulas
{
    // Jump arc: the avatar lands at t = 0.65 s (Avatar.NpcProps.cs) and the jump smoke reads the peak at
    // t = 0.325 s, so the arc is a parabola symmetric about the middle. A running jump has to
    // pass 0.72 m for its screenshot (World.MailSmoke.cs), so the peak on foot is 0.9 m; mounted it is 80%
    // of that (the smoke checks tepe × 0.8).
    public const float JumpDuration = 0.65f;
    private const float JumpPeak = 0.9f;
    private const float MountedJumpScale = 0.8f;

    // The smoke presses jump right after landing (~0.7 s) and expects "cooldown", then jumps again
    // after a 1.2 s run, so the cooldown lies between the two: 1 s.
    private const float JumpCooldownSeconds = 1f;
    private const int DefaultTickRate = 20;

    /// <summary>Zıplama yayının t saniyedeki yüksekliği (metre); yay dışında 0.</summary>
    public static float JumpHeight(float t, bool mounted)
    {
        if (!(t > 0f) || t >= JumpDuration) return 0f;
        float u = t / JumpDuration;
        float peak = mounted ? JumpPeak * MountedJumpScale : JumpPeak;
        // 4u(1−u) is 0 at take-off and landing and 1 at the middle.
        return 4f * peak * u * (1f - u);
    }

    /// <summary>
    /// (dx, dz) yönüne bakan yaw (radyan). Godot düzeninde ileri −Z'dir, bu yüzden atan2(−dx, −dz);
    /// istemcinin kendi yönü de böyle hesaplanır (World.Movement.cs).
    /// </summary>
    public static float YawFromDirection(float dx, float dz) => MathF.Atan2(-dx, -dz);

    /// <summary>
    /// Katalogda XpToNext tablosu yoksa meslek seviyesinin gereken deneyimi. No caller gives a
    /// rule: a plain 100 per level (level 1 → 100, level 5 → 500).
    /// </summary>
    public static long ProfessionXpToNext(int level) => 100L * Math.Max(1, level);

    /// <summary>
    /// Bir üretimin meslek deneyimi. Full XP up to the recipe's minimum skill, then 10% less for
    /// each level above it, reaching 0 at ten levels over (a chosen rule: callers give no hint).
    /// </summary>
    public static int ProfessionXpGain(int recipeXp, int skillLevel, int minSkill)
    {
        if (recipeXp <= 0) return 0;
        int over = Math.Max(0, skillLevel - minSkill);
        float factor = Math.Max(0f, 1f - over * 0.1f);
        return (int)MathF.Round(recipeXp * factor, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// +N yükseltilmiş stat. <paramref name="percentPerLevel"/> is in percent
    /// (<see cref="UpgradeRulesInfo.StatPercentPerLevel"/>; Texts.SmithNext prints
    /// percentPerLevel × level as "%"), so 4 at +3 gives +12%.
    /// </summary>
    public static int UpgradedStat(int value, int upgrade, float percentPerLevel)
        => (int)MathF.Round(UpgradedStat((float)value, upgrade, percentPerLevel), MidpointRounding.AwayFromZero);

    /// <inheritdoc cref="UpgradedStat(int, int, float)"/>
    public static float UpgradedStat(float value, int upgrade, float percentPerLevel)
    {
        if (upgrade <= 0 || percentPerLevel <= 0f) return value;
        return value * (1f + percentPerLevel * upgrade / 100f);
    }

    /// <summary>
    /// Zırhtan sonra kalan hasar. The character window states the rule: armor reduces damage by
    /// armor / (100 + armor), so 100 armor halves it.
    /// </summary>
    public static float DamageAfterArmor(float damage, int armor)
    {
        int a = Math.Max(0, armor);
        return damage * 100f / (100f + a);
    }

    /// <summary>
    /// Dayancın oyunculardan gelen hasarı azaltma yüzdesi: 0.25% per point, at most 10%
    /// (the character window's tooltip).
    /// </summary>
    public static float ResilienceReductionPercent(int resilience)
        => Math.Clamp(resilience * 0.25f, 0f, 10f);

    /// <summary>
    /// Yükseltme bedeli: the level's base gold plus <paramref name="goldPerItemLevel"/> for each
    /// level of the item (<see cref="UpgradeLevelInfo.Gold"/>, <see cref="UpgradeLevelInfo.GoldPerItemLevel"/>).
    /// </summary>
    public static long UpgradeGoldCost(long gold, long goldPerItemLevel, int itemLevel)
        => Math.Max(0L, gold + goldPerItemLevel * Math.Max(0, itemLevel));

    /// <summary>
    /// Zıplama engeli: null means the jump is allowed, otherwise a <see cref="JumpErrorCodes"/>
    /// value. Checked in parameter order, so airborne wins over cooldown (the smoke's press in the
    /// air must count as "airborne"). The cooldown is counted in whole server ticks.
    /// </summary>
    public static string? JumpBlockedReason(bool dead, bool airborne, long ticksSinceLastJump, int tickRate,
        bool casting, bool stunned, bool rooted)
    {
        if (dead) return JumpErrorCodes.Dead;
        if (airborne) return JumpErrorCodes.Airborne;
        int rate = tickRate > 0 ? tickRate : DefaultTickRate;
        if (ticksSinceLastJump < (long)MathF.Ceiling(JumpCooldownSeconds * rate)) return JumpErrorCodes.Cooldown;
        if (casting) return JumpErrorCodes.Casting;
        if (stunned) return JumpErrorCodes.Stunned;
        if (rooted) return JumpErrorCodes.Rooted;
        return null;
    }
}
