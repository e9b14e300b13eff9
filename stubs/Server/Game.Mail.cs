// Stand-in for the game's server: the post (Ulak: letters carrying gold and bag items between characters of a side)
// and the travel fires (Yol ateşleri: discovered by walking near, travelled between for gold after a 3 s channel).
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

/// <summary>A letter in an inbox; its items carry container Mail and the slot the take request names.</summary>
public sealed class MailLetter
{
    public long Id { get; init; }
    public string From { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Body { get; init; } = "";
    public long Gold { get; set; }
    public List<ItemSlotInfo> Items { get; } = new();
    public bool Read { get; set; }
    public double SentAt { get; init; }
}

public sealed partial class Character
{
    /// <summary>Letters, newest first.</summary>
    public List<MailLetter> MailInbox { get; } = new();
    public HashSet<string> DiscoveredFires { get; } = new();
    public double FireCooldownUntil { get; set; }
}

public sealed partial class Player
{
    /// <summary>The post NPC whose window is open (0: none).</summary>
    public long PostId { get; set; }
    /// <summary>The fire the player's last FireList named as the one they stand at.</summary>
    public string? NearFireSent { get; set; }
    public FireTrip? Trip { get; set; }
}

/// <summary>A travel under way: where to, when it ends, and what ends it early.</summary>
public sealed record FireTrip(Content.TravelFire To, long Cost, double EndsAt, float X, float Z, int Hp);

public sealed partial class Game
{
    long _nextMailId = 1;

    partial void RegisterMail()
    {
        // Answers only NpcInteract on a post NPC (an Npc, not a Merchant, so the shop handler leaves it alone).
        Handles(OnPostNpc);
        Handles(OnMail);
        Handles(OnFire);
        OnEnterZone(p =>
        {
            p.PostId = 0;
            p.Trip = null;
            Send(p, MailStatusOf(p.Character, null));
            SendFireList(p);
        });
        OnTick(_ => { foreach (var p in AllPlayers.ToArray()) FireTick(p); });
    }

    // ---- post ----

    static bool IsPost(Entity e) => e is Npc && e.Kind == EntityKind.Npc && e.TemplateId.Contains("_ulak_", StringComparison.Ordinal);

    bool OnPostNpc(Player p, IMessage msg)
    {
        if (msg is not NpcInteract ni || p.Zone.Find(ni.EntityId) is not { } npc || !IsPost(npc)) return false;
        if (p.DistanceTo(npc) > 6) { Send(p, new MailError(MailErrorCodes.TooFar)); return true; }
        if (npc.Side != Side.None && npc.Side != p.Side) { Send(p, new MailError(MailErrorCodes.WrongSide)); return true; }
        p.PostId = npc.Id;
        Send(p, new MailOpen(npc.Id, npc.Name, p.Character.MailInbox.Select(MailInfoOf).ToArray(), Content.MailCapacity,
            Content.PostageBase, Content.PostagePerItem));
        return true;
    }

    MailInfo MailInfoOf(MailLetter l)
    {
        float age = (float)(Now - l.SentAt);
        return new MailInfo(l.Id, l.From, l.Subject, l.Body, l.Gold, l.Items.ToArray(), l.Read, false,
            Math.Max(0, Content.MailKeepSeconds - age), age);
    }

    static MailStatus MailStatusOf(Character c, string? newFrom) =>
        new(c.MailInbox.Count(l => !l.Read), c.MailInbox.Count, newFrom!);

    /// <summary>The error code when the player is not at the post the request names, or null.</summary>
    string? PostCheck(Player p, long postId)
    {
        if (p.Zone.Find(postId) is not { } npc || !IsPost(npc)) return MailErrorCodes.NotPost;
        return p.DistanceTo(npc) > 8 ? MailErrorCodes.TooFar : null;
    }

    bool OnMail(Player p, IMessage msg)
    {
        string? error = msg switch
        {
            MailSend m => MailSendOf(p, m),
            MailRead m => MailReadOf(p, m),
            MailTake m => MailTakeOf(p, m),
            MailDelete m => MailDeleteOf(p, m),
            _ => "-",
        };
        if (error == "-") return false;
        if (error != null) Send(p, new MailError(error));
        return true;
    }

    string? MailSendOf(Player p, MailSend m)
    {
        var c = p.Character;
        if (PostCheck(p, m.PostId) is { } bad) return bad;
        if (p.Dead) return MailErrorCodes.Dead;
        string toKey = NameRules.ToNameKey(m.To ?? "");
        if (toKey == NameRules.ToNameKey(c.Name)) return MailErrorCodes.Self;
        if (CharacterNamed(m.To ?? "") is not { } to) return MailErrorCodes.NotFound;
        if (to.Side != c.Side) return MailErrorCodes.WrongSide;
        string subject = m.Subject ?? "", body = m.Body ?? "";
        var slots = m.BagSlots ?? Array.Empty<int>();
        if (subject.Length > Content.MailSubjectMax || body.Length > Content.MailBodyMax) return MailErrorCodes.TooLong;
        if (m.Gold < 0) return MailErrorCodes.InvalidAmount;
        if (slots.Length > Content.MailAttachMax) return MailErrorCodes.TooMany;
        if (slots.Distinct().Count() != slots.Length) return MailErrorCodes.EmptySlot;
        foreach (int s in slots)
        {
            if (s < 0 || s >= Character.BagSize || c.Bag[s] is not { } item) return MailErrorCodes.EmptySlot;
            if (Content.Item(item.TemplateId) is not { } t || t.Type is ItemType.Mount or ItemType.Quest) return MailErrorCodes.NotMailable;
        }
        if (subject.Trim().Length == 0 && body.Trim().Length == 0 && m.Gold == 0 && slots.Length == 0) return MailErrorCodes.Empty;
        if (to.MailInbox.Count >= Content.MailCapacity) return MailErrorCodes.InboxFull;
        long postage = Content.PostageBase + Content.PostagePerItem * slots.Length;
        if (c.Gold < postage + m.Gold) return MailErrorCodes.NoGold;

        var letter = new MailLetter { Id = _nextMailId++, From = c.Name, Subject = subject, Body = body, Gold = m.Gold, SentAt = Now };
        var emptied = new List<ItemSlotInfo>();
        for (int i = 0; i < slots.Length; i++)
        {
            var item = c.Bag[slots[i]]!.Value;
            letter.Items.Add(item with { Container = ItemContainer.Mail, Slot = i });
            emptied.Add(c.TakeFromSlot(slots[i]));
        }
        to.MailInbox.Insert(0, letter);
        SendSlots(p, emptied);
        AddGold(p, -(postage + m.Gold), "mail");
        Send(p, new MailSent(letter.Id, to.Name, postage));
        if (AllPlayers.FirstOrDefault(o => o.Character == to) is { } online)
        {
            Send(online, new MailUpdate(letter.Id, MailInfoOf(letter)));
            Send(online, MailStatusOf(to, c.Name));
        }
        return null;
    }

    MailLetter? Letter(Player p, long id) => p.Character.MailInbox.FirstOrDefault(l => l.Id == id);

    string? MailReadOf(Player p, MailRead m)
    {
        if (Letter(p, m.MailId) is not { } l) return MailErrorCodes.NotFound;
        if (l.Read) return null;
        l.Read = true;
        Send(p, new MailUpdate(l.Id, MailInfoOf(l)));
        Send(p, MailStatusOf(p.Character, null));
        return null;
    }

    string? MailTakeOf(Player p, MailTake m)
    {
        if (PostCheck(p, m.PostId) is { } bad) return bad;
        if (p.Dead) return MailErrorCodes.Dead;
        var letters = m.Slot == MailTake.MailTakeAll && m.MailId == 0
            ? p.Character.MailInbox.ToList()
            : Letter(p, m.MailId) is { } one ? new List<MailLetter> { one } : null;
        if (letters == null) return MailErrorCodes.NotFound;
        var changed = new List<ItemSlotInfo>();
        long gold = 0;
        string? error = null;
        foreach (var l in letters)
        {
            bool before = l.Read;
            var items = m.Slot switch
            {
                MailTake.MailTakeGold => new List<ItemSlotInfo>(),
                MailTake.MailTakeAll => l.Items.ToList(),
                _ => l.Items.Where(i => i.Slot == m.Slot).ToList(),
            };
            long takeGold = m.Slot is MailTake.MailTakeGold or MailTake.MailTakeAll ? l.Gold : 0;
            if (items.Count == 0 && takeGold == 0) { if (letters.Count == 1) error = MailErrorCodes.Nothing; continue; }
            foreach (var item in items)
            {
                if (p.Character.Give(item.TemplateId, item.Quantity, item.Upgrade) is not { } slots) { error = MailErrorCodes.BagFull; break; }
                changed.AddRange(slots);
                l.Items.Remove(item);
            }
            gold += takeGold;
            l.Gold -= takeGold;
            l.Read = true;
            Send(p, new MailUpdate(l.Id, MailInfoOf(l)));
            if (!before) Send(p, MailStatusOf(p.Character, null));
            if (error != null) break;
        }
        SendSlots(p, changed.GroupBy(s => s.Slot).Select(g => g.Last()));
        if (gold > 0) AddGold(p, gold, "mail");
        return error;
    }

    string? MailDeleteOf(Player p, MailDelete m)
    {
        if (PostCheck(p, m.PostId) is { } bad) return bad;
        if (Letter(p, m.MailId) is not { } l) return MailErrorCodes.NotFound;
        if (l.Gold > 0 || l.Items.Count > 0) return MailErrorCodes.NotEmpty;
        p.Character.MailInbox.Remove(l);
        Send(p, new MailUpdate(l.Id, null));
        Send(p, MailStatusOf(p.Character, null));
        return null;
    }

    // ---- travel fires ----

    /// <summary>The fires of the player's zone they may see: the neutral ones and their own side's camp fire.</summary>
    static IEnumerable<Content.TravelFire> FiresFor(Player p) =>
        Content.TravelFires.Where(f => f.Map == p.Zone.Id && (f.Side == Side.None || f.Side == p.Side));

    static bool Discovered(Player p, Content.TravelFire f) => f.Side == p.Side || p.Character.DiscoveredFires.Contains(f.Id);

    static float DistanceTo(Player p, Content.TravelFire f) => p.DistanceTo(f.X, f.Z);

    /// <summary>The discovered fire the player stands at, or null.</summary>
    static Content.TravelFire? NearFire(Player p) =>
        FiresFor(p).Where(f => Discovered(p, f) && DistanceTo(p, f) <= Content.FireRadius).MinBy(f => DistanceTo(p, f));

    void SendFireList(Player p)
    {
        var near = NearFire(p);
        p.NearFireSent = near?.Id;
        var fires = FiresFor(p).Select(f => new FireInfo(f.Id, f.Name, f.X, f.Z, Discovered(p, f),
            f == near ? 0 : Content.FireCost(near?.X ?? p.X, near?.Z ?? p.Z, f))).ToArray();
        Send(p, new FireList(p.Zone.Id, fires, near?.Id!, (float)Math.Max(0, p.Character.FireCooldownUntil - Now)));
    }

    /// <summary>Per tick: discovery and the fire the player stands at; a travel's end or interruption.</summary>
    void FireTick(Player p)
    {
        bool changed = false;
        foreach (var f in FiresFor(p))
            if (!Discovered(p, f) && DistanceTo(p, f) <= Content.FireRadius && p.Character.DiscoveredFires.Add(f.Id))
            {
                Send(p, new FireDiscovered(f.Id, f.Name));
                changed = true;
            }
        if (changed || NearFire(p)?.Id != p.NearFireSent) SendFireList(p);

        if (p.Trip is not { } trip) return;
        string? stop = p.Dead ? FireErrorCodes.Dead
            : p.DistanceTo(trip.X, trip.Z) > 1 ? FireErrorCodes.Moved
            : p.Hp < trip.Hp ? FireErrorCodes.Damaged
            : null;
        if (stop != null) { StopTrip(p, stop); return; }
        if (Now < trip.EndsAt) return;
        if (p.Character.Gold < trip.Cost) { StopTrip(p, FireErrorCodes.NoGold); return; }
        p.Trip = null;
        AddGold(p, -trip.Cost, "fire");
        p.Character.FireCooldownUntil = Now + Content.FireCooldownSeconds;
        SendNear(p, new FireChannelStop(p.Id, ""));
        // Beside the fire, on the side facing where the player came from.
        float dx = trip.X - trip.To.X, dz = trip.Z - trip.To.Z, d = MathF.Max(0.01f, MathF.Sqrt(dx * dx + dz * dz));
        p.X = Math.Clamp(trip.To.X + dx / d * 1.5f, 0, Content.MapSize);
        p.Z = Math.Clamp(trip.To.Z + dz / d * 1.5f, 0, Content.MapSize);
        p.Rotation = Formulas.YawFromDirection(-dx, -dz);
        Send(p, new Blink(p.Id, new Vec3(p.X, float.NaN, p.Z), p.Rotation, "yol_atesi"));
        SendFireList(p);
    }

    void StopTrip(Player p, string reason)
    {
        p.Trip = null;
        SendNear(p, new FireChannelStop(p.Id, reason));
    }

    bool OnFire(Player p, IMessage msg)
    {
        switch (msg)
        {
            case FireListRequest:
                SendFireList(p);
                return true;
            case FireCancel:
                if (p.Trip != null) StopTrip(p, FireErrorCodes.Cancelled);
                return true;
            case FireTravel t:
                if (FireTravelError(p, t.ToFireId ?? "") is { } error) Send(p, new FireError(error));
                return true;
        }
        return false;
    }

    string? FireTravelError(Player p, string id)
    {
        if (p.Dead) return FireErrorCodes.Dead;
        if (p.Trip != null) return FireErrorCodes.Busy;
        var to = Content.TravelFires.FirstOrDefault(f => f.Id == id && f.Map == p.Zone.Id);
        if (to == null) return FireErrorCodes.Unknown;
        if (to.Side != Side.None && to.Side != p.Side) return FireErrorCodes.WrongSide;
        if (!Discovered(p, to)) return FireErrorCodes.NotDiscovered;
        if (NearFire(p) is not { } near) return FireErrorCodes.NotNear;
        if (near == to) return FireErrorCodes.Same;
        if (Now < p.Character.FireCooldownUntil) return FireErrorCodes.Cooldown;
        long cost = Content.FireCost(near.X, near.Z, to);
        if (p.Character.Gold < cost) return FireErrorCodes.NoGold;
        p.Trip = new FireTrip(to, cost, Now + Content.FireChannelSeconds, p.X, p.Z, p.Hp);
        SendNear(p, new FireChannel(p.Id, to.Id, Content.FireChannelSeconds));
        return null;
    }
}
