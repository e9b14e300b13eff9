// Stand-in for the game's server: mounts and jumping. GM "binek"; MountUp -> a short channel that moving,
// damage, combat or death cuts, then EntityMount + MoveSpeed from the item's MountSpeed; Dismount; forced
// dismounts; Jump -> EntityJump to everyone near (the jumper too) under the shared Formulas rule.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

/// <summary>A mount channel under way: what is mounted, when it ends, and where and how it began.</summary>
public sealed record MountChannelState(string MountId, double Start, double EndsAt, float X, float Z);

public sealed partial class Player
{
    /// <summary>The mount ridden (null = on foot); spawns carry it in EntityInfo.Mount.</summary>
    public string? MountId { get; set; }
    public double MountedAt { get; set; }
    public MountChannelState? MountChannel { get; set; }
    /// <summary>Health at the last mount tick: a drop means the player was hit.</summary>
    public int MountHp { get; set; }
    /// <summary>The server tick of the last accepted jump.</summary>
    public long JumpTick { get; set; } = long.MinValue / 2;
}

public sealed partial class Game
{
    /// <summary>The channel before the player sits on the horse.</summary>
    const float MountChannelSeconds = 1.5f;
    /// <summary>Walking this far during the channel cuts it.</summary>
    const float MountMoveTolerance = 0.5f;
    /// <summary>No mounting this long after hitting or being hit.</summary>
    const double MountCombatSeconds = 5;
    /// <summary>The client stamps its jump when it sends it; two ticks of slack cover the way here.</summary>
    const long JumpSlackTicks = 2;

    partial void RegisterMounts()
    {
        Gm("binek", GmMount);
        Handles(OnMountRequest);
        OnTick(_ => { foreach (var p in AllPlayers.ToList()) MountTick(p); });
        // A new zone: a channel is dropped; a rider stays mounted and the client hears it again
        // (the others get it in the spawn's EntityInfo.Mount).
        OnEnterZone(p =>
        {
            if (p.MountChannel != null) StopMountChannel(p, MountErrorCodes.Cancelled);
            if (p.MountId is { } id && MountTemplate(p) is { } t && t.Id == id)
            {
                Send(p, new EntityMount(p.Id, id, ""));
                Send(p, new MoveSpeed(1 + t.MountSpeed));
            }
        });
    }

    /// <summary>binek &lt;player&gt; [mountId]: puts a mount item in the player's bag (boz_at by default).</summary>
    void GmMount(Player p, string[] args)
    {
        var t = GmTarget(p, args);
        string id = args.Length > 1 ? args[1].ToLowerInvariant() : "boz_at";
        if (Content.Item(id) is not { Type: ItemType.Mount }) throw new GmError($"Binek yok: {id}");
        if (t.Character.Give(id, 1) is not { } changed) throw new GmError($"{t.Name}: çanta dolu");
        SendSlots(t, changed);
        Send(p, new GmResult(true, $"{t.Name}: {Content.Item(id)!.Name}"));
    }

    bool OnMountRequest(Player p, IMessage msg)
    {
        switch (msg)
        {
            case MountUp: OnMountUp(p); return true;
            case Dismount: OnDismount(p); return true;
            case Jump: OnJump(p); return true;
        }
        return false;
    }

    /// <summary>The worn mount's template (null when the Mount slot is empty).</summary>
    static ItemTemplateInfo? MountTemplate(Player p) =>
        Content.Item(p.Character.Equipment[(int)EquipSlot.Mount]?.TemplateId) is { Type: ItemType.Mount } t ? t : null;

    void OnMountUp(Player p)
    {
        var t = MountTemplate(p);
        string? error = p.Dead ? MountErrorCodes.Dead
            : p.MountId != null ? MountErrorCodes.AlreadyMounted
            : p.MountChannel != null ? MountErrorCodes.Busy
            : t == null ? MountErrorCodes.NoMount
            : p.Casting != null ? MountErrorCodes.Casting
            : Now - p.LastCombatAt < MountCombatSeconds ? MountErrorCodes.InCombat
            : null;
        if (error != null) { Send(p, new MountError(error)); return; }
        p.MountChannel = new MountChannelState(t!.Id, Now, Now + MountChannelSeconds, p.X, p.Z);
        p.MountHp = p.Hp;
        SendNear(p, new MountChannel(p.Id, t.Id, MountChannelSeconds));
    }

    /// <summary>Gets off, or calls off a channel; on foot it only tells the client again that it is on foot.</summary>
    void OnDismount(Player p)
    {
        if (p.MountChannel != null) StopMountChannel(p, MountErrorCodes.Cancelled);
        else if (p.MountId != null) SetMount(p, null, "");
        else Send(p, new EntityMount(p.Id, null, ""));
    }

    void StopMountChannel(Player p, string reason)
    {
        p.MountChannel = null;
        SendNear(p, new MountChannelStop(p.Id, reason));
    }

    /// <summary>Mounts (a template) or dismounts (null) with a reason ("" = the player's own wish).</summary>
    void SetMount(Player p, ItemTemplateInfo? mount, string reason)
    {
        p.MountId = mount?.Id;
        p.MountedAt = Now;
        p.MountHp = p.Hp;
        Broadcast(p.Zone, new EntityMount(p.Id, mount?.Id, reason));
        Send(p, new MoveSpeed(1 + (mount?.MountSpeed ?? 0)));
    }

    void MountTick(Player p)
    {
        bool hit = p.Hp < p.MountHp;
        p.MountHp = p.Hp;
        if (p.MountChannel is { } ch)
        {
            var t = MountTemplate(p);
            string? stop = p.Dead ? MountErrorCodes.Dead
                : p.DistanceTo(ch.X, ch.Z) > MountMoveTolerance ? MountErrorCodes.Moved
                : hit ? MountErrorCodes.Damaged
                : p.LastCombatAt > ch.Start ? MountErrorCodes.InCombat
                : p.Casting != null ? MountErrorCodes.Casting
                : t?.Id != ch.MountId ? MountErrorCodes.NoMount
                : null;
            if (stop != null) StopMountChannel(p, stop);
            else if (Now >= ch.EndsAt)
            {
                p.MountChannel = null;
                SetMount(p, t, "");
            }
            return;
        }
        if (p.MountId == null) return;
        string? off = p.Dead ? MountErrorCodes.Dead
            : MountTemplate(p)?.Id != p.MountId ? MountErrorCodes.NoMount
            : hit ? MountErrorCodes.Damaged
            : p.LastCombatAt > p.MountedAt ? MountErrorCodes.InCombat
            : null;
        if (off != null) SetMount(p, null, off);
    }

    /// <summary>The client's own rule (Formulas.JumpBlockedReason) in server ticks; a refused jump is
    /// simply not echoed.</summary>
    void OnJump(Player p)
    {
        long since = Tick - p.JumpTick + JumpSlackTicks;
        bool mounted = p.MountId != null;
        bool airborne = Formulas.JumpHeight((float)since / TickRate, mounted) > 0;
        if (Formulas.JumpBlockedReason(p.Dead, airborne, since, TickRate, p.Casting != null, false, false) != null) return;
        p.JumpTick = Tick;
        SendNear(p, new EntityJump(p.Id, Tick, mounted));
    }
}
