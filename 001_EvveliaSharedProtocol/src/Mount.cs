using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record MountUp : IMessage;

[MemoryPackable]
public partial record Dismount : IMessage;

[MemoryPackable]
public partial record MountChannel(long EntityId, string MountId, float Duration) : IMessage;

[MemoryPackable]
public partial record MountChannelStop(long EntityId, string Reason) : IMessage;
