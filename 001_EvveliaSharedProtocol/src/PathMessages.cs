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

/// <summary>
/// Server → client: the catalogue of evolution paths. Points start at level
/// <paramref name="PointsFromLevel"/>; <paramref name="TierPoints"/> holds one spending threshold
/// per tier, and the last one unlocks the final skill.
/// </summary>
[MemoryPackable]
public partial record class PathCatalog(PathInfo[] Paths, int PointsFromLevel, int[] TierPoints) : IMessage;

/// <summary>One evolution path inside a <see cref="PathCatalog"/>; the id's prefix names the class (e.g. "kam_kara").</summary>
[MemoryPackable]
public partial record class PathInfo(string Id, string Name, string Role, string Description, PathNodeInfo[] Nodes);
