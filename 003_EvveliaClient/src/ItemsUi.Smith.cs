/*
 * Handles the inventory dialogs and the smith upgrade window. Splitting a stack and destroying an
 * item each open a modal dialog that sends one network message on confirmation. The smith window
 * is built once by BuildSmith and opened by OpenSmith with a merchant id. An item is chosen
 * through SetSmithItem or a drag tag, and RefreshSmith redraws the window from State. Upgrade
 * sends UpgradeItem and sets _smithPending. OnUpgradeResult or OnSmithError clears that flag,
 * redraws, and on a result plays the flash animation.
 */
using Godot;
using Evvelia.Shared;
using System.Linq;
using System;
using Evvelia.ClientCore;
using Evvelia.Client;
using Evvelia.Shared.Protocol;
using GameAction = Evvelia.Client.GameAction;

namespace Evvelia.Client;

public partial class ItemsUi : CanvasLayer
{
    public void AskSplit(int fromSlot, int toSlot)
    {
        // Only stacks of two or more can be split; an empty slot or a single item returns without
        // any dialog.
        if (State.Bag[fromSlot] is not { Quantity: > 1 } source) return;
        string name = State.Template(source.TemplateId)?.Name ?? source.TemplateId;
        // The maximum is Quantity - 1, so at least one item stays in the source slot, and the
        // default is half by integer division. For example, a stack of 7 allows 1..6 and starts at
        // 3.
        AskAmount("Yığını böl", "Böl", $"{name} ×{source.Quantity}: kaç tanesi ayrılsın?", "BolAdet",
            source.Quantity - 1, source.Quantity / 2, n => Net.I.Send(new SplitStack(fromSlot, toSlot, n)));
    }

    /// <summary>A dialog asking how many (1..<paramref name="max"/>), then <paramref name="send"/> with the answer.</summary>
    private void AskAmount(string title, string ok, string question, string spinName, int max, int value, Action<int> send)
    {
        var dialog = new ConfirmationDialog
        {
            Title = title,
            OkButtonText = ok,
            CancelButtonText = "Vazgeç",
            Theme = HudStyle.GameTheme,
        };
        var box = new VBoxContainer();
        box.AddChild(Ui.Label(question));
        var spin = new SpinBox
        {
            MinValue = 1,
            MaxValue = max,
            Value = value,
            Rounded = true,
            Name = spinName,
        };
        box.AddChild(spin);
        dialog.AddChild(box);
        // Rounded keeps the spin box on whole numbers, so the cast loses nothing.
        dialog.Confirmed += () => send((int)spin.Value);
        // The dialog frees itself whenever it is hidden, whether confirmed or cancelled, so each
        // call builds a fresh dialog.
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        _root.AddChild(dialog);
        dialog.PopupCentered();
        // Enter = Böl — OK butonu odak tutuyor, SpinBox'ın kendi Enter'ı yutuluyordu
        spin.GetLineEdit().GrabFocus();
        // Selecting the default text lets typed digits replace it rather than append to it.
        spin.GetLineEdit().SelectAll();
    }

    // Yok etme alanına bırakıldı: kuşanılmış eşya önce çıkarılmalı
    public void OnDestroyDrop(string from)
    {
        // Both equipment tags and tags that fail to parse take this branch and show the notice.
        if (!TryParse(from, out bool eq, out int idx) || eq)
        {
            Notice?.Invoke("Önce eşyayı çıkar.", true);
            return;
        }
        if (State.Bag[idx] is not { } slot) return;
        string name = State.Template(slot.TemplateId)?.Name ?? slot.TemplateId;
        // The quantity suffix is added only for stacks larger than one, such as "×20"; a single
        // item shows only its name.
        Confirm("Eşyayı yok et",
            $"{name}{(slot.Quantity > 1 ? $" ×{slot.Quantity}" : "")} yok edilsin mi? Geri alınamaz.",
            "Yok et",
            () => Net.I.Send(new DestroyItem(idx)));
    }

    /// <summary>
    /// equip is true only for an "eq:" prefix, and the index is the text after the first colon. For
    /// example, "eq:3" gives true and 3, and "x:12" gives false and 12. A tag with no colon, or one
    /// starting with a colon, returns false with index -1.
    /// </summary>
    private static bool TryParse(string tag, out bool equip, out int index)
    {
        equip = tag.StartsWith("eq:");
        index = -1;
        var colon = tag.IndexOf(':');
        return colon > 0 && int.TryParse(tag[(colon + 1)..], out index);
    }

    /// <summary>
    /// A null result means the item is usable or is not a weapon or armour. A class mismatch
    /// returns the first letter of the first allowed class. The level check applies only once Level
    /// is known (above zero).
    /// </summary>
    public string UnusableReason(ItemTemplateInfo t)
    {
        if (t.Type is not (ItemType.Weapon or ItemType.Armor)) return null;
        if (t.Classes.Length > 0 && !t.Classes.Contains(Class)) return Texts.ClassName(t.Classes[0])[..1];
        if (Level > 0 && t.LevelReq > Level) return Texts.UnlockLabel(t.LevelReq);
        return null;
    }

    /// <summary>
    /// The quantity is clamped to at least 1, so a zero or negative count shows as one. inBag fills
    /// two positions and !inBag a third.
    /// </summary>
    public ItemTipContext TipContext(ItemTemplateInfo t, int quantity, int upgrade, bool inBag,
        bool equippedOnRight)
        => new(Math.Max(1, quantity), upgrade, inBag, ShopOpenNow, SmithOpenNow,
            TradeActive?.Invoke() ?? false, Class, Level, inBag, !inBag, equippedOnRight);
    /// <summary>
    /// Rings are interchangeable: a Ring1 or Ring2 item fits either ring slot. Every other slot
    /// must match exactly.
    /// </summary>
    public static bool FitsSlot(ItemTemplateInfo t, EquipSlot slot)
        => t.Slot == slot || (t.Slot is EquipSlot.Ring1 or EquipSlot.Ring2
            && slot is EquipSlot.Ring1 or EquipSlot.Ring2);

    // ── Demirci: yükseltme ──
    public long SmithId { get; private set; }
    /// <summary>
    /// ItemId is stored with the position so CurrentSmithItem can find the item again after it
    /// moves.
    /// </summary>
    public (ItemContainer Container, int Slot, Guid ItemId)? SmithItem { get; private set; }
    public event Action CraftRequested;
    public UpgradeResult LastUpgrade { get; private set; }
    /// <summary>
    /// The window counts as open only while it is visible, has a merchant, and that merchant is
    /// still the one in ShopMerchantId.
    /// </summary>
    public bool SmithOpenNow =>
        _smithWin is { Visible: true } && SmithId != 0 && ShopMerchantId == SmithId;
    public bool SmithReady => _smithButton is { Disabled: false } && !_smithPending;
    /// <summary>
    /// Only creates the controls and wires their events. The texts, colours and enabled states are
    /// filled in later by RefreshSmith.
    /// </summary>
    private void BuildSmith()
    {
        _smithWin = Window("Demirci", out var body, out _smithTitle, CloseShop);
        _smithWin.Name = "DemirciPenceresi";
        _smithWin.CustomMinimumSize = new Vector2(400, 0);
        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 12);
        _smithSlot = new SmithSlotControl { Ui = this, Name = "DemirciYuvasi" };
        top.AddChild(_smithSlot);
        var info = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _smithName = Ui.Title("", 19);
        _smithName.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        info.AddChild(_smithName);
        _smithChance = Ui.Label("", 15, Ui.Accent);
        info.AddChild(_smithChance);
        top.AddChild(info);
        body.AddChild(top);
        _smithStats = Ui.Label("");
        body.AddChild(_smithStats);
        body.AddChild(new HSeparator());
        _smithCost = Ui.Label("", 14, new Color("ffd36b"));
        body.AddChild(_smithCost);
        _smithMats = new VBoxContainer();
        _smithMats.AddThemeConstantOverride("separation", 2);
        body.AddChild(_smithMats);
        _smithNote = Ui.Label("", 12, Ui.Muted);
        _smithNote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _smithNote.CustomMinimumSize = new Vector2(370, 0);
        body.AddChild(_smithNote);
        _smithButton = new Button { Text = Texts.SmithButton, FocusMode = Control.FocusModeEnum.None,
            Name = "DemirciYukselt", CustomMinimumSize = new Vector2(0, 38) };
        _smithButton.Pressed += Upgrade;
        body.AddChild(_smithButton);
        var craft = new Button
        {
            Text = "Zanaat: ocakta üret (" + Keybinds.Label(GameAction.Crafting) + ")",
            FocusMode = Control.FocusModeEnum.None,
            Name = "DemirciZanaat",
        };
        craft.Pressed += () => CraftRequested?.Invoke();
        body.AddChild(craft);
        _smithResult = Ui.Label("", 15);
        _smithResult.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _smithResult.CustomMinimumSize = new Vector2(370, 0);
        body.AddChild(_smithResult);
        // Sarsıntı penceresiyle birlikte gider, bittiğinde eski yerine geri döner
        _smithFlash = new ColorRect
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Color = new Color(1, 1, 1, 0),
        };
        // The flash rect is a direct child of the window, not of the body, so Flash can stretch it
        // over the whole window.
        _smithWin.AddChild(_smithFlash);
        // Places the window at the left edge, vertically centred, with an offset of 300.
        _smithWin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterLeft,
            Control.LayoutPresetMode.Minsize, 300);
    }
    /// <summary>
    /// The merchant id stored here gates SmithOpenNow and is sent with every UpgradeItem request.
    /// </summary>
    public void OpenSmith(ShopOpen s)
    {
        SmithId = s.MerchantId;
        _smithTitle.Text = "Demirci – " + s.MerchantName;
        _smithWin.Visible = true;
        RefreshSmith();
    }
    /// <summary>
    /// Clears the selection and any pending request, so a late reply finds no pending state. The
    /// inventory is refreshed only if the window had actually been open.
    /// </summary>
    public void CloseSmith()
    {
        bool was = _smithWin.Visible;
        _smithWin.Visible = false;
        SmithId = 0;
        SmithItem = null;
        _smithPending = false;
        _smithResult.Text = "";
        if (was) Refresh();
    }
    public void SetSmithItemFromTag(string tag)
    {
        bool equip = tag.StartsWith("eq:");
        // With no colon, IndexOf gives -1, so the whole tag is parsed as the number.
        if (!int.TryParse(tag[(tag.IndexOf(':') + 1)..], out int idx)) return;
        SetSmithItem(equip ? ItemContainer.Equipment : ItemContainer.Bag, idx);
    }
    public void SetSmithItem(ItemContainer container, int slot)
    {
        // Empty slots and unknown templates are ignored silently. Only the wrong item type gets a
        // notice.
        if (State.At(container, slot) is not { } item) return;
        var template = State.Template(item.TemplateId);
        if (template is null) return;
        if (template.Type is not (ItemType.Weapon or ItemType.Armor))
        {
            Notice?.Invoke("Yalnızca silah ve zırh yükseltilir.", true);
            return;
        }
        SmithItem = (container, slot, item.ItemId);
        _smithResult.Text = "";
        RefreshSmith();
    }

    /// <summary>
    /// Returns the selected item together with its template, following it if it has moved. As a
    /// side effect it updates or clears SmithItem.
    /// </summary>
    private (ItemSlotInfo Item, ItemTemplateInfo Template)? CurrentSmithItem()
    {
        if (SmithItem is not { } smith) return null;
        var (container, slot, id) = smith;
        // The fast path checks that the stored slot still holds the same ItemId. A different item
        // in that slot falls through to the search.
        if (State.At(container, slot) is { } item && item.ItemId == id)
        {
            var sameTemplate = State.Template(item.TemplateId);
            if (sameTemplate is not null) return (item, sameTemplate);
        }
        // Eşya yer değiştirdiyse ya çantadadır ya da üstünde takılıdır
        foreach (var source in new[] { ItemContainer.Bag, ItemContainer.Equipment })
        {
            var source_items = source == ItemContainer.Bag ? State.Bag : State.Equipment;
            for (int i = 0; i < source_items.Length; i++)
            {
                if (source_items[i] is not { } it || it.ItemId != id) continue;
                var t = State.Template(it.TemplateId);
                if (t is null) continue;
                // The bag is searched before the equipment, and the first match's new position is
                // saved so later calls take the fast path.
                SmithItem = (source, i, id);
                return (it, t);
            }
        }
        // The item is gone, for example destroyed or traded, so the window falls back to the empty
        // state.
        SmithItem = null;
        return null;
    }

    private void RefreshSmith()
    {
        if (_smithWin is null || !_smithWin.Visible) return;
        // QueueFree removes the old material rows at the end of the frame, and new rows are built
        // below on every refresh.
        foreach (Node child in _smithMats.GetChildren()) child.QueueFree();
        var rules = State.Upgrades;
        if (CurrentSmithItem() is not { } current)
        {
            _smithSlot.Set(null, null);
            _smithName.Text = "Eşya yok";
            _smithName.AddThemeColorOverride("font_color", Ui.Muted);
            _smithChance.Text = "";
            _smithStats.Text =
                Texts.SmithDropHint;
            _smithCost.Text = "";
            _smithNote.Text = "";
            _smithButton.Disabled = true;
            return;
        }
        var (item, template) = current;
        int level = item.Upgrade;
        _smithSlot.Set(item, template);
        _smithName.Text = Texts.ItemName(template, level);
        _smithName.AddThemeColorOverride("font_color", level > 0
            ? ItemState.UpgradeColor(level) : ItemState.RarityColor(template.Rarity));
        // Levels is indexed by the current upgrade level. When there are no rules or no entry for
        // this level, the item cannot go higher, and the button stays disabled.
        if (rules is null || level >= rules.Levels.Length)
        {
            _smithChance.Text = "";
            _smithStats.Text = string.Join("\n", ItemState.StatLines(
                ItemState.UpgradedStats(template, level, rules)));
            _smithCost.Text = "Bu eşya en yüksek seviyede (+5).";
            _smithNote.Text = "";
            _smithButton.Disabled = true;
            return;
        }
        // The entry at index level is the cost of the next step. For example, an item at +2 reads
        // Levels[2], the cost to reach +3.
        var cost = rules.Levels[level];
        var now = ItemState.UpgradedStats(template, level, rules);
        var next = ItemState.UpgradedStats(template, level + 1, rules);
        _smithChance.Text = Texts.SmithChance(cost.Chance);
        _smithStats.Text = Texts.SmithNext(level + 1, rules.StatPercentPerLevel) + "\n"
            + string.Join("\n", ItemState.StatLines(now, next));
        // The gold cost depends on the template's required level through Formulas.UpgradeGoldCost.
        long cash = Formulas.UpgradeGoldCost(cost.Gold, cost.GoldPerItemLevel, template.LevelReq);
        _smithCost.Text = Texts.SmithCost(cash, State.Gold);
        _smithCost.AddThemeColorOverride("font_color", State.Gold >= cash ? new Color("ffd36b") : Ui.Error);
        // Starts with the gold check and is then ANDed with each material's count, so one short
        // material disables the button.
        bool enough = State.Gold >= cash;
        foreach (var mat in cost.Materials)
        {
            var m = State.Template(mat.TemplateId);
            int have = State.BagCount(mat.TemplateId);
            var line = new HBoxContainer();
            line.AddChild(Icons.ItemIcon(m, mat.TemplateId, 24, 1));
            var label = Ui.Label(Texts.SmithMaterial(m?.Name ?? mat.TemplateId, have, mat.Count), 14,
                have >= mat.Count ? Ui.Ok : Ui.Error);
            label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            line.AddChild(label);
            // Malzeme elde yoksa akçeden tamamlanır; eksik parça kadar alınır
            int missing = mat.Count - have;
            if (missing > 0 && Shop?.Items.FirstOrDefault(i2 => i2.TemplateId == mat.TemplateId)
                is { TemplateId.Length: > 0 } shopItem)
            {
                // The template id and missing count are captured by the button's click handler.
                string id = mat.TemplateId;
                var buy = new Button
                {
                    Text = Texts.SmithBuy(missing, shopItem.Price * missing),
                    FocusMode = Control.FocusModeEnum.None,
                    Name = "DemirciAl_" + id,
                };
                buy.Disabled = State.Gold < shopItem.Price * missing;
                buy.Pressed += () => Buy(id, missing);
                line.AddChild(buy);
            }
            else if (missing > 0)
                line.AddChild(Ui.Label(Texts.SmithDropOnly, 12, Ui.Muted));
            _smithMats.AddChild(line);
            enough &= have >= mat.Count;
        }
        // The note warns of the level the item would drop to (level - 1) only when this level's
        // rule downgrades on failure.
        _smithNote.Text = cost.DowngradeOnFail
            ? Texts.SmithDowngrade(level - 1)
            : Texts.SmithSafe;
        // A pending request keeps the button disabled even when every requirement is met.
        _smithButton.Disabled = !enough || _smithPending;
    }

    public void Upgrade()
    {
        if (SmithId == 0 || _smithPending) return;
        // CurrentSmithItem runs first so that SmithItem holds the item's current slot before it is
        // read and sent.
        if (CurrentSmithItem() is null) return;
        if (SmithItem is not { } smith) return;
        var (container, slot, id) = smith;
        // The pending flag stays set until OnUpgradeResult or OnSmithError, which blocks repeated
        // requests.
        _smithPending = true;
        _smithButton.Disabled = true;
        _smithResult.Text = "Demirci örse vuruyor…";
        _smithResult.AddThemeColorOverride("font_color", Ui.Muted);
        Net.I.Send(new UpgradeItem(SmithId, container, slot, id));
    }

    public void OnSmithError()
    {
        // Errors that arrive without a pending upgrade are ignored, so any existing result text
        // stays.
        if (!_smithPending) return;
        _smithPending = false;
        _smithResult.Text = "";
        RefreshSmith();
    }

    public void OnUpgradeResult(UpgradeResult r)
    {
        LastUpgrade = r;
        _smithPending = false;
        string name = State.Template(r.TemplateId)?.Name ?? r.TemplateId;
        _smithResult.Text = Texts.UpgradeOutcome(r, name);
        bool ok = r.Outcome == UpgradeOutcome.Success;
        _smithResult.AddThemeColorOverride("font_color", ok ? new Color("ffd36b") : Ui.Error);
        // Success flashes gold, a downgrade dark red, and any other failure a lighter red.
        Flash(ok ? new Color(1f, 0.83f, 0.35f) :
            r.Outcome == UpgradeOutcome.Downgraded ? new Color(0.6f, 0.08f, 0.05f) : new Color(0.85f, 0.25f, 0.2f),
            ok);
        RefreshSmith();
    }

    // Başarıda altın rengi parlama ve yuva büyüyüp yerine oturur; başarısızlıkta kırmızı parlama ve pencere sarsılır.
    private void Flash(Color color, bool success)
    {
        // Killing the previous tween restarts the animation rather than running two at once.
        _smithTween?.Kill();
        _smithFlash.Size = _smithWin.Size;
        _smithFlash.Position = Vector2.Zero;
        // Opacity starts at 0.38 on success or 0.32 on failure and fades to zero over 0.9 seconds.
        _smithFlash.Color = color with { A = success ? 0.38f : 0.32f };
        _smithTween = CreateTween().SetParallel();
        _smithTween.TweenProperty(_smithFlash, "color:a", 0f, 0.9)
            .SetTrans(Tween.TransitionType.Expo).SetEase(Tween.EaseType.Out);
        // The pivot is centred so the slot scales from 1.35 back to 1 around its middle.
        _smithSlot.PivotOffset = _smithSlot.Size / 2f;
        if (success)
        {
            _smithSlot.Scale = new Vector2(1.35f, 1.35f);
            _smithTween.TweenProperty(_smithSlot, "scale", Vector2.One, 0.6)
                .SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
            return;
        }
        // Six sequential steps of 0.045 seconds each (0.27 s in total) shake the window. The last
        // offset is 0, which puts it back at its starting position.
        var home = _smithWin.Position;
        var shake = CreateTween();
        foreach (float dx in new[] { -9f, 8f, -6f, 5f, -3f, 0f })
            shake.TweenProperty(_smithWin, "position", home + new Vector2(dx, 0), 0.045);
    }

}
