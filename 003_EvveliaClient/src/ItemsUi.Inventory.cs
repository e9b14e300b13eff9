/*
 * Builds the inventory, character and loot windows of this canvas layer and drives the character
 * stat panel. Stat points are first staged locally in _pending: AddPending adds one, ClearPending
 * drops them, and ApplyPending sends them to the server. UpdateStatsText redraws every stat row
 * from the last server PlayerStats plus the staged points. _Ready builds every window before
 * registering it with WindowManager, because Header reads each window's child tree. Bag slots are
 * dimmed, not hidden, when they fail the chip filter or the search text.
 */
using System;
using System.Globalization;
using System.Linq;
using LiteNetLib;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Godot;

namespace Evvelia.Client;

public partial class ItemsUi : CanvasLayer
{
    private void UpdateStatsText()
    {
        // Nothing is touched while _freePoints is still null, so calls made before the stat
        // controls exist do nothing.
        if (_freePoints == null) return;
        RefreshIdentity();
        // bonus supplies the "(+n)" parts of the derived rows below; a gearPieces count of zero
        // switches the summary to the empty-gear text.
        ItemStatsInfo bonus = GearTotals(out int gearPieces);
        var gearLines = ItemState.StatLines(bonus);
        _gearSummary.Text = gearPieces == 0
            ? "Takılı eşya yok."
            : $"{gearPieces} eşya · ekipman puanı {EquipScore()}\n" + string.Join("\n", gearLines);

        PlayerStats s = _playerStats;
        // The gear summary is written even without server stats; only the stat rows wait for them.
        if (s == null) return;
        int pending = _pending.Sum();
        // left is the number of points still unstaged, e.g. 5 free with 2 staged shows "3 puan";
        // the label is empty when the server reports no free points.
        int left = s.FreePoints - pending;
        _freePoints.Text = s.FreePoints > 0 ? $"{left} puan" : "";
        _freePoints.TooltipText = "Her seviyede 3 puan. \"+\" ile dağıt, Uygula ile onayla.";
        // reduce is the share of a 100-damage hit that armor absorbs: if DamageAfterArmor returns
        // 70, reduce is 0.3 and the row shows %30.
        float reduce = 1f - Formulas.DamageAfterArmor(100f, s.Armor) / 100f;
        // At most five stats are drawn, never more than Stats holds, and the same index is used
        // for _pending, _statValues, _statNames and _statPlus.
        for (int i = 0; i < 5 && i < s.Stats.Length; i++)
        {
            // Allocated may be shorter than Stats; missing entries count as zero allocated points.
            int alloc = i < s.Allocated.Length ? s.Allocated[i] : 0;
            int pend = _pending[i];
            // With Stats 12 and 2 staged, the row shows "14 (+2)"; with none staged and 3
            // allocated it shows "12 (3)"; otherwise just "12".
            _statValues[i].Text = pend > 0 ? $"{s.Stats[i] + pend} (+{pend})"
                : alloc > 0 ? $"{s.Stats[i]} ({alloc})" : $"{s.Stats[i]}";
            _statValues[i].AddThemeColorOverride("font_color", pend > 0 ? new Color("ffd75e") : Colors.White);
            string statHint = Texts.StatHint((StatType)(byte)i, i == (int)MainStat);
            // The base value is the stat minus its allocated points, so 12 with 3 allocated reads
            // "taban 9 + dağıtılan 3".
            string detail = $"taban {s.Stats[i] - alloc} + dağıtılan {alloc}" +
                (pend > 0 ? $" + bekleyen {pend}" : "");
            _statValues[i].TooltipText = detail;
            _statNames[i].TooltipText = statHint + "\n" + detail;
            // The plus buttons stay visible while the server reports free points but are disabled
            // once every point is staged, so AddPending's own check is a second guard.
            _statPlus[i].Visible = s.FreePoints > 0;
            _statPlus[i].Disabled = left <= 0;
            _statPlus[i].TooltipText =
                $"{Texts.StatName((StatType)(byte)i)} +1: " + statHint;
        }
        _apply.Visible = _cancel.Visible = pending > 0;
        SetDerived("attack", $"{s.Attack}" + (bonus.Attack > 0 ? $"  (+{bonus.Attack:0})" : ""));
        SetDerived("crit", $"%{s.CritChance * 100f:0.#}");
        SetDerived("speed", $"{s.AttackSpeed:0.0} sn");
        SetDerived("range", $"{s.AttackRange:0.#} m");
        SetDerived("armor", $"{s.Armor}" + (bonus.Armor > 0 ? $"  (+{bonus.Armor:0})" : ""));
        SetDerived("reduce", $"%{reduce * 100f:0.#}", HudStyle.Good);
        SetDerived("hp", $"{s.MaxHp}" + (bonus.Hp > 0 ? $"  (+{bonus.Hp:0})" : ""));
        // Shows the raw gear resilience and its percentage from Formulas, or "0" when the gear
        // adds none.
        SetDerived("resil", bonus.Resilience > 0 ? $"{bonus.Resilience:0} · %{Formulas.ResilienceReductionPercent(bonus.Resilience):0.#}" : "0");
        SetDerived("mp", $"{s.MaxMp}" + (bonus.Mp > 0 ? $"  (+{bonus.Mp:0})" : ""));
        SetDerived("heal", $"+%{s.HealPercent:0.#}");
        // A reset needs a nearby merchant id and at least one allocated point; the button is
        // disabled otherwise.
        bool canReset = ShopMerchantId != 0;
        _resetStats.Text = $"Statları sıfırla ({s.ResetCost} akçe)";
        _resetStats.Disabled = s.Allocated.Sum() == 0 || !canReset;
        _resetStats.TooltipText = canReset ? "Dağıttığın bütün puanlar geri gelir." : "Bir tüccarın yanında sıfırlanabilir.";
    }

    /// <summary>
    /// Stages one point locally without sending anything; it is ignored when stats are unknown or
    /// every free point is already staged.
    /// </summary>
    private void AddPending(StatType stat)
    {
        PlayerStats s = _playerStats;
        if (s == null || s.FreePoints - _pending.Sum() <= 0) return;
        _pending[(int)stat]++;
        UpdateStatsText();
    }

    private void ClearPending()
    {
        Array.Clear(_pending);
        UpdateStatsText();
    }

    /// <summary>
    /// Sends one AllocateStat message per stat with its staged count over the reliable ordered
    /// channel. It then clears the stage, so the panel shows the old server values until new
    /// PlayerStats replace _playerStats.
    /// </summary>
    private void ApplyPending()
    {
        for (int i = 0; i < _pending.Length; i++)
            if (_pending[i] > 0)
                Net.I.Send(new AllocateStat((StatType)i, _pending[i]), DeliveryMethod.ReliableOrdered);
        Array.Clear(_pending);
        UpdateStatsText();
    }

    /// <summary>One stat point immediately.</summary>
    public void AllocateStat(StatType stat)
    {
        // Bypasses the staging and sends a single point at once, raising Notice with the no-points
        // text when the FreePoints property is zero or below.
        if (FreePoints <= 0) { Notice?.Invoke(Texts.StatError("no_points"), true); return; }
        Net.I.Send(new AllocateStat(stat, 1), DeliveryMethod.ReliableOrdered);
    }

    private void ConfirmResetStats()
    {
        // The dialog appears only with a merchant id and known stats; ResetStats runs only if the
        // player confirms.
        if (ShopMerchantId == 0 || _playerStats is not { } s) return;
        Confirm("Statları sıfırla",
            $"Dağıttığın bütün stat puanları geri verilsin mi? Bedeli {s.ResetCost} akçe.",
            "Sıfırla", ResetStats);
    }

    public void ResetStats()
    {
        // Without a merchant id the call sends nothing and gives no feedback.
        if (ShopMerchantId != 0) Net.I.Send(new ResetStats(ShopMerchantId), DeliveryMethod.ReliableOrdered);
    }

    public void ToggleCharacter()
    {
        _charWin.Visible = !_charWin.Visible;
    }

    /// <summary>Marks the equipment slot a dragged item would go to: 1 better, 2 worse or unusable, 3 mixed.</summary>
    public void HintEquipTarget(ItemTemplateInfo t, bool on)
    {
        // Every slot hint is cleared first, so a mark from an earlier drag never lingers. This
        // also makes a call with on false simply clear everything.
        foreach (ItemSlotControl slotControl in _equipSlots.Values)
            slotControl.SetTargetHint(0);
        // Only weapons, armor and trinkets with a real slot get a hint, and only while the
        // character window is shown.
        if (!on || !_charWin.Visible || t.Slot == EquipSlot.None
            || t.Type is not (ItemType.Weapon or ItemType.Armor or ItemType.Trinket))
            return;

        EquipSlot target = t.Slot;
        // A ring goes to Ring2 only when Ring1 is worn and Ring2 is free. In every other case,
        // whether both are empty, both are worn, or only Ring2 is worn, it goes to Ring1.
        if (t.Slot is EquipSlot.Ring1 or EquipSlot.Ring2)
            target = State.Equipment[(int)EquipSlot.Ring1].HasValue && !State.Equipment[(int)EquipSlot.Ring2].HasValue
                ? EquipSlot.Ring2
                : EquipSlot.Ring1;
        if (!_equipSlots.TryGetValue(target, out ItemSlotControl slot)) return;

        ItemSlotInfo? worn = State.Equipment[(int)target];
        ItemTemplateInfo current = State.Template(worn?.TemplateId);
        // The dragged item is compared at upgrade 0 against the worn item at its own upgrade. With
        // 2 good deltas and 0 bad the hint is 1, with 0 good and 1 bad it is 2, and a mix, no
        // deltas or an empty slot gives 3.
        int hint = 3;
        if (current != null)
        {
            var deltas = ItemState.StatDeltas(ItemState.UpgradedStats(t, 0, State.Upgrades),
                ItemState.UpgradedStats(current, worn.Value.Upgrade, State.Upgrades));
            int better = deltas.Count(d => d.good);
            int worse = deltas.Count - better;
            hint = better > 0 && worse == 0 ? 1 : worse > 0 && better == 0 ? 2 : 3;
        }
        // Any unusable reason forces hint 2, whatever the stat comparison said.
        if (UnusableReason(t) != null) hint = 2;
        slot.SetTargetHint(hint);
    }

    public ItemState State { get; set; }
    public event Action<string, bool> Notice;
    public CharacterClass Class { get; set; }
    public Evvelia.Shared.Side Side { get; set; }
    public int Level { get; private set; }

    /// <summary>The server's main attribute, for the hint next to each stat.</summary>
    public StatType MainStat { get; set; }
    public long LootId { get; private set; }
    public long ShopMerchantId { get; private set; }
    public ShopOpen Shop { get; private set; }

    public LootContents Loot { get; private set; }

    public override void _Ready()
    {
        // Layer 2 draws above lower canvas layers. The full-rect root ignores the mouse, so clicks
        // on empty screen areas fall through to what lies below.
        Layer = 2;
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Theme = HudStyle.GameTheme };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        // ---- player status strip (always visible) ----
        var strip = new TrimPanel(8, 3) { MouseFilter = Control.MouseFilterEnum.Ignore, Name = "Cuzdan" };
        var itemRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        itemRow.AddThemeConstantOverride("separation", 6);
        itemRow.AddChild(new CoinIcon(HudStyle.GoldText, false) { TooltipText = "Akçe" });
        _goldHud = HudStyle.Bold("", 13, HudStyle.GoldText, outline: 3);
        itemRow.AddChild(_goldHud);
        itemRow.AddChild(new CoinIcon(SanColor, true) { TooltipText = "Şan" });
        _sanHud = HudStyle.Bold("", 13, SanColor, outline: 3);
        _sanHud.Name = "SanHud";
        itemRow.AddChild(_sanHud);
        itemRow.AddChild(new Control { CustomMinimumSize = new Vector2(8, 0), MouseFilter = Control.MouseFilterEnum.Ignore });
        strip.AddChild(itemRow);
        _root.AddChild(strip);
        // Growing toward the beginning, with the bottom-right preset and a margin of 10, keeps the
        // strip pinned to that corner while the gold text widens it leftward.
        strip.GrowHorizontal = Control.GrowDirection.Begin;
        strip.GrowVertical = Control.GrowDirection.Begin;
        strip.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomRight, Control.LayoutPresetMode.Minsize, 10);

        // Every window must exist before the Register calls below, which reach into each window's
        // header row.
        BuildInventory();
        BuildCharacter();
        BuildLoot();
        BuildShop();
        BuildSmith();
        BuildBank();

        // Only the inventory gets FitBag as its fit callback. Shop and smith share CloseShop, and
        // the loot window gets no close action here.
        WindowManager.Register(_inventoryWin, "canta", WindowDock.Right, Header(_inventoryWin),
            () => _inventoryWin.Visible = false, FitBag);
        WindowManager.Register(_charWin, "karakter", WindowDock.Left, Header(_charWin),
            () => _charWin.Visible = false);
        WindowManager.Register(_shopWin, "dukkan", WindowDock.Left, Header(_shopWin), CloseShop);
        WindowManager.Register(_smithWin, "demirci", WindowDock.Left, Header(_smithWin), CloseShop);
        WindowManager.Register(_lootWin, "ganimet", WindowDock.Free, Header(_lootWin));
        WindowManager.Register(_bankWin, "ambar", WindowDock.Left, Header(_bankWin), CloseBank);
        // One initial Refresh fills the freshly built controls.
        Refresh();
    }

    private static HBoxContainer Header(PanelContainer win)
    {
        // The first child's first child is taken as the header row; a window laid out differently
        // makes the cast throw.
        return (HBoxContainer)win.GetChild(0).GetChild(0);
    }

    private PanelContainer Window(string title, out VBoxContainer body, out Label titleLabel, Action onClose)
    {
        // The discarded second out value is the one BuildInventory keeps as head to add its own
        // header controls.
        var win = GameWindow.Create(title, out body, out _, out titleLabel, onClose);
        _root.AddChild(win);
        return win;
    }

    /// <summary>
    /// True only while the shop window is shown and a merchant id is set.
    /// </summary>
    public bool ShopOpenNow => _shopWin is { Visible: true } && ShopMerchantId != 0;
    public bool InventoryVisible => _inventoryWin.Visible;
    public bool CharacterVisible => _charWin.Visible;
    public bool LootVisible => _lootWin.Visible;
    public bool Sorting => _sortQueue.Count > 0;

    public BagFilter Filter => _filter;
    private static string FilterName(BagFilter f) => f switch
    {
        BagFilter.Gear => "Donanım",
        BagFilter.Consumable => "Tüketim",
        BagFilter.Material => "Malzeme",
        BagFilter.Quest => "Görev",
        _ => "Tümü",
    };

    /// <summary>
    /// Gear covers weapons, armor and trinkets; All and any unlisted value match every item type.
    /// </summary>
    public static bool Matches(BagFilter f, ItemType t) => f switch
    {
        BagFilter.Gear => t is ItemType.Weapon or ItemType.Armor or ItemType.Trinket,
        BagFilter.Consumable => t is ItemType.Consumable,
        BagFilter.Material => t is ItemType.Material,
        BagFilter.Quest => t == ItemType.Quest,
        _ => true,
    };

    public void SetFilter(BagFilter f)
    {
        _filter = f;
        ApplyBagFilter();
    }

    private void ApplyBagFilter()
    {
        string needle = _search?.Text.Trim() ?? "";
        // With no search text and the All filter, every slot is undimmed, empty ones included.
        // Once filtering, empty slots are always dimmed.
        bool any = needle.Length > 0 || _filter != BagFilter.All;
        // Name matching uses Turkish culture with IgnoreCase, so dotted and dotless i follow
        // Turkish case rules.
        var culture = CultureInfo.GetCultureInfo("tr-TR").CompareInfo;
        foreach (var s in _bagSlots)
        {
            ItemTemplateInfo t = s.Template;
            // && binds tighter than ||, so a slot is kept when nothing filters, or when it has a
            // template that passes both the type filter and the name search.
            bool keep = !any || t != null && Matches(_filter, t.Type)
                              && (needle.Length == 0 || culture.IndexOf(t.Name, needle, CompareOptions.IgnoreCase) >= 0);
            s.SetDim(!keep);
        }
    }

    public Control InventoryWindow => _inventoryWin;
    public Control CharacterWindow => _charWin;

    /// <summary>
    /// True when the scroll area is shorter than the full bag content; the 0.5 margin absorbs float
    /// rounding.
    /// </summary>
    public bool BagScrolls => _bagScroll.CustomMinimumSize.Y + 0.5f < _bagInset.GetCombinedMinimumSize().Y;

    /// <summary>
    /// Works in two passes. First the scroll is set to at most two rows and the window is measured
    /// to find its chrome, meaning everything but the bag. Then the bag gets maxH minus that
    /// chrome, clamped between the two-row height and the full height. For example, with two rows
    /// of 124 and a window of 300, chrome is 176; with maxH 500 and a full height of 400, the bag
    /// gets 324.
    /// </summary>
    private void FitBag(float maxH)
    {
        float full = _bagInset.GetCombinedMinimumSize().Y;
        const int visibleRows = 2;
        float visible = Mathf.Min(full, visibleRows * (ItemSlotControl.BagSize + HudStyle.Px(6)) + 12);
        _bagScroll.CustomMinimumSize = new Vector2(0, visible);
        _inventoryWin.ResetSize();
        float chrome = _inventoryWin.GetCombinedMinimumSize().Y - visible;
        _bagScroll.CustomMinimumSize = new Vector2(0, Mathf.Clamp(maxH - chrome, visible, full));
    }

    private void BuildInventory()
    {
        _inventoryWin = GameWindow.Create($"Çanta ({Keybinds.Label(GameAction.Inventory)})", out var b, out var head,
            out _, () => _inventoryWin.Visible = false);
        _inventoryWin.Name = "CantaPenceresi";
        _inventoryWin.CustomMinimumSize = new Vector2(HudStyle.Px(440), 0);
        _root.AddChild(_inventoryWin);

        // ---- count + fill ----
        _freeSlots = HudStyle.Bold("", 11, HudStyle.Muted);
        _freeSlots.VerticalAlignment = VerticalAlignment.Center;
        _fill = new FillStrip { CustomMinimumSize = new Vector2(HudStyle.Px(80), HudStyle.Px(6)), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        var sort = new MenuButton { Text = "Sırala", FocusMode = Control.FocusModeEnum.None, Flat = false,
                                    Name = "Sirala", TooltipText = "Çantayı sırala",
                                    CustomMinimumSize = new Vector2(0, HudStyle.Px(32)) };
        sort.AddThemeFontSizeOverride("font_size", 11);
        var sortMenu = sort.GetPopup();
        foreach (ItemState.SortMode m in System.Enum.GetValues(typeof(ItemState.SortMode)))
            sortMenu.AddItem(Texts.SortModeName(m), (int)m);
        // Menu item ids are the SortMode values cast to int, so the pressed id casts straight
        // back.
        sortMenu.IdPressed += id => Sort((ItemState.SortMode)id);
        foreach (Control c in new Control[] { _freeSlots, _fill, sort })
        {
            head.AddChild(c);
            // Each control is inserted before the last child of the header row, so the three keep
            // their order and the existing last child stays at the end.
            head.MoveChild(c, head.GetChildCount() - 2);
        }

        _search = new LineEdit { PlaceholderText = "ara…", Name = "CantaAra", ClearButtonEnabled = true,
                                  CustomMinimumSize = new Vector2(0, HudStyle.Px(32)) };
        _search.AddThemeFontSizeOverride("font_size", 12);
        _search.TextChanged += _ => ApplyBagFilter();
        b.AddChild(_search);

        var chips = new HFlowContainer();
        chips.AddThemeConstantOverride("h_separation", 4);
        chips.AddThemeConstantOverride("v_separation", 4);
        var group = new ButtonGroup();
        foreach (BagFilter f in System.Enum.GetValues<BagFilter>())
        {
            // The shared ButtonGroup keeps exactly one chip pressed, with All pressed at the
            // start. Only the press event acts, so the previous chip's release does not reset the
            // filter.
            var c = HudStyle.Chip(new Button { Text = FilterName(f), ToggleMode = true, ButtonGroup = group,
                                                ButtonPressed = f == BagFilter.All, Name = $"Suzgec_{f}" });
            c.AddThemeFontSizeOverride("font_size", 11);
            BagFilter filter = f;
            c.Toggled += on => { if (on) SetFilter(filter); };
            chips.AddChild(c);
        }
        b.AddChild(chips);

        // ---- category tabs ----
        var tabRow = new HBoxContainer();
        tabRow.AddThemeConstantOverride("separation", 4);
        var cats = new ButtonGroup();
        tabRow.AddChild(HudStyle.Chip(new Button { Text = "Çanta", ToggleMode = true, ButtonPressed = true, ButtonGroup = cats, Name = "SekmeCanta" }));
        // The bank tab starts disabled, and toggling it shows or hides the bank window only while
        // BankerId is nonzero.
        _bankTab = HudStyle.Chip(new Button { Text = "Ambar", ToggleMode = true, Disabled = true, Name = "SekmeAmbar",
                     TooltipText = "Ambar: bir Ambarcı'ya sağ tıkla (kamplarda ve Kurultay Düzü'nde)." });
        _bankTab.Toggled += on => { if (BankerId != 0) _bankWin.Visible = on; };
        tabRow.AddChild(_bankTab);

        b.AddChild(tabRow);

        // ---- the bag itself, in its own scroll ----
        var inset = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        inset.AddThemeStyleboxOverride("panel", HudStyle.Well(5));
        _bagScroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                                           Name = "CantaKaydir" };
        _bagScroll.AddChild(inset);
        b.AddChild(_bagScroll);
        _bagInset = inset;
        // Whenever the bag content's minimum size changes, WindowManager refits the inventory
        // window.
        inset.MinimumSizeChanged += () => WindowManager.Refit(_inventoryWin);

        // Slots fill the grid in index order, so with six columns slot 13 sits in row 2, column 1,
        // counting from zero.
        var grid = new GridContainer { Columns = 6 };
        grid.AddThemeConstantOverride("h_separation", HudStyle.Px(6));
        grid.AddThemeConstantOverride("v_separation", HudStyle.Px(6));
        inset.AddChild(grid);
        for (int i = 0; i < _bagSlots.Length; i++)
        {
            var sc = new ItemSlotControl { Ui = this, IsEquip = false, Index = i, Name = $"Canta_{i}" };
            _bagSlots[i] = sc;
            grid.AddChild(sc);
        }
        b.AddChild(BuildPouchRow());

        // ---- yard: purse, sell junk, trash ----
        var yard = new HBoxContainer();
        yard.AddThemeConstantOverride("separation", 4);
        yard.AddChild(new CoinIcon(HudStyle.GoldText, false) { TooltipText = "Akçe" });
        _invGold = HudStyle.Bold("", 13, HudStyle.GoldText);
        _invGold.TooltipText = "Akçe";
        // Pass instead of the label default lets the label receive the mouse, so its tooltip
        // shows.
        _invGold.MouseFilter = Control.MouseFilterEnum.Pass;
        yard.AddChild(_invGold);
        yard.AddChild(new Control { CustomMinimumSize = new Vector2(6, 0) });
        yard.AddChild(new CoinIcon(SanColor, true) { TooltipText = "Şan" });
        _invSan = HudStyle.Bold("", 13, SanColor);
        _invSan.TooltipText = "Şan (sınır savaşlarından)";
        _invSan.MouseFilter = Control.MouseFilterEnum.Pass;
        _invSan.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        yard.AddChild(_invSan);
        _sellJunk = new Button { Text = "Değersizleri sat", FocusMode = Control.FocusModeEnum.None, Name = "DegersizleriSat",
                                 Visible = false };
        _sellJunk.AddThemeFontSizeOverride("font_size", 11);
        _sellJunk.Pressed += ConfirmSellJunk;
        yard.AddChild(_sellJunk);
        var trash = new DropZone { Ui = this, FocusMode = Control.FocusModeEnum.None,
                                    TooltipText = "Yok etmek için eşyayı buraya sürükle (onay sorulur)", Name = "YokEt",
                                    CustomMinimumSize = new Vector2(HudStyle.Px(32), HudStyle.Px(32)) };
        yard.AddChild(trash);
        b.AddChild(yard);

        _inventoryWin.VisibilityChanged += () =>
        {
            // Closing the inventory marks new items as seen and refreshes, but only when something
            // was fresh.
            if (!_inventoryWin.Visible && State.FreshCount != 0) { State.MarkAllSeen(); Refresh(); }
        };
    }

    private void BuildLoot()
    {
        // CloseLoot runs when the loot window's own close control is used.
        _lootWin = Window("Ganimet", out var body, out _, CloseLoot);
        _lootWin.Name = "GanimetPenceresi";
        _lootGold = HudStyle.Bold("", 13, HudStyle.GoldText);
        body.AddChild(_lootGold);
        _lootList = new VBoxContainer();
        body.AddChild(_lootList);
        var takeAll = HudStyle.Primary(new Button { Text = "Hepsini al", FocusMode = Control.FocusModeEnum.None });
        takeAll.Pressed += TakeAllLoot;
        body.AddChild(takeAll);
    }
}
