using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Server → Client: Player has entered a new zone/map.
/// Client should load the new map and spawn local entities.
/// </summary>
[MemoryPackable]
public partial record ZoneEnter(
    long EntityId,
    int ZoneId,
    int MapId,
    string ZoneName,
    Vec3 Position,
    float Rotation,
    long ServerTick,
    int TickRate,
    bool Instance) : IMessage;

/// <summary>
/// Server → Client: Player is leaving current zone, with updated info.
/// </summary>
[MemoryPackable]
public partial record ZoneChange(
    int ZoneId,
    int MapId,
    string ZoneName,
    string Reason) : IMessage;

/// <summary>
/// Client → Server: Player wants to interact with a portal.
/// </summary>
[MemoryPackable]
public partial record PortalInteract(
    long PortalEntityId) : IMessage;
