using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record NpcInteract(long EntityId) : IMessage;
