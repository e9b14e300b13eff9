// Stand-in for the game's server: items. Loot bags from kills, merchants (buy, sell, buy back), and the
// bag and equipment rules (equip, unequip, move, split, destroy, use) with ItemErrorCodes for a refusal.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

/// <summary>A kill's loot on the ground: the killer's alone for a while, then anyone's.</summary>
public sealed class LootBag : Entity
{
    public LootBag(Character owner, long gold, List<LootItemInfo> items, double publicAt, double expiresAt)
        : base("Ganimet", EntityKind.Loot, "ganimet")
    {
        Owner = owner; Gold = gold; Items = items; PublicAt = publicAt; ExpiresAt = expiresAt;
        Hp = MaxHp = 1;
    }

    public Character Owner { get; }
    public long Gold { get; set; }
    public List<LootItemInfo> Items { get; }
    public double PublicAt { get; }
    public double ExpiresAt { get; }
    public bool Empty => Gold == 0 && Items.Count == 0;

    public override EntityInfo Info() => base.Info() with
    {
        Rarity = (byte)Items.Select(i => Content.Item(i.TemplateId)?.Rarity ?? ItemRarity.Common).DefaultIfEmpty().Max(),
    };
}

/// <summary>What an NPC sells, in which currency; <c>Smith</c> opens the client's smith window.</summary>
public sealed record ShopStock(ShopItemInfo[] Items, ShopCurrency Currency = ShopCurrency.Akce, bool Smith = false);

/// <summary>Something the player sold, which it can buy back from that merchant for an hour.</summary>
public sealed record BuybackEntry(long MerchantId, Guid EntryId, ItemSlotInfo Item, long Price, double ExpiresAt);

public sealed partial class Character
{
    /// <summary>The last things sold, newest last.</summary>
    public List<BuybackEntry> Buyback { get; } = new();
}

public sealed partial class Player
{
    /// <summary>When each consumable template can be used again.</summary>
    public Dictionary<string, double> ItemReadyAt { get; } = new();
}

public sealed partial class Game
{
    const float LootRange = 6, ShopRange = 7;
    const double LootPrivateSeconds = 30, LootLifeSeconds = 90, BuybackSeconds = 3600;
    const int BuybackPerMerchant = 10;

    readonly List<Func<Npc, ShopStock?>> _stocks = new();
    readonly List<Func<Player, int, string?>> _itemGuards = new();

    /// <summary>Another group's shop: <paramref name="stock"/> answers for its NPCs (null for others).
    /// NpcInteract then opens it, and ShopBuy/ShopSell/ShopBuyback follow the same rules as here.</summary>
    public void Sells(Func<Npc, ShopStock?> stock) => _stocks.Add(stock);

    /// <summary>A refusal for bag changes, e.g. the trade group's "in_trade": (player, bag slot or -1) -> an
    /// ItemErrorCodes value, or null to allow.</summary>
    public void GuardItems(Func<Player, int, string?> guard) => _itemGuards.Add(guard);

    string? ItemGuard(Player p, int bagSlot) => _itemGuards.Select(g => g(p, bagSlot)).FirstOrDefault(e => e != null);

    /// <summary>The registered shops first, then every merchant's ordinary stock.</summary>
    public ShopStock? StockOf(Npc npc) =>
        _stocks.Select(s => s(npc)).FirstOrDefault(s => s != null)
        ?? (npc.Kind == EntityKind.Merchant ? new ShopStock(Content.MerchantStock) : null);

    /// <summary>Opens a shop window: ShopOpen, then this player's buyback list for the merchant.</summary>
    public void ShopOpen(Player p, Npc npc, ShopStock stock)
    {
        Send(p, new ShopOpen(npc.Id, npc.Name, stock.Items, stock.Currency, stock.Smith));
        SendBuyback(p, npc.Id);
    }

    partial void RegisterItems()
    {
        Handles(OnItemRequest);
        OnTick(_ =>
        {
            foreach (var zone in _zones.Values.ToArray())
                foreach (var bag in zone.Entities.OfType<LootBag>().Where(b => Now >= b.ExpiresAt).ToList())
                    zone.Remove(bag);
        });
    }

    bool OnItemRequest(Player p, IMessage msg)
    {
        switch (msg)
        {
            case LootOpen lo: OnLootOpen(p, lo.LootId); return true;
            case LootPickup lp: OnLootPickup(p, lp.LootId, lp.Index); return true;
            case NpcInteract ni when p.Zone.Find(ni.EntityId) is Npc npc && StockOf(npc) is { } stock:
                if (p.DistanceTo(npc) > ShopRange) Fail(p, ItemErrorCodes.TooFar);
                else ShopOpen(p, npc, stock);
                return true;
            case ShopBuy buy: return Shop(p, buy.MerchantId, (npc, stock) => OnShopBuy(p, npc, stock, buy));
            case ShopSell sell: return Shop(p, sell.MerchantId, (npc, stock) => OnShopSell(p, npc, stock, sell));
            case ShopBuyback bb: return Shop(p, bb.MerchantId, (npc, _) => OnShopBuyback(p, npc, bb.EntryId));
            case EquipItem eq: Equip(p, eq.BagSlot); return true;
            case UnequipItem un: Unequip(p, un.Slot, un.BagSlot); return true;
            case MoveItem mv: Move(p, mv.FromSlot, mv.ToSlot); return true;
            case SplitStack sp: Split(p, sp.FromSlot, sp.ToSlot, sp.Quantity); return true;
            case DestroyItem di: Destroy(p, di.BagSlot); return true;
            case UseItem use: Use(p, use.BagSlot); return true;
        }
        return false;
    }

    void Fail(Player p, string code) => Send(p, new ItemError(code));

    static bool InBag(int slot) => slot >= 0 && slot < Character.BagSize;

    // ---- loot ----

    void DropLoot(Player killer, Npc npc)
    {
        var table = Content.LootOf(npc);
        long gold = table.GoldMax > 0 ? Random.Shared.Next(table.GoldMin, table.GoldMax + 1) : 0;
        var items = new List<LootItemInfo>();
        foreach (var drop in table.Drops)
            if (Random.Shared.NextSingle() < drop.Chance)
                items.Add(new LootItemInfo(items.Count, drop.Item, Random.Shared.Next(drop.Min, drop.Max + 1)));
        if (gold == 0 && items.Count == 0) return;
        var bag = new LootBag(killer.Character, gold, items, Now + LootPrivateSeconds, Now + LootLifeSeconds);
        npc.Zone.Add(bag, npc.X + 0.6f, npc.Z + 0.6f, 0);
    }

    /// <summary>The bag the player may take from, or null after telling it why not.</summary>
    LootBag? Reachable(Player p, long lootId)
    {
        var bag = p.Zone.Find(lootId) as LootBag;
        string? error = bag == null ? ItemErrorCodes.NotFound
            : p.Dead ? ItemErrorCodes.Dead
            : p.DistanceTo(bag) > LootRange ? ItemErrorCodes.TooFar
            : bag.Owner != p.Character && Now < bag.PublicAt ? ItemErrorCodes.NotOwner
            : null;
        if (error != null) { Fail(p, error); return null; }
        return bag;
    }

    LootContents Contents(LootBag bag) => new(bag.Id, bag.Gold, bag.Items.ToArray(), (float)Math.Max(0, bag.PublicAt - Now));

    void OnLootOpen(Player p, long lootId)
    {
        if (Reachable(p, lootId) is { } bag) Send(p, Contents(bag));
    }

    /// <summary>One item (by its index) or all (-1); the gold comes with the first pickup. An empty bag leaves.</summary>
    void OnLootPickup(Player p, long lootId, int index)
    {
        if (Reachable(p, lootId) is not { } bag) return;
        var c = p.Character;
        var wanted = bag.Items.Where(i => index < 0 || i.Index == index).ToList();
        if (index >= 0 && wanted.Count == 0 && bag.Gold == 0) { Fail(p, ItemErrorCodes.NotFound); return; }
        var changed = new List<ItemSlotInfo>();
        foreach (var item in wanted)
        {
            if (c.Give(item.TemplateId, item.Quantity) is not { } slots) { Fail(p, ItemErrorCodes.BagFull); break; }
            changed.AddRange(slots);
            bag.Items.Remove(item);
        }
        SendSlots(p, changed);
        if (bag.Gold > 0)
        {
            long gold = bag.Gold;
            bag.Gold = 0;
            AddGold(p, gold, "loot");
        }
        if (bag.Empty) bag.Zone.Remove(bag);
        else Send(p, Contents(bag));
    }

    // ---- merchants ----

    /// <summary>Runs a shop request when the id is an NPC with a stock; an unknown id is refused, and an
    /// NPC without a stock is left to the other groups.</summary>
    bool Shop(Player p, long merchantId, Action<Npc, ShopStock> run)
    {
        var e = p.Zone.Find(merchantId);
        if (e is not Npc npc) { Fail(p, ItemErrorCodes.NotFound); return true; }
        if (StockOf(npc) is not { } stock) return false;
        if (p.DistanceTo(npc) > ShopRange) Fail(p, ItemErrorCodes.TooFar);
        else if (p.Dead) Fail(p, ItemErrorCodes.Dead);
        else run(npc, stock);
        return true;
    }

    void OnShopBuy(Player p, Npc npc, ShopStock stock, ShopBuy buy)
    {
        var c = p.Character;
        var offer = stock.Items.FirstOrDefault(i => i.TemplateId == buy.TemplateId);
        bool san = stock.Currency == ShopCurrency.San;
        long cost = offer.Price * Math.Max(0, buy.Quantity);
        string? error = offer.TemplateId == null || Content.Item(offer.TemplateId) == null ? ItemErrorCodes.NotSoldHere
            : buy.Quantity < 1 || buy.Quantity > 999 ? ItemErrorCodes.InvalidQuantity
            : san && npc.Side != Side.None && npc.Side != p.Side ? ItemErrorCodes.WrongSide
            : san && c.San < cost ? ItemErrorCodes.NoSan
            : !san && c.Gold < cost ? ItemErrorCodes.NoGold
            : ItemGuard(p, -1);
        if (error != null) { Fail(p, error); return; }
        if (c.Give(buy.TemplateId, buy.Quantity) is not { } changed) { Fail(p, ItemErrorCodes.BagFull); return; }
        SendSlots(p, changed);
        if (!san) { AddGold(p, -cost, "buy"); return; }
        c.San -= cost;
        Send(p, new SanUpdate(-cost, c.San, "buy"));
    }

    /// <summary>Sells a bag stack (or part of it, <c>Quantity</c> &gt; 0) for its sell price; it joins the
    /// buyback list.</summary>
    void OnShopSell(Player p, Npc npc, ShopStock stock, ShopSell sell)
    {
        var c = p.Character;
        var item = InBag(sell.BagSlot) ? c.Bag[sell.BagSlot] : null;
        var t = Content.Item(item?.TemplateId);
        string? error = !InBag(sell.BagSlot) ? ItemErrorCodes.InvalidSlot
            : item == null ? ItemErrorCodes.EmptySlot
            : stock.Currency == ShopCurrency.San || t == null || t.SellPrice <= 0 ? ItemErrorCodes.NotSellable
            : sell.Quantity < 0 || sell.Quantity > item.Value.Quantity ? ItemErrorCodes.InvalidQuantity
            : ItemGuard(p, sell.BagSlot);
        if (error != null) { Fail(p, error); return; }
        var sold = item!.Value;
        int quantity = sell.Quantity == 0 ? sold.Quantity : sell.Quantity;
        long price = t!.SellPrice * quantity;
        SendSlots(p, new[] { c.TakeFromSlot(sell.BagSlot, quantity) });
        AddGold(p, price, "sell");
        c.Buyback.Add(new BuybackEntry(npc.Id, Guid.NewGuid(), sold with { Quantity = quantity }, price, Now + BuybackSeconds));
        var mine = c.Buyback.Where(b => b.MerchantId == npc.Id).ToList();
        foreach (var old in mine.Take(Math.Max(0, mine.Count - BuybackPerMerchant))) c.Buyback.Remove(old);
        SendBuyback(p, npc.Id);
    }

    void OnShopBuyback(Player p, Npc npc, Guid entryId)
    {
        var c = p.Character;
        c.Buyback.RemoveAll(b => b.ExpiresAt <= Now);
        var entry = c.Buyback.FirstOrDefault(b => b.MerchantId == npc.Id && b.EntryId == entryId);
        string? error = entry == null ? ItemErrorCodes.NotFound
            : c.Gold < entry.Price ? ItemErrorCodes.NoGold
            : ItemGuard(p, -1);
        if (error != null) { Fail(p, error); return; }
        if (c.Give(entry!.Item.TemplateId, entry.Item.Quantity, entry.Item.Upgrade) is not { } changed) { Fail(p, ItemErrorCodes.BagFull); return; }
        c.Buyback.Remove(entry);
        SendSlots(p, changed);
        AddGold(p, -entry.Price, "buy");
        SendBuyback(p, npc.Id);
    }

    void SendBuyback(Player p, long merchantId)
    {
        var c = p.Character;
        c.Buyback.RemoveAll(b => b.ExpiresAt <= Now);
        Send(p, new BuybackList(merchantId, c.Buyback.Where(b => b.MerchantId == merchantId)
            .Select(b => new BuybackItemInfo(b.EntryId, b.Item.TemplateId, b.Item.Quantity, b.Item.Upgrade, b.Price, (float)(b.ExpiresAt - Now)))
            .Reverse().ToArray()));
    }

    // ---- bag and equipment ----

    /// <summary>Why this bag item can't be worn by the player (null = it can): the same rules as the
    /// client's ItemsUi.UnusableReason, plus "not gear at all".</summary>
    public static string? EquipError(Character c, ItemTemplateInfo? t) =>
        t == null || t.Slot == EquipSlot.None || (int)t.Slot >= c.Equipment.Length ? ItemErrorCodes.NotEquippable
        : t.Classes.Length > 0 && !t.Classes.Contains(c.Class) ? ItemErrorCodes.WrongClass
        : t.LevelReq > c.Level ? ItemErrorCodes.LevelTooLow
        : null;

    /// <summary>The equipment slot a piece goes to: its own, and for a ring the free one of the two
    /// (the first when both are worn) — ItemState.EquippedFor's rule.</summary>
    public static EquipSlot SlotFor(Character c, ItemTemplateInfo t) =>
        t.Slot is not (EquipSlot.Ring1 or EquipSlot.Ring2) ? t.Slot
        : c.Equipment[(int)EquipSlot.Ring1] != null && c.Equipment[(int)EquipSlot.Ring2] == null ? EquipSlot.Ring2
        : EquipSlot.Ring1;

    void Equip(Player p, int bagSlot)
    {
        var c = p.Character;
        var item = InBag(bagSlot) ? c.Bag[bagSlot] : null;
        var t = Content.Item(item?.TemplateId);
        string? error = !InBag(bagSlot) ? ItemErrorCodes.InvalidSlot
            : item == null ? ItemErrorCodes.EmptySlot
            : p.Dead ? ItemErrorCodes.Dead
            : EquipError(c, t) ?? ItemGuard(p, bagSlot);
        if (error != null) { Fail(p, error); return; }
        int slot = (int)SlotFor(c, t!);
        var worn = c.Equipment[slot];
        c.Equipment[slot] = item!.Value with { Container = ItemContainer.Equipment, Slot = slot };
        c.Bag[bagSlot] = worn is { } w ? w with { Container = ItemContainer.Bag, Slot = bagSlot } : null;
        SendSlots(p, new[] { c.Equipment[slot]!.Value, c.Bag[bagSlot] ?? Character.Emptied(ItemContainer.Bag, bagSlot) });
        Send(p, p.Stats());
    }

    /// <summary>Takes a piece off into the given bag slot (it must be empty), or the first free one (-1).</summary>
    void Unequip(Player p, EquipSlot slot, int bagSlot)
    {
        var c = p.Character;
        int to = bagSlot < 0 ? c.FreeSlot() : bagSlot;
        string? error = (int)slot <= 0 || (int)slot >= c.Equipment.Length ? ItemErrorCodes.InvalidSlot
            : c.Equipment[(int)slot] == null ? ItemErrorCodes.EmptySlot
            : p.Dead ? ItemErrorCodes.Dead
            : bagSlot >= 0 && !InBag(bagSlot) ? ItemErrorCodes.InvalidSlot
            : to < 0 ? ItemErrorCodes.BagFull
            : c.Bag[to] != null ? ItemErrorCodes.SlotOccupied
            : ItemGuard(p, to);
        if (error != null) { Fail(p, error); return; }
        c.Bag[to] = c.Equipment[(int)slot]!.Value with { Container = ItemContainer.Bag, Slot = to };
        c.Equipment[(int)slot] = null;
        SendSlots(p, new[] { Character.Emptied(ItemContainer.Equipment, (int)slot), c.Bag[to]!.Value });
        Send(p, p.Stats());
    }

    /// <summary>Moves a bag stack: onto the same item it stacks (up to the stack size), else the two swap.</summary>
    void Move(Player p, int from, int to)
    {
        var c = p.Character;
        string? error = !InBag(from) || !InBag(to) ? ItemErrorCodes.InvalidSlot
            : c.Bag[from] == null ? ItemErrorCodes.EmptySlot
            : ItemGuard(p, from) ?? ItemGuard(p, to);
        if (error != null) { Fail(p, error); return; }
        if (from == to) return;
        var a = c.Bag[from]!.Value;
        if (c.Bag[to] is { } b && Stacks(a, b) is int room and > 0)
        {
            int moved = Math.Min(room, a.Quantity);
            c.Bag[to] = b with { Quantity = b.Quantity + moved };
            c.Bag[from] = moved == a.Quantity ? null : a with { Quantity = a.Quantity - moved };
        }
        else
        {
            c.Bag[from] = c.Bag[to] is { } other ? other with { Slot = from } : null;
            c.Bag[to] = a with { Slot = to };
        }
        SendSlots(p, new[] { c.Bag[from] ?? Character.Emptied(ItemContainer.Bag, from), c.Bag[to]!.Value });
    }

    /// <summary>Room left on <paramref name="onto"/> for <paramref name="item"/>, or null when they don't stack.</summary>
    static int? Stacks(ItemSlotInfo item, ItemSlotInfo onto) =>
        item.TemplateId == onto.TemplateId && item.Upgrade == onto.Upgrade && Content.Item(item.TemplateId) is { MaxStack: > 1 } t
            ? t.MaxStack - onto.Quantity : null;

    /// <summary>Takes part of a stack to an empty slot (a new stack), or onto the same item with room.</summary>
    void Split(Player p, int from, int to, int quantity)
    {
        var c = p.Character;
        var a = InBag(from) ? c.Bag[from] : null;
        var b = InBag(to) ? c.Bag[to] : null;
        string? error = !InBag(from) || !InBag(to) || from == to ? ItemErrorCodes.InvalidSlot
            : a == null ? ItemErrorCodes.EmptySlot
            : quantity < 1 || quantity >= a.Value.Quantity ? ItemErrorCodes.InvalidQuantity
            : b != null && (Stacks(a.Value, b.Value) ?? 0) < quantity ? ItemErrorCodes.SlotOccupied
            : ItemGuard(p, from) ?? ItemGuard(p, to);
        if (error != null) { Fail(p, error); return; }
        c.Bag[from] = a!.Value with { Quantity = a.Value.Quantity - quantity };
        c.Bag[to] = b is { } onto ? onto with { Quantity = onto.Quantity + quantity }
            : a.Value with { Slot = to, ItemId = Guid.NewGuid(), Quantity = quantity };
        SendSlots(p, new[] { c.Bag[from]!.Value, c.Bag[to]!.Value });
    }

    void Destroy(Player p, int bagSlot)
    {
        var c = p.Character;
        string? error = !InBag(bagSlot) ? ItemErrorCodes.InvalidSlot
            : c.Bag[bagSlot] == null ? ItemErrorCodes.EmptySlot
            : ItemGuard(p, bagSlot);
        if (error != null) { Fail(p, error); return; }
        SendSlots(p, new[] { c.TakeFromSlot(bagSlot) });
    }

    /// <summary>Drinks a potion: its health at once, one used up, the template on its cooldown.</summary>
    void Use(Player p, int bagSlot)
    {
        var c = p.Character;
        var item = InBag(bagSlot) ? c.Bag[bagSlot] : null;
        var t = Content.Item(item?.TemplateId);
        string? error = !InBag(bagSlot) ? ItemErrorCodes.InvalidSlot
            : item == null ? ItemErrorCodes.EmptySlot
            : t?.Use == null ? ItemErrorCodes.NotUsable
            : p.Dead ? ItemErrorCodes.Dead
            : Now < p.ItemReadyAt.GetValueOrDefault(t.Id) - 0.3 ? ItemErrorCodes.Cooldown
            : ItemGuard(p, bagSlot);
        if (error != null) { Fail(p, error); return; }
        var use = t!.Use!;
        p.ItemReadyAt[t.Id] = Now + use.Cooldown;
        SendSlots(p, new[] { c.TakeFromSlot(bagSlot, 1) });
        Send(p, new ItemUsed(t.Id, use.Cooldown));
        if (use.Hp > 0) p.Hp = Math.Min(p.MaxHp, p.Hp + use.Hp);
        SendNear(p, p.Vitals());
    }
}
