using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Entity spawn — a new entity came into view</summary>
[MemoryPackable]
public partial record EntitySpawn(EntityInfo[] Entities) : IMessage;

/// <summary>Entity leave — went out of view or died</summary>
[MemoryPackable]
public partial record EntityLeave(long[] EntityIds) : IMessage;

/// <summary>Entity state — the position/rotation/movement state of one entity in a snapshot</summary>
[MemoryPackable]
public partial record struct EntityState(long EntityId, Vec3 Position, float Rotation, MoveState State);

/// <summary>Snapshot — the client uses Tick+AckSeq to reconcile</summary>
[MemoryPackable]
public partial record Snapshot(long Tick, uint AckSeq, EntityState[] Entities) : IMessage;

/// <summary>Set/clear target (0 = clear)</summary>
[MemoryPackable]
public partial record SetTarget(long TargetId) : IMessage;
