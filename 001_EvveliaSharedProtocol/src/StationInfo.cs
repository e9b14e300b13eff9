using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record StationInfo(string Id, string Name, string ProfessionId, string[] NpcIds);
