/*
 * Tests the fight-and-items loop in three parts. A smoke run's SMOKE OK summary line must show
 * items, combat events, chat and kills. ItemState rules are checked against small hand-built
 * catalogs. The shop and bag windows are driven in a client tree against a GameServer. Gear,
 * Potion and In build templates and slot records with fixed values in the other fields, and State
 * wraps a catalog in an empty ItemState. Each rule test loads a full inventory with SetFull, then
 * applies partial updates with Apply.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Evvelia.Client;
using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Godot;

namespace Evvelia.Tests;

/// <summary>The core loop (fight, loot, shop, potion, equipment, chat) and the bag rules the client holds.</summary>
public class CombatTests
{
    [Fact]
    public void DefaultAutotest_FightsLootsShopsDrinksAndEquips_EndToEnd()
    {
        using var server = new GameServer();
        var output = Run.Smoke(server, "smoke_savas", "", 180);
        // Single throws unless exactly one output line starts with SMOKE OK.
        var summary = output.Split('\n').Single(l => l.StartsWith("SMOKE OK"));
        // Reads a name=digits field from the summary: in "kills=3 items=5", Field("kills") gives
        // 3. A missing field leaves the group empty, and int.Parse throws.
        int Field(string name) => int.Parse(Regex.Match(summary, $@"\b{name}=(\d+)").Groups[1].Value);
        Assert.True(Field("items") > 0, summary);
        Assert.True(Field("combat_events") > 0, summary);
        Assert.True(Field("chat") > 0, summary);
        Assert.True(Field("kills") > 0, summary);
        Assert.Contains("potion_used=True", summary);
        // Any value for equipped other than a leading dash passes.
        Assert.DoesNotContain("equipped=-", summary);
    }

    /// <summary>
    /// An armor template of level 1 with an empty class list, usable by every class; only the id
    /// and slot vary.
    /// </summary>
    static ItemTemplateInfo Gear(string id, EquipSlot slot) =>
        new(id, id, "", ItemType.Armor, slot, ItemRarity.Common, Array.Empty<CharacterClass>(), 1, default, 1, 10, 2, null, "");

    /// <summary>
    /// hp and mp become the first two ConsumableInfo fields. The quick-potion test below relies on
    /// a potion with hp 0 being skipped for health.
    /// </summary>
    static ItemTemplateInfo Potion(string id, int hp, int mp) =>
        new(id, id, "", ItemType.Consumable, EquipSlot.None, ItemRarity.Common, Array.Empty<CharacterClass>(), 1, default, 20, 15, 3,
            new ConsumableInfo(hp, mp, 0, 10), "");

    /// <summary>
    /// Each call gets a new Guid, so two slots with the same template are still different records.
    /// </summary>
    static ItemSlotInfo In(ItemContainer container, int slot, string template, int quantity = 1) =>
        new(container, slot, Guid.NewGuid(), template, quantity);

    static ItemState State(params ItemTemplateInfo[] catalog)
    {
        var s = new ItemState();
        s.SetCatalog(new ItemCatalog(catalog));
        return s;
    }

    [Fact]
    public void ItemState_ARingReplacesNothingWhileARingSlotIsFree_ThenTheFirstRing()
    {
        var ring = Gear("yuzuk", EquipSlot.Ring1);
        var helm = Gear("bork", EquipSlot.Head);
        var s = State(ring, helm);
        var left = In(ItemContainer.Equipment, (int)EquipSlot.Ring1, "yuzuk");
        var hat = In(ItemContainer.Equipment, (int)EquipSlot.Head, "bork");
        // The ring sits in Ring1 only, which leaves Ring2 free.
        s.SetFull(new InventoryFull(Array.Empty<ItemSlotInfo>(), new[] { left, hat }, 0));

        // With Ring2 free, EquippedFor gives null, since equipping another ring displaces nothing.
        // The Head slot is taken, so the hat comes back for the helm.
        Assert.Null(s.EquippedFor(ring));
        Assert.Equal(hat, s.EquippedFor(helm));

        // Once Ring2 is filled as well, the ring in Ring1 is the one that would be replaced.
        s.Apply(new[] { In(ItemContainer.Equipment, (int)EquipSlot.Ring2, "yuzuk") });
        Assert.Equal(left, s.EquippedFor(ring));
    }

    [Fact]
    public void ItemState_AnUpdateOfQuantityZeroEmptiesTheSlot_AndOnlyItemsArrivingLaterAreFresh()
    {
        var s = State(Potion("kimiz", 60, 0));
        var start = In(ItemContainer.Bag, 0, "kimiz", 3);
        s.SetFull(new InventoryFull(new[] { start }, Array.Empty<ItemSlotInfo>(), 50));
        // Items from the full load are never fresh.
        Assert.False(s.IsFresh(start));

        var looted = In(ItemContainer.Bag, 4, "kimiz", 2);
        // The with-copy at quantity 0 empties slot 0. The loot in slot 4 arrives after the full
        // load and is fresh. BagCount then sees only its 2.
        s.Apply(new[] { start with { Quantity = 0 }, looted });
        Assert.Null(s.Bag[0]);
        Assert.True(s.IsFresh(looted));
        Assert.Equal(2, s.BagCount("kimiz"));
    }

    [Fact]
    public void ItemState_QuickPotion_SkipsManaOnlyPotionsAndATemplateOnItsCooldown()
    {
        var s = State(Potion("ayran", 0, 50), Potion("kimiz", 60, 0), Potion("sut", 30, 0));
        s.SetFull(new InventoryFull(new[]
        {
            In(ItemContainer.Bag, 0, "ayran"), In(ItemContainer.Bag, 1, "kimiz"), In(ItemContainer.Bag, 2, "kimiz"), In(ItemContainer.Bag, 3, "sut"),
        }, Array.Empty<ItemSlotInfo>(), 0));

        // For health, ayran in slot 0 has hp 0 and is skipped, so the first kimiz in slot 1 is
        // chosen. For mana, ayran is chosen.
        Assert.Equal(1, s.QuickPotionSlot(hp: true, now: 100));
        Assert.Equal(0, s.QuickPotionSlot(hp: false, now: 100));
        // With kimiz on cooldown until 110, at now 100 both kimiz slots are skipped and sut in
        // slot 3 is chosen. At now 110 the cooldown counts as over, and slot 1 comes back.
        s.CooldownUntil["kimiz"] = 110;
        Assert.Equal(3, s.QuickPotionSlot(hp: true, now: 100));
        Assert.Equal(1, s.QuickPotionSlot(hp: true, now: 110));
    }
}

/// <summary>The shop and bag windows as a user drives them, in this process.</summary>
[Collection("client")]
public class CombatShopWindowTests
{
    [Fact]
    public void ItemsUi_RefusesGearOfAnotherClassOrAHigherLevel()
    {
        // The leading 3 in PlayerStats is the level that the checks below compare against: level 3
        // passes and level 4 is refused.
        var ui = new ItemsUi { Class = CharacterClass.Alp, State = new ItemState() };
        ui.SetStats(new PlayerStats(3, 0, 100, 100, 100, 100, 100, 10, 5, 0, 1, 2.5f, Array.Empty<SkillInfo>(),
            new int[5], new int[5], 0, 0, 0));
        ItemTemplateInfo Weapon(CharacterClass[] classes, int level) =>
            new("silah", "Silah", "", ItemType.Weapon, EquipSlot.Weapon, ItemRarity.Common, classes, level, default, 1, 10, 2, null, "");

        // Null means usable: the own class at the player's level, or an empty class list.
        Assert.Null(ui.UnusableReason(Weapon(new[] { CharacterClass.Alp }, 3)));
        Assert.Null(ui.UnusableReason(Weapon(Array.Empty<CharacterClass>(), 1)));
        // Another class gives the first letter of that class's name. A level above the player's
        // gives the unlock label for that level.
        Assert.Equal(Texts.ClassName(CharacterClass.Mergen)[..1], ui.UnusableReason(Weapon(new[] { CharacterClass.Mergen }, 1)));
        Assert.Equal(Texts.UnlockLabel(4), ui.UnusableReason(Weapon(new[] { CharacterClass.Alp }, 4)));
    }

    /// <summary>
    /// Calls _GuiInput directly with a left press, with no hit-testing involved.
    /// </summary>
    static void Click(Control row) => row._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });

    [Fact]
    public void Shop_ABoughtItemShowsInTheBagWithTheGoldPaid_AndAPurchaseBeyondTheGoldIsRefused()
    {
        using var server = new GameServer();
        new AuthApi(server.Url).RegisterAsync("tuccar_alan", "parola123").Wait();
        using var c = new ClientTree("--server " + server.Url);
        c.EnterWorld(server.Url, "tuccar_alan", "Alisveris", register: false);
        var world = (World)c.Tree.CurrentScene!;
        var ui = c.Find<ItemsUi>();
        // Waits for the inventory and at least one merchant avatar before anything else.
        c.Until(() => ui.State.Loaded && c.All().OfType<Avatar>().Any(a => a.Kind == EntityKind.Merchant), what: "inventory and merchants");

        // Walk up to the merchant the way a player without legs does: a GM teleport typed in chat.
        var me = c.Find<Avatar>(a => a.IsLocal);
        // Merchants with IsSmith, IsBanker or IsSanAgasi set are left out, and the nearest
        // remaining one is taken.
        var merchant = c.All().OfType<Avatar>().Where(a => a.Kind == EntityKind.Merchant && !a.IsSmith && !a.IsBanker && !a.IsSanAgasi)
            .OrderBy(a => a.Position.DistanceTo(me.Position)).First();
        var chat = c.Find<LineEdit>(l => l.PlaceholderText.StartsWith("Yazmak için Enter"));
        // Invariant formatting keeps a dot as the decimal separator whatever the culture. The
        // target lies 2 units back on X and 1 on Z, about 2.2 from the merchant, inside the 4
        // checked next.
        string line = FormattableString.Invariant($"/gm ışınla {merchant.Position.X - 2:0.0} {merchant.Position.Z + 1:0.0}");
        chat.EmitSignal(LineEdit.SignalName.TextSubmitted, line);
        c.Until(() => me.Position.DistanceTo(merchant.Position) < 4, what: "standing at the merchant");

        // The right click on the merchant (the stand-in engine has no physics picking to find it under the cursor).
        typeof(World).GetMethod("InteractMerchant", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(world, new object[] { merchant });
        c.Until(() => ui.ShopOpenNow, what: "shop window");

        var bag = c.Find<Control>(n => n.Name == "CantaPenceresi");
        Assert.True(bag.IsVisibleInTree());
        // Gold before buying, used to check that the bag window shows exactly the price deducted.
        long before = ui.State.Gold;
        var bork = ui.Shop.Items.Single(i => i.TemplateId == "kece_bork");
        Click(c.Find<ShopRow>(r => r.Name == "Satir_kece_bork"));
        bool ShowsBork() => c.All(bag).OfType<ItemSlotControl>().Any(s => s.IsBag && s.IsVisibleInTree() && s.Template?.Id == "kece_bork");
        // The gold label is found by its "Akçe" tooltip and compared as plain digits.
        bool ShowsGold(long gold) => c.All(bag).OfType<Label>().Any(l => l.TooltipText == "Akçe" && l.IsVisibleInTree() && l.Text == $"{gold}");
        c.Until(() => ShowsBork() && ShowsGold(before - bork.Price), what: "the bought item and the gold paid in the bag window");

        var kaftan = ui.Shop.Items.Single(i => i.TemplateId == "kece_kaftan");
        // The kaftan costs more than the gold left after the bork, so buying it must be refused.
        Assert.True(kaftan.Price > ui.State.Gold);
        Click(c.Find<ShopRow>(r => r.Name == "Satir_kece_kaftan"));
        // The refusal is shown in the client's own wording for no_gold. Gold and bag stay as they
        // were.
        c.Until(() => c.Shows(Texts.ItemError("no_gold")), what: "the refusal");
        Assert.True(ShowsGold(before - bork.Price));
        Assert.Equal(0, ui.State.BagCount("kece_kaftan"));
    }
}
