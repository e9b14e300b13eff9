// Stand-in for the game's server: the Boy (clan) with its ranks, invites, tamga, chat audience and
// shared bank (two tabs, gold, daily limits, ledger), and the personal bank opened at a banker.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

/// <summary>A boy: its members in joining order (the first Bey is the most senior), its bank.</summary>
public sealed class Boy
{
    public const long FoundingCost = 100;   // BoyWarTexts.BoyCost on the client
    public const int MaxMembers = 50;       // BoyWarTexts.MemberCount
    public const int Tabs = 2, TabSlots = 40;

    public Boy(long id, string name, int tamga, Side side) { Id = id; Name = name; Tamga = tamga; Side = side; }

    public long Id { get; }
    public string Name { get; }
    public int Tamga { get; set; }
    public Side Side { get; }
    public List<(Character Who, BoyRank Rank)> Members { get; } = new();
    public long Gold { get; set; }
    public ItemSlotInfo?[] Slots { get; } = new ItemSlotInfo?[Tabs * TabSlots];
    public List<(double At, BoyBankLogEntry Entry)> Log { get; } = new();

    public BoyRank RankOf(Character c) => Members.FirstOrDefault(m => m.Who == c).Rank;
    public void SetRank(Character c, BoyRank rank) => Members[Members.FindIndex(m => m.Who == c)] = (c, rank);
}

public sealed partial class Character
{
    public Boy? Boy { get; set; }
    /// <summary>The personal bank (the client shows 40 slots).</summary>
    public ItemSlotInfo?[] Bank { get; } = new ItemSlotInfo?[40];
    /// <summary>Today's boy-bank use: (day, item withdrawals, gold withdrawn).</summary>
    public (DateOnly Day, int Withdraws, long Gold) BoyBankToday { get; set; }
}

public sealed partial class Game
{
    const float BankerReach = 8f;
    readonly List<Boy> _boys = new();
    readonly Dictionary<Character, (Boy Boy, string From, double Until)> _boyInvites = new();
    long _nextBoyId = 1;

    partial void RegisterBoy()
    {
        Handles(HandleBoy);
        OnEnterZone(p =>
        {
            // On login and after a zone change: the player's boy, the marks of those around, its own mark.
            Send(p, BoyInfoFor(p.Character));
            foreach (var o in p.Zone.Players)
                if (o != p && o.Character.Boy is { } ob) Send(p, new EntityBoy(o.Id, ob.Name, ob.Tamga));
            if (p.Character.Boy is { } b)
            {
                SendNear(p, new EntityBoy(p.Id, b.Name, b.Tamga), 1e6f);
                SendBoyInfo(b, except: p);
            }
        });
    }

    bool HandleBoy(Player p, IMessage msg)
    {
        switch (msg)
        {
            case BoyInfoRequest: Send(p, BoyInfoFor(p.Character)); return true;
            case BoyCreate m: OnBoyCreate(p, m); return true;
            case BoyInvite m: OnBoyInvite(p, m); return true;
            case BoyAccept m: OnBoyAccept(p, m); return true;
            case BoyDecline m: OnBoyDecline(p, m); return true;
            case BoySetRank m: OnBoySetRank(p, m); return true;
            case BoySetTamga m: OnBoySetTamga(p, m); return true;
            case BoyKick m: OnBoyKick(p, m); return true;
            case BoyLeave: OnBoyLeave(p); return true;
            case NpcInteract m when p.Zone.Find(m.EntityId) is Npc n && IsBanker(n):
                if (BankCheck(p, n.Id))
                    Send(p, new BankOpen(n.Id, n.Name, p.Character.Bank.OfType<ItemSlotInfo>().ToArray(), p.Character.Bank.Length));
                return true;
            case BankDeposit m: OnBankDeposit(p, m); return true;
            case BankWithdraw m: OnBankWithdraw(p, m); return true;
            case BankMove m: OnBankMove(p, m.BankerId, m.FromSlot, m.ToSlot, 0); return true;
            case BankSplit m: OnBankMove(p, m.BankerId, m.FromSlot, m.ToSlot, m.Quantity); return true;
            case PouchEquip m:
                // The stand-in world has no pouch items, so nothing can go into a pouch slot.
                Send(p, new ItemError(m.BagSlot is >= 0 and < Character.BagSize && p.Character.Bag[m.BagSlot] != null
                    ? ItemErrorCodes.NotPouch : ItemErrorCodes.EmptySlot));
                return true;
            case PouchUnequip: Send(p, new ItemError(ItemErrorCodes.EmptySlot)); return true;
            case BoyBankRequest m: OnBoyBankRequest(p, m.BankerId); return true;
            case BoyBankDeposit m: OnBoyBankDeposit(p, m); return true;
            case BoyBankWithdraw m: OnBoyBankWithdraw(p, m); return true;
            case BoyBankMove m: OnBoyBankMove(p, m); return true;
            case BoyBankGold m: OnBoyBankGold(p, m); return true;
            case BoyBankLogRequest m:
                if (BoyBankCheck(p, m.BankerId) is { } lb)
                    Send(p, new BoyBankLog(lb.Id, lb.Log.Select(l => l.Entry with { AgoSeconds = Now - l.At }).ToArray()));
                return true;
        }
        return false;
    }

    // ---- the boy ----

    Player? Online(Character c) => AllPlayers.FirstOrDefault(o => o.Character == c);

    BoyInfo BoyInfoFor(Character c) => c.Boy is not { } b
        ? new BoyInfo(0, "", 0, c.Side, Array.Empty<BoyMemberInfo>())
        : new BoyInfo(b.Id, b.Name, b.Tamga, b.Side, b.Members.Select(m =>
            new BoyMemberInfo(m.Who.Id, m.Who.Name, m.Who.Class, m.Who.Level, m.Rank, Online(m.Who) != null)).ToArray());

    void SendBoyInfo(Boy b, Player? except = null)
    {
        foreach (var (who, _) in b.Members)
            if (Online(who) is { } o && o != except) Send(o, BoyInfoFor(who));
    }

    /// <summary>The boy mark over a player, to everyone in its zone (empty name = no boy).</summary>
    void SendMark(Character c)
    {
        if (Online(c) is { } o) SendNear(o, new EntityBoy(o.Id, c.Boy?.Name ?? "", c.Boy?.Tamga ?? 0), 1e6f);
    }

    /// <summary>Boy chat: the boy's online members (Game.ChatAudience asks).</summary>
    IEnumerable<Player>? BoyChatAudience(Player p)
    {
        if (p.Character.Boy is not { } b) { Send(p, new ChatError(ChatErrorCodes.NoBoy)); return null; }
        return b.Members.Select(m => Online(m.Who)).OfType<Player>().ToList();
    }

    bool BoyFail(Player p, string code) { Send(p, new BoyError(code)); return false; }

    /// <summary>The sender's boy and rank when it has at least <paramref name="need"/> (Han ≥ Bey ≥ Er).</summary>
    Boy? MyBoy(Player p, BoyRank need = BoyRank.Er)
    {
        if (p.Character.Boy is not { } b) { BoyFail(p, BoyErrorCodes.NotInBoy); return null; }
        if (b.RankOf(p.Character) > need) { BoyFail(p, BoyErrorCodes.NoPermission); return null; }
        return b;
    }

    void OnBoyCreate(Player p, BoyCreate m)
    {
        var c = p.Character;
        string name = (m.Name ?? "").Trim();
        if (c.Boy != null) { BoyFail(p, BoyErrorCodes.AlreadyInBoy); return; }
        if (!BoyRules.IsValidName(name)) { BoyFail(p, BoyErrorCodes.InvalidName); return; }
        if (!BoyRules.IsValidTamga(m.Tamga)) { BoyFail(p, BoyErrorCodes.InvalidTamga); return; }
        if (_boys.Any(b => NameRules.ToNameKey(b.Name) == NameRules.ToNameKey(name))) { BoyFail(p, BoyErrorCodes.NameTaken); return; }
        if (c.Gold < Boy.FoundingCost) { BoyFail(p, BoyErrorCodes.NoGold); return; }
        AddGold(p, -Boy.FoundingCost, "boy");
        var boy = new Boy(_nextBoyId++, name, m.Tamga, c.Side);
        boy.Members.Add((c, BoyRank.Han));
        _boys.Add(boy);
        c.Boy = boy;
        Send(p, BoyInfoFor(c));
        SendMark(c);
    }

    void OnBoyInvite(Player p, BoyInvite m)
    {
        if (MyBoy(p, BoyRank.Bey) is not { } b) return;
        var target = CharacterNamed(m.TargetName ?? "") is { } tc ? Online(tc) : null;
        if (target == null) { BoyFail(p, BoyErrorCodes.NotFound); return; }
        if (target == p) { BoyFail(p, BoyErrorCodes.Self); return; }
        if (target.Character.Side != b.Side) { BoyFail(p, BoyErrorCodes.OtherSide); return; }
        if (target.Character.Boy != null) { BoyFail(p, BoyErrorCodes.AlreadyInBoy); return; }
        if (b.Members.Count >= Boy.MaxMembers) { BoyFail(p, BoyErrorCodes.BoyFull); return; }
        if (_boyInvites.TryGetValue(target.Character, out var open) && open.Until > Now && open.Boy != b)
        { BoyFail(p, BoyErrorCodes.TargetBusy); return; }
        const float expires = 60;
        _boyInvites[target.Character] = (b, p.Name, Now + expires);
        Send(target, new BoyInviteReceived(b.Id, b.Name, b.Tamga, p.Name, expires));
    }

    /// <summary>Takes the invite of <paramref name="boyId"/>; null (after an error) when there is none.</summary>
    (Boy Boy, string From)? TakeInvite(Player p, long boyId)
    {
        if (!_boyInvites.Remove(p.Character, out var inv) || inv.Boy.Id != boyId || !_boys.Contains(inv.Boy))
        { BoyFail(p, BoyErrorCodes.NoInvite); return null; }
        if (inv.Until < Now)
        {
            BoyFail(p, BoyErrorCodes.NoInvite);
            if (CharacterNamed(inv.From) is { } fc && Online(fc) is { } from) BoyFail(from, BoyErrorCodes.InviteExpired);
            return null;
        }
        return (inv.Boy, inv.From);
    }

    void OnBoyAccept(Player p, BoyAccept m)
    {
        if (TakeInvite(p, m.BoyId) is not { } invite) return;
        var b = invite.Boy;
        if (p.Character.Boy != null) { BoyFail(p, BoyErrorCodes.AlreadyInBoy); return; }
        if (b.Members.Count >= Boy.MaxMembers) { BoyFail(p, BoyErrorCodes.BoyFull); return; }
        b.Members.Add((p.Character, BoyRank.Er));
        p.Character.Boy = b;
        SendBoyInfo(b);
        SendMark(p.Character);
    }

    void OnBoyDecline(Player p, BoyDecline m)
    {
        if (TakeInvite(p, m.BoyId) is not { } invite) return;
        if (CharacterNamed(invite.From) is { } fc && Online(fc) is { } inviter) BoyFail(inviter, BoyErrorCodes.InviteDeclined);
    }

    /// <summary>The named member of the sender's boy (not the sender); null after an error.</summary>
    Character? Member(Player p, Boy b, long characterId)
    {
        if (characterId == p.Character.Id) { BoyFail(p, BoyErrorCodes.Self); return null; }
        var who = b.Members.FirstOrDefault(x => x.Who.Id == characterId).Who;
        if (who == null) BoyFail(p, BoyErrorCodes.NotMember);
        return who;
    }

    void OnBoySetRank(Player p, BoySetRank m)
    {
        if (MyBoy(p, BoyRank.Han) is not { } b || Member(p, b, m.CharacterId) is not { } who) return;
        if (m.Rank is not (BoyRank.Han or BoyRank.Bey or BoyRank.Er)) { BoyFail(p, BoyErrorCodes.InvalidRank); return; }
        if (m.Rank == BoyRank.Han) b.SetRank(p.Character, BoyRank.Bey);   // handing over: the old Han becomes a Bey
        b.SetRank(who, m.Rank);
        SendBoyInfo(b);
    }

    void OnBoySetTamga(Player p, BoySetTamga m)
    {
        if (MyBoy(p, BoyRank.Han) is not { } b) return;
        if (!BoyRules.IsValidTamga(m.Tamga)) { BoyFail(p, BoyErrorCodes.InvalidTamga); return; }
        b.Tamga = m.Tamga;
        SendBoyInfo(b);
        foreach (var (who, _) in b.Members) SendMark(who);
    }

    void OnBoyKick(Player p, BoyKick m)
    {
        if (MyBoy(p, BoyRank.Bey) is not { } b || Member(p, b, m.CharacterId) is not { } who) return;
        // A Han removes anyone; a Bey only an Er.
        if (b.RankOf(p.Character) != BoyRank.Han && b.RankOf(who) != BoyRank.Er) { BoyFail(p, BoyErrorCodes.NoPermission); return; }
        RemoveMember(b, who, BoyErrorCodes.ReasonKicked);
    }

    void OnBoyLeave(Player p)
    {
        if (MyBoy(p) is not { } b) return;
        if (b.Members.Count == 1)
        {
            // The last member disbands the boy, which needs an empty bank.
            if (b.Gold > 0 || b.Slots.Any(s => s != null)) { BoyFail(p, BoyBankErrorCodes.BankNotEmpty); return; }
            _boys.Remove(b);
            RemoveMember(b, p.Character, BoyErrorCodes.ReasonDisbanded);
            return;
        }
        if (b.RankOf(p.Character) == BoyRank.Han)
        {
            // The Hanlık passes to the most senior Bey, or to the most senior member.
            var heir = b.Members.FirstOrDefault(x => x.Rank == BoyRank.Bey && x.Who != p.Character).Who
                       ?? b.Members.First(x => x.Who != p.Character).Who;
            b.SetRank(heir, BoyRank.Han);
        }
        RemoveMember(b, p.Character, BoyErrorCodes.ReasonLeft);
    }

    void RemoveMember(Boy b, Character who, string reason)
    {
        b.Members.RemoveAll(x => x.Who == who);
        who.Boy = null;
        if (Online(who) is { } o) Send(o, new BoyLeft(b.Id, reason));
        SendBoyInfo(b);
        SendMark(who);
    }

    // ---- bankers and the personal bank ----

    /// <summary>The banker NPC <paramref name="id"/> within reach; null with the reason when not.</summary>
    Npc? Banker(Player p, long id, out string error)
    {
        error = "";
        if (p.Zone.Find(id) is not Npc n || !IsBanker(n))
        { error = ItemErrorCodes.NotBanker; return null; }
        if (p.DistanceTo(n) > BankerReach) { error = ItemErrorCodes.TooFar; return null; }
        return n;
    }

    /// <summary>Bankers are known by their template, as on the client (Models.IsBanker).</summary>
    static bool IsBanker(Npc n) => n.TemplateId.Contains("_ambarci_", StringComparison.Ordinal);

    bool BankCheck(Player p, long bankerId)
    {
        if (Banker(p, bankerId, out string error) != null) return true;
        Send(p, new ItemError(error));
        return false;
    }

    static bool Bankable(ItemSlotInfo s) => Content.Item(s.TemplateId)?.Type is not (ItemType.Quest or ItemType.Mount);
    static int MaxStack(string templateId) => Math.Max(1, Content.Item(templateId)?.MaxStack ?? 1);

    /// <summary>The slot a stack of <paramref name="item"/> may go to in <paramref name="store"/>
    /// (indices <paramref name="from"/>..<paramref name="to"/>): the given one when empty or the same
    /// stackable item with room, the first free one for -1; -1 when none.</summary>
    static int Target(ItemSlotInfo?[] store, int slot, ItemSlotInfo item, int quantity, int from, int to)
    {
        if (slot < 0) { for (int i = from; i < to; i++) if (store[i] == null) return i; return -1; }
        if (slot < from || slot >= to) return -1;
        if (store[slot] is not { } there) return slot;
        return there.TemplateId == item.TemplateId && there.Upgrade == item.Upgrade
               && there.Quantity + quantity <= MaxStack(item.TemplateId) && there.ItemId != item.ItemId ? slot : -1;
    }

    /// <summary>Moves <paramref name="quantity"/> (all when ≤0) of <paramref name="src"/>[<paramref name="at"/>]
    /// to <paramref name="dst"/>[<paramref name="to"/>], merging with a same stack; the changed slots.</summary>
    static List<ItemSlotInfo> Shift(ItemSlotInfo?[] src, ItemContainer srcKind, int at, ItemSlotInfo?[] dst, ItemContainer dstKind, int to, int quantity)
    {
        var s = src[at]!.Value;
        int q = quantity <= 0 || quantity >= s.Quantity ? s.Quantity : quantity;
        var changed = new List<ItemSlotInfo>();
        if (q == s.Quantity) { src[at] = null; changed.Add(Character.Emptied(srcKind, at)); }
        else { src[at] = s with { Quantity = s.Quantity - q }; changed.Add(src[at]!.Value); }
        dst[to] = dst[to] is { } there ? there with { Quantity = there.Quantity + q }
            : s with { Container = dstKind, Slot = to, Quantity = q, ItemId = q == s.Quantity ? s.ItemId : Guid.NewGuid() };
        changed.Add(dst[to]!.Value);
        return changed;
    }

    /// <summary>A withdrawal into the bag: the given bag slot, or for -1 onto same stacks first
    /// (fresh ids, as Character.Give does) and then a free slot; null when it does not fit.</summary>
    static List<ItemSlotInfo>? IntoBag(Character c, ItemSlotInfo?[] src, ItemContainer srcKind, int at, int bagSlot, int quantity)
    {
        var s = src[at]!.Value;
        int q = quantity <= 0 || quantity >= s.Quantity ? s.Quantity : quantity;
        if (bagSlot < 0 && MaxStack(s.TemplateId) > 1)
        {
            if (c.Give(s.TemplateId, q, s.Upgrade) is not { } given) return null;
            var changed = new List<ItemSlotInfo>();
            if (q == s.Quantity) { src[at] = null; changed.Add(Character.Emptied(srcKind, at)); }
            else { src[at] = s with { Quantity = s.Quantity - q }; changed.Add(src[at]!.Value); }
            return changed.Concat(given).ToList();
        }
        int to = Target(c.Bag, bagSlot, s, q, 0, Character.BagSize);
        return to < 0 ? null : Shift(src, srcKind, at, c.Bag, ItemContainer.Bag, to, q);
    }

    /// <summary>Sends the changed slots of each container where it belongs.</summary>
    void SendChanged(Player p, List<ItemSlotInfo> changed, Func<ItemSlotInfo[], IMessage> bankMessage)
    {
        SendSlots(p, changed.Where(s => s.Container is ItemContainer.Bag or ItemContainer.Equipment));
        var bank = changed.Where(s => s.Container is not (ItemContainer.Bag or ItemContainer.Equipment)).ToArray();
        if (bank.Length > 0) Send(p, bankMessage(bank));
    }

    void OnBankDeposit(Player p, BankDeposit m)
    {
        var c = p.Character;
        if (!BankCheck(p, m.BankerId)) return;
        if (m.BagSlot is < 0 or >= Character.BagSize || c.Bag[m.BagSlot] is not { } s) { Send(p, new ItemError(ItemErrorCodes.EmptySlot)); return; }
        if (!Bankable(s)) { Send(p, new ItemError(ItemErrorCodes.NotBankable)); return; }
        int q = m.Quantity <= 0 || m.Quantity >= s.Quantity ? s.Quantity : m.Quantity;
        int to = Target(c.Bank, m.BankSlot, s, q, 0, c.Bank.Length);
        if (to < 0) { Send(p, new ItemError(m.BankSlot < 0 ? ItemErrorCodes.BankFull : ItemErrorCodes.SlotOccupied)); return; }
        SendChanged(p, Shift(c.Bag, ItemContainer.Bag, m.BagSlot, c.Bank, ItemContainer.Bank, to, q), u => new BankUpdate(u));
    }

    void OnBankWithdraw(Player p, BankWithdraw m)
    {
        var c = p.Character;
        if (!BankCheck(p, m.BankerId)) return;
        if (m.BankSlot is < 0 || m.BankSlot >= c.Bank.Length || c.Bank[m.BankSlot] == null) { Send(p, new ItemError(ItemErrorCodes.EmptySlot)); return; }
        if (IntoBag(c, c.Bank, ItemContainer.Bank, m.BankSlot, m.BagSlot, m.Quantity) is not { } changed)
        { Send(p, new ItemError(m.BagSlot < 0 ? ItemErrorCodes.BagFull : ItemErrorCodes.SlotOccupied)); return; }
        SendChanged(p, changed, u => new BankUpdate(u));
    }

    /// <summary>BankMove (quantity 0: the whole stack; onto another item they swap) and BankSplit.</summary>
    void OnBankMove(Player p, long bankerId, int from, int to, int quantity)
    {
        var bank = p.Character.Bank;
        if (!BankCheck(p, bankerId)) return;
        if (from < 0 || from >= bank.Length || bank[from] is not { } s) { Send(p, new ItemError(ItemErrorCodes.EmptySlot)); return; }
        if (to < 0 || to >= bank.Length || to == from) { Send(p, new ItemError(ItemErrorCodes.InvalidSlot)); return; }
        if (quantity > 0 && quantity >= s.Quantity) { Send(p, new ItemError(ItemErrorCodes.InvalidQuantity)); return; }
        if (Target(bank, to, s, quantity > 0 ? quantity : s.Quantity, 0, bank.Length) < 0)
        {
            if (quantity > 0) { Send(p, new ItemError(ItemErrorCodes.SlotOccupied)); return; }
            var other = bank[to]!.Value;
            bank[to] = s with { Slot = to };
            bank[from] = other with { Slot = from };
            Send(p, new BankUpdate(new[] { bank[from]!.Value, bank[to]!.Value }));
            return;
        }
        Send(p, new BankUpdate(Shift(bank, ItemContainer.Bank, from, bank, ItemContainer.Bank, to, quantity).ToArray()));
    }

    // ---- the boy bank ----

    bool BoyBankFail(Player p, string code) { Send(p, new BoyBankError(code)); return false; }

    /// <summary>The sender's boy when it stands at a banker; null after a BoyBankError.</summary>
    Boy? BoyBankCheck(Player p, long bankerId)
    {
        if (Banker(p, bankerId, out string error) == null)
        { BoyBankFail(p, error == ItemErrorCodes.TooFar ? BoyBankErrorCodes.TooFar : BoyBankErrorCodes.NotBanker); return null; }
        if (p.Character.Boy is not { } b) { BoyBankFail(p, BoyBankErrorCodes.NotInBoy); return null; }
        return b;
    }

    /// <summary>Today's withdrawals and gold left for the member (-1: no limit).</summary>
    static (int Withdraws, long Gold) Left(Character c, BoyRank rank)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (c.BoyBankToday.Day != today) c.BoyBankToday = (today, 0, 0);
        int w = BoyRules.BankWithdrawsPerDay(rank);
        long g = BoyRules.BankGoldPerDay(rank);
        return (w < 0 ? -1 : Math.Max(0, w - c.BoyBankToday.Withdraws), g < 0 ? -1 : Math.Max(0, g - c.BoyBankToday.Gold));
    }

    void OnBoyBankRequest(Player p, long bankerId)
    {
        if (BoyBankCheck(p, bankerId) is not { } b) return;
        var rank = b.RankOf(p.Character);
        var (w, g) = Left(p.Character, rank);
        Send(p, new BoyBankOpen(bankerId, b.Id, b.Name, Boy.Tabs, Boy.TabSlots, b.Gold, b.Slots.OfType<ItemSlotInfo>().ToArray(), rank, w, g));
    }

    /// <summary>The changed boy-bank slots to every online member (each with its own limits left).</summary>
    void SendBoyBank(Boy b, IEnumerable<ItemSlotInfo> slots)
    {
        var list = slots.ToArray();
        foreach (var (who, rank) in b.Members)
            if (Online(who) is { } o)
            {
                var (w, g) = Left(who, rank);
                Send(o, new BoyBankUpdate(b.Id, list, b.Gold, w, g));
            }
    }

    void BoyLog(Boy b, Player p, BoyBankAction action, string templateId, int quantity, long gold)
    {
        b.Log.Insert(0, (Now, new BoyBankLogEntry(p.Name, action, templateId, quantity, gold, 0)));
        if (b.Log.Count > 100) b.Log.RemoveAt(b.Log.Count - 1);
    }

    void OnBoyBankDeposit(Player p, BoyBankDeposit m)
    {
        var c = p.Character;
        if (BoyBankCheck(p, m.BankerId) is not { } b) return;
        if (m.Tab is < 0 or >= Boy.Tabs) { BoyBankFail(p, BoyBankErrorCodes.InvalidSlot); return; }
        if (!BoyRules.BankTabAllowed(b.RankOf(c), m.Tab)) { BoyBankFail(p, BoyBankErrorCodes.NoPermission); return; }
        if (m.BagSlot is < 0 or >= Character.BagSize || c.Bag[m.BagSlot] is not { } s) { BoyBankFail(p, BoyBankErrorCodes.EmptySlot); return; }
        if (!Bankable(s)) { BoyBankFail(p, BoyBankErrorCodes.NotBankable); return; }
        int q = m.Quantity <= 0 || m.Quantity >= s.Quantity ? s.Quantity : m.Quantity;
        int first = m.Tab * Boy.TabSlots;
        int to = Target(b.Slots, m.Slot, s, q, first, first + Boy.TabSlots);
        if (to < 0) { BoyBankFail(p, m.Slot < 0 ? BoyBankErrorCodes.BankFull : BoyBankErrorCodes.SlotOccupied); return; }
        var changed = Shift(c.Bag, ItemContainer.Bag, m.BagSlot, b.Slots, ItemContainer.BoyBank, to, q);
        BoyLog(b, p, BoyBankAction.Deposit, s.TemplateId, q, 0);
        SendSlots(p, changed.Where(x => x.Container == ItemContainer.Bag));
        SendBoyBank(b, changed.Where(x => x.Container == ItemContainer.BoyBank));
    }

    void OnBoyBankWithdraw(Player p, BoyBankWithdraw m)
    {
        var c = p.Character;
        if (BoyBankCheck(p, m.BankerId) is not { } b) return;
        if (m.Slot < 0 || m.Slot >= b.Slots.Length) { BoyBankFail(p, BoyBankErrorCodes.InvalidSlot); return; }
        var rank = b.RankOf(c);
        if (!BoyRules.BankTabAllowed(rank, m.Slot / Boy.TabSlots)) { BoyBankFail(p, BoyBankErrorCodes.NoPermission); return; }
        if (b.Slots[m.Slot] is not { } s) { BoyBankFail(p, BoyBankErrorCodes.EmptySlot); return; }
        if (Left(c, rank).Withdraws == 0) { BoyBankFail(p, BoyBankErrorCodes.DailyLimit); return; }
        int q = m.Quantity <= 0 || m.Quantity >= s.Quantity ? s.Quantity : m.Quantity;
        if (IntoBag(c, b.Slots, ItemContainer.BoyBank, m.Slot, m.BagSlot, q) is not { } changed)
        { BoyBankFail(p, m.BagSlot < 0 ? BoyBankErrorCodes.BagFull : BoyBankErrorCodes.SlotOccupied); return; }
        c.BoyBankToday = c.BoyBankToday with { Withdraws = c.BoyBankToday.Withdraws + 1 };
        BoyLog(b, p, BoyBankAction.Withdraw, s.TemplateId, q, 0);
        SendSlots(p, changed.Where(x => x.Container == ItemContainer.Bag));
        SendBoyBank(b, changed.Where(x => x.Container == ItemContainer.BoyBank));
    }

    void OnBoyBankMove(Player p, BoyBankMove m)
    {
        if (BoyBankCheck(p, m.BankerId) is not { } b) return;
        var rank = b.RankOf(p.Character);
        if (m.FromSlot < 0 || m.FromSlot >= b.Slots.Length || m.ToSlot < 0 || m.ToSlot >= b.Slots.Length || m.FromSlot == m.ToSlot)
        { BoyBankFail(p, BoyBankErrorCodes.InvalidSlot); return; }
        if (!BoyRules.BankTabAllowed(rank, m.FromSlot / Boy.TabSlots) || !BoyRules.BankTabAllowed(rank, m.ToSlot / Boy.TabSlots))
        { BoyBankFail(p, BoyBankErrorCodes.NoPermission); return; }
        if (b.Slots[m.FromSlot] is not { } s) { BoyBankFail(p, BoyBankErrorCodes.EmptySlot); return; }
        if (Target(b.Slots, m.ToSlot, s, s.Quantity, 0, b.Slots.Length) < 0)
        {
            var other = b.Slots[m.ToSlot]!.Value;
            b.Slots[m.ToSlot] = s with { Slot = m.ToSlot };
            b.Slots[m.FromSlot] = other with { Slot = m.FromSlot };
            SendBoyBank(b, new[] { b.Slots[m.FromSlot]!.Value, b.Slots[m.ToSlot]!.Value });
            return;
        }
        SendBoyBank(b, Shift(b.Slots, ItemContainer.BoyBank, m.FromSlot, b.Slots, ItemContainer.BoyBank, m.ToSlot, 0));
    }

    /// <summary>Gold in (Amount &gt; 0, no limit) or out (Amount &lt; 0, within the rank's daily gold).</summary>
    void OnBoyBankGold(Player p, BoyBankGold m)
    {
        var c = p.Character;
        if (BoyBankCheck(p, m.BankerId) is not { } b) return;
        if (m.Amount == 0) { BoyBankFail(p, BoyBankErrorCodes.InvalidQuantity); return; }
        if (m.Amount > 0)
        {
            if (c.Gold < m.Amount) { BoyBankFail(p, BoyBankErrorCodes.NoGold); return; }
            b.Gold += m.Amount;
            AddGold(p, -m.Amount, "boy_bank");
            BoyLog(b, p, BoyBankAction.GoldIn, "", 0, m.Amount);
        }
        else
        {
            long amount = -m.Amount;
            if (b.Gold < amount) { BoyBankFail(p, BoyBankErrorCodes.BankNoGold); return; }
            long left = Left(c, b.RankOf(c)).Gold;
            if (left >= 0 && left < amount) { BoyBankFail(p, BoyBankErrorCodes.DailyLimit); return; }
            b.Gold -= amount;
            c.BoyBankToday = c.BoyBankToday with { Gold = c.BoyBankToday.Gold + amount };
            AddGold(p, amount, "boy_bank");
            BoyLog(b, p, BoyBankAction.GoldOut, "", 0, amount);
        }
        SendBoyBank(b, Array.Empty<ItemSlotInfo>());
    }
}
