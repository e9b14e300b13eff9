using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record PlayerStats(
    int Level,
    long Xp,
    long XpToNext,
    int Hp,
    int MaxHp,
    int Mp,
    int MaxMp,
    int Attack,
    int Armor,
    float CritChance,
    float AttackSpeed,
    float AttackRange,
    SkillInfo[] Skills,
    int[] Stats,
    int[] Allocated,
    int FreePoints,
    long ResetCost,
    float HealPercent,
    long San = 0
) : IMessage;
