using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record struct QuestRewardItem(string TemplateId, int Quantity);

[MemoryPackable]
public partial record QuestRewardInfo(long Xp, long Gold, QuestRewardItem[] Items, QuestRewardItem[] Choices);
