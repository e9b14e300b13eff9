using MemoryPack;

namespace Evvelia.Shared.Protocol;

#pragma warning disable CS9113
[MemoryPackable]
public partial record InstanceInfo(
    int ZoneId,
    string DungeonId,
    string Name,
    EncounterInfo[] Encounters,
    long LockedUntil,
    int Players,
    int MaxPlayers,
    float ResetInSeconds,
    float ClosesInSeconds
) : IMessage; 

[MemoryPackable]
public partial record InstanceError(string Code, string Text) : IMessage;
#pragma warning restore CS9113
