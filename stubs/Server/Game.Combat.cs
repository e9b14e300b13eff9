// Stand-in for the game's server: combat. Targets, auto-attack and class skills against monsters, a hit
// monster that chases and bites back (gently), death with XP and loot, corpses that go and creatures that
// come back, and the player's own death and return. Plain numbers, no real combat formulas.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public sealed partial class Player
{
    /// <summary>What SetTarget last chose (0 = nothing).</summary>
    public long CombatTarget { get; set; }
    public bool AutoAttacking { get; set; }
    public double NextSwingAt { get; set; }
    /// <summary>When each skill is ready again (server clock).</summary>
    public Dictionary<string, double> SkillReadyAt { get; } = new();
    /// <summary>The skill being cast, resolved when its time is up.</summary>
    public SkillCast? Casting { get; set; }
    /// <summary>Last time this player hit or was hit; health comes back only a while after.</summary>
    public double LastCombatAt { get; set; } = double.NegativeInfinity;
    public double NextRegenAt { get; set; }
    /// <summary>When a dead player stands up again (0 while alive).</summary>
    public double RespawnAt { get; set; }

    public VitalsUpdate Vitals() => new(Id, Hp, MaxHp, 100, 100);
}

public sealed record SkillCast(SkillInfo Skill, long TargetId, Vec3 Ground, double EndsAt);

public sealed partial class Npc
{
    /// <summary>The player this creature is fighting (null = wandering).</summary>
    public Player? Aggro { get; set; }
    public double NextHitAt { get; set; }
}

public sealed partial class Game
{
    /// <summary>Positions on the server trail the client a little: ranges get this much slack.</summary>
    const float RangeSlack = 3f;
    /// <summary>A creature bites from this close.</summary>
    const float MonsterReach = 2.2f;
    /// <summary>A creature pulled this far from home gives up, goes back and heals.</summary>
    const float LeashRange = 35f;
    const float ChaseSpeed = 4f;
    const double MonsterHitSeconds = 2, CorpseSeconds = 8, PlayerRespawnSeconds = 5, RegenDelaySeconds = 5;

    /// <summary>Dead creatures waiting: the corpse goes at <c>Gone</c>, the creature is back at <c>Back</c>.</summary>
    readonly List<(Npc Npc, Zone Zone, double Gone, double Back)> _dead = new();

    partial void RegisterCombat()
    {
        Handles(OnCombatRequest);
        OnTick(CombatTick);
        // A new zone: the old target and swing are gone.
        OnEnterZone(p => { p.CombatTarget = 0; p.AutoAttacking = false; p.Casting = null; });
        // A new level restores health (the zone smoke heals its fighter with "/gm seviye").
        OnLevelChanged(p => { if (!p.Dead) { p.Hp = p.MaxHp; SendNear(p, p.Vitals()); } });
    }

    bool OnCombatRequest(Player p, IMessage msg)
    {
        switch (msg)
        {
            case SetTarget st:
                p.CombatTarget = st.TargetId;
                if (st.TargetId == 0) p.AutoAttacking = false;
                SendNear(p, new TargetUpdate(p.Id, st.TargetId));
                return true;
            case AutoAttack aa:
                OnAutoAttack(p, aa.On);
                return true;
            case UseSkill us:
                OnUseSkill(p, us);
                return true;
        }
        return false;
    }

    static bool Attackable(Entity? e) => e is Npc { Kind: EntityKind.Monster, Dead: false };

    void OnAutoAttack(Player p, bool on)
    {
        if (!on) { p.AutoAttacking = false; return; }
        var t = p.Zone.Find(p.CombatTarget);
        string? error = p.Dead ? SkillErrorCodes.Dead
            : t == null ? SkillErrorCodes.NoTarget
            : t is not Npc { Kind: EntityKind.Monster } ? SkillErrorCodes.InvalidTarget
            : t.Dead ? SkillErrorCodes.TargetDead
            : null;
        if (error != null) { p.AutoAttacking = false; Send(p, new SkillError("attack", error)); return; }
        p.AutoAttacking = true;
        p.NextSwingAt = Math.Max(p.NextSwingAt, Now);
    }

    void OnUseSkill(Player p, UseSkill us)
    {
        var skill = Content.SkillsOf(p.Class, p.Character.Level).FirstOrDefault(s => s.Id == us.SkillId);
        var target = p.Zone.Find(us.TargetId);
        string? error = p.Dead ? SkillErrorCodes.Dead
            : skill == null ? SkillErrorCodes.UnknownSkill
            : skill.Locked ? SkillErrorCodes.Locked
            : p.Casting != null ? SkillErrorCodes.Casting
            // A little early is fine: the client starts its cooldown when SkillUsed arrives.
            : Now < p.SkillReadyAt.GetValueOrDefault(skill.Id) - 0.3 ? SkillErrorCodes.Cooldown
            : null;
        if (error == null && skill!.Target == SkillTarget.Enemy)
            error = target == null ? SkillErrorCodes.NoTarget
                : target is not Npc { Kind: EntityKind.Monster } ? SkillErrorCodes.InvalidTarget
                : target.Dead ? SkillErrorCodes.TargetDead
                : p.DistanceTo(target) > skill.Range + RangeSlack ? SkillErrorCodes.OutOfRange
                : null;
        if (error == null && skill!.Target == SkillTarget.Ground && p.DistanceTo(us.GroundPos.X, us.GroundPos.Z) > skill.Range + RangeSlack)
            error = SkillErrorCodes.OutOfRange;
        if (error != null) { Send(p, new SkillError(us.SkillId, error)); return; }

        long targetId = skill!.Target switch
        {
            SkillTarget.Enemy => us.TargetId,
            SkillTarget.Ally => target is Player { Dead: false } ally && ally.Side == p.Side ? ally.Id : p.Id,
            SkillTarget.Self => p.Id,
            _ => 0,
        };
        if (skill.CastTime > 0)
        {
            p.Casting = new SkillCast(skill, targetId, us.GroundPos, Now + skill.CastTime);
            SendNear(p, new CastStart(p.Id, skill.Id, targetId, us.GroundPos, skill.CastTime, skill.Radius));
            return;
        }
        ResolveSkill(p, skill, targetId, us.GroundPos);
    }

    void ResolveSkill(Player p, SkillInfo skill, long targetId, Vec3 ground)
    {
        var target = p.Zone.Find(targetId);
        if (skill.Target == SkillTarget.Enemy && !Attackable(target))
        {
            SendNear(p, new CastInterrupted(p.Id, skill.Id, SkillErrorCodes.TargetDead));
            return;
        }
        p.SkillReadyAt[skill.Id] = Now + skill.Cooldown;
        SendNear(p, new SkillUsed(p.Id, skill.Id, targetId, ground));
        foreach (var effect in skill.Effects)
        {
            if (effect.Type == "heal" && target is Player who)
                Heal(p, who, effect.Amount, skill.Id);
            else if (effect.Type == "damage")
            {
                // A ground skill hits every creature in its circle; a targeted one its target.
                var hit = skill.Target == SkillTarget.Ground
                    ? p.Zone.Entities.Where(e => Attackable(e) && e.DistanceTo(ground.X, ground.Z) <= Math.Max(1, skill.Radius)).ToList()
                    : new List<Entity> { target! };
                foreach (var e in hit)
                {
                    var (amount, kind) = Roll(effect.Amount + AttackOf(p) / 2, 0.05f);
                    DamageNpc(p, (Npc)e, amount, skill.Id, kind);
                }
            }
        }
    }

    /// <summary>The player's attack: its stats plus the worn weapon (and any other gear) with upgrades.</summary>
    public int AttackOf(Player p) => p.Stats().Attack + GearStats(p.Character).Attack;

    /// <summary>What the worn pieces add, upgrades included.</summary>
    public static (int Attack, int Armor) GearStats(Character c)
    {
        float per = Content.Catalog.Upgrades?.StatPercentPerLevel ?? 0;
        int attack = 0, armor = 0;
        foreach (var e in c.Equipment.OfType<ItemSlotInfo>())
            if (Content.Item(e.TemplateId) is { } t)
            {
                attack += Formulas.UpgradedStat(t.Stats.Attack, e.Upgrade, per);
                armor += Formulas.UpgradedStat(t.Stats.Armor, e.Upgrade, per);
            }
        return (attack, armor);
    }

    /// <summary>±15 % around the value, and now and then a crit for half as much again.</summary>
    static (int Amount, CombatEventKind Kind) Roll(int value, float critChance)
    {
        float amount = value * (0.85f + 0.3f * Random.Shared.NextSingle());
        bool crit = Random.Shared.NextSingle() < critChance;
        return (Math.Max(1, (int)MathF.Round(crit ? amount * 1.5f : amount)), crit ? CombatEventKind.Crit : CombatEventKind.Hit);
    }

    // ---- hits, deaths and returns ----

    /// <summary>A player hurts a creature: the creature turns on it, and dies at zero.</summary>
    public void DamageNpc(Player by, Npc npc, int amount, string skillId, CombatEventKind kind = CombatEventKind.Hit)
    {
        if (npc.Dead) return;
        npc.Hp = Math.Max(0, npc.Hp - amount);
        by.LastCombatAt = Now;
        SendNear(npc, new CombatEvent(by.Id, npc.Id, skillId, amount, kind, npc.Hp));
        SendNear(npc, new VitalsUpdate(npc.Id, npc.Hp, npc.MaxHp, 0, 0));
        if (npc.Dead) { KillNpc(by, npc); return; }
        if (npc.Aggro == null && npc.Kind == EntityKind.Monster)
        {
            npc.Aggro = by;
            npc.NextHitAt = Now + 1;
            SendNear(npc, new TargetUpdate(npc.Id, by.Id));
        }
    }

    /// <summary>A creature dies by <paramref name="killer"/>'s hand: Death to the zone, XP, a loot bag,
    /// every group's kill hook; the corpse goes after a while and the creature comes back home later.</summary>
    public void KillNpc(Player killer, Npc npc)
    {
        if (_dead.Any(d => d.Npc == npc)) return;
        var zone = npc.Zone;
        npc.Hp = 0;
        npc.Aggro = null;
        npc.State = MoveState.Idle;
        npc.StopMoving();
        Broadcast(zone, new Death(npc.Id, killer.Id));
        foreach (var p in zone.Players)
            if (p.CombatTarget == npc.Id) p.AutoAttacking = false;
        GiveXp(killer, Content.KillXp(npc.Level), npc.Id);
        DropLoot(killer, npc);
        Killed(killer, npc);
        _dead.Add((npc, zone, Now + CorpseSeconds, Now + Content.RespawnSecondsOf(npc.TemplateId)));
    }

    /// <summary>XP for the player; a full bar is a new level (and what is left over carries on).</summary>
    public void GiveXp(Player p, long amount, long sourceId)
    {
        var c = p.Character;
        c.Xp += amount;
        while (c.Level < Content.MaxLevel && c.Xp >= Content.XpToNext(c.Level))
        {
            long rest = c.Xp - Content.XpToNext(c.Level);
            SetLevel(p, c.Level + 1);
            c.Xp = rest;
        }
        Send(p, new XpGain(amount, sourceId, c.Xp, Content.XpToNext(c.Level)));
    }

    /// <summary>Something hurts a player; at zero it dies and stands up again at its camp.</summary>
    public void DamagePlayer(Entity by, Player p, int amount, string skillId = "attack")
    {
        if (p.Dead) return;
        p.Hp = Math.Max(0, p.Hp - amount);
        p.LastCombatAt = Now;
        SendNear(p, new CombatEvent(by.Id, p.Id, skillId, amount, CombatEventKind.Hit, p.Hp));
        SendNear(p, p.Vitals());
        if (!p.Dead) return;
        p.AutoAttacking = false;
        p.Casting = null;
        p.State = MoveState.Idle;
        p.RespawnAt = Now + PlayerRespawnSeconds;
        Broadcast(p.Zone, new Death(p.Id, by.Id));
    }

    public void Heal(Entity by, Player who, int amount, string skillId)
    {
        if (who.Dead) return;
        who.Hp = Math.Min(who.MaxHp, who.Hp + amount);
        SendNear(who, new CombatEvent(by.Id, who.Id, skillId, amount, CombatEventKind.Heal, who.Hp));
        SendNear(who, who.Vitals());
    }

    void RespawnPlayer(Player p)
    {
        p.RespawnAt = 0;
        p.Hp = p.MaxHp;
        if (p.Zone.Id == 1) (p.X, p.Z) = Content.CampOf(p.Side);
        Broadcast(p.Zone, new Respawn(p.Id, new Vec3(p.X, float.NaN, p.Z), p.Rotation, p.Hp, p.MaxHp, 100, 100));
    }

    // ---- the tick ----

    void CombatTick(double dt)
    {
        double now = Now;
        foreach (var zone in _zones.Values.ToArray())
            foreach (var e in zone.Entities.ToArray())
            {
                if (e is Player p) PlayerTick(p, now);
                else if (e is Npc { Aggro: not null } npc) MonsterTick(npc, now, dt);
            }
        for (int i = _dead.Count - 1; i >= 0; i--)
        {
            var (npc, zone, gone, back) = _dead[i];
            if (now >= gone && zone.Find(npc.Id) == npc) zone.Remove(npc);
            if (now < back) continue;
            _dead.RemoveAt(i);
            npc.Hp = npc.MaxHp;
            npc.StopMoving();
            zone.Add(npc, npc.Home.X, npc.Home.Z, npc.Home.Rotation);
        }
    }

    void PlayerTick(Player p, double now)
    {
        if (p.Dead)
        {
            if (p.RespawnAt > 0 && now >= p.RespawnAt) RespawnPlayer(p);
            return;
        }
        if (p.Casting is { } cast && now >= cast.EndsAt)
        {
            p.Casting = null;
            ResolveSkill(p, cast.Skill, cast.TargetId, cast.Ground);
        }
        if (p.AutoAttacking && now >= p.NextSwingAt && p.Zone.Find(p.CombatTarget) is { } t)
        {
            if (!Attackable(t)) p.AutoAttacking = false;
            else
            {
                var stats = p.Stats();
                if (p.DistanceTo(t) <= stats.AttackRange + RangeSlack)
                {
                    p.NextSwingAt = now + Math.Max(0.3, stats.AttackSpeed);
                    var (amount, kind) = Roll(stats.Attack + GearStats(p.Character).Attack, stats.CritChance);
                    DamageNpc(p, (Npc)t, amount, "attack", kind);
                }
            }
        }
        if (now - p.LastCombatAt > RegenDelaySeconds && p.Hp < p.MaxHp && now >= p.NextRegenAt)
        {
            p.NextRegenAt = now + 1;
            p.Hp = Math.Min(p.MaxHp, p.Hp + Math.Max(1, p.MaxHp / 20));
            SendNear(p, p.Vitals());
        }
    }

    void MonsterTick(Npc npc, double now, double dt)
    {
        var t = npc.Aggro!;
        if (npc.Dead) { npc.Aggro = null; return; }
        if (t.Dead || npc.Zone.Find(t.Id) != t || npc.DistanceTo(npc.Home.X, npc.Home.Z) > LeashRange)
        {
            // Lost its prey: back home, whole again.
            npc.Aggro = null;
            npc.Hp = npc.MaxHp;
            npc.WalkTo(npc.Home.X, npc.Home.Z);
            SendNear(npc, new VitalsUpdate(npc.Id, npc.Hp, npc.MaxHp, 0, 0));
            SendNear(npc, new TargetUpdate(npc.Id, 0));
            return;
        }
        float d = npc.DistanceTo(t);
        if (d > MonsterReach)
        {
            // Run up to just inside its reach: the wander step walks, this adds the rest of the pace.
            float k = (MonsterReach * 0.7f) / d;
            float gx = t.X + (npc.X - t.X) * k, gz = t.Z + (npc.Z - t.Z) * k;
            npc.WalkTo(gx, gz);
            float left = d - MonsterReach * 0.7f, extra = Math.Min((float)((ChaseSpeed - 1.6f) * dt), left);
            npc.X += (gx - npc.X) / left * extra;
            npc.Z += (gz - npc.Z) / left * extra;
            return;
        }
        npc.StopMoving(now + 3);
        npc.Rotation = Formulas.YawFromDirection(t.X - npc.X, t.Z - npc.Z);
        if (now < npc.NextHitAt) return;
        npc.NextHitAt = now + MonsterHitSeconds;
        DamagePlayer(npc, t, MonsterDamage(npc, t));
    }

    /// <summary>A creature's bite: its level against the player's armour, never more than 8 % of the
    /// player's health, so one creature can't kill a player who fights back.</summary>
    int MonsterDamage(Npc npc, Player p)
    {
        int armor = p.Stats().Armor + GearStats(p.Character).Armor;
        float raw = Formulas.DamageAfterArmor(2 + 2 * npc.Level, armor) * (0.85f + 0.3f * Random.Shared.NextSingle());
        return Math.Clamp((int)MathF.Round(raw), 1, Math.Max(1, p.MaxHp * 8 / 100));
    }
}

public sealed partial class Npc
{
    /// <summary>Heads for a point (the wander step walks it there).</summary>
    public void WalkTo(float x, float z) => _goal = (x, z);

    /// <summary>Stands still; the next wander starts no sooner than <paramref name="wanderAt"/>.</summary>
    public void StopMoving(double wanderAt = 0)
    {
        _goal = null;
        _wanderAt = wanderAt;
        State = MoveState.Idle;
    }
}
