using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Information about a profession. Description — for the UI.</summary>
[MemoryPackable]
public partial record ProfessionInfo(string Id, string Name, ProfessionKind Kind, string Description);
