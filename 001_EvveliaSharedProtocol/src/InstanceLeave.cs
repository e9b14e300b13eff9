using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record InstanceLeave: IMessage;
