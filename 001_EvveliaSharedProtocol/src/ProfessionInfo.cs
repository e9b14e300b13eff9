using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Информация о профессии. Description — для UI.</summary>
[MemoryPackable]
public partial record ProfessionInfo(string Id, string Name, ProfessionKind Kind, string Description);
