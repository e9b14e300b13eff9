using MemoryPack;

namespace Evvelia.Shared.Protocol;

// ---- Quest messages ----

[MemoryPackable]
public partial record QuestOffer(long NpcEntityId, string NpcName, string Greeting, QuestOfferEntry[] Quests) : IMessage;

[MemoryPackable]
public partial record QuestAccept(string QuestId, long NpcEntityId) : IMessage;

[MemoryPackable]
public partial record QuestAbandon(string QuestId) : IMessage;

/// <summary>Quest log entry with its state, step and counters.</summary>
[MemoryPackable]
public partial record QuestLogEntry(QuestInfo Quest, QuestState State, int Step, int[] Counters);
