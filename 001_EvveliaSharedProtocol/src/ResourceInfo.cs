using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Resource catalog entry for a zone.</summary>
[MemoryPackable]
public partial record ResourceInfo(
    string Id,
    string Name,
    string ItemId,
    int Min,
    int Max,
    string ProfessionId,
    int MinSkill,
    float ChannelSeconds,
    float RespawnSeconds,
    int Xp
);
