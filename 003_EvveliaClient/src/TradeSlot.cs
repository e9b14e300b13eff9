/*
 * Shows one item cell in the trade window and lets the player edit their own side of the offer.
 * Set stores the item, template and upgrade rules, and Apply redraws the icon, quantity and
 * upgrade badges, border and tooltip from them. On the player's own side (Mine), dropping a "bag:"
 * payload calls Trade.AddBagSlot, and right-clicking a filled cell calls Trade.RemoveBagSlot. The
 * offer changes go through TradeUi rather than being applied here.
 */
using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Takasta bir eşya gözü: <see cref="ItemSlotControl"/> ile aynı karenin içine. Kendi tarafındaki
/// göz sürükle-bırak'la çantadan doldurulur, sağ tıkla geri alınır.</summary>
public partial class TradeSlot : PanelContainer
{
    /// <summary>
    /// Trade cells use the same size as bag cells, so icons scale the same in both.
    /// </summary>
    public static int SlotSize => ItemSlotControl.BagSize;

    /// <summary>
    /// Code on the player's own side dereferences this without a null check, so it must be set for
    /// any slot with Mine true.
    /// </summary>
    public TradeUi? Trade { get; set; }
    public bool Mine { get; set; }
    public TradeItemInfo? Item { get; private set; }

    private ItemTemplateInfo? _template;
    private IconView _icon = null!;
    private Label _qty = null!, _plus = null!;
    private StyleBoxFlat _box = null!;
    private UpgradeRulesInfo? _rules;

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(SlotSize, SlotSize);
        MouseFilter = MouseFilterEnum.Stop;
        // The 3px content margins on each side are why the holder below is SlotSize - 6.
        _box = new StyleBoxFlat
        {
            BgColor = new Color(0.08f, 0.09f, 0.08f, 0.92f), BorderColor = new Color("3d4a41"),
            BorderWidthTop = 2, BorderWidthBottom = 2, BorderWidthLeft = 2, BorderWidthRight = 2,
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
            ContentMarginLeft = 3, ContentMarginRight = 3, ContentMarginTop = 3, ContentMarginBottom = 3,
        };
        AddThemeStyleboxOverride("panel", _box);

        var holder = new Control { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(SlotSize - 6, SlotSize - 6) };
        AddChild(holder);
        _icon = new IconView { Visible = false };
        _icon.SetAnchorsPreset(LayoutPreset.FullRect);
        holder.AddChild(_icon);
        _qty = Corner(holder, HorizontalAlignment.Right, VerticalAlignment.Bottom, 4);
        _plus = Corner(holder, HorizontalAlignment.Left, VerticalAlignment.Top, 5);
        // The negative offset moves the upgrade badge up and left into the corner, over the border
        // padding.
        _plus.Position = new Vector2(-3, -5);

        GuiInput += e =>
        {
            // Right-click removal only works on the player's own filled cells; the other side's
            // offer is read-only.
            if (!Mine || Item is not { } i) return;
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true })
            {
                Trade!.RemoveBagSlot(i.Slot);
                // Marks the click as handled so it does not reach controls underneath.
                AcceptEvent();
            }
        };
        // Set may run before the node enters the tree, so the stored values are applied here once
        // the children exist.
        Apply();
    }

    private static Label Corner(Control parent, HorizontalAlignment h, VerticalAlignment v, int outline)
    {
        var l = Ui.Label("", 13, Colors.White);
        l.MouseFilter = MouseFilterEnum.Ignore;
        l.HorizontalAlignment = h;
        l.VerticalAlignment = v;
        l.SetAnchorsPreset(LayoutPreset.FullRect);
        l.AddThemeColorOverride("font_outline_color", Colors.Black);
        l.AddThemeConstantOverride("outline_size", outline);
        parent.AddChild(l);
        return l;
    }

    public void Set(TradeItemInfo? item, ItemTemplateInfo? template, UpgradeRulesInfo? rules)
    {
        Item = item;
        _template = template;
        _rules = rules;
        // Before _Ready the child controls do not exist yet, so only the values are stored.
        if (_icon is not null)
        {
            Apply();
        }
    }

    private void Apply()
    {
        // A cell counts as filled only when both the item and its template are known; with just
        // one of them it draws as empty.
        bool filled = Item is not null && _template is not null;
        _icon.Visible = filled;
        if (filled)
        {
            _icon.SetItem(_template!);
        }

        // A single item shows no count; a stack of 5 shows "5".
        _qty.Text = filled && Item!.Quantity > 1 ? Item.Quantity.ToString() : "";
        // The upgrade badge reads from Item alone, so it can show even when the template is
        // missing.
        int up = Item?.Upgrade ?? 0;
        _plus.Text = up > 0 ? $"+{up}" : "";
        _plus.AddThemeColorOverride("font_color", ItemState.UpgradeColor(up));
        _box.BorderColor = filled ? ItemState.RarityColor(_template!.Rarity) : new Color("3d4a41");
        TooltipText = filled ? ItemState.Tooltip(_template!, Item!.Quantity, false, false, up, _rules, false)
                            + (Mine ? "\nSağ tık: tekliften çıkar" : "") : (Mine ? "Çantadan eşya sürükle ya da çantada sağ tıkla" : "");
    }

    /// <summary>
    /// Returns null for empty cells, which leaves the plain tooltip handling to the engine.
    /// </summary>
    public override GodotObject _MakeCustomTooltip(string forText)
        => _template is not null && Item is not null && forText.Length > 0
            ? IconView.Tooltip(Icons.Item(_template.Id), forText) : null!;

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // Returning an empty Variant cancels the drag.
        if (!Mine || Item is null || _template is null) return default;
        SetDragPreview(IconView.ForItem(_template, 40f));
        // For example, an item from bag slot 7 produces the payload "takas-7".
        return $"takas-{Item.Slot}";
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
        => Mine && data.VariantType == Variant.Type.String && data.AsString().StartsWith("bag:");

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        // Skips the four-character "bag:" prefix, so "bag:12" gives slot 12; a non-numeric rest is
        // ignored.
        if (int.TryParse(data.AsString()[4..], out int slot))
        {
            Trade!.AddBagSlot(slot);
        }
    }
}
