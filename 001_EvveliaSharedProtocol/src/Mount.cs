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

/// <summary>
/// Server → zone broadcast: an entity mounted or dismounted. <paramref name="MountId"/> null means
/// dismounted; <paramref name="Reason"/> is "" or a <see cref="MountErrorCodes"/> value explaining a
/// forced dismount.
/// </summary>
[MemoryPackable]
public partial record EntityMount(long EntityId, string? MountId, string Reason) : IMessage;

/// <summary>Server → client: a mount request was refused; <paramref name="Code"/> is a <see cref="MountErrorCodes"/> value.</summary>
[MemoryPackable]
public partial record MountError(string Code) : IMessage;
