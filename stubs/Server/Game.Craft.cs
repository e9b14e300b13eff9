// Stand-in for the game's server: gathering (resource nodes, the channel, depletion and regrowth),
// crafting at a station's NPC, profession levels, and the daily tasks that gathers, crafts and kills count for.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public sealed partial class Character
{
    /// <summary>Profession levels by profession id (a missing one is level 1 with no XP).</summary>
    public Dictionary<string, ProfessionSkill> Professions { get; } = new();
    /// <summary>Today's tasks and the UTC day they belong to.</summary>
    public DailyTaskInfo[] Dailies { get; set; } = Array.Empty<DailyTaskInfo>();
    public DateOnly DailyDay { get; set; }
}

/// <summary>A gather under way: the node, when it ends, and where the player stood with how much health.</summary>
public sealed record Gathering(Npc Node, double EndsAt, float X, float Z, int Hp);

public sealed partial class Player
{
    public Gathering? Gather { get; set; }
}

public sealed partial class Game
{
    /// <summary>The client gathers from 4.4 m; the server's positions trail a little.</summary>
    const float GatherRange = 4.4f + 1.6f;
    /// <summary>A gatherer who moves this far from where the channel began stops.</summary>
    const float GatherMoveLimit = 1f;
    /// <summary>The client crafts within 6 m of the station's NPC.</summary>
    const float StationRange = 6f + 2f;
    const int MaxCraftCount = 20;

    /// <summary>Depleted nodes and when they grow back.</summary>
    readonly List<(Npc Node, double Back)> _depleted = new();

    partial void RegisterCraft()
    {
        Handles(OnCraftRequest);
        OnEnterZone(p =>
        {
            p.Gather = null;
            Send(p, Content.Crafting);
            Send(p, new ProfessionList(Content.Crafting.Professions.Select(pr => SkillOf(p.Character, pr.Id)).ToArray()));
            Send(p, DailyListOf(p.Character));
        });
        OnKill((killer, npc) => CountDaily(killer, DailyTaskKind.Kill, npc.TemplateId, 1));
        OnTick(_ => CraftTick());
    }

    bool OnCraftRequest(Player p, IMessage msg)
    {
        switch (msg)
        {
            case GatherStart gs: OnGatherStart(p, gs.NodeEntityId); return true;
            case GatherCancel: if (p.Gather != null) StopGather(p, CraftErrorCodes.Cancelled); return true;
            case CraftItem ci: OnCraftItem(p, ci); return true;
            case DailyClaim dc: OnDailyClaim(p, dc.Index); return true;
        }
        return false;
    }

    // ---- professions ----

    static ProfessionSkill SkillOf(Character c, string professionId) =>
        c.Professions.TryGetValue(professionId, out var s) ? s : new ProfessionSkill(professionId, 1, 0, Formulas.ProfessionXpToNext(1));

    /// <summary>Adds profession XP (levels up on a full bar, up to the top level) and tells the player.</summary>
    void GainProfessionXp(Player p, string professionId, int xp)
    {
        var s = SkillOf(p.Character, professionId);
        int level = s.Level;
        long have = s.Xp + xp;
        while (level < Content.MaxProfessionLevel && have >= Formulas.ProfessionXpToNext(level))
        {
            have -= Formulas.ProfessionXpToNext(level);
            level++;
        }
        if (level >= Content.MaxProfessionLevel) have = 0;
        var now = new ProfessionSkill(professionId, level, have, Formulas.ProfessionXpToNext(level));
        p.Character.Professions[professionId] = now;
        Send(p, new ProfessionUpdate(now, xp, level > s.Level));
    }

    // ---- gathering ----

    void OnGatherStart(Player p, long nodeId)
    {
        var node = p.Zone.Find(nodeId) as Npc;
        var res = node is { Kind: EntityKind.ResourceNode } ? Content.Resource(node.TemplateId) : null;
        string? error = p.Dead ? CraftErrorCodes.Dead
            : node == null || res == null ? CraftErrorCodes.NotFound
            : node.Dead ? CraftErrorCodes.Depleted
            : p.DistanceTo(node) > GatherRange ? CraftErrorCodes.TooFar
            : p.Gather != null && p.Gather.Node != node ? CraftErrorCodes.Busy
            : p.Casting != null ? CraftErrorCodes.Casting
            : SkillOf(p.Character, res.ProfessionId).Level < res.MinSkill ? CraftErrorCodes.SkillTooLow
            : !Fits(p.Character, res.ItemId, res.Max) ? CraftErrorCodes.BagFull
            : null;
        if (error != null) { Send(p, new GatherError(error)); return; }
        if (p.Gather != null) return;   // the same node again: the channel already runs
        p.Gather = new Gathering(node!, Now + res!.ChannelSeconds, p.X, p.Z, p.Hp);
        SendNear(p, new GatherChannel(p.Id, node!.Id, res.ChannelSeconds));
    }

    static bool Fits(Character c, string templateId, int quantity)
    {
        var before = (ItemSlotInfo?[])c.Bag.Clone();
        bool fits = c.Give(templateId, quantity) != null;
        Array.Copy(before, c.Bag, before.Length);
        return fits;
    }

    void StopGather(Player p, string reason)
    {
        var g = p.Gather!;
        p.Gather = null;
        SendNear(p, new GatherStop(p.Id, g.Node.Id, reason));
    }

    void CraftTick()
    {
        double now = Now;
        foreach (var p in AllPlayers.ToArray())
        {
            if (p.Gather is not { } g) continue;
            if (p.Dead) StopGather(p, CraftErrorCodes.Dead);
            else if (p.DistanceTo(g.X, g.Z) > GatherMoveLimit) StopGather(p, CraftErrorCodes.Moved);
            else if (p.Hp < g.Hp) StopGather(p, CraftErrorCodes.Damaged);
            else if (now >= g.EndsAt) FinishGather(p, g);
        }
        for (int i = _depleted.Count - 1; i >= 0; i--)
        {
            var (node, back) = _depleted[i];
            if (now < back) continue;
            _depleted.RemoveAt(i);
            node.Hp = node.MaxHp;
            Broadcast(node.Zone, new NodeState(node.Id, true));
        }
    }

    void FinishGather(Player p, Gathering g)
    {
        var node = g.Node;
        var res = Content.Resource(node.TemplateId)!;
        // Someone else took it first; below, the bag may have filled while channelling.
        if (node.Dead || node.Zone != p.Zone) { StopGather(p, CraftErrorCodes.Depleted); return; }
        int quantity = Random.Shared.Next(res.Min, res.Max + 1);
        if (p.Character.Give(res.ItemId, quantity) is not { } slots) { StopGather(p, CraftErrorCodes.BagFull); return; }
        // One gather empties the node (it grows back after a while). The zone hears it first, so that a
        // client that acts between the messages below doesn't ask for the same node again.
        node.Hp = 0;
        _depleted.Add((node, Now + res.RespawnSeconds));
        Broadcast(node.Zone, new NodeState(node.Id, false));
        foreach (var other in node.Zone.Players.Where(o => o != p && o.Gather?.Node == node).ToArray())
            StopGather(other, CraftErrorCodes.Depleted);
        StopGather(p, "");
        Send(p, new GatherResult(node.Id, res.Id, res.ItemId, quantity));
        SendSlots(p, slots);
        var skill = SkillOf(p.Character, res.ProfessionId);
        GainProfessionXp(p, res.ProfessionId, Formulas.ProfessionXpGain(res.Xp, skill.Level, res.MinSkill));
        CountDaily(p, DailyTaskKind.Gather, res.ItemId, quantity);
    }

    // ---- crafting ----

    void OnCraftItem(Player p, CraftItem ci)
    {
        var c = p.Character;
        var r = Content.Recipes.FirstOrDefault(x => x.Id == ci.RecipeId);
        var station = r == null ? null : Content.Stations.FirstOrDefault(s => s.Id == r.StationId);
        int n = ci.Count;
        string? error = p.Dead ? CraftErrorCodes.Dead
            : r == null ? CraftErrorCodes.UnknownRecipe
            : n < 1 || n > MaxCraftCount ? CraftErrorCodes.InvalidCount
            : SkillOf(c, r.ProfessionId).Level < r.MinSkill ? CraftErrorCodes.SkillTooLow
            : station != null && !p.Zone.Entities.Any(e => e is Npc npc && station.NpcIds.Contains(npc.TemplateId) && p.DistanceTo(npc) <= StationRange)
                ? CraftErrorCodes.NoStation
            : r.Materials.Any(m => c.Count(m.TemplateId) < m.Count * n) ? CraftErrorCodes.NoMaterials
            : c.Gold < r.Gold * n ? CraftErrorCodes.NoGold
            : null;
        if (error != null) { Send(p, new CraftError(ci.RecipeId ?? "", error)); return; }

        // Materials out, the result in; all of it or nothing when the result doesn't fit.
        var before = (ItemSlotInfo?[])c.Bag.Clone();
        var changed = new List<ItemSlotInfo>();
        foreach (var m in r!.Materials) changed.AddRange(c.Take(m.TemplateId, m.Count * n)!);
        if (c.Give(r.ResultId, r.ResultCount * n) is not { } made)
        {
            Array.Copy(before, c.Bag, before.Length);
            Send(p, new CraftError(r.Id, CraftErrorCodes.BagFull));
            return;
        }
        changed.AddRange(made);
        long gold = r.Gold * n;
        if (gold > 0) AddGold(p, -gold, "craft");
        Send(p, new CraftResult(r.Id, n, r.ResultId, r.ResultCount * n, gold));
        SendSlots(p, changed.GroupBy(s => s.Slot).Select(s => s.Last()));
        var skill = SkillOf(c, r.ProfessionId);
        GainProfessionXp(p, r.ProfessionId, Formulas.ProfessionXpGain(r.Xp, skill.Level, r.MinSkill) * n);
        CountDaily(p, DailyTaskKind.Craft, r.ResultId, n);
        Console.WriteLine($"[sunucu] {p.Name} üretti: {r.Id} ×{n}");
    }

    // ---- daily tasks ----

    static DateOnly Today => DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>The character's tasks for today; a new day starts them afresh.</summary>
    static DailyTaskInfo[] DailiesOf(Character c)
    {
        if (c.DailyDay != Today || c.Dailies.Length == 0)
        {
            c.DailyDay = Today;
            c.Dailies = Content.DailyTasks();
        }
        return c.Dailies;
    }

    static DailyTaskList DailyListOf(Character c)
    {
        var tasks = DailiesOf(c);
        long reset = new DateTimeOffset(c.DailyDay.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeMilliseconds();
        return new DailyTaskList(tasks.ToArray(), reset);
    }

    /// <summary>A gather, craft or kill counts for each unfinished task of that kind and target.</summary>
    void CountDaily(Player p, DailyTaskKind kind, string targetId, int amount)
    {
        var c = p.Character;
        bool newDay = c.DailyDay != Today;
        var tasks = DailiesOf(c);
        if (newDay) Send(p, DailyListOf(c));
        for (int i = 0; i < tasks.Length; i++)
        {
            var t = tasks[i];
            if (t.Kind != kind || t.Claimed || t.Progress >= t.Count || (t.TargetId != targetId && t.TargetId != "any")) continue;
            tasks[i] = t with { Progress = Math.Min(t.Count, t.Progress + amount) };
            Send(p, new DailyProgress(t.Index, tasks[i].Progress, tasks[i].Progress >= t.Count));
        }
    }

    void OnDailyClaim(Player p, int index)
    {
        var c = p.Character;
        var tasks = DailiesOf(c);
        int i = Array.FindIndex(tasks, t => t.Index == index);
        string? error = i < 0 ? CraftErrorCodes.InvalidIndex
            : tasks[i].Claimed ? CraftErrorCodes.AlreadyClaimed
            : tasks[i].Progress < tasks[i].Count ? CraftErrorCodes.NotDone
            : null;
        if (error != null) { Send(p, new DailyError(error)); return; }
        var reward = tasks[i].Reward;
        var before = (ItemSlotInfo?[])c.Bag.Clone();
        var changed = new List<ItemSlotInfo>();
        foreach (var it in reward.Items)
        {
            if (c.Give(it.TemplateId, it.Quantity) is not { } slots)
            {
                Array.Copy(before, c.Bag, before.Length);
                Send(p, new DailyError(CraftErrorCodes.BagFull));
                return;
            }
            changed.AddRange(slots);
        }
        tasks[i] = tasks[i] with { Claimed = true };
        SendSlots(p, changed.GroupBy(s => s.Slot).Select(s => s.Last()));
        if (reward.Gold != 0) AddGold(p, reward.Gold, "daily");
        Send(p, new DailyClaimed(index, reward.Gold, reward.Xp, reward.Items));
        Send(p, DailyListOf(c));
        if (reward.Xp > 0) GiveXp(p, reward.Xp, 0);
    }
}
