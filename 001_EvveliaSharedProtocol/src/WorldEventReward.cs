using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record WorldEventReward(string EventId, string Name, int Contribution, long San, long Gold, QuestRewardItem[] Items) : IMessage;
