using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record AllocateStat(StatType Stat, int Points) : IMessage;

[MemoryPackable]
public partial record ResetStats(long NpcId) : IMessage;

[MemoryPackable]
public partial record StatError(string Code) : IMessage;
