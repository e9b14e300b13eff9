using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// The pending daily-login reward the server has chosen for this
/// character: gold, xp and items.
/// </summary>
[MemoryPackable]
public partial record DailyRewardInfo(
    [property: MemoryPackOrder(0)] long Gold,
    [property: MemoryPackOrder(1)] long Xp,
    [property: MemoryPackOrder(2)] QuestRewardItem[] Items);
