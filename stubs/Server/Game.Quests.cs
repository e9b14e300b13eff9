// Stand-in for the game's server: quests (offer, accept, kill progress, turn-in, abandon, markers),
// stat points (allocate, reset at an NPC) and the feedback form.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public sealed partial class Character
{
    /// <summary>Quests taken and not yet turned in, as the log shows them.</summary>
    public List<QuestLogEntry> ActiveQuests { get; } = new();
    public HashSet<string> CompletedQuests { get; } = new();
    /// <summary>When this character sent feedback (server seconds), for the rate limit.</summary>
    public List<double> FeedbackSentAt { get; } = new();
}

public sealed partial class Game
{
    /// <summary>How near a quest giver (or the NPC of a stat reset) must be; the client opens the offer at 5.5 m.</summary>
    const float QuestNpcRange = 8f;
    const int FeedbackMaxLength = 500;
    const double FeedbackEverySeconds = 30;
    const int FeedbackPerHour = 10;
    long _nextFeedbackId = 1;

    partial void RegisterQuests()
    {
        Handles(OnQuestMessage);
        OnEnterZone(p =>
        {
            Send(p, QuestLogOf(p.Character));
            SendQuestMarkers(p);
        });
        OnKill(QuestKill);
        OnLevelChanged(SendQuestMarkers);
        Gm("görev", GmQuest);
    }

    bool OnQuestMessage(Player p, IMessage msg)
    {
        switch (msg)
        {
            case FeedbackSubmit f: OnFeedback(p, f); return true;
            case QuestGiverInteract qi: OnQuestGiver(p, qi.NpcEntityId); return true;
            case QuestAccept qa: OnQuestAccept(p, qa); return true;
            case QuestComplete qc: OnQuestComplete(p, qc); return true;
            case QuestAbandon ab: OnQuestAbandon(p, ab.QuestId); return true;
            case AllocateStat a: OnAllocateStat(p, a); return true;
            case ResetStats r: OnResetStats(p, r.NpcId); return true;
        }
        return false;
    }

    // ---- feedback ----

    void OnFeedback(Player p, FeedbackSubmit f)
    {
        // Only reports carry text; the other kinds are settings toggles and need no answer.
        if (f.Kind is not (FeedbackKind.Bug or FeedbackKind.Request)) return;
        string text = (f.Text ?? "").Trim();
        var sent = p.Character.FeedbackSentAt;
        sent.RemoveAll(t => Now - t > 3600);
        string? error = text.Length == 0 ? FeedbackErrorCodes.Empty
            : text.Length > FeedbackMaxLength ? FeedbackErrorCodes.TooLong
            : sent.Count >= FeedbackPerHour || sent.Count > 0 && Now - sent[^1] < FeedbackEverySeconds ? FeedbackErrorCodes.RateLimited
            : null;
        if (error != null) { Send(p, new FeedbackResult(false, 0, error)); return; }
        sent.Add(Now);
        long id = _nextFeedbackId++;
        Console.WriteLine($"[sunucu] geri bildirim #{id} ({f.Kind}, {p.Name}, {f.ClientVersion}, {f.RecentLog?.Length ?? 0} satır): {text}");
        Send(p, new FeedbackResult(true, id, ""));
    }

    // ---- quests ----

    static QuestLog QuestLogOf(Character c) => new(c.ActiveQuests.ToArray(), c.CompletedQuests.ToArray());

    static QuestLogEntry? ActiveQuest(Character c, string id) => c.ActiveQuests.FirstOrDefault(e => e.Quest.Id == id);

    static bool CanTake(Character c, Content.Quest q) =>
        (q.Side == Side.None || q.Side == c.Side) && ActiveQuest(c, q.Id) == null
        && (q.Info.Repeatable || !c.CompletedQuests.Contains(q.Id)) && c.Level >= q.Info.MinLevel;

    /// <summary>Why the player can't take the quest now, or null.</summary>
    static string? TakeError(Character c, Content.Quest q) =>
        q.Side != Side.None && q.Side != c.Side ? QuestErrorCodes.WrongSide
        : ActiveQuest(c, q.Id) != null ? QuestErrorCodes.AlreadyActive
        : !q.Info.Repeatable && c.CompletedQuests.Contains(q.Id) ? QuestErrorCodes.AlreadyCompleted
        : c.Level < q.Info.MinLevel ? QuestErrorCodes.LevelTooLow
        : c.ActiveQuests.Count >= Content.QuestLogSize ? QuestErrorCodes.LogFull
        : null;

    /// <summary>The quest giver the player is talking to, or null after a QuestError.</summary>
    Npc? Giver(Player p, long npcId, string questId)
    {
        string? error = p.Dead ? QuestErrorCodes.Dead
            : p.Zone.Find(npcId) is not Npc { Kind: EntityKind.QuestGiver } ? QuestErrorCodes.NotFound
            : p.DistanceTo(p.Zone.Find(npcId)!) > QuestNpcRange ? QuestErrorCodes.TooFar
            : null;
        if (error == null) return (Npc)p.Zone.Find(npcId)!;
        Send(p, new QuestError(questId, error));
        return null;
    }

    static string Greeting(string giver) => giver switch
    {
        "ak_ayaz_ata" => "Gel evlat, ateşin başına otur. Obanın bir işi var sana.",
        "boz_kara_boke" => "Bozkurt'un soyundan gelen korkmaz. Dinle beni.",
        _ => "Hoş geldin, yolcu.",
    };

    void OnQuestGiver(Player p, long npcId)
    {
        if (Giver(p, npcId, "") is not { } npc) return;
        Send(p, OfferOf(p.Character, npc));
    }

    static QuestOffer OfferOf(Character c, Npc npc)
    {
        var entries = new List<QuestOfferEntry>();
        foreach (var q in Content.Quests.Where(q => q.Giver == npc.TemplateId))
        {
            if (ActiveQuest(c, q.Id) is { } a)
                entries.Add(new QuestOfferEntry(a.Quest, a.State == QuestState.ReadyToComplete
                    ? QuestOfferStatus.ReadyToComplete : QuestOfferStatus.InProgress));
            else if (CanTake(c, q))
                entries.Add(new QuestOfferEntry(q.Info, QuestOfferStatus.Available));
        }
        return new QuestOffer(npc.Id, npc.Name, Greeting(npc.TemplateId), entries.ToArray());
    }

    void OnQuestAccept(Player p, QuestAccept qa)
    {
        var c = p.Character;
        var q = Content.QuestById(qa.QuestId);
        if (q == null) { Send(p, new QuestError(qa.QuestId, QuestErrorCodes.NotFound)); return; }
        if (Giver(p, qa.NpcEntityId, q.Id) is not { } npc) return;
        string? error = npc.TemplateId != q.Giver ? QuestErrorCodes.WrongNpc : TakeError(c, q);
        if (error != null) { Send(p, new QuestError(q.Id, error)); return; }
        Take(p, q);
        Send(p, OfferOf(c, npc));
    }

    void Take(Player p, Content.Quest q)
    {
        p.Character.ActiveQuests.Add(new QuestLogEntry(q.Info, QuestState.Active, 0, new int[q.Info.Steps.Length]));
        Console.WriteLine($"[sunucu] {p.Name} görevi aldı: {q.Id}");
        Send(p, QuestLogOf(p.Character));
        SendQuestMarkers(p);
    }

    void OnQuestAbandon(Player p, string questId)
    {
        var c = p.Character;
        if (ActiveQuest(c, questId) is not { } entry) { Send(p, new QuestError(questId, QuestErrorCodes.NotActive)); return; }
        c.ActiveQuests.Remove(entry);
        Send(p, QuestLogOf(c));
        SendQuestMarkers(p);
    }

    void OnQuestComplete(Player p, QuestComplete qc)
    {
        var c = p.Character;
        if (ActiveQuest(c, qc.QuestId) is not { } entry) { Send(p, new QuestError(qc.QuestId, QuestErrorCodes.NotActive)); return; }
        var q = Content.QuestById(qc.QuestId)!;
        if (Giver(p, qc.NpcEntityId, q.Id) is not { } npc) return;
        var rewards = q.Info.Rewards;
        string? error = npc.TemplateId != q.Giver ? QuestErrorCodes.WrongNpc
            : entry.State != QuestState.ReadyToComplete ? QuestErrorCodes.NotReady
            : rewards.Choices.Length > 0 && (qc.ChosenRewardIndex < 0 || qc.ChosenRewardIndex >= rewards.Choices.Length) ? QuestErrorCodes.InvalidChoice
            : null;
        if (error != null) { Send(p, new QuestError(q.Id, error)); return; }

        var items = rewards.Items.ToList();
        if (rewards.Choices.Length > 0) items.Add(rewards.Choices[qc.ChosenRewardIndex]);
        // All the items or none: the bag goes back as it was when one doesn't fit.
        var before = (ItemSlotInfo?[])c.Bag.Clone();
        var changed = new List<ItemSlotInfo>();
        foreach (var it in items)
        {
            if (c.Give(it.TemplateId, it.Quantity) is not { } slots)
            {
                Array.Copy(before, c.Bag, before.Length);
                Send(p, new QuestError(q.Id, QuestErrorCodes.BagFull));
                return;
            }
            changed.AddRange(slots);
        }

        c.ActiveQuests.Remove(entry);
        c.CompletedQuests.Add(q.Id);
        Console.WriteLine($"[sunucu] {p.Name} görevi teslim etti: {q.Id}");
        // The last change of a slot is what it holds now.
        SendSlots(p, changed.GroupBy(s => s.Slot).Select(g => g.Last()));
        if (rewards.Gold != 0) AddGold(p, rewards.Gold, "quest");
        Send(p, new QuestCompleted(q.Id, q.Info.Title, rewards.Xp, rewards.Gold, items.ToArray()));
        Send(p, QuestLogOf(c));
        SendQuestMarkers(p);
        if (rewards.Xp > 0) GiveXp(p, rewards.Xp, npc.Id);   // the combat group's XP (levels included)
    }

    /// <summary>A kill counts for every active quest whose current step is a kill of that creature.</summary>
    void QuestKill(Player killer, Npc victim)
    {
        var c = killer.Character;
        bool ready = false;
        for (int i = 0; i < c.ActiveQuests.Count; i++)
        {
            var e = c.ActiveQuests[i];
            if (e.State != QuestState.Active || e.Step >= e.Quest.Steps.Length) continue;
            var step = e.Quest.Steps[e.Step];
            if (step.Type != QuestStepType.Kill || (step.TargetId != victim.TemplateId && !step.Targets.Contains(victim.TemplateId)))
                continue;
            var counters = e.Counters.ToArray();
            counters[e.Step] = Math.Min(step.Count, counters[e.Step] + 1);
            int next = counters[e.Step] >= step.Count ? e.Step + 1 : e.Step;
            var state = next >= e.Quest.Steps.Length ? QuestState.ReadyToComplete : QuestState.Active;
            c.ActiveQuests[i] = e with { Step = next, Counters = counters, State = state };
            ready |= state == QuestState.ReadyToComplete;
            Send(killer, new QuestProgress(e.Quest.Id, state, next, counters));
        }
        if (ready) SendQuestMarkers(killer);
    }

    /// <summary>The marker over each quest giver in the player's zone, as this player sees it (the full set).</summary>
    void SendQuestMarkers(Player p)
    {
        var c = p.Character;
        var markers = new List<QuestMarkerInfo>();
        foreach (var npc in p.Zone.Entities.OfType<Npc>().Where(n => n.Kind == EntityKind.QuestGiver))
        {
            var mine = Content.Quests.Where(q => q.Giver == npc.TemplateId).ToList();
            var active = mine.Select(q => ActiveQuest(c, q.Id)).OfType<QuestLogEntry>().ToList();
            var marker = active.Any(a => a.State == QuestState.ReadyToComplete) ? QuestMarker.ReadyToTurnIn
                : mine.Any(q => CanTake(c, q)) ? QuestMarker.Available
                : active.Count > 0 ? QuestMarker.InProgress
                : mine.Any(q => q.Side == c.Side && !c.CompletedQuests.Contains(q.Id) && c.Level < q.Info.MinLevel) ? QuestMarker.LowLevel
                : QuestMarker.None;
            if (marker != QuestMarker.None) markers.Add(new QuestMarkerInfo(npc.Id, marker));
        }
        Send(p, new QuestMarkers(markers.ToArray()));
    }

    /// <summary>görev &lt;oyuncu&gt; &lt;görev&gt;: puts the quest in the player's log, wherever they stand.</summary>
    void GmQuest(Player p, string[] args)
    {
        var t = GmTarget(p, args);
        var q = args.Length > 1 ? Content.QuestById(args[1]) : null;
        if (q == null) throw new GmError($"Görev yok: {(args.Length > 1 ? args[1] : "")}");
        if (TakeError(t.Character, q) is { } error) throw new GmError($"{t.Name}: {q.Id} verilemez ({error})");
        Take(t, q);
        Send(p, new GmResult(true, $"{t.Name}: görev {q.Info.Title}"));
    }

    // ---- stat points ----

    void OnAllocateStat(Player p, AllocateStat a)
    {
        var c = p.Character;
        string? error = p.Dead ? StatErrorCodes.Dead
            : !Enum.IsDefined(a.Stat) || a.Points <= 0 ? StatErrorCodes.Invalid
            : a.Points > c.FreePoints ? StatErrorCodes.NoPoints
            : null;
        if (error != null) { Send(p, new StatError(error)); return; }
        c.Allocated[(int)a.Stat] += a.Points;
        Send(p, p.Stats());
    }

    /// <summary>All allocated points back, for gold, next to a merchant, smith or quest giver.</summary>
    void OnResetStats(Player p, long npcId)
    {
        var c = p.Character;
        long cost = p.Stats().ResetCost;
        string? error = p.Dead ? StatErrorCodes.Dead
            : !TownspersonNear(p, npcId, QuestNpcRange) ? StatErrorCodes.TooFar
            : c.Allocated.Sum() == 0 ? StatErrorCodes.NothingToReset
            : c.Gold < cost ? StatErrorCodes.NoGold
            : null;
        if (error != null) { Send(p, new StatError(error)); return; }
        Array.Clear(c.Allocated);
        AddGold(p, -cost, "stat_reset");
        Send(p, p.Stats());
    }
}
