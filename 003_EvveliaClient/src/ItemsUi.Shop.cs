/*
 * Builds the merchant window and keeps the bag, currency, loot and shop views in step with the
 * shared item state. Slot clicks, drops and dialog answers become network requests. Refresh is the
 * central redraw: it reloads bag slots, applies lock state, counts used slots, updates balances
 * and shop-row affordability, then hands off to the bank, filter, stats and smith refreshers. Loot
 * and shop windows are keyed by LootId and ShopMerchantId, where zero means nothing is open, and
 * pickup, buy and sell requests are dropped while the matching id is zero. Bag sorting is a queue
 * of moves that _Process sends one at a time on a timer.
 */
using System;
using System.Collections.Generic;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Inventory, character, loot, shop: and drag-and-drop between them.
/// Reads <see cref="ItemState"/>.
/// </summary>
public partial class ItemsUi : CanvasLayer
{
    /// <summary>
    /// Falls back to 0 until SetStats has stored a stats snapshot.
    /// </summary>
    public int FreePoints => _playerStats?.FreePoints ?? 0;

    /// <summary>
    /// Both tab buttons share one ButtonGroup, so only one stays pressed. Each Toggled handler
    /// reacts only when its tab is switched on, so the tab that is released does not call
    /// ShowShopTab a second time.
    /// </summary>
    private void BuildShop()
    {
        _shopWin = Window("Dükkân", out var sv, out _shopTitle, CloseShop);
        _shopWin.Name = "DukkanPenceresi";
        _shopWin.CustomMinimumSize = new Vector2(HudStyle.Px(520f), HudStyle.Px(640f));
        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", 4);
        var tabGroup = new ButtonGroup();
        _buyTab = HudStyle.Chip(new Button { Text = "Satın al", ToggleMode = true, ButtonPressed = true, ButtonGroup = tabGroup, Name = "SekmeSatinAl" });
        _buyTab.Toggled += on => { if (on) ShowShopTab(false); };
        tabs.AddChild(_buyTab);
        _buybackTab = HudStyle.Chip(new Button { Text = "Geri al", ToggleMode = true, ButtonGroup = tabGroup, Name = "SekmeGeriAl", TooltipText = "Sattığın son 10 eşyayı satış fiyatına geri al (1 saat içinde)." });
        _buybackTab.Toggled += on => { if (on) ShowShopTab(true); };
        tabs.AddChild(_buybackTab);
        // This expanding spacer pushes the coin icon and balance label to the right edge of the
        // tab row.
        tabs.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        tabs.AddChild(new CoinIcon(HudStyle.GoldText));
        _shopBalance = HudStyle.Bold("", 13, HudStyle.GoldText);
        tabs.AddChild(_shopBalance);
        sv.AddChild(tabs);
        var well = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        well.AddThemeStyleboxOverride("panel", HudStyle.Well(4));
        sv.AddChild(well);
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        scroll.AddChild(content);
        _shopList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _shopList.AddThemeConstantOverride("separation", 2);
        content.AddChild(_shopList);
        // The buyback list and its empty-state label start hidden, so the buy list shows first.
        // Both sit in the same scrolling column as the shop list.
        _buybackList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Visible = false, Name = "GeriAlListesi" };
        _buybackList.AddThemeConstantOverride("separation", 2);
        content.AddChild(_buybackList);
        _buybackEmpty = Ui.Label("Bu tüccara son bir saatte bir şey satmadın.", 12, HudStyle.Muted);
        _buybackEmpty.Visible = false;
        content.AddChild(_buybackEmpty);
        well.AddChild(scroll);
        _shopHint = Ui.Label("", 11, HudStyle.Muted);
        _shopHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _shopHint.CustomMinimumSize = new Vector2(HudStyle.Px(480f), 0);
        sv.AddChild(_shopHint);
        sv.AddChild(Ui.Label("Tık: 1 al · Shift+tık: adet · Sağ tık (çanta): sat", 11, HudStyle.Muted));
    }

    public void Refresh()
    {
        // Refresh can be reached before the windows exist; with no root there is nothing to
        // update.
        if (_root == null)
        {
            return;
        }

        // While a Demirci window is open its item's origin slot is locked: the
        // item inside stays put until the server's result replaces the bag.
        var smithOrigin = SmithItem is { Container: ItemContainer.Bag } smith ? smith.Slot : -1;
        // The value -1 matches no slot index, so no bag slot gets the smith lock when the smith
        // item is not in the bag.
        for (var i = 0; i < _bagSlots.Length; i++)
        {
            var inv = State.Bag[i];
            _bagSlots[i].Set(inv, State.Template(inv?.TemplateId));
            // A slot is locked when the trade tint callback returns anything other than white, or
            // when it is the smith origin. With no trade callback the tint defaults to white, so
            // only the smith lock applies.
            var tint = TradeTint?.Invoke(i) ?? Colors.White;
            _bagSlots[i].SetLocked(tint != Colors.White || i == smithOrigin);
        }
        RefreshEquipment();
        _goldHud.Text = $"{State.Gold}";
        _sanHud.Text = $"{State.San}";
        _invGold.Text = $"{State.Gold}";
        _invSan.Text = $"{State.San}";

        // used bag slots
        var used = 0;
        // Counts the non-null entries of State.Bag itself, and compares the result with
        // BagCapacity.
        foreach (var s in State.Bag)
        {
            if (s != null)
            {
                used++;
            }
        }
        var cap = State.BagCapacity;
        _freeSlots.Text = $"{used}/{cap}";
        // There are three colour tiers. With cap 40: used 40 shows Bad, used 32 reaches 32.0 (80
        // percent) and shows orange, and used 31 stays muted.
        _freeSlots.AddThemeColorOverride("font_color", used >= cap ? HudStyle.Bad : used >= cap * 0.8f ? new Godot.Color("ffb347") : HudStyle.Muted);
        // The zero-capacity check avoids a division by zero; an empty fill bar is shown instead.
        _fill.Set(cap > 0 ? (float)used / cap : 0);
        // _wasFull makes the "bag full" notice fire only on the change from not full to full, not
        // on every later Refresh while it stays full.
        if (used >= cap && !_wasFull)
        {
            Notice?.Invoke("Çanta dolu.", true);
        }
        _wasFull = used >= cap;
        // The sell-junk button appears only while a shop is open and that shop does not trade in
        // Şan.
        _sellJunk.Visible = ShopOpenNow && Shop?.Currency != ShopCurrency.San;

        if (Shop is { } shop)
        {
            _shopBalance.Text = shop.Currency == ShopCurrency.San ? $"{State.San} Şan" : $"{State.Gold} akçe";
            // Existing rows only re-check affordability against the new balance; rows are rebuilt
            // only in ShowShop. Children that are not ShopRow are skipped.
            foreach (var child in _shopList.GetChildren())
            {
                if (child is ShopRow row)
                {
                    row.RefreshAffordable();
                }
            }
        }

        RefreshBankAndPouches();

        ApplyBagFilter();
        UpdateStatsText();
        RefreshSmith();
    }

    /// <summary>Server pushed derived stats: update the Character panel and level.</summary>
    public void SetStats(PlayerStats ps)
    {
        _playerStats = ps;
        // A level change triggers a full Refresh, which already calls UpdateStatsText. The call
        // below therefore runs it a second time in that case, and once otherwise.
        if (ps.Level != Level)
        {
            Level = ps.Level;
            Refresh();
        }
        UpdateStatsText();
    }

    /// <summary>A war ended: Şan changed without an item container opening.</summary>
    public void SetSan(long total)
    {
        State.San = total;
        if (_playerStats != null)
        {
            // The record `with` copy keeps the cached stats' San equal to State.San, so the
            // character panel does not show the old total.
            _playerStats = _playerStats with { San = total };
        }
        Refresh();
    }

    public void UpdateCooldowns(double now)
    {
        foreach (var slot in _bagSlots)
        {
            // The cooldown is looked up by template id, so every slot holding the same template
            // shows the same timer. Example: until 12.5 and now 10 gives 2.5 seconds left out of
            // use.Cooldown. Any other case clears the overlay.
            if (slot.Template is { Use: var use } && use != null && State.CooldownUntil.TryGetValue(slot.Template.Id, out var until) && until > now)
            {
                slot.SetCooldown(until - now, use.Cooldown);
            }
            else
            {
                slot.SetCooldown(0, 0);
            }
        }
    }

    public void ToggleInventory() => _inventoryWin.Visible = !_inventoryWin.Visible;

    public void Sort(ItemState.SortMode mode)
    {
        // While a sort is running, a new plan is not queued on top of it.
        if (Sorting)
        {
            return;
        }
        foreach (var move in State.SortPlan(mode))
        {
            _sortQueue.Enqueue(move);
        }
        // An empty plan means no moves are needed, so the notice says the bag is already sorted.
        Notice?.Invoke(_sortQueue.Count == 0 ? "Çanta zaten sıralı." : "Çanta sıralanıyor (" + Texts.SortModeName(mode) + ")…", false);
    }

    public override void _Process(double delta)
    {
        if (_sortQueue.Count == 0)
        {
            return;
        }
        // The countdown resets to 0.25 after each send, so queued moves go out at most four per
        // second. Nothing runs while the queue is empty.
        _sortNext -= delta;
        if (_sortNext > 0)
        {
            return;
        }
        _sortNext = 0.25;
        var (from, to) = _sortQueue.Dequeue();
        Net.I.Send(new MoveItem(from, to));
    }

    public void ShowInventory() => _inventoryWin.Visible = true;

    /// <summary>Close every window; true if any was open.</summary>
    public bool CloseAll()
    {
        // The result is computed before anything is closed, so the return value reflects the state
        // before the call.
        var any = _inventoryWin.Visible || _charWin.Visible || _lootWin.Visible || _shopWin.Visible || _smithWin.Visible || _bankWin.Visible;
        _inventoryWin.Visible = _charWin.Visible = false;
        // The close helpers also clear loot and shop ids. CloseShop additionally closes an open
        // smith window and refreshes if something was open.
        CloseBank();
        CloseLoot();
        CloseShop();
        return any;
    }

    // ---------- loot ----------

    public void ShowLoot(LootContents c)
    {
        // An empty loot update closes the window only when it refers to the loot currently shown;
        // empty updates for any other loot id are ignored.
        if (c.Items.Length == 0 && c.Gold == 0)
        {
            if (c.LootId == LootId)
            {
                CloseLoot();
            }
            return;
        }
        Loot = c;
        LootId = c.LootId;
        _lootGold.Text = c.Gold > 0 ? $"{c.Gold} akçe (ilk alımda eklenir)" : "";
        // Old rows are queued for freeing and new rows are added, so each ShowLoot fully rebuilds
        // the list.
        foreach (var child in _lootList.GetChildren())
        {
            child.QueueFree();
        }
        foreach (var it in c.Items)
        {
            var t = State.Template(it.TemplateId);
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            row.AddChild(t == null ? Icons.ItemIcon(null, it.TemplateId, 29, 2) : ItemTooltip.Icon(t, 29f));
            // Unknown templates fall back to their raw template id. The ×N suffix appears only
            // when the quantity is above 1.
            var name = (t?.Name ?? it.TemplateId) + (it.Quantity > 1 ? $" ×{it.Quantity}" : "");
            var label = Ui.Label(name, 13, t != null ? ItemState.RarityColor(t.Rarity) : null);
            label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            label.CustomMinimumSize = new Vector2(180, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            // Hover readability: a known item shows its full tooltip.
            if (t != null)
            {
                label.TooltipText = ItemState.Tooltip(t, it.Quantity);
                // A Label ignores the mouse by default in Godot, which would block its tooltip.
                // Pass lets the tooltip show while still passing events on.
                label.MouseFilter = Control.MouseFilterEnum.Pass;
            }
            row.AddChild(label);
            var take = new Button { Text = "Al" };
            take.FocusMode = Control.FocusModeEnum.None;
            // The index is copied into a local, so each button's lambda keeps its own row's value.
            var index = it.Index;
            take.Pressed += () => TakeLoot(index);
            row.AddChild(take);
            _lootList.AddChild(row);
        }
        _lootWin.Visible = true;
    }

    public void CloseLoot()
    {
        _lootWin.Visible = false;
        LootId = 0;
        Loot = null;
    }

    public void TakeLoot(int index)
    {
        // A LootId of 0 means no loot window is open, so nothing is sent.
        if (LootId != 0)
        {
            Net.I.Send(new LootPickup(LootId, index));
        }
    }

    /// <summary>
    /// The take-all request is sent as a pickup with index -1.
    /// </summary>
    public void TakeAllLoot() => TakeLoot(-1);

    // ---------- shop ----------

    public void ShowShop(ShopOpen s)
    {
        Shop = s;
        ShopMerchantId = s.MerchantId;
        _shopTitle.Text = s.MerchantName;
        var san = s.Currency == ShopCurrency.San;
        _shopBalance.AddThemeColorOverride("font_color", san ? SanColor : HudStyle.GoldText);
        // The Şan hint takes priority over the smith hint, and a plain gold shop gets none. The
        // label is hidden when the text is empty.
        _shopHint.Text = san
            ? Texts.SanShopHint
            : s.Smith ? Texts.SmithShopHint : "";
        _shopHint.Visible = _shopHint.Text.Length > 0;
        foreach (var child in _shopList.GetChildren())
        {
            child.QueueFree();
        }
        foreach (var si in s.Items)
        {
            var t = State.Template(si.TemplateId);
            _shopList.AddChild(new ShopRow(this, si.TemplateId, t, si.Price, s.Currency) { Name = "Satir_" + si.TemplateId });
        }
        // Each open resets to the buy tab. The explicit ShowShopTab call covers the case where the
        // tab was already pressed, since no Toggled event fires then.
        _buyTab.ButtonPressed = true;
        ShowShopTab(false);
        // A previously received buyback list is reapplied to this shop window.
        if (Buyback is { } bb)
        {
            SetBuyback(bb);
        }
        // A smith merchant opens the smith window instead of the shop list. The inventory opens in
        // both cases.
        _shopWin.Visible = !s.Smith;
        _inventoryWin.Visible = true;
        if (s.Smith)
        {
            OpenSmith(s);
        }
        // Refresh runs last, so the balance text and row affordability use the newly set Shop.
        Refresh();
    }

    public void CloseShop()
    {
        // `was` limits the Refresh to cases where something was actually open, so CloseAll does
        // not redraw for nothing.
        var was = _shopWin.Visible || ShopMerchantId != 0;
        _shopWin.Visible = false;
        ShopMerchantId = 0;
        Shop = null;
        if (_smithWin.Visible)
        {
            CloseSmith();
        }
        if (was)
        {
            Refresh();
        }
    }

    public void Buy(string templateId, int quantity)
    {
        if (ShopMerchantId != 0)
        {
            Net.I.Send(new ShopBuy(ShopMerchantId, templateId, quantity));
        }
    }

    /// <summary>Buy 1 immediately, or ask how many of a stackable.</summary>
    public void AskBuy(string templateId, ItemTemplateInfo? t, long price)
    {
        // The stack size is at least 1. An unknown template also counts as 1, so it is bought one
        // at a time without a dialog.
        var maxStack = Math.Max(1, t?.MaxStack ?? 1);
        if (maxStack <= 1)
        {
            Buy(templateId, 1);
            return;
        }
        var dialog = new ConfirmationDialog { Title = "Satın al", OkButtonText = "Al", CancelButtonText = "Vazgeç", Theme = HudStyle.GameTheme };
        var col = new VBoxContainer();
        col.AddChild(Ui.Label($"{t?.Name ?? templateId}: kaç tane? (tanesi {price})", 14));
        // The amount defaults to 5, capped at the stack size. With a maximum stack of 3, the
        // dialog starts at 3.
        var spin = new SpinBox { MinValue = 1, MaxValue = maxStack, Value = Math.Min(5, maxStack), Rounded = true, Name = "AlAdet" };
        col.AddChild(spin);
        dialog.AddChild(col);
        dialog.Confirmed += () => Buy(templateId, (int)spin.Value);
        // The dialog frees itself once hidden, whether it was confirmed or cancelled.
        dialog.VisibilityChanged += () =>
        {
            if (!dialog.Visible)
            {
                dialog.QueueFree();
            }
        };
        _root.AddChild(dialog);
        dialog.PopupCentered();
        // Focusing the field and selecting its text lets the player type a number straight over
        // the default.
        spin.GetLineEdit().GrabFocus();
        spin.GetLineEdit().SelectAll();
    }

    public void Sell(int bagSlot)
    {
        if (ShopMerchantId == 0)
        {
            return;
        }
        // A known template with no sell price is refused on the client with a notice. An unknown
        // template is still sent to the server.
        if (State.Bag[bagSlot] is { } inv && State.Template(inv.TemplateId) is { SellPrice: <= 0 })
        {
            Notice?.Invoke(Texts.ItemError("not_sellable"), true);
            return;
        }
        Net.I.Send(new ShopSell(ShopMerchantId, bagSlot));
    }

    /// <summary>Sell an item, but ask first when it is a linked (rarity 2) item.</summary>
    public void SellWithConfirm(int bagSlot)
    {
        if (State.Bag[bagSlot] is not { } inv || State.Template(inv.TemplateId) is not { } t)
        {
            return;
        }
        // Items below Rare, or with no sell price, skip the dialog. Sell then reports the
        // unsellable case.
        if (t.Rarity < ItemRarity.Rare || t.SellPrice <= 0)
        {
            Sell(bagSlot);
            return;
        }
        // The item id is kept instead of the slot, and the slot is looked up again on confirm. If
        // the item moved, it is still found; if it is gone, nothing is sold.
        var id = inv.ItemId;
        // The price shown is the unit price times the stack size, for example 12 × 5 = 60 akçe.
        Confirm("Satılsın mı?", $"{Texts.ItemName(t, inv.Upgrade)} {t.SellPrice * inv.Quantity} akçeye satılsın mı?\n{Texts.Rarity(t.Rarity)} eşya; geri alınamaz.", "Sat",
            () =>
            {
                var i = Array.FindIndex(State.Bag, x => x?.ItemId == id);
                if (i >= 0)
                {
                    Sell(i);
                }
            });
    }

    /// <summary>Sell every carried junk item after one confirmation.</summary>
    private void ConfirmSellJunk()
    {
        // Ids are collected rather than slot indices, for the same reason as in SellWithConfirm.
        // Example: stacks of 3 at 4 and 1 at 10 give a total of 22.
        var junk = new List<Guid>();
        long gold = 0;
        foreach (var inv in State.Bag)
        {
            if (inv != null && State.Template(inv.Value.TemplateId) is { Type: ItemType.Junk, SellPrice: > 0 } t)
            {
                junk.Add(inv.Value.ItemId);
                gold += t.SellPrice * inv.Value.Quantity;
            }
        }
        if (junk.Count == 0)
        {
            Notice?.Invoke("Çantada değersiz ganimet yok.", false);
            return;
        }
        Confirm("Değersizleri sat", $"{junk.Count} yığın ganimet {gold} akçeye satılsın mı?", "Sat",
            () =>
            {
                // Each junk stack becomes its own ShopSell request. Each lookup uses State.Bag as
                // it is when the confirm runs.
                foreach (var id in junk)
                {
                    var i = Array.FindIndex(State.Bag, x => x?.ItemId == id);
                    if (i >= 0)
                    {
                        Sell(i);
                    }
                }
            });
    }

    /// <summary>One-question confirmation dialog: parents the way split/sell dialogs do.</summary>
    private void Confirm(string title, string text, string ok, Action yes)
    {
        // The dialog is parented to _root and freed on hide, matching AskBuy.
        var dialog = new ConfirmationDialog { Title = title, DialogText = text, OkButtonText = ok, CancelButtonText = "Vazgeç", Theme = HudStyle.GameTheme };
        dialog.Confirmed += () => yes();
        dialog.VisibilityChanged += () =>
        {
            if (!dialog.Visible)
            {
                dialog.QueueFree();
            }
        };
        _root.AddChild(dialog);
        dialog.PopupCentered();
    }

    // ---------- drag & drop ----------

    public Func<int, bool>? TradeBagClick { get; set; }
    /// <summary>
    /// Trade hooks are set from outside. When a hook is null, the trade checks below fall through.
    /// </summary>
    public Action<int>? TradeDragBack { get; set; }
    public Func<int, Color>? TradeTint { get; set; }
    public Func<bool>? TradeActive { get; set; }

    public void OnSlotRightClick(ItemSlotControl slot)
    {
        if (slot.Item is not { } inv || slot.Template is not { } t)
        {
            return;
        }
        // An active trade can consume a bag right-click before any other handling.
        if (slot.IsBag && TradeBagClick?.Invoke(slot.Index) == true)
        {
            return;
        }
        // Vault slots take priority.
        if (OnBankRightClick(slot, t))
        {
            return;
        }
        // While the smith is open, right-clicking a weapon or armour picks it for the smith
        // instead of equipping, unequipping or selling it.
        if (SmithOpenNow && t.Type is ItemType.Weapon or ItemType.Armor)
        {
            SetSmithItem(slot.IsEquip ? ItemContainer.Equipment : ItemContainer.Bag, slot.Index);
            return;
        }
        if (slot.IsEquip)
        {
            Net.I.Send(new UnequipItem((EquipSlot)slot.Index));
        }
        else if (t.Type == ItemType.Mount)
        {
            Net.I.Send(new EquipItem(slot.Index));
        }
        else if (ShopOpenNow)
        {
            SellWithConfirm(slot.Index);
        }
        else if (t.Type is ItemType.Weapon or ItemType.Armor)
        {
            // A non-null reason blocks the request. The notice names the level requirement when it
            // is above the player's level, and otherwise blames the class.
            if (UnusableReason(t) != null)
            {
                // Server would refuse anyway; say why instead of failing silently.
                Notice?.Invoke(t.LevelReq > Level ? $"{t.Name}: {t.LevelReq}. seviye gerekir." : t.Name + ": sınıfın kullanamaz.", true);
            }
            else
            {
                // Equip requests from a right-click go out with ReliableOrdered delivery.
                Net.I.Send(new EquipItem(slot.Index), LiteNetLib.DeliveryMethod.ReliableOrdered);
            }
        }
        else if (t.Type is ItemType.Consumable or ItemType.Cosmetic)
        {
            Use(slot.Index);
        }
        else if (t.Type == ItemType.Quest)
        {
            Notice?.Invoke("Görev eşyası: görev teslim edilince alınır.", false);
        }
        else
        {
            // anything else: point to a merchant
            Notice?.Invoke("Bu eşya bir tüccara satılabilir.", false);
        }
    }

    public void Use(int bagSlot) => Net.I.Send(new UseItem(bagSlot));

    public void OnDrop(string from, ItemSlotControl to, bool split)
    {
        // Drags that start with "takas-" come back from the trade window. An unparsable suffix is
        // ignored.
        if (from.StartsWith("takas-"))
        {
            if (int.TryParse(from["takas-".Length..], out int traded))
            {
                TradeDragBack?.Invoke(traded);
            }
            return;
        }
        if (from.StartsWith("split:"))
        {
            // A split source dropped onto equipment is ignored.
            if (int.TryParse(from["split:".Length..], out int origin) && !to.IsEquip)
            {
                AskSplit(origin, to.Index);
            }
            return;
        }
        if (OnBankDrop(from, to, split))
        {
            return;
        }
        if (!TryParse(from, out var fromEquip, out var fromIndex))
        {
            return;
        }
        // For a bag-to-bag drop, the split dialog opens only for stacks above 1; otherwise the
        // drop is a plain move.
        if (!fromEquip && !to.IsEquip)
        {
            // A split drag keeps part of a stack; ask how much.
            if (split && State.Bag[fromIndex] is { Quantity: > 1 })
            {
                AskSplit(fromIndex, to.Index);
            }
            else
            {
                Net.I.Send(new MoveItem(fromIndex, to.Index));
            }
        }
        else if (!fromEquip && to.IsEquip)
        {
            Net.I.Send(new EquipItem(fromIndex));
        }
        else if (fromEquip && !to.IsEquip)
        {
            // Aim at the target bag slot only when it is empty.
            Net.I.Send(new UnequipItem((EquipSlot)fromIndex, to.Item == null ? to.Index : -1));
        }
    }
}
