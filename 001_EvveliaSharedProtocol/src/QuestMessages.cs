using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record QuestInfo(
    string Id,
    string Title,
    string Summary,
    string Text,
    string CompletionText,
    int Level,
    int MinLevel,
    QuestStepInfo[] Steps,
    QuestRewardInfo Rewards,
    bool Repeatable
);

[MemoryPackable]
public partial record QuestGiverInteract(long NpcEntityId) : IMessage;

[MemoryPackable]
public partial record QuestOfferEntry(
    QuestInfo Quest,
    QuestOfferStatus Status
);
