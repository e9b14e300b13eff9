using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// The client mirror of the player's inventory + equipment. Reconstructed from the server's
/// InventoryFull on connect and a stream of InventoryChanged deltas after. Index = slot;
/// null = empty slot.
/// </summary>
public sealed class ItemState
{
    public const int BagSlots = 54, EquipSlots = 11, PouchSlots = 2, BankMaxSlots = 40;
    public int BagCapacity { get; set; } = 30;
    /// <summary>Slot count of the bank window currently mirrored.</summary>
    public int BankCapacity { get; private set; } = ItemState.BankMaxSlots;

    public Dictionary<string, ItemTemplateInfo> Catalog { get; } = new();
    public ItemSlotInfo?[] Bag { get; } = new ItemSlotInfo?[BagSlots];
    public ItemSlotInfo?[] Equipment { get; } = new ItemSlotInfo?[EquipSlots];
    public ItemSlotInfo?[] Pouches { get; } = new ItemSlotInfo?[PouchSlots];
    public ItemSlotInfo?[] Bank { get; } = new ItemSlotInfo?[BankMaxSlots];
    public bool Loaded { get; private set; }

    public long Gold { get; set; }

    public long San { get; set; }

    /// <summary>The worn cape, null when there is none.</summary>
    public string? Cape { get; set; }
    /// <summary>The worn title, null when there is none.</summary>
    public string? Title { get; set; }

    /// <summary>The time each consumable template is next usable, compared against the caller's clock.</summary>
    public Dictionary<string, double> CooldownUntil { get; } = new();

    /// <summary>Every item id the client already knows of; a stack whose id is not in here yet counts as newly
    /// arrived. Bank slices are added too, so opening the bank never marks anything fresh.</summary>
    private readonly HashSet<Guid> _known = new();
    /// <summary>Item ids newly looted into the bag and not yet marked seen — drives the inventory panel's
    /// "fresh" badge. Cleared by <see cref="MarkAllSeen"/> and by a full inventory re-sync.</summary>
    private readonly HashSet<Guid> _fresh = new();

    /// <summary>Client-side catalog lookup by template id; null when unknown.</summary>
    public ItemTemplateInfo? Template(string id) =>
        id != null && Catalog.TryGetValue(id, out var t) ? t : null;

    public void SetCatalog(ItemCatalog c)
    {
        // Replaces the catalog wholesale; templates missing from the new one resolve to null via
        // Template.
        Catalog.Clear();
        foreach (var t in c.Items)
            Catalog[t.Id] = t;
        Upgrades = c.Upgrades;
    }

    public UpgradeRulesInfo? Upgrades { get; private set; }

    public void SetFull(InventoryFull f)
    {
        // Bank is left untouched: it mirrors a separate slice set only by SetBank.
        System.Array.Clear(Bag);
        System.Array.Clear(Equipment);
        System.Array.Clear(Pouches);
        Apply(f.Bag);
        Apply(f.Equipment);
        var pouches = f.Pouches;
        if (pouches != null) Apply(pouches);
        BagCapacity = f.BagCapacity;
        // Clearing _known before re-priming means ids seen only in the bank before the re-sync
        // count as new again unless the bank is re-sent.
        _known.Clear();
        _fresh.Clear();
        // Pouches are not primed here, but Apply above already added their ids to _known.
        foreach (var s in Bag.Concat(Equipment))
            if (s is { } o) _known.Add(o.ItemId);   // the opening inventory isn't "new" — only later looting is
        Gold = f.Gold;
        San = f.San;
        Cape = f.Cape;
        Title = f.Title;
        Loaded = true;
    }

    /// <summary>The mirrored stack in a slot (any container, by the wire byte meaning), or null when empty/out of range.</summary>
    public ItemSlotInfo? At(ItemContainer c, int slot)
    {
        var arr = Array(c);
        return arr != null && slot >= 0 && slot < arr.Length ? arr[slot] : null;
    }

    /// <summary>Total quantity of a template across the whole bag (equipment excluded).</summary>
    public int BagCount(string templateId)
        => Bag.Where(s => s?.TemplateId == templateId).Sum(s => s!.Value.Quantity);

    public void Apply(System.Collections.Generic.IEnumerable<ItemSlotInfo> slots)
    {
        foreach (var s in slots)
        {
            var arr = Array(s.Container);
            // Slots out of range for their container, or an unknown container, are dropped
            // silently rather than throwing.
            if (arr != null && s.Slot >= 0 && s.Slot < arr.Length)
            {
                // A zero or negative quantity empties the slot; deltas use that to signal removal.
                arr[s.Slot] = s.Quantity > 0 ? s : null;
                // A stack the player hasn't seen before → fresh. Only after Loaded, so the opening inventory
                // never flags; only items newly arriving in the bag do.
                if (s.Quantity > 0 && s.ItemId != Guid.Empty && _known.Add(s.ItemId) && Loaded
                    && s.Container == ItemContainer.Bag)
                    _fresh.Add(s.ItemId);
            }
        }
    }

    private ItemSlotInfo?[]? Array(ItemContainer c) => c switch
    {
        ItemContainer.Bag => Bag,
        ItemContainer.Equipment => Equipment,
        ItemContainer.Pouch => Pouches,
        ItemContainer.Bank => Bank,
        _ => null,
    };

    /// <summary>Fill the mirrored bank window (the server sends a slice, not the whole vault). Clears first,
    /// so opening another stack swaps the contents.</summary>
    public void SetBank(int capacity, ItemSlotInfo[] slots)
    {
        System.Array.Clear(Bank);
        // Clamped to the fixed array size; a larger capacity from the server shows only the first
        // BankMaxSlots slots.
        BankCapacity = Math.Clamp(capacity, 0, Bank.Length);
        // Prime the known set from the already-shown bank slices so re-sending a bank stack never flags "fresh".
        foreach (var s in slots)
            if (s.Quantity > 0) _known.Add(s.ItemId);
        Apply(slots);
    }

    /// <summary>Whether this stack was newly looted and not yet seen (drives the fresh badge).</summary>
    public bool IsFresh(ItemSlotInfo? s) => s is { } o && _fresh.Contains(o.ItemId);

    /// <summary>Mark a stack seen. True when it was fresh — so the caller can update just that
    /// slot's badge instead of rebuilding the whole grid.</summary>
    public bool MarkSeen(ItemSlotInfo? s) => s is { } o && _fresh.Remove(o.ItemId);

    /// <summary>Clear every remaining fresh mark.</summary>
    public void MarkAllSeen() => _fresh.Clear();

    /// <summary>How many fresh items remain (to show the badge only while un-reviewed loot is left).</summary>
    public int FreshCount => _fresh.Count;

    private static int TypeOrder(ItemType t) => t switch
    {
        ItemType.Weapon => 0, ItemType.Armor => 1, ItemType.Mount => 2, ItemType.Consumable => 3,
        ItemType.Material => 5, ItemType.Quest => 6, _ => 7,
    };

    /// <summary>Inventory sort order: the primary key; ties fall back to type, rarity, level, name and upgrade.</summary>
    public enum SortMode { Type, Rarity, Level }

    /// <summary>
    /// What sorting the bag would do: the (from,to) swaps to send, in order, so that replaying them
    /// lands the sorted layout.
    /// </summary>
    public System.Collections.Generic.List<(int from, int to)> SortPlan(SortMode mode)
    {
        // Works on a clone so planning never mutates the live mirror; the server performs the
        // swaps and sends deltas back.
        var cur = (ItemSlotInfo?[])Bag.Clone();
        // The OrderBy key depends on mode. The ThenBy chain makes the order total, ending at
        // ItemId, so equal keys always give the same plan. Names compare with Turkish culture
        // rules.
        var keyed = Enumerable.Range(0, cur.Length)
            .Where(i => cur[i] != null)
            .Select(i => (stack: cur[i]!.Value, tmpl: Template(cur[i]!.Value.TemplateId)))
            .OrderBy(x => mode switch
            {
                SortMode.Rarity => -(int)(x.tmpl?.Rarity ?? ItemRarity.Common),  // rarest first
                SortMode.Level => -(x.tmpl?.LevelReq ?? 0),                      // highest level first
                _ => TypeOrder(x.tmpl?.Type ?? ItemType.Junk),
            })
            .ThenBy(x => TypeOrder(x.tmpl?.Type ?? ItemType.Junk))               // tie: by type
            .ThenByDescending(x => (int)(x.tmpl?.Rarity ?? ItemRarity.Common))   // tie: rarer
            .ThenByDescending(x => x.tmpl?.LevelReq ?? 0)                        // tie: higher level
            .ThenBy(x => x.tmpl?.Name ?? x.stack.TemplateId, StringComparer.Create(new CultureInfo("tr-TR"), false))
            .ThenByDescending(x => x.stack.Upgrade)
            .ThenBy(x => x.stack.ItemId)                                   // a total order
            .Select(x => x.stack.ItemId)
            .ToList();
        var plan = new System.Collections.Generic.List<(int, int)>();
        // Walks target slots in sorted order and swaps the wanted stack into place, updating the
        // copy so later FindIndex calls see the moved layout. Each swap fixes one slot for good,
        // so the plan has at most one swap per occupied slot. Keys are item ids, so duplicate
        // templates still resolve to one distinct stack each.
        for (var target = 0; target < keyed.Count; target++)
        {
            if (cur[target]?.ItemId == keyed[target]) continue;
            var from = System.Array.FindIndex(cur, x => x?.ItemId == keyed[target]);
            // Cannot happen while ids are unique in the bag; two stacks sharing an id (e.g.
            // Guid.Empty) would leave the plan short rather than loop.
            if (from < 0) continue;
            plan.Add((from, target));
            (cur[target], cur[from]) = (cur[from], cur[target]);
        }
        return plan;
    }

    /// <summary>The worn stack this template would replace (rings share slots 8/9); null when nothing would be.</summary>
    public ItemSlotInfo? EquippedFor(ItemTemplateInfo t)
    {
        if (t.Slot == EquipSlot.None) return null;
        // Rings share slots 8 and 9: a free ring slot replaces nothing,
        // with both worn the left one is shown.
        if (t.Slot is EquipSlot.Ring1 or EquipSlot.Ring2)
            return Equipment[(int)EquipSlot.Ring1] is not null && Equipment[(int)EquipSlot.Ring2] is not null
                ? Equipment[(int)EquipSlot.Ring1]
                : null;
        // Relies on EquipSlot values matching equipment array indices; a value of EquipSlots or
        // more would throw.
        return Equipment[(int)t.Slot];
    }

    /// <summary>
    /// "+5 saldırı, +4 zırh" style deltas for an item against what is currently worn there.
    /// Empty list when nothing changes.
    /// </summary>
    public static System.Collections.Generic.List<(string text, bool good)> StatDeltas(
        ItemStatsInfo now, ItemStatsInfo? equipped)
    {
        // With nothing worn every stat compares against zero, so all non-zero stats show as gains.
        var e = equipped ?? new ItemStatsInfo(0, 0, 0, 0, 0, 0, 0);
        var list = new System.Collections.Generic.List<(string, bool)>();
        void flat(float a, float b, string what, bool percent = false)
        {
            var d = a - b;
            // Ignores float noise below 0.0001 so equal stats produce no line.
            if (Math.Abs(d) < 0.0001f) return;
            // Crit is a fraction: 0.05 − 0.02 prints as "%3". Flat stats round to whole numbers,
            // so a 0.4 gain prints "+0".
            var val = percent ? $"%{Math.Abs(d) * 100:0.#}" : $"{Math.Abs(d):0}";
            list.Add(((d > 0 ? "+" : "−") + val + " " + what, d > 0));
        }
        flat(now.Attack, e.Attack, "saldırı");
        flat(now.Armor, e.Armor, "zırh");
        flat(now.Hp, e.Hp, "can");
        flat(now.Mp, e.Mp, "mana");
        flat(now.Crit, e.Crit, "kritik", percent: true);
        flat(now.Resilience, e.Resilience, "dayanç");
        // Attack speed is an interval, so lower is better and counts as good. Skipped when either
        // side is zero, so an empty slot gives no speed line.
        if (now.AttackSpeed > 0 && e.AttackSpeed > 0 && Math.Abs(now.AttackSpeed - e.AttackSpeed) > 0.001f)
            list.Add(((now.AttackSpeed < e.AttackSpeed ? "−" : "+") + Math.Abs(now.AttackSpeed - e.AttackSpeed).ToString("0.0") + " sn vuruş aralığı", now.AttackSpeed < e.AttackSpeed));
        return list;
    }

    /// <summary>How many of a template the player has in bag + equipment (for consumables; gear rarely stacks).</summary>
    public int Count(string templateId)
        => Bag.Concat(Equipment).Where(s => s?.TemplateId == templateId).Sum(s => s!.Value.Quantity);

    /// <summary>Total quantity of everything in the bag.</summary>
    public int BagItemCount => Bag.Where(s => s != null).Sum(s => s!.Value.Quantity);

    /// <summary>The first bag slot holding a potion that restores hp (or mp) and is not on its cooldown.
    /// -1 when there is none.</summary>
    public int QuickPotionSlot(bool hp, double now)
    {
        for (var i = 0; i < Bag.Length; i++)
        {
            if (Bag[i] is not { } s) continue;
            var t = Template(s.TemplateId);
            if (t?.Use is not { } u || (hp ? u.Hp : u.Mp) <= 0) continue;
            // Cooldowns are per template, so every stack of the same potion shares one timer.
            if (CooldownUntil.TryGetValue(t.Id, out var until) && now < until) continue;
            return i;
        }
        return -1;
    }

    /// <summary>
    /// A template id to show as THE hp (hp=true) or mp (hp=false) potion. Prefers a bag potion whose
    /// MAIN stat is that need (a big health potion that also restores mana is still "the hp potion"),
    /// falling back to any potion that has the stat. Null when the bag has none.
    /// </summary>
    public ItemTemplateInfo? PotionTemplate(bool hp)
    {
        foreach (var s in Bag)
        {
            if (s is not { } sl || Template(sl.TemplateId)?.Use is not { } u) continue;
            var actual = hp ? u.Hp : u.Mp;
            var other = hp ? u.Mp : u.Hp;
            // For hp, a tie with mana still counts as the hp potion; for mp the mana must be
            // strictly larger. A potion restoring equal hp and mp is thus only the hp potion on
            // the first pass.
            if (actual > 0 && (hp ? actual >= other : actual > other)) return Template(sl.TemplateId);   // main-stat match
        }
        // Second pass runs only when no potion has the need as its main stat, so any potion with a
        // non-zero amount is accepted.
        foreach (var s in Bag)
        {
            if (s is not { } sl || Template(sl.TemplateId)?.Use is not { } u) continue;
            if ((hp ? u.Hp : u.Mp) > 0) return Template(sl.TemplateId);          // any with that stat
        }
        return null;
    }

    public static Godot.Color RarityColor(ItemRarity r) => r switch
    {
        ItemRarity.Good => new Godot.Color("4fc25a"),
        ItemRarity.Rare => new Godot.Color("4a8fe8"),
        ItemRarity.Epic => new Godot.Color("b45cf0"),
        _ => new Godot.Color("a8a8a0"),   // Common
    };

    /// <summary>The template's tile colour, grey when it doesn't parse.</summary>
    public static Godot.Color IconColor(ItemTemplateInfo t) =>
        Godot.Color.FromString(t.Color, new Godot.Color("888888"));

    /// <summary>The +N colour: dull under +3, gold at +3 and +4, orange from +5.</summary>
    public static Godot.Color UpgradeColor(int level) =>
        level >= 5 ? new Godot.Color("ff9a3c") : level >= 3 ? new Godot.Color("ffd36b") : new Godot.Color("e8e2c8");

    /// <summary>An item's stat block with its upgrade level applied (the shared UpgradedStat rule);
    /// attack speed stays as it is.</summary>
    public static ItemStatsInfo UpgradedStats(ItemTemplateInfo t, int upgrade, UpgradeRulesInfo? rules)
    {
        float per = rules?.StatPercentPerLevel ?? 0f;
        var s = t.Stats;
        // Returning the template block unchanged makes compare lines see equal values and draw no
        // arrow.
        if (upgrade <= 0 || per <= 0) return s;   // equals the template → no diff is drawn
        return new ItemStatsInfo(
            Evvelia.Shared.Formulas.UpgradedStat(s.Attack, upgrade, per),
            Evvelia.Shared.Formulas.UpgradedStat(s.Armor, upgrade, per),
            Evvelia.Shared.Formulas.UpgradedStat(s.Hp, upgrade, per),
            Evvelia.Shared.Formulas.UpgradedStat(s.Mp, upgrade, per),
            Evvelia.Shared.Formulas.UpgradedStat(s.Crit, upgrade, per),
            s.AttackSpeed,
            Evvelia.Shared.Formulas.UpgradedStat(s.Resilience, upgrade, per));
    }

    /// <summary>The stat lines an item shows, plus "now → next" where a compare stat block is given
    /// and differs.</summary>
    public static System.Collections.Generic.List<string> StatLines(ItemStatsInfo s, ItemStatsInfo? compare = null)
    {
        string I(float v) => $"+{v:0}";
        var lines = new System.Collections.Generic.List<string>();
        void L(float now, float? next, string what, System.Func<float, string>? fmt = null)
        {
            // A stat shows if either current or compared value is positive, so a stat that drops
            // to zero still shows as "now → +0".
            if (now <= 0 && (next ?? 0) <= 0) return;
            fmt ??= I;
            // The arrow appears only when compared values differ by more than 1e-5. Tooltip relies
            // on the "→" to pick out growing stats.
            lines.Add(next is float n && Math.Abs(n - now) > 1e-5f
                ? $"{fmt(now)} → {fmt(n)} {what}"   // a changing stat shows now → next
                : $"{fmt(now)} {what}");
        }
        L(s.Attack, compare?.Attack, "saldırı");
        L(s.Armor, compare?.Armor, "zırh");
        L(s.Hp, compare?.Hp, "can");
        L(s.Mp, compare?.Mp, "mana");
        L(s.Crit, compare?.Crit, "kritik", v => $"+%{v * 100:0.#}");
        L(s.Resilience, compare?.Resilience, "dayanç (PvP)");
        return lines;
    }

    /// <summary>An item's tooltip: name, upgraded stats, the smith's odds for the next level when the smith is
    /// open, use effects, requirements, sell price and the right-click hint.</summary>
    public static string Tooltip(ItemTemplateInfo t, int quantity, bool shopOpen = false, bool actionHint = true,
        int upgrade = 0, Evvelia.Shared.Protocol.UpgradeRulesInfo? rules = null, bool smithOpen = false)
    {
        var lines = new System.Collections.Generic.List<string>
        {
            quantity > 1 ? $"{t.Name} ×{quantity}" : Texts.ItemName(t, upgrade),   // the worn +N — the same name everywhere
            ItemTooltip.TypeLine(t),
        };
        var now = UpgradedStats(t, upgrade, rules);   // the upgraded numbers — no hypothetical bump
        lines.AddRange(StatLines(now));
        if (now.AttackSpeed > 0) lines.Add($"Vuruş aralığı {now.AttackSpeed:0.0} sn");
        if (t.MountSpeed > 0) lines.Add(Texts.MountSpeedLine(t.MountSpeed));   // a mount's own line
        // The upgrade odds while the smith is open, and what the next level adds.
        if (smithOpen && (t.Type == ItemType.Weapon || t.Type == ItemType.Armor) && rules?.Levels is { Length: > 0 } lv)
        {
            // lv[upgrade] holds the odds for reaching upgrade+1, so lv.Length levels means upgrade
            // lv.Length is the cap. E.g. with 5 rows, +5 shows the max line.
            if (upgrade >= lv.Length)
                lines.Add($"Demirci: en yüksek seviye (+{upgrade})");
            else
            {
                var row = lv[upgrade];
                var next = UpgradedStats(t, upgrade + 1, rules);
                var diff = StatLines(now, next).Where(l => l.Contains('→')).ToList();   // only what grows
                // Chance is a fraction: 0.35 prints as "%35".
                lines.Add($"Demirci: +{upgrade + 1} %{row.Chance * 100f:0}"
                    + (diff.Count > 0 ? " (" + string.Join(", ", diff) + ")" : ""));
            }
        }
        if (t.Cosmetic is { } cosmetic)
            lines.Add(cosmetic.Cape != null
                ? "Kullan: pelerin rengini açar"
                : $"Kullan: \"{cosmetic.Title}\" unvanını açar");
        if (t.Use is { } use)
        {
            var what = string.Join(" ve ", new[] { use.Hp > 0 ? $"{use.Hp} can" : null, use.Mp > 0 ? $"{use.Mp} mana" : null }
                .Where(x => x != null));
            lines.Add(use.Duration > 0 ? $"Kullan: {use.Duration:0} sn'de {what}" : $"Kullan: hemen {what}");
            lines.Add($"Bekleme {use.Cooldown:0} sn");
        }
        if (t.Classes.Length > 0)
            lines.Add("Sınıf: " + string.Join(", ", t.Classes.Select(Texts.ClassName)));
        if (t.LevelReq > 1) lines.Add($"Seviye {t.LevelReq}");
        if (t.Description.Length > 0) lines.Add(t.Description);
        // The total is SellPrice × quantity, e.g. 12 akçe × 5 gives "hepsi 60". Zero or less
        // prints "Satılamaz".
        lines.Add(t.SellPrice > 0 ? $"Satış: {t.SellPrice} akçe" + (quantity > 1 ? $" (hepsi {t.SellPrice * quantity})" : "") : "Satılamaz");
        if (actionHint)
        {
            // Branch order sets priority: smith beats mount beats shop. So with the shop open, a
            // weapon still says "tak" only when the shop is closed, and a mount never says "sat".
            lines.Add(smithOpen && (t.Type == ItemType.Weapon || t.Type == ItemType.Armor) ? "Sağ tık: Demirci'ye koy"
                : t.Type == ItemType.Mount ? "Sağ tık: binek yuvasına tak · " + Keybinds.Label(GameAction.Mount) + ": bin / in"
                : shopOpen ? "Sağ tık: sat"
                : t.Type is ItemType.Weapon or ItemType.Armor ? "Sağ tık: tak"
                : t.Type is ItemType.Consumable ? "Sağ tık: kullan"
                : t.Type == ItemType.Material ? "Demirci yükseltmede kullanır" : "");
        }
        // Blank entries, like the empty hint for other types, are dropped here rather than at each
        // Add.
        return string.Join("\n", lines.Where(l => l.Length > 0));
    }
}
