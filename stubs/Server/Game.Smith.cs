// Stand-in for the game's server: the smith (materials for akçe, item upgrades by the catalog's rules),
// the San Ağası's shop (priced in San) and its cape dyes, and how worn gear looks to others.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public sealed partial class Player
{
    /// <summary>The look the zone was last told (null until the player entered a zone).</summary>
    public GearLook? SentLook { get; set; }
}

public sealed partial class Game
{
    partial void RegisterSmith()
    {
        // The smith sells materials and opens the smith window; the San Ağası sells for San. Opening,
        // buying and selling follow the merchants' rules (Game.Items.cs).
        Sells(npc => IsSmith(npc) ? new ShopStock(Content.SmithStock, ShopCurrency.Akce, Smith: true)
            : IsSanAgasi(npc) ? new ShopStock(Content.SanStock, ShopCurrency.San)
            : null);
        // First in line: it answers only upgrades and cosmetic items, which the item rules would refuse.
        _handlers.Insert(0, OnSmithMessage);
        // Worn gear is what others see: a newcomer learns everyone's look and everyone learns its look;
        // after that, a player's look goes out whenever its equipment changes (equip, unequip, trade...).
        OnEnterZone(p =>
        {
            foreach (var o in p.Zone.Players)
                if (o != p && o.SentLook is { } look) Send(p, new EntityAppearance(o.Id, look));
            SendLook(p);
        });
        OnTick(_ =>
        {
            foreach (var p in AllPlayers)
                if (p.SentLook is { } sent && sent != LookOf(p.Character)) SendLook(p);
        });
    }

    void SendLook(Player p)
    {
        p.SentLook = LookOf(p.Character);
        Broadcast(p.Zone, new EntityAppearance(p.Id, p.SentLook));
    }

    /// <summary>The worn pieces as catalog positions (1-based; 0 = nothing), as the client reads a look.</summary>
    public static GearLook LookOf(Character c)
    {
        ushort At(EquipSlot s) => c.Equipment[(int)s] is { } e ? (ushort)(Array.FindIndex(Content.Items, t => t.Id == e.TemplateId) + 1) : (ushort)0;
        return new GearLook(At(EquipSlot.Head), At(EquipSlot.Body), At(EquipSlot.Hands), At(EquipSlot.Feet),
            At(EquipSlot.Weapon), At(EquipSlot.Offhand), 0);
    }

    static bool IsSmith(Entity e) => e is Npc && e.Kind == EntityKind.Npc && e.TemplateId.StartsWith("demirci_", StringComparison.Ordinal);
    static bool IsSanAgasi(Entity e) => e is Npc && e.Kind == EntityKind.Npc && e.TemplateId.StartsWith("san_agasi_", StringComparison.Ordinal);

    bool OnSmithMessage(Player p, IMessage msg)
    {
        switch (msg)
        {
            case UpgradeItem up:
                Upgrade(p, up);
                return true;
            case UseItem use when use.BagSlot >= 0 && use.BagSlot < Character.BagSize
                                  && Content.Item(p.Character.Bag[use.BagSlot]?.TemplateId) is { Cosmetic: { } cosmetic }:
                UseCosmetic(p, use.BagSlot, cosmetic);
                return true;
        }
        return false;
    }

    /// <summary>One try at the next level: the level's gold and materials go either way; a failure
    /// keeps the level, or drops it by one where the rules say so.</summary>
    void Upgrade(Player p, UpgradeItem up)
    {
        var c = p.Character;
        var rules = Content.Catalog.Upgrades!;
        var items = up.Container switch { ItemContainer.Bag => c.Bag, ItemContainer.Equipment => c.Equipment, _ => null };
        var smith = p.Zone.Find(up.SmithId);
        ItemSlotInfo item = default;
        string? error = smith == null || !IsSmith(smith) ? ItemErrorCodes.NotSmith
            : p.DistanceTo(smith) > ShopRange ? ItemErrorCodes.TooFar
            : p.Dead ? ItemErrorCodes.Dead
            : items == null || up.Slot < 0 || up.Slot >= items.Length ? ItemErrorCodes.InvalidSlot
            : items[up.Slot] is not { } found || found.ItemId != up.ItemId ? ItemErrorCodes.ItemChanged
            : null;
        if (error == null) item = items![up.Slot]!.Value;
        var template = Content.Item(item.TemplateId);
        var level = error == null && item.Upgrade < rules.Levels.Length ? rules.Levels[item.Upgrade] : null;
        long cost = level != null ? Formulas.UpgradeGoldCost(level.Gold, level.GoldPerItemLevel, template!.LevelReq) : 0;
        error ??= template is not { Type: ItemType.Weapon or ItemType.Armor } ? ItemErrorCodes.NotUpgradable
            : level == null ? ItemErrorCodes.MaxUpgrade
            : c.Gold < cost ? ItemErrorCodes.NoGold
            : level.Materials.Any(m => c.Count(m.TemplateId) < m.Count) ? ItemErrorCodes.NoMaterials
            : ItemGuard(p, up.Container == ItemContainer.Bag ? up.Slot : -1);
        if (error != null) { Send(p, new ItemError(error)); return; }

        var changed = level!.Materials.SelectMany(m => c.Take(m.TemplateId, m.Count)!).ToList();
        AddGold(p, -cost, "upgrade");
        var outcome = Random.Shared.NextSingle() < level.Chance ? UpgradeOutcome.Success
            : level.DowngradeOnFail && item.Upgrade > 0 ? UpgradeOutcome.Downgraded
            : UpgradeOutcome.Failed;
        int to = item.Upgrade + outcome switch { UpgradeOutcome.Success => 1, UpgradeOutcome.Downgraded => -1, _ => 0 };
        items![up.Slot] = item with { Upgrade = to };
        changed.Add(items[up.Slot]!.Value);
        SendSlots(p, changed);
        if (up.Container == ItemContainer.Equipment) Send(p, p.Stats());
        Send(p, new UpgradeResult(item.ItemId, item.TemplateId, up.Container, up.Slot, item.Upgrade, to, outcome, level.Chance));
    }

    /// <summary>A cape dye or a title scroll: used up, it changes what the player shows to everyone.</summary>
    void UseCosmetic(Player p, int slot, CosmeticInfo cosmetic)
    {
        var c = p.Character;
        if ((p.Dead ? ItemErrorCodes.Dead : ItemGuard(p, slot)) is { } error) { Send(p, new ItemError(error)); return; }
        string templateId = c.Bag[slot]!.Value.TemplateId;
        if (cosmetic.Cape != null) c.Cape = cosmetic.Cape;
        if (cosmetic.Title != null) c.Title = cosmetic.Title;
        SendSlots(p, new[] { c.TakeFromSlot(slot, 1) });
        Send(p, new ItemUsed(templateId, 0));
        Send(p, c.Inventory());
        Broadcast(p.Zone, new EntityCosmetic(p.Id, c.Cape!, c.Title!));
    }
}
