using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>엔티티 스폰 — 시야 안에 새 엔티티가 들어옴</summary>
[MemoryPackable]
public partial record EntitySpawn(EntityInfo[] Entities) : IMessage;

/// <summary>엔티티 퇴장 — 시야 밖으로 나감 또는 사망</summary>
[MemoryPackable]
public partial record EntityLeave(long[] EntityIds) : IMessage;

/// <summary>엔티티 상태 — 스냅샷에 담기는 개별 엔티티의 위치/회전/이동 상태</summary>
[MemoryPackable]
public partial record struct EntityState(long EntityId, Vec3 Position, float Rotation, MoveState State);

/// <summary>스냅샷 — 클라이언트가 Tick+AckSeq로 reconcile 에 사용</summary>
[MemoryPackable]
public partial record Snapshot(long Tick, uint AckSeq, EntityState[] Entities) : IMessage;

/// <summary>타겟 설정/해제 (0 = 해제)</summary>
[MemoryPackable]
public partial record SetTarget(long TargetId) : IMessage;
