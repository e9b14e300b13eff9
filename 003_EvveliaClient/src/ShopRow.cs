/*
 * Builds one clickable shop row with an icon, the item name coloured by rarity, a detail line, a
 * coin icon and the price. The constructor wires hover to swap between two panel styles and calls
 * RefreshAffordable, which the owner calls again whenever money changes. A left press runs the
 * supplied click action if there is one; otherwise Shift-click goes to AskBuy and a plain click
 * buys one unit through Buy. When a template is known, hovering shows a tooltip built from the
 * item and the player's class and level.
 */
using System;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Dükkân satırı — öğe tooltip'iyle gösterilir, tıklanınca alınır.
/// Tıklamaya başka bir işlev verilebilir (ör. satılanı geri alma): o zaman satın alma
/// yerine o çağrılır.</summary>
public partial class ShopRow : PanelContainer
{
    private readonly ItemsUi _ui;
    private readonly string _id = "";
    private readonly ItemTemplateInfo? _t;
    private readonly long _price;
    private readonly Label _priceLabel;
    private readonly ShopCurrency _currency;
    private readonly StyleBoxFlat _box, _boxHover;
    private readonly Action? _click;

    /// <summary>
    /// Leaves _ui and _priceLabel null, so RefreshAffordable, _GuiInput and _MakeCustomTooltip all
    /// return early.
    /// </summary>
    public ShopRow() { }

    public ShopRow(ItemsUi ui, string id, ItemTemplateInfo? t, long price, ShopCurrency currency, string? sub = null, Action? click = null)
    {
        _ui = ui; _id = id; _t = t; _price = price; _currency = currency; _click = click;
        CustomMinimumSize = new Vector2(0, HudStyle.Px(60));
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        _box = HudStyle.Flat(new(0, 0, 0, 0), new(0, 0, 0, 0), 0, 4, 6, 3);
        _boxHover = HudStyle.Flat(new(1f, 0.9f, 0.7f, 0.08f), HudStyle.Bronze, 1, 4, 6, 3);
        AddThemeStyleboxOverride("panel", _box);
        // Godot asks _MakeCustomTooltip for a tooltip only when this text is non-empty.
        TooltipText = t?.Name ?? id;

        var h = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        h.AddThemeConstantOverride("separation", 8);
        AddChild(h);

        h.AddChild(t is null ? Icons.ItemIcon(null, id, HudStyle.Px(44), 2) : ItemTooltip.Icon(t, HudStyle.Px(44)));
        var mid = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        mid.AddThemeConstantOverride("separation", 0);
        h.AddChild(mid);
        mid.AddChild(ItemTooltip.Label(ItemTooltip.Fit(t?.Name ?? id, 34), 12, t is null ? HudStyle.TextLight : ItemState.RarityColor(t.Rarity), bold: true));
        // A given sub line replaces the whole item detail line.
        if (sub is not null)
            mid.AddChild(ItemTooltip.Label(sub, 10, HudStyle.Muted));
        else if (t is not null)
        {
            string? reason = ui.UnusableReason(t);
            // Cuts the rarity word and the three characters after it from the start of the type
            // line, because the name colour already shows rarity.
            string meta = ItemTooltip.TypeLine(t)[(Texts.Rarity(t.Rarity).Length + 3)..];
            string lvl = t.LevelReq > 1 ? $" · Sv {t.LevelReq}" : "";
            string cls = t.Classes.Length > 0 ? " · " + string.Join(", ", t.Classes.Select(Texts.ClassName)) : "";
            // A usable item shows its Hp amount when Hp is above zero, otherwise its Mp amount.
            string eff = meta + lvl + cls + (t.Use is { } u ? " · " + (u.Hp > 0 ? $"{u.Hp} can" : $"{u.Mp} mana") : "");
            // Two hints are possible: "not your class" when the item lists classes without the
            // player's class, and "level too low" for every other reason.
            mid.AddChild(ItemTooltip.Label(ItemTooltip.Fit(eff, 44) + (reason is null ? "" : t.Classes.Length > 0 && !t.Classes.Contains(ui.Class)
                ? "  (sınıfın değil)" : "  (seviyen yetmiyor)"), 10, reason is null ? HudStyle.Muted : ItemTooltip.Worse));
        }

        h.AddChild(new CoinIcon(currency == ShopCurrency.San ? ItemsUi.SanColor : HudStyle.GoldText, currency == ShopCurrency.San));
        _priceLabel = ItemTooltip.Label($"{price}", 12, HudStyle.GoldText, bold: true);
        _priceLabel.CustomMinimumSize = new Vector2(34, 0);
        _priceLabel.HorizontalAlignment = HorizontalAlignment.Right;
        _priceLabel.VerticalAlignment = VerticalAlignment.Center;
        h.AddChild(_priceLabel);

        MouseEntered += () => AddThemeStyleboxOverride("panel", _boxHover);
        MouseExited += () => AddThemeStyleboxOverride("panel", _box);
        RefreshAffordable();
    }

    /// <summary>Para değişince çağrılır: yetmiyor → fiyat kızarır, bu sadece ipucu.
    /// Satırın kendi para birimine göre bakılır.</summary>
    public void RefreshAffordable()
    {
        if (_ui is null || _priceLabel is null) return;
        // The row's currency picks the wallet. With a price of 50 and 40 gold, the price turns
        // red, but the click still goes through.
        long wallet = _currency == ShopCurrency.San ? _ui.State.San : _ui.State.Gold;
        _priceLabel.AddThemeColorOverride("font_color", wallet >= _price
            ? (_currency == ShopCurrency.San ? ItemsUi.SanColor : HudStyle.GoldText) : ItemTooltip.Worse);
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only the press of the left button counts, so the release does not trigger a second
        // purchase.
        if (_ui is null || e is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } mb) return;
        if (_click is not null) _click();
        else if (mb.ShiftPressed) _ui.AskBuy(_id, _t, _price);
        else _ui.Buy(_id, 1);
        // The sound plays and the event is accepted in all three branches, so parent controls
        // never handle the same click.
        Sfx.Ui("ui_click");
        AcceptEvent();
    }

    public override GodotObject? _MakeCustomTooltip(string forText)
    {
        if (_t is null || _ui is null) return null;
        var col = ItemTooltip.Column(ItemTooltip.Width);
        col.AddChild(ItemTooltip.Build(_t, _ui.State, new(1, 0, InBag: false, Class: _ui.Class, Level: _ui.Level)));
        // Rows with their own click action describe taking back, not buying.
        col.AddChild(ItemTooltip.Label(_click is null ? $"Fiyat: {_price} {Texts.Currency(_currency)} · Tık: 1 al · Shift+tık: adet"
            : $"Geri al: {_price} {Texts.Currency(_currency)} · Tık", 11, HudStyle.GoldText));
        return col;
    }
}
