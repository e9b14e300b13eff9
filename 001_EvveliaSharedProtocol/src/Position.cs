using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Client-side movement event.
/// 4 fields: Seq + Position + Rotation + State.
/// </summary>
[MemoryPackable]
public partial record MoveInput(uint Seq, Vec3 Position, float Rotation, MoveState State) : IMessage;

/// <summary>
/// Speed multiplier.
/// 1 field: Multiplier.
/// </summary>
[MemoryPack.MemoryPackable]
public partial record MoveSpeed(float Multiplier) : IMessage;

/// <summary>
/// Server-side position correction.
/// 3 fields (Seq + Position + Rotation).
/// </summary>
[MemoryPackable]
public partial record PositionCorrection(uint Seq, Vec3 Position, float Rotation) : IMessage;
