// Stand-in for the game's server: zone changes (portals and GM teleports to another map), the dungeon
// instance (one Zone per run, its encounters, the Yasavul's chant, leaving), and the border war on
// Ötüken Eteği (capture points, score, scoreboard, Şan).
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Evvelia.Shared.Zone;

namespace Evvelia.Server;

public sealed partial class Player
{
    /// <summary>MoveInputs before this (server clock) are still the old zone's: they are dropped.</summary>
    public double MovesFromNewZoneAt { get; set; }
    /// <summary>Where the player's last accepted MoveInput put it; since when inputs are dropped as stale.</summary>
    public (float X, float Z)? LastMoveAt { get; set; }
    public double StaleSince { get; set; }

    /// <summary>A fresh world on the client counts its MoveInputs from 1 again.</summary>
    public void ResetMoveSequence() { AckSeq = 0; State = MoveState.Idle; }
}

public sealed partial class Npc
{
    /// <summary>When the Yasavul's chant goes off (0 = not chanting), and when it may chant again.</summary>
    public double ChantEndsAt { get; set; }
    public double NextChantAt { get; set; }
}

public sealed partial class Game
{
    /// <summary>A dungeon run: its own zone, and what the panel last showed.</summary>
    sealed class DungeonRun
    {
        public required Zone Zone { get; init; }
        public EncounterInfo[] Shown { get; set; } = Array.Empty<EncounterInfo>();
        public int ShownPlayers { get; set; }
    }

    readonly Dictionary<int, DungeonRun> _runs = new();
    int _nextInstanceZone = 1000;
    double _nextZoneSecond;

    partial void RegisterZones()
    {
        // Ahead of the core handler: MoveInputs the client sent before it heard of a zone change or a
        // server-side move (GM teleport, respawn) would put the player back where it was.
        _handlers.Insert(0, (p, msg) => msg is MoveInput mi && StaleMove(p, mi));
        Handles(OnZoneRequest);
        OnEnterZone(p =>
        {
            if (_runs.TryGetValue(p.Zone.Id, out var run)) SendInstanceInfo(run);
            else Send(p, WarStateFor());
        });
        OnTick(_ => ZonesTick());
        Gm("savaş", GmWar);
        Content.LootTables["kar_kurdu"] = new(8, 20, new Content.LootDrop("kar_postu", 1, 1), new Content.LootDrop("kurt_disi", 1, 2, 0.5f));
        Content.LootTables["erlik_yasavulu"] = new(120, 200, new Content.LootDrop("yasavul_muhru", 1, 1));
        // The dungeon's creatures stay dead for the run.
        foreach (var e in Content.DungeonEncounters)
            foreach (var s in e.Spawns) Content.RespawnSeconds[s.Template] = 1e9;
        _war.PhaseEndsAt = Now + Content.FirstWarInSeconds;
    }

    bool OnZoneRequest(Player p, IMessage msg)
    {
        switch (msg)
        {
            case PortalInteract pi: OnPortal(p, pi.PortalEntityId); return true;
            case InstanceLeave:
                if (!_runs.ContainsKey(p.Zone.Id)) Send(p, new InstanceError(InstanceErrorCodes.NotInInstance, ""));
                else LeaveDungeon(p, ZoneChangeReasons.InstanceExit);
                return true;
            case WarScoreboardRequest: Send(p, Scoreboard(false)); return true;
        }
        return false;
    }

    // ---- zone changes ----

    /// <summary>True for a MoveInput that predates the server's last move of the player: everything in
    /// the first half second of a new zone, and positions far from where the server put the player
    /// since its last input (for at most two seconds, in case the two never meet).</summary>
    bool StaleMove(Player p, MoveInput mi)
    {
        if (Now < p.MovesFromNewZoneAt) return true;
        bool placed = p.LastMoveAt is { } last && p.DistanceTo(last.X, last.Z) > 3;
        if (placed && p.DistanceTo(mi.Position.X, mi.Position.Z) > 8)
        {
            if (p.StaleSince == 0) p.StaleSince = Now;
            if (Now - p.StaleSince < 2) return true;
        }
        p.StaleSince = 0;
        p.LastMoveAt = (mi.Position.X, mi.Position.Z);
        return false;
    }

    partial void ChangeZoneTo(Player p, int map, float x, float z, string reason) =>
        MoveToZone(p, ZoneOf(map), x, z, p.Rotation, reason);

    /// <summary>Takes the player out of its zone and into <paramref name="to"/> as a new entity:
    /// ZoneChange, ZoneEnter, then everything a zone's arrival needs again.</summary>
    void MoveToZone(Player p, Zone to, float x, float z, float rotation, string reason)
    {
        var from = p.Zone;
        string name = GameConstants.ZoneName(to.Id);
        int map = Content.MapOf(to.Id);
        Send(p, new ZoneChange(to.Id, map, name, reason));
        from.Remove(p);
        p.ResetMoveSequence();
        p.MovesFromNewZoneAt = Now + 0.5;
        float size = map == 1 ? Content.MapSize : 256;
        to.Add(p, Math.Clamp(x, 0, size), Math.Clamp(z, 0, size), rotation);
        p.Character.ZoneId = to.Id;
        p.Character.Position = (p.X, p.Z);
        Send(p, new ZoneEnter(p.Id, to.Id, map, name, new Vec3(p.X, float.NaN, p.Z), p.Rotation, Tick, TickRate,
            _runs.ContainsKey(to.Id)));
        SendZoneState(p);
        Console.WriteLine($"[sunucu] {p.Name}: bölge {from.Id} -> {to.Id} ({reason}), #{p.Id}");
    }

    void OnPortal(Player p, long portalId)
    {
        if (p.Zone.Find(portalId) is not Npc { Kind: EntityKind.Portal } portal)
        {
            Send(p, new InstanceError(InstanceErrorCodes.NotFound, ""));
            return;
        }
        var def = Content.LayoutOf(p.Zone.Id).Portals.FirstOrDefault(d => d.Id == portal.TemplateId);
        // The code alone: the client words the refusal itself.
        string? error = def == null ? InstanceErrorCodes.NotFound
            : p.Dead ? InstanceErrorCodes.Dead
            : p.DistanceTo(portal) > Content.PortalReach ? InstanceErrorCodes.TooFar
            : null;
        if (error != null) { Send(p, new InstanceError(error, "")); return; }
        int target = def!.TargetZone;
        if (_runs.ContainsKey(p.Zone.Id)) { LeaveDungeon(p, ZoneChangeReasons.InstanceExit); return; }
        if (target == (int)ZoneKind.ErlikDungeon) { EnterDungeon(p); return; }
        if (!_zones.ContainsKey(target)) { Send(p, new InstanceError(InstanceErrorCodes.NotFound, "")); return; }
        var (x, z, rot) = Content.ArrivalAt(target, p.Zone.Id);
        MoveToZone(p, ZoneOf(target), x, z, rot, ZoneChangeReasons.Portal);
    }

    // ---- the dungeon ----

    void EnterDungeon(Player p)
    {
        // A party goes into one run: the first member's run that is still open, else a new one.
        var party = PartyOf(p.Character);
        var run = party == null ? null : _runs.Values.FirstOrDefault(r => r.Zone.Players.Any(o => party.Members.Contains(o.Character)));
        if (run != null && run.Zone.Players.Count() >= Content.DungeonMaxPlayers)
        {
            Send(p, new InstanceError(InstanceErrorCodes.PartyTooBig, ""));
            return;
        }
        if (run == null)
        {
            int id = _nextInstanceZone++;
            run = new DungeonRun { Zone = new Zone(this, id) };
            _zones[id] = run.Zone;
            _runs[id] = run;
            Console.WriteLine($"[sunucu] zindan örneği {id} açıldı");
        }
        var (x, z, rot) = Content.ArrivalAt(run.Zone.Id, 2);
        MoveToZone(p, run.Zone, x, z, rot, ZoneChangeReasons.InstanceEnter);
    }

    /// <summary>Out of the run, back to Erlik'in Eşiği in front of the dungeon gate.</summary>
    void LeaveDungeon(Player p, string reason)
    {
        int from = p.Zone.Id;
        var (x, z, rot) = Content.ArrivalAt((int)ZoneKind.ErlikThreshold, from);
        MoveToZone(p, ZoneOf((int)ZoneKind.ErlikThreshold), x, z, rot, reason);
    }

    EncounterInfo[] Encounters(Zone zone)
    {
        var npcs = zone.Entities.OfType<Npc>().Where(n => !n.Dead).ToList();
        return Content.DungeonEncounters.Select(e =>
        {
            var alive = npcs.Where(n => e.Spawns.Contains(n.Home)).ToList();
            var state = alive.Count == 0 ? EncounterState.Success
                : alive.Any(n => n.Aggro != null) ? EncounterState.InCombat
                : EncounterState.Pending;
            return new EncounterInfo(e.Id, e.Name, e.Boss, state, alive.Count, e.Spawns.Length);
        }).ToArray();
    }

    void SendInstanceInfo(DungeonRun run)
    {
        run.Shown = Encounters(run.Zone);
        run.ShownPlayers = run.Zone.Players.Count();
        Broadcast(run.Zone, new InstanceInfo(run.Zone.Id, Content.DungeonId, GameConstants.ZoneName(run.Zone.Id), run.Shown,
            0, run.ShownPlayers, Content.DungeonMaxPlayers, 0, 0));
    }

    void DungeonTick(DungeonRun run)
    {
        if (!Encounters(run.Zone).SequenceEqual(run.Shown) || run.Zone.Players.Count() != run.ShownPlayers)
            SendInstanceInfo(run);
        foreach (var boss in run.Zone.Entities.OfType<Npc>().Where(n => n.TemplateId == "erlik_yasavulu").ToList())
            YasavulTick(boss);
    }

    /// <summary>In a fight the Yasavul chants now and then: a ring telegraph, then a blow to everyone still in it.</summary>
    void YasavulTick(Npc boss)
    {
        if (boss.Dead || boss.Aggro == null) { boss.ChantEndsAt = 0; return; }
        if (boss.ChantEndsAt > 0)
        {
            if (Now < boss.ChantEndsAt) return;
            boss.ChantEndsAt = 0;
            foreach (var p in boss.Zone.Players.Where(o => !o.Dead && o.DistanceTo(boss) <= Content.ChantRadius).ToList())
                DamagePlayer(boss, p, Math.Max(1, p.MaxHp * 15 / 100), Content.YasavulChant);
            return;
        }
        if (boss.NextChantAt == 0) boss.NextChantAt = Now + 1.5;
        if (Now < boss.NextChantAt) return;
        boss.ChantEndsAt = Now + Content.ChantSeconds;
        boss.NextChantAt = Now + Content.ChantEverySeconds;
        Broadcast(boss.Zone, new CastStart(boss.Id, Content.YasavulChant, boss.Aggro.Id, new Vec3(boss.X, 0, boss.Z),
            Content.ChantSeconds, Content.ChantRadius, true));
    }

    /// <summary>An empty run closes; a character that logged out inside comes back at the gate.</summary>
    void CloseEmptyRuns()
    {
        foreach (var run in _runs.Values.Where(r => !r.Zone.Players.Any()).ToList())
        {
            _runs.Remove(run.Zone.Id);
            _zones.Remove(run.Zone.Id);
            var (x, z, rot) = Content.ArrivalAt((int)ZoneKind.ErlikThreshold, run.Zone.Id);
            foreach (var c in _charactersByName.Values.Where(c => c.ZoneId == run.Zone.Id))
            {
                c.ZoneId = (int)ZoneKind.ErlikThreshold;
                c.Position = (x, z);
                c.Rotation = rot;
            }
            Console.WriteLine($"[sunucu] zindan örneği {run.Zone.Id} kapandı");
        }
    }

    void ZonesTick()
    {
        if (Now < _nextZoneSecond) return;
        _nextZoneSecond = Now + 0.25;
        CloseEmptyRuns();
        foreach (var run in _runs.Values.ToList()) DungeonTick(run);
        WarTick();
    }

    // ---- the border war ----

    sealed class WarRow
    {
        public required Character Character { get; init; }
        public int Captures, Score, San;
        public WarScoreRow Row() => new(Character.Id, Character.Name, Character.Side, Character.Class, 0, 0, Captures, Score, San);
    }

    sealed class BorderWar
    {
        public WarPhase Phase;
        public double PhaseEndsAt, NextSecond;
        public int ScoreAk, ScoreBozkurt;
        public float[] Progress = new float[Content.Border.CapturePoints.Count];
        public Side[] Owner = new Side[Content.Border.CapturePoints.Count];
        public (int Ak, int Bozkurt)[] Counts = new (int, int)[Content.Border.CapturePoints.Count];
        /// <summary>Who took part in this war (or the last one, while idle).</summary>
        public Dictionary<Character, WarRow> Rows = new();
        public Side BuffSide;
        public double BuffEndsAt;
    }

    readonly BorderWar _war = new();

    static (float X, float Z) Xz(List<float>? v) => ObstacleDef.Xz(v);

    WarState WarStateFor()
    {
        var b = Content.Border;
        var points = b.CapturePoints.Select((c, i) =>
        {
            var (x, z) = Xz(c.Center);
            return new WarPointInfo(c.Id, c.Name, new Vec3(x, 0, z), c.Radius, _war.Owner[i], _war.Progress[i],
                _war.Counts[i].Ak, _war.Counts[i].Bozkurt);
        }).ToArray();
        var (cx, cz) = Xz(b.Center);
        return new WarState(_war.Phase, (float)Math.Max(0, _war.PhaseEndsAt - Now), _war.ScoreAk, _war.ScoreBozkurt,
            _war.Phase == WarPhase.Active ? points : Array.Empty<WarPointInfo>(),
            _war.BuffSide, (float)Math.Max(0, _war.BuffEndsAt - Now), b.Name, new Vec3(cx, 0, cz), b.Radius);
    }

    WarScoreboard Scoreboard(bool final)
    {
        var winner = !final ? Side.None
            : _war.ScoreAk > _war.ScoreBozkurt ? Side.AkBoylar
            : _war.ScoreBozkurt > _war.ScoreAk ? Side.BozkurtBoylari : Side.None;
        var rows = _war.Rows.Values.OrderByDescending(r => r.Score).ThenBy(r => r.Character.Name).Select(r => r.Row()).ToArray();
        return new WarScoreboard(final, winner, _war.ScoreAk, _war.ScoreBozkurt, rows);
    }

    /// <summary>Everyone outside a dungeon run (the HUD's countdown shows on every map).</summary>
    IEnumerable<Player> WarAudience => AllPlayers.Where(p => !_runs.ContainsKey(p.Zone.Id));

    void BroadcastWar(IMessage m) { foreach (var p in WarAudience.ToList()) Send(p, m); }

    void GiveSan(Player p, long amount)
    {
        p.Character.San += amount;
        Send(p, new SanUpdate(amount, p.Character.San, "war"));
    }

    void StartWar()
    {
        _war.Phase = WarPhase.Active;
        _war.PhaseEndsAt = Now + Content.WarSeconds;
        _war.NextSecond = Now;
        _war.ScoreAk = _war.ScoreBozkurt = 0;
        Array.Clear(_war.Progress);
        Array.Clear(_war.Owner);
        Array.Clear(_war.Counts);
        _war.Rows.Clear();
        BroadcastWar(new WarEvent(WarEventKind.Started, Side.None, "", $"{Content.Border.Name} için savaş başladı!"));
        BroadcastWar(WarStateFor());
    }

    void EndWar()
    {
        var final = Scoreboard(true);
        _war.Phase = WarPhase.Idle;
        _war.PhaseEndsAt = Now + Content.WarIdleSeconds;
        _war.BuffSide = final.Winner;
        _war.BuffEndsAt = final.Winner == Side.None ? 0 : Now + Content.WarBuffSeconds;
        string text = final.Winner == Side.None ? "Sınır savaşı berabere bitti."
            : $"Sınır savaşını {(final.Winner == Side.AkBoylar ? "Ak Boylar" : "Bozkurt Boyları")} kazandı!";
        BroadcastWar(new WarEvent(WarEventKind.Ended, final.Winner, "", text));
        foreach (var row in _war.Rows.Values)
        {
            if (PlayerOf(row.Character) is not { } p) continue;
            int san = row.Character.Side == final.Winner ? Content.WinSan : Content.TakePartSan;
            row.San += san;
            GiveSan(p, san);
        }
        final = Scoreboard(true);
        foreach (var row in _war.Rows.Values)
            if (PlayerOf(row.Character) is { } p) Send(p, final);
        BroadcastWar(WarStateFor());
    }

    void WarTick()
    {
        if (_war.Phase == WarPhase.Idle)
        {
            if (Now >= _war.PhaseEndsAt) StartWar();
            return;
        }
        if (Now < _war.NextSecond) return;
        _war.NextSecond = Now + 1;
        var map1 = ZoneOf(1).Players.Where(p => !p.Dead).ToList();
        var (cx, cz) = Xz(Content.Border.Center);
        foreach (var p in map1.Where(p => p.DistanceTo(cx, cz) <= Content.Border.Radius))
            _war.Rows.TryAdd(p.Character, new WarRow { Character = p.Character });
        for (int i = 0; i < Content.Border.CapturePoints.Count; i++)
        {
            var point = Content.Border.CapturePoints[i];
            var (px, pz) = Xz(point.Center);
            var inside = map1.Where(p => p.DistanceTo(px, pz) <= point.Radius).ToList();
            int ak = inside.Count(p => p.Side == Side.AkBoylar), boz = inside.Count(p => p.Side == Side.BozkurtBoylari);
            _war.Counts[i] = (ak, boz);
            float before = _war.Progress[i];
            _war.Progress[i] = Math.Clamp(before + (ak - boz) * Content.CaptureRate, -1, 1);
            var side = _war.Progress[i] >= 1 ? Side.AkBoylar : _war.Progress[i] <= -1 ? Side.BozkurtBoylari : Side.None;
            if (side != Side.None && _war.Owner[i] != side)
            {
                _war.Owner[i] = side;
                BroadcastWar(new WarEvent(WarEventKind.PointCaptured, side, point.Id,
                    $"{(side == Side.AkBoylar ? "Ak Boylar" : "Bozkurt Boyları")} {point.Name} noktasını ele geçirdi!"));
                foreach (var p in inside.Where(p => p.Side == side))
                {
                    var row = _war.Rows[p.Character];
                    row.Captures++;
                    row.Score += Content.CaptureScore;
                    row.San += Content.CaptureSan;
                    GiveSan(p, Content.CaptureSan);
                }
            }
            else if (_war.Owner[i] != Side.None && (_war.Owner[i] == Side.AkBoylar ? _war.Progress[i] <= 0 : _war.Progress[i] >= 0))
            {
                _war.Owner[i] = Side.None;
                BroadcastWar(new WarEvent(WarEventKind.PointNeutral, Side.None, point.Id, $"{point.Name} tarafsız kaldı."));
            }
            if (_war.Owner[i] == Side.AkBoylar) _war.ScoreAk++;
            else if (_war.Owner[i] == Side.BozkurtBoylari) _war.ScoreBozkurt++;
        }
        if (Now >= _war.PhaseEndsAt || Math.Max(_war.ScoreAk, _war.ScoreBozkurt) >= Content.WarScoreLimit) EndWar();
        else foreach (var p in ZoneOf(1).Players.ToList()) Send(p, WarStateFor());
    }

    /// <summary>savaş başlat | bitir: starts the border war now, or ends the running one.</summary>
    void GmWar(Player p, string[] args)
    {
        string what = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        switch (what)
        {
            case "başlat" or "baslat":
                if (_war.Phase == WarPhase.Active) throw new GmError("Savaş zaten sürüyor.");
                StartWar();
                break;
            case "bitir":
                if (_war.Phase != WarPhase.Active) throw new GmError("Süren bir savaş yok.");
                EndWar();
                break;
            default: throw new GmError("Kullanım: savaş başlat | bitir");
        }
        Send(p, new GmResult(true, $"sınır savaşı: {_war.Phase}"));
    }
}
