// Stand-in for the game's server: achievements (progress, unlocks, the book's list), titles, and world events
// (started and ended by GM or by their clock; kills during one are the player's contribution).
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public sealed partial class Character
{
    /// <summary>Progress of the achievements not yet completed, by id.</summary>
    public Dictionary<string, int> AchievementProgress { get; } = new();
    /// <summary>Completed achievements: id -> when (unix seconds).</summary>
    public Dictionary<string, long> AchievementsDone { get; } = new();
    /// <summary>Maps entered since the progress was last reset.</summary>
    public HashSet<int> MapsVisited { get; } = new();

    /// <summary>The titles the completed achievements give, in the book's order.</summary>
    public string[] EarnedTitles() => Content.Achievements
        .Where(a => a.Title != null && AchievementsDone.ContainsKey(a.Id)).Select(a => a.Title!).Distinct().ToArray();
}

public sealed partial class Game
{
    /// <summary>The world event running now, if any.</summary>
    sealed class RunningEvent
    {
        public RunningEvent(Content.WorldEvent def, double startedAt) { Def = def; StartedAt = startedAt; }
        public Content.WorldEvent Def { get; }
        public double StartedAt { get; }
        public int Wave { get; set; } = 1;
        /// <summary>Everyone online during the event, with their kills in it.</summary>
        public Dictionary<Character, int> Contribution { get; } = new();
    }

    RunningEvent? _event;

    partial void RegisterAchievements()
    {
        Handles(OnAchievementMessage);
        OnKill(AchievementKill);
        OnLevelChanged(p => Advance(p, Content.AchievementCounter.Level, _ => p.Character.Level));
        OnEnterZone(p =>
        {
            p.Character.MapsVisited.Add(p.Zone.Id);
            Advance(p, Content.AchievementCounter.Maps, _ => p.Character.MapsVisited.Count);
            if (_event != null)
            {
                _event.Contribution.TryAdd(p.Character, 0);
                Send(p, EventStateFor(p));
            }
        });
        OnTick(_ => EventTick());
        Gm("başarım", GmAchievement);
        Gm("olay", GmWorldEvent);
    }

    bool OnAchievementMessage(Player p, IMessage msg)
    {
        switch (msg)
        {
            case AchievementListRequest: Send(p, AchievementListOf(p.Character)); return true;
            case TitleSelect ts: OnTitleSelect(p, ts.Title); return true;
        }
        return false;
    }

    // ---- achievements ----

    static AchievementList AchievementListOf(Character c) => new(
        Content.Achievements.Select(a =>
        {
            bool done = c.AchievementsDone.TryGetValue(a.Id, out long at);
            int progress = done ? a.Goal : Math.Min(a.Goal, c.AchievementProgress.GetValueOrDefault(a.Id));
            // A hidden achievement keeps its condition to itself until it is done.
            return new AchievementInfo(a.Id, a.Category, a.Name, a.Hidden && !done ? "" : a.Description, a.Goal, progress,
                done ? at : 0, a.Title!, a.San, a.Points, a.Hidden);
        }).ToArray(),
        c.EarnedTitles(), c.Title!,
        Content.Achievements.Where(a => c.AchievementsDone.ContainsKey(a.Id)).Sum(a => a.Points));

    /// <summary>Moves every open achievement of a counter to <paramref name="next"/>(progress); unlocks those at their goal.</summary>
    void Advance(Player p, Content.AchievementCounter counter, Func<int, int> next)
    {
        var c = p.Character;
        foreach (var a in Content.Achievements.Where(a => a.Counter == counter && !c.AchievementsDone.ContainsKey(a.Id)).ToArray())
        {
            int now = next(c.AchievementProgress.GetValueOrDefault(a.Id));
            c.AchievementProgress[a.Id] = now;
            if (now >= a.Goal) Unlock(p, a);
        }
    }

    void Unlock(Player p, Content.Achievement a)
    {
        var c = p.Character;
        if (!c.AchievementsDone.TryAdd(a.Id, DateTimeOffset.UtcNow.ToUnixTimeSeconds())) return;
        c.AchievementProgress.Remove(a.Id);
        Send(p, new AchievementUnlocked(a.Id, a.Name, a.Category, a.Title ?? "", a.San, a.Points));
        if (a.San > 0)
        {
            c.San += a.San;
            Send(p, new SanUpdate(a.San, c.San, "başarım"));
            Send(p, p.Stats());
        }
        if (a.Counter != Content.AchievementCounter.Completed)
            Advance(p, Content.AchievementCounter.Completed,
                _ => Content.Achievements.Count(o => o.Counter != Content.AchievementCounter.Completed && c.AchievementsDone.ContainsKey(o.Id)));
    }

    void AchievementKill(Player killer, Npc npc)
    {
        if (npc.Kind != Evvelia.Shared.EntityKind.Monster) return;
        Advance(killer, Content.AchievementCounter.Kills, n => n + 1);
        if (npc.TemplateId == "kara_kurt") Advance(killer, Content.AchievementCounter.WolfKills, n => n + 1);
        if (_event != null)
        {
            _event.Contribution[killer.Character] = _event.Contribution.GetValueOrDefault(killer.Character) + 1;
            Send(killer, EventStateFor(killer));
        }
    }

    void OnTitleSelect(Player p, string? title)
    {
        var c = p.Character;
        if (!string.IsNullOrEmpty(title) && !c.EarnedTitles().Contains(title))
        {
            Send(p, new AchievementError(AchievementErrorCodes.UnknownTitle));
            return;
        }
        SetTitle(p, string.IsNullOrEmpty(title) ? null : title);
        Send(p, AchievementListOf(c));
    }

    /// <summary>Sets the shown title and tells the zone (the player's own InventoryFull carries it from now on).</summary>
    void SetTitle(Player p, string? title)
    {
        p.Character.Title = title;
        Broadcast(p.Zone, new EntityCosmetic(p.Id, p.Character.Cape!, title!));
    }

    /// <summary>başarım [player] sıfırla | başarım [player] &lt;id&gt;</summary>
    void GmAchievement(Player p, string[] args)
    {
        if (args.Length == 0) throw new GmError("Kullanım: başarım <oyuncu> sıfırla|<başarım>");
        var t = args.Length == 1 ? p : GmTarget(p, args);
        string what = args[^1].ToLowerInvariant();
        var c = t.Character;
        if (what is "sıfırla" or "sifirla")
        {
            c.AchievementProgress.Clear();
            c.AchievementsDone.Clear();
            c.MapsVisited.Clear();
            if (c.Title != null && Content.Achievements.Any(a => a.Title == c.Title)) SetTitle(t, null);
            Send(t, AchievementListOf(c));
            Send(p, new GmResult(true, $"{t.Name}: başarımlar sıfırlandı"));
            return;
        }
        var a = Content.AchievementById(what) ?? throw new GmError($"Başarım yok: {what}");
        if (c.AchievementsDone.ContainsKey(a.Id)) throw new GmError($"{t.Name}: {a.Name} zaten açık");
        Unlock(t, a);
        Send(p, new GmResult(true, $"{t.Name}: {a.Name} açıldı"));
    }

    // ---- world events ----

    WorldEventState EventStateFor(Player p)
    {
        var e = _event!;
        return new WorldEventState(e.Def.Id, e.Def.Name, WorldEventPhase.Active,
            (float)Math.Max(0, e.Def.ActiveSeconds - (Now - e.StartedAt)), e.Wave, e.Def.Waves,
            (byte)WorldEventBossState.None, e.Contribution.GetValueOrDefault(p.Character), e.Def.Sites);
    }

    /// <summary>olay başlat|bitir &lt;id&gt;</summary>
    void GmWorldEvent(Player p, string[] args)
    {
        if (args.Length < 1) throw new GmError("Kullanım: olay başlat|bitir <olay>");
        string action = args[0].ToLowerInvariant();
        string? id = args.Length > 1 ? args[1] : _event?.Def.Id;
        var def = (id != null ? Content.WorldEventById(id) : null) ?? throw new GmError($"Olay yok: {id}");
        switch (action)
        {
            case "başlat" or "baslat":
                if (_event != null) throw new GmError($"Şu an {_event.Def.Name} sürüyor.");
                StartEvent(def);
                Send(p, new GmResult(true, $"{def.Name} başladı"));
                return;
            case "bitir":
                if (_event?.Def != def) throw new GmError($"{def.Name} sürmüyor.");
                EndEvent();
                Send(p, new GmResult(true, $"{def.Name} bitti"));
                return;
        }
        throw new GmError($"Bilinmeyen olay işi: {args[0]}");
    }

    void StartEvent(Content.WorldEvent def)
    {
        _event = new RunningEvent(def, Now);
        foreach (var o in AllPlayers)
        {
            _event.Contribution.TryAdd(o.Character, 0);
            Send(o, new WorldEventNotice(def.Id, WorldEventNoticeKind.Started, $"{def.Name} başladı! Yurtları koruyun."));
            Send(o, EventStateFor(o));
        }
        Console.WriteLine($"[sunucu] dünya olayı başladı: {def.Id}");
    }

    /// <summary>Advances the waves with the clock; the event ends when its time is up.</summary>
    void EventTick()
    {
        if (_event is not { } e) return;
        double elapsed = Now - e.StartedAt;
        if (elapsed >= e.Def.ActiveSeconds) { EndEvent(); return; }
        int wave = Math.Min(e.Def.Waves, 1 + (int)(elapsed / (e.Def.ActiveSeconds / e.Def.Waves)));
        if (wave == e.Wave) return;
        e.Wave = wave;
        foreach (var o in AllPlayers)
        {
            Send(o, new WorldEventNotice(e.Def.Id, WorldEventNoticeKind.Wave, $"{e.Def.Name}: dalga {wave}/{e.Def.Waves}"));
            Send(o, EventStateFor(o));
        }
    }

    /// <summary>Ends the running event: the end notice and an idle state to all, each online participant's reward.</summary>
    void EndEvent()
    {
        var e = _event!;
        _event = null;
        var def = e.Def;
        var idle = new WorldEventState(def.Id, def.Name, WorldEventPhase.Idle, 0, e.Wave, def.Waves, 0, 0, def.Sites);
        foreach (var o in AllPlayers)
        {
            // The reward goes out before the end notice, so a client that stops on the notice has it.
            if (e.Contribution.TryGetValue(o.Character, out int kills))
            {
                long san = def.SanBase + def.SanPerKill * kills, gold = def.GoldPerKill * kills;
                Send(o, new WorldEventReward(def.Id, def.Name, kills, san, gold, Array.Empty<QuestRewardItem>()));
                o.Character.San += san;
                Send(o, new SanUpdate(san, o.Character.San, "olay"));
                Send(o, o.Stats());
                if (gold > 0) AddGold(o, gold, "olay");
                if (kills > 0) Advance(o, Content.AchievementCounter.Events, n => n + 1);
            }
            Send(o, new WorldEventNotice(def.Id, WorldEventNoticeKind.Ended, $"{def.Name} sona erdi."));
            Send(o, idle);
        }
        Console.WriteLine($"[sunucu] dünya olayı bitti: {def.Id}");
    }
}
