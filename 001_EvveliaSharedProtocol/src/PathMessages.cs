using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Static path-node description.</summary>
[MemoryPackable]
public partial record class PathNodeInfo(string Id, string Name, string Description, int Tier, int MaxRank, string Requires, string GrantSkill);

/// <summary>A snapshot of a player's evolution-path progress.
/// <c>Ranks</c> holds each invested node's current rank.</summary>
[MemoryPackable]
public partial record class PathState(string PathId, PathNodeRank[] Ranks, int Points, int FreePoints, long ResetCost) : IMessage;

/// <summary>One invested node's current rank, carried by a <see cref="PathState"/>.</summary>
[MemoryPackable]
public partial record class PathNodeRank(string NodeId, int Rank);
