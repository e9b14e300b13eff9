using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
///     Quest teslim edildi. Toast + envanter receive + quest log'tan düşür.
/// </summary>
[MemoryPackable]
public partial record QuestCompleted(
    string QuestId,
    string Title,
    long Xp,
    long Gold,
    QuestRewardItem[] Items
) : IMessage;
