using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// 클라이언트 측 이동 이벤트.
/// 4 필드: Seq + Position + Rotation + State.
/// </summary>
[MemoryPackable]
public partial record MoveInput(uint Seq, Vec3 Position, float Rotation, MoveState State) : IMessage;

/// <summary>
/// 속도 배율.
/// 1 필드: Multiplier.
/// </summary>
[MemoryPack.MemoryPackable]
public partial record MoveSpeed(float Multiplier) : IMessage;

/// <summary>
/// 서버 측 위치 보정.
/// 3 필드 (Seq + Position + Rotation).
/// </summary>
[MemoryPackable]
public partial record PositionCorrection(uint Seq, Vec3 Position, float Rotation) : IMessage;
