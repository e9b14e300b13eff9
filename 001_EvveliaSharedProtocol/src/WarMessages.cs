using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record struct WarPointInfo(
    string Id,
    string Name,
    Vec3 Center,
    float Radius,
    Side Owner,
    float Progress,
    int AkCount,
    int BozkurtCount);

[MemoryPackable]
public partial record WarState(
    WarPhase Phase,
    float SecondsLeft,
    int ScoreAk,
    int ScoreBozkurt,
    WarPointInfo[] Points,
    Side BuffSide,
    float BuffSecondsLeft,
    string RegionName,
    Vec3 RegionCenter,
    float RegionRadius) : IMessage;
