// Stand-in for the game's server: trading between two players (invite, offers with revisions, lock, confirm,
// the exchange of item instances and gold, and the trade closing on cancel, distance, zone change or logout).
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

/// <summary>One trade between a requester (A) and the player asked (B).</summary>
public sealed class Trade
{
    public Trade(long id, Player a, Player b, double inviteEnds) { Id = id; A = a; B = b; InviteEnds = inviteEnds; }
    public long Id { get; }
    public Player A { get; }
    public Player B { get; }
    public double InviteEnds { get; }
    /// <summary>Requested (waiting for B), Open (offers change) or Locked (both locked: confirming).</summary>
    public TradeStatus Status { get; set; } = TradeStatus.Requested;
    /// <summary>Goes up with every offer change; locks and confirms are given on a revision.</summary>
    public int Revision { get; set; } = 1;
    public TradeSide SideA { get; } = new();
    public TradeSide SideB { get; } = new();
    public TradeSide SideOf(Player p) => p == A ? SideA : SideB;
    public Player Partner(Player p) => p == A ? B : A;
}

/// <summary>One side's offer: the bag slots with the instance each held when offered, and gold.</summary>
public sealed class TradeSide
{
    public List<(int Slot, Guid ItemId, int Quantity)> Slots { get; set; } = new();
    /// <summary>The slot still holds what was offered (an instance used, sold or moved since does not).</summary>
    public static bool Holds(Character c, (int Slot, Guid ItemId, int Quantity) s) =>
        c.Bag[s.Slot] is { } i && i.ItemId == s.ItemId && i.Quantity == s.Quantity;
    public long Gold { get; set; }
    public bool Locked { get; set; }
    public bool Confirmed { get; set; }
}

public sealed partial class Game
{
    const float TradeRange = 6;
    /// <summary>An open trade closes only a little beyond the range it was opened in.</summary>
    const float TradeKeepRange = TradeRange + 2;
    const float TradeInviteSeconds = 30;
    const int TradeMaxItems = 8;
    const double TradeCombatSeconds = 6;

    readonly Dictionary<Player, Trade> _trades = new();
    long _nextTradeId = 1;

    partial void RegisterTrade()
    {
        Handles(HandleTrade);
        OnTick(_ => TradeTick());
    }

    bool HandleTrade(Player p, IMessage msg)
    {
        switch (msg)
        {
            case TradeRequest m: OnTradeRequest(p, m.TargetEntityId); return true;
            case TradeRespond m: OnTradeRespond(p, m.Accept); return true;
            case TradeSetOffer m: OnTradeSetOffer(p, m.BagSlots ?? Array.Empty<int>(), m.Gold); return true;
            case TradeLock m: OnTradeLock(p, m.Revision); return true;
            case TradeConfirm m: OnTradeConfirm(p, m.Revision); return true;
            case TradeCancel:
                if (_trades.GetValueOrDefault(p) is { } t) CloseTrade(t, TradeErrorCodes.Cancelled);
                else Send(p, new TradeError(TradeErrorCodes.NoTrade));
                return true;
        }
        return false;
    }

    /// <summary>Why these two cannot trade now (from <paramref name="p"/>'s view), or null.</summary>
    string? TradeRefusal(Player p, Player other) =>
        other.Zone != p.Zone || other.Zone.Find(other.Id) != other ? TradeErrorCodes.NotFound
        : other.Side != p.Side ? TradeErrorCodes.WrongSide
        : p.Dead || other.Dead ? TradeErrorCodes.Dead
        : Now - p.LastCombatAt < TradeCombatSeconds || Now - other.LastCombatAt < TradeCombatSeconds ? TradeErrorCodes.InCombat
        : p.DistanceTo(other) > TradeRange ? TradeErrorCodes.TooFar
        : null;

    void OnTradeRequest(Player p, long targetId)
    {
        var target = p.Zone.Find(targetId) as Player;
        string? error = target == null ? TradeErrorCodes.NotFound
            : target == p ? TradeErrorCodes.Self
            : TradeRefusal(p, target)
            ?? (_trades.ContainsKey(p) ? TradeErrorCodes.AlreadyTrading
            : _trades.ContainsKey(target) ? TradeErrorCodes.Busy
            : null);
        if (error != null) { Send(p, new TradeError(error)); return; }
        var t = new Trade(_nextTradeId++, p, target!, Now + TradeInviteSeconds);
        _trades[p] = _trades[target!] = t;
        Send(target!, new TradeInvite(p.Id, p.Name, TradeInviteSeconds));
        Send(p, TradeStateFor(t, p));
    }

    void OnTradeRespond(Player p, bool accept)
    {
        if (_trades.GetValueOrDefault(p) is not { } t || t.B != p || t.Status != TradeStatus.Requested)
        {
            Send(p, new TradeError(TradeErrorCodes.NoTrade));
            return;
        }
        if (!accept) { CloseTrade(t, TradeErrorCodes.Declined); return; }
        if (TradeRefusal(p, t.A) is { } error)
        {
            Send(p, new TradeError(error));
            CloseTrade(t, error);
            return;
        }
        t.Status = TradeStatus.Open;
        SendTradeState(t);
    }

    /// <summary>The open trade <paramref name="p"/> may change; null after telling them why not.</summary>
    Trade? OpenTradeOf(Player p)
    {
        if (_trades.GetValueOrDefault(p) is not { } t) { Send(p, new TradeError(TradeErrorCodes.NoTrade)); return null; }
        if (t.Status == TradeStatus.Requested) { Send(p, new TradeError(TradeErrorCodes.NotOpen)); return null; }
        return t;
    }

    void OnTradeSetOffer(Player p, int[] slots, long gold)
    {
        if (OpenTradeOf(p) is not { } t) return;
        var bag = p.Character.Bag;
        string? error = slots.Length > TradeMaxItems ? TradeErrorCodes.TooManyItems
            : slots.Any(s => s < 0 || s >= bag.Length) || slots.Distinct().Count() != slots.Length ? TradeErrorCodes.InvalidSlot
            : slots.Any(s => bag[s] == null) ? TradeErrorCodes.EmptySlot
            : gold < 0 || gold > p.Character.Gold ? TradeErrorCodes.InvalidGold
            : null;
        foreach (int s in error == null ? slots : Array.Empty<int>())
        {
            var item = Content.Item(bag[s]!.Value.TemplateId);
            error = item == null ? TradeErrorCodes.InvalidSlot
                : item.Type == ItemType.Quest ? TradeErrorCodes.QuestItem
                : item.Type == ItemType.Mount ? TradeErrorCodes.MountItem
                : item.SellPrice <= 0 ? TradeErrorCodes.SanItem
                : null;
            if (error != null) break;
        }
        if (error != null) { Send(p, new TradeError(error)); return; }
        var side = t.SideOf(p);
        side.Slots = slots.Select(s => (s, bag[s]!.Value.ItemId, bag[s]!.Value.Quantity)).ToList();
        side.Gold = gold;
        NewTradeRevision(t);
        SendTradeState(t);
    }

    /// <summary>An offer changed: a new revision, and every lock and confirm is released.</summary>
    static void NewTradeRevision(Trade t)
    {
        t.Revision++;
        t.Status = TradeStatus.Open;
        foreach (var s in new[] { t.SideA, t.SideB }) s.Locked = s.Confirmed = false;
    }

    void OnTradeLock(Player p, int revision)
    {
        if (OpenTradeOf(p) is not { } t) return;
        if (revision != t.Revision) { Send(p, new TradeError(TradeErrorCodes.Stale)); return; }
        var side = t.SideOf(p);
        if (side.Locked) return;
        side.Locked = true;
        if (t.SideA.Locked && t.SideB.Locked) t.Status = TradeStatus.Locked;
        SendTradeState(t);
    }

    void OnTradeConfirm(Player p, int revision)
    {
        if (OpenTradeOf(p) is not { } t) return;
        if (t.Status != TradeStatus.Locked) { Send(p, new TradeError(TradeErrorCodes.NotLocked)); return; }
        if (revision != t.Revision) { Send(p, new TradeError(TradeErrorCodes.Stale)); return; }
        t.SideOf(p).Confirmed = true;
        if (t.SideA.Confirmed && t.SideB.Confirmed) CompleteTrade(t);
        else SendTradeState(t);
    }

    /// <summary>Both confirmed: check the offers still stand and there is room, then swap.</summary>
    void CompleteTrade(Trade t)
    {
        // An offered instance that left its slot (used, sold, moved) or gold spent meanwhile: the offer is
        // corrected, both locks go, and both are told.
        bool changed = false;
        foreach (var (who, side) in new[] { (t.A, t.SideA), (t.B, t.SideB) })
        {
            int before = side.Slots.Count;
            side.Slots = side.Slots.Where(s => TradeSide.Holds(who.Character, s)).ToList();
            if (side.Slots.Count != before || side.Gold > who.Character.Gold)
            {
                side.Gold = Math.Min(side.Gold, who.Character.Gold);
                changed = true;
            }
        }
        if (changed)
        {
            NewTradeRevision(t);
            Send(t.A, new TradeError(TradeErrorCodes.ItemChanged));
            Send(t.B, new TradeError(TradeErrorCodes.ItemChanged));
            SendTradeState(t);
            return;
        }
        // Each side needs a free slot for every instance it gets (the slots it gives count as free).
        foreach (var (who, side, gets) in new[] { (t.A, t.SideA, t.SideB), (t.B, t.SideB, t.SideA) })
        {
            int free = who.Character.Bag.Count(s => s == null) + side.Slots.Count;
            if (free >= gets.Slots.Count) continue;
            Send(who, new TradeError(TradeErrorCodes.BagFull));
            Send(t.Partner(who), new TradeError(TradeErrorCodes.PartnerBagFull));
            t.SideA.Confirmed = t.SideB.Confirmed = false;
            SendTradeState(t);
            return;
        }

        var fromA = TakeOffered(t.A.Character, t.SideA);
        var fromB = TakeOffered(t.B.Character, t.SideB);
        var slotsA = t.SideA.Slots.Select(s => s.Slot).Concat(PutInBag(t.A.Character, fromB)).Distinct();
        var slotsB = t.SideB.Slots.Select(s => s.Slot).Concat(PutInBag(t.B.Character, fromA)).Distinct();
        long goldA = t.SideA.Gold, goldB = t.SideB.Gold;
        EndTrade(t);
        foreach (var (who, slots, delta) in new[] { (t.A, slotsA, goldB - goldA), (t.B, slotsB, goldA - goldB) })
        {
            Send(who, new TradeClosed(t.Id, true, ""));
            var bag = who.Character.Bag;
            SendSlots(who, slots.Select(i => bag[i] ?? Character.Emptied(ItemContainer.Bag, i)));
            if (goldA != 0 || goldB != 0) AddGold(who, delta, "trade");
        }
        Console.WriteLine($"[sunucu] takas #{t.Id}: {t.A.Name} ⇄ {t.B.Name} ({fromA.Count}+{goldA} / {fromB.Count}+{goldB})");
    }

    /// <summary>Takes the offered instances out of the bag, whole, as they are (id, upgrade, quantity).</summary>
    static List<ItemSlotInfo> TakeOffered(Character c, TradeSide side)
    {
        var taken = side.Slots.Select(s => c.Bag[s.Slot]!.Value).ToList();
        foreach (var s in side.Slots) c.TakeFromSlot(s.Slot);
        return taken;
    }

    /// <summary>Puts instances into free bag slots, keeping their ids and upgrade; the slots used.</summary>
    static List<int> PutInBag(Character c, List<ItemSlotInfo> items)
    {
        var used = new List<int>();
        foreach (var item in items)
        {
            int i = c.FreeSlot();
            c.Bag[i] = item with { Container = ItemContainer.Bag, Slot = i };
            used.Add(i);
        }
        return used;
    }

    void CloseTrade(Trade t, string reason)
    {
        EndTrade(t);
        var closed = new TradeClosed(t.Id, false, reason);
        Send(t.A, closed);
        Send(t.B, closed);
    }

    void EndTrade(Trade t)
    {
        if (_trades.GetValueOrDefault(t.A) == t) _trades.Remove(t.A);
        if (_trades.GetValueOrDefault(t.B) == t) _trades.Remove(t.B);
    }

    /// <summary>Closes trades whose invite lapsed or whose players parted, died, fought or left.</summary>
    void TradeTick()
    {
        foreach (var t in _trades.Values.Distinct().ToArray())
        {
            bool gone(Player x) => x.Zone.Find(x.Id) != x;
            string? reason = gone(t.A) || gone(t.B) ? TradeErrorCodes.Logout
                : t.A.Zone != t.B.Zone ? TradeErrorCodes.Zone
                : t.A.Dead || t.B.Dead ? TradeErrorCodes.Dead
                : Now - t.A.LastCombatAt < 0.5 || Now - t.B.LastCombatAt < 0.5 ? TradeErrorCodes.InCombat
                : t.A.DistanceTo(t.B) > TradeKeepRange ? TradeErrorCodes.TooFar
                : t.Status == TradeStatus.Requested && Now > t.InviteEnds ? TradeErrorCodes.Timeout
                : null;
            if (reason != null) CloseTrade(t, reason);
        }
    }

    void SendTradeState(Trade t)
    {
        Send(t.A, TradeStateFor(t, t.A));
        Send(t.B, TradeStateFor(t, t.B));
    }

    TradeState TradeStateFor(Trade t, Player p)
    {
        var other = t.Partner(p);
        return new TradeState(t.Id, t.Status, t.Revision, other.Id, other.Name,
            OfferOf(p.Character, t.SideOf(p)), OfferOf(other.Character, t.SideOf(other)));
    }

    static TradeOffer OfferOf(Character c, TradeSide side) => new(
        side.Slots.Where(s => TradeSide.Holds(c, s))
            .Select(s => c.Bag[s.Slot]!.Value)
            .Select(i => new TradeItemInfo(i.Slot, i.ItemId, i.TemplateId, i.Quantity, i.Upgrade)).ToArray(),
        side.Gold, side.Locked, side.Confirmed);
}
