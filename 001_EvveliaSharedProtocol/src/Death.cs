using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record Death(long EntityId, long KillerId) : IMessage;
