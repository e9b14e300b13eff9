// Stand-in for the game's server: the paths (Yol dalları): choosing a path, spending points on its nodes, resetting at an NPC.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public sealed partial class Character
{
    /// <summary>Ranks of the chosen path's nodes (node id → rank).</summary>
    public Dictionary<string, int> PathRanks { get; } = new();
    /// <summary>How many times the path was reset (each one makes the next dearer).</summary>
    public int PathResets { get; set; }

    public int PathPoints => Content.PathPoints(Level);
    public int PathSpent => PathRanks.Values.Sum();
    public int PathFree => Math.Max(0, PathPoints - PathSpent);

    public PathState PathStatus() => new(PathId!, PathRanks.Select(r => new PathNodeRank(r.Key, r.Value)).ToArray(),
        PathPoints, PathFree, Content.PathResetCost(PathResets));
}

public sealed partial class Game
{
    /// <summary>How near (metres) the player must stand to the NPC who resets a path; the client asks for 5.</summary>
    const float PathResetRange = 6;

    partial void RegisterPaths()
    {
        OnEnterZone(p =>
        {
            Send(p, Content.PathCatalogOf(p.Character.Class));
            Send(p, p.Character.PathStatus());
        });
        OnLevelChanged(p => Send(p, p.Character.PathStatus()));
        Handles((p, msg) =>
        {
            string? error;
            switch (msg)
            {
                case PathChoose pc: error = ChoosePath(p, pc.PathId); break;
                case PathSpend ps: error = SpendPathPoint(p, ps.NodeId); break;
                case PathReset pr: error = ResetPath(p, pr.NpcId); break;
                default: return false;
            }
            Send(p, error != null ? new PathError(error) : p.Character.PathStatus());
            return true;
        });
    }

    static PathInfo? PathOf(Character c, string? id) =>
        Content.PathCatalogOf(c.Class).Paths.FirstOrDefault(x => x.Id == id);

    static string? ChoosePath(Player p, string pathId)
    {
        var c = p.Character;
        if (PathOf(c, pathId) == null) return PathErrorCodes.UnknownPath;
        if (c.PathId != null) return PathErrorCodes.AlreadyChosen;
        if (c.Level < Content.PathFromLevel) return PathErrorCodes.LowLevel;
        if (p.Dead) return PathErrorCodes.Dead;
        c.PathId = pathId;
        c.PathRanks.Clear();
        return null;
    }

    static string? SpendPathPoint(Player p, string nodeId)
    {
        var c = p.Character;
        if (PathOf(c, c.PathId) is not { } path) return PathErrorCodes.NoPath;
        if (path.Nodes.FirstOrDefault(n => n.Id == nodeId) is not { } node) return PathErrorCodes.UnknownNode;
        int rank = c.PathRanks.GetValueOrDefault(node.Id);
        if (rank >= node.MaxRank) return PathErrorCodes.MaxRank;
        if (c.PathFree <= 0) return PathErrorCodes.NoPoints;
        var tiers = Content.PathTierPoints;
        if (node.Tier - 1 < tiers.Length && c.PathSpent < tiers[node.Tier - 1]) return PathErrorCodes.TierLocked;
        if (node.Requires != null && c.PathRanks.GetValueOrDefault(node.Requires) <= 0) return PathErrorCodes.Requires;
        if (p.Dead) return PathErrorCodes.Dead;
        c.PathRanks[node.Id] = rank + 1;
        return null;
    }

    string? ResetPath(Player p, long npcId)
    {
        var c = p.Character;
        if (c.PathId == null) return PathErrorCodes.NothingToReset;
        if (!TownspersonNear(p, npcId, PathResetRange)) return PathErrorCodes.TooFar;
        long cost = Content.PathResetCost(c.PathResets);
        if (c.Gold < cost) return PathErrorCodes.NoGold;
        if (p.Dead) return PathErrorCodes.Dead;
        AddGold(p, -cost, "path_reset");
        c.PathId = null;
        c.PathRanks.Clear();
        c.PathResets++;
        return null;
    }
}
