using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Player intent: "I want to jump now."
/// </summary>
[MemoryPackable]
public partial record Jump : IMessage;

/// <summary>
/// Sent by the server when an entity jumps. Carries <see cref="StartTick"/>, the tick
/// at which the jump started, and whether the entity was mounted.
/// </summary>
[MemoryPackable]
public partial record EntityJump(long EntityId, long StartTick, bool Mounted) : IMessage;
