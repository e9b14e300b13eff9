using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record struct QuestMarkerInfo(long NpcEntityId, QuestMarker Marker);

/// <summary>
///     NPC ilgi işaretleri paketi — interest grid ile geldiğinde.
/// </summary>
[MemoryPackable]
public partial record QuestMarkers(QuestMarkerInfo[] Markers) : IMessage;
