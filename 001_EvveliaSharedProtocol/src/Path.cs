using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record PathChoose(string PathId) : IMessage;

[MemoryPackable]
public partial record PathSpend(string NodeId) : IMessage;

[MemoryPackable]
public partial record PathReset(long NpcId) : IMessage;

[MemoryPackable]
public partial record PathError(string Code) : IMessage;
