using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record QuestLog(QuestLogEntry[] Active, string[] Completed) : IMessage;

[MemoryPackable]
public partial record QuestProgress(string QuestId, QuestState State, int Step, int[] Counters) : IMessage;

[MemoryPackable]
public partial record QuestComplete(string QuestId, long NpcEntityId, int ChosenRewardIndex) : IMessage;
