/*
 * Provides a framed drop slot. _Ready builds a 72×72 panel holding an icon, a hint label and an
 * outlined "+N" label, all stacked in one holder. Set switches between the empty and filled looks
 * and recolors the border. A drop passes its string tag to Ui.SetSmithItemFromTag.
 */
using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// Silah/zırh yükseltmenin orta yuvası — yükseltilecek silah/zırh buraya sürüklenip bırakılır.
public partial class SmithSlotControl : PanelContainer
{
    /// <summary>
    /// Must be assigned before any filled Set or drop, because both read it.
    /// </summary>
    public ItemsUi Ui { get; set; } = null!;
    private IconView _icon = null!;
    private Label _plus = null!, _hint = null!;
    /// <summary>
    /// Holds a template only while the slot is filled, so a custom tooltip is built only then.
    /// </summary>
    private ItemTemplateInfo? _template;
    /// <summary>
    /// Kept so Set can recolor the border later on the same override.
    /// </summary>
    private StyleBoxFlat _box = null!;

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(72, 72);
        // Stop lets the panel itself receive drag-and-drop calls.
        MouseFilter = MouseFilterEnum.Stop;
        _box = new StyleBoxFlat { BgColor = new Color(0.06f, 0.07f, 0.06f, 0.95f), BorderColor = new Color("6b5a3a"), BorderWidthTop = 3, BorderWidthBottom = 3, BorderWidthLeft = 3, BorderWidthRight = 3, CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6, ContentMarginLeft = 8, ContentMarginRight = 8, ContentMarginTop = 8, ContentMarginBottom = 8 };
        AddThemeStyleboxOverride("panel", _box);
        // The holder ignores the mouse so drops fall through to the panel; its children overlay it
        // at full size.
        var holder = new Control { MouseFilter = MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(56, 56) };
        AddChild(holder);
        _icon = new IconView { Visible = false };
        _icon.SetAnchorsPreset(LayoutPreset.FullRect);
        holder.AddChild(_icon);
        _hint = Evvelia.Client.Ui.Label("Sürükle", 11, Evvelia.Client.Ui.Muted);
        _hint.MouseFilter = MouseFilterEnum.Ignore;
        _hint.HorizontalAlignment = HorizontalAlignment.Center;
        _hint.VerticalAlignment = VerticalAlignment.Center;
        _hint.SetAnchorsPreset(LayoutPreset.FullRect);
        holder.AddChild(_hint);
        _plus = Evvelia.Client.Ui.Label("", 16, Colors.White);
        _plus.MouseFilter = MouseFilterEnum.Ignore;
        _plus.SetAnchorsPreset(LayoutPreset.FullRect);
        _plus.AddThemeColorOverride("font_outline_color", Colors.Black);
        _plus.AddThemeConstantOverride("outline_size", 6);
        if (Evvelia.Client.Ui.BoldFont is { } f1) _plus.AddThemeFontOverride("font", f1);
        holder.AddChild(_plus);
    }

    public void Set(ItemSlotInfo? item, ItemTemplateInfo? t)
    {
        // A Set call before _Ready has built the children does nothing.
        if (_icon == null) return;
        // An item with no template shows as empty.
        bool filled = item.HasValue && t != null;
        _template = filled ? t : null;
        _icon.Visible = filled;
        _hint.Visible = !filled;
        // An item with Upgrade 3 shows "+3"; an upgrade of 0 leaves the label blank.
        _plus.Text = filled && item!.Value.Upgrade > 0 ? $"+{item.Value.Upgrade}" : "";
        if (filled)
        {
            _icon.SetItem(t);
            // An upgraded item's border uses its upgrade color; otherwise its rarity color.
            _box.BorderColor = item!.Value.Upgrade > 0 ? ItemState.UpgradeColor(item.Value.Upgrade) : ItemState.RarityColor(t!.Rarity);
            _plus.AddThemeColorOverride("font_color", ItemState.UpgradeColor(item.Value.Upgrade));
            TooltipText = ItemState.Tooltip(t!, 1, upgrade: item.Value.Upgrade, rules: Ui.State.Upgrades);
        }
        else
        {
            _box.BorderColor = new Color("6b5a3a");
            TooltipText = Texts.SmithDropHint;
        }
    }

    /// <summary>
    /// Returns null when the slot is empty or the text is blank, so no custom tooltip is built.
    /// </summary>
    public override GodotObject? _MakeCustomTooltip(string forText)
        => _template != null && forText.Length > 0 ? IconView.Tooltip(Icons.Item(_template.Id), forText) : null;

    /// <summary>
    /// Only accepts string tags starting with "bag:" or "eq:"; any other variant type is rejected.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data)
        => data.VariantType == Variant.Type.String && (data.AsString().StartsWith("bag:") || data.AsString().StartsWith("eq:"));

    public override void _DropData(Vector2 atPosition, Variant data) => Ui.SetSmithItemFromTag(data.AsString());
}
