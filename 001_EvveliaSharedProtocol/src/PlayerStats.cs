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
    long San = 0,
    // One entry per skill slot: the queued rank, 0 when nothing is queued. Kept last because
    // MemoryPack writes members in declaration order and only allows adding at the end.
    int[]? QueueRanks = null
) : IMessage;
