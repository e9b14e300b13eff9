using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// An event that tells the client what happened on the battlefield. It carries the kind, side, related point
/// and an optional description text.
/// </summary>
[MemoryPackable]
public partial record WarEvent(
    WarEventKind Kind,
    Side Side,
    string PointId,
    string? Text = null) : IMessage;
