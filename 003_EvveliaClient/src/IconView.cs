using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// An item icon: the image fitted to the slot keeping its aspect ratio, centered.
/// A solid fallback swatch with initials shows until / unless the image exists.
/// </summary>
public partial class IconView : Control
{
    private readonly TextureRect _tex;
    private readonly ColorRect _color;
    private readonly Label _initials;

    public bool HasTexture => _tex.Texture != null;

    public IconView()
    {
        // Every layer ignores the mouse so clicks and hovers reach the slot control underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        _color = new ColorRect { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _color.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_color);
        _tex = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        _tex.SetAnchorsPreset(LayoutPreset.FullRect);
        // Children draw in add order, so the picture covers the swatch and the initials sit on top
        // of both.
        AddChild(_tex);
        _initials = Ui.Outlined(Ui.Label("", 13, Colors.White), 4);
        _initials.MouseFilter = MouseFilterEnum.Ignore;
        _initials.HorizontalAlignment = HorizontalAlignment.Center;
        _initials.VerticalAlignment = VerticalAlignment.Center;
        _initials.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_initials);
    }

    public void SetItem(ItemTemplateInfo? t)
    {
        // Null clears the slot: no picture, transparent color and empty name, which hides every
        // layer.
        Set(t == null ? null : Icons.Item(t.Id), t == null ? Colors.Transparent : ItemState.IconColor(t), t?.Name ?? "");
    }

    /// <summary>Shows <paramref name="tex"/> when available, otherwise a swatch with initials (nothing when the name is empty).</summary>
    public void Set(Texture2D? tex, Color fallback, string name)
    {
        _tex.Texture = tex;
        // With no picture and no name the slot shows nothing at all, not even the fallback color,
        // so an empty slot stays blank.
        bool noDecoration = tex == null && name.Length == 0;
        _color.Visible = tex == null && !noDecoration;
        _color.Color = fallback;
        _initials.Text = tex == null && !noDecoration ? SkillSlot.IconText(name) : "";
    }

    public static IconView ForItem(ItemTemplateInfo? t, float size)
    {
        // Size is set as well as the minimum size so the icon is square even when no container
        // lays it out.
        var v = new IconView { Size = new Vector2(size, size), CustomMinimumSize = new Vector2(size, size) };
        v.SetItem(t);
        return v;
    }

    /// <summary>Tooltip with the icon next to the text (item detail, skill info).</summary>
    public static Control Tooltip(Texture2D? tex, string text)
    {
        var box = new HBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        // Without a picture the tooltip holds only the label, with no empty gap.
        if (tex != null)
        {
            var col = new VBoxContainer();
            col.AddChild(new TextureRect
            {
                Texture = tex,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                CustomMinimumSize = new Vector2(56, 56),
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            });
            box.AddChild(col);
        }
        var lbl = new Label { Text = text, ThemeTypeVariation = "TooltipLabel" };
        box.AddChild(lbl);
        return box;
    }
}

/// <summary>Button with a per-button tooltip icon shown next to its tooltip text.
/// Without a TooltipIcon the native tooltip is kept.</summary>
public partial class IconButton : Button
{
    public Texture2D? TooltipIcon { get; set; }

    /// <summary>
    /// Returning null leaves the tooltip to Godot's default text-only one, which also happens for
    /// empty tooltip text even when an icon is set.
    /// </summary>
    public override GodotObject? _MakeCustomTooltip(string forText)
    {
        return TooltipIcon != null && forText.Length > 0 ? IconView.Tooltip(TooltipIcon, forText) : null;
    }
}
