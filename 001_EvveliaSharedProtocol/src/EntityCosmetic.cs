using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Cosmetic snapshot for one entity: the cape and title ids to draw.</summary>
[MemoryPackable]
public partial record EntityCosmetic(long EntityId, string Cape, string Title) : IMessage;
