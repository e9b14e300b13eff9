/*
 * Builds the skill book's cards for general actions. Each GeneralCard lays out a GeneralIcon, the
 * name, a shortcut line, a short description and a chip that shows which bar slot holds the
 * action. The owning SkillBook calls SetChip to update that chip. The card calls back into the
 * book to highlight the slot when the chip is pressed, or to place the action when the card is
 * double-clicked. GeneralIcon draws a framed texture, or the name's initials when there is none,
 * and gives a "general-" plus Id string as drag data.
 */
using System;
using System.Linq;
using Godot;

namespace Evvelia.Client;

/// <summary>Genel eylem kartı: ikon, ad, kısayol, kısa açıklama ve çubuk yuvası çipi.</summary>
public partial class GeneralCard : PanelContainer
{
    public GeneralActions.Info Action { get; }
    private readonly SkillBook _book;
    private readonly string _mountName = "";
    private readonly Button _chip;
    /// <summary>
    /// -1 means the action is not on the bar, and SetChip keeps the chip disabled in that state.
    /// </summary>
    private int _barSlot = -1;

    /// <summary>
    /// Leaves _book null, so the chip and double-click handlers, which call it through ?., do
    /// nothing.
    /// </summary>
    public GeneralCard() { Action = GeneralActions.All[0]; }
    public GeneralCard(GeneralActions.Info g, SkillBook book, (string Icon, string Name) mount)
    {
        Action = g; _book = book; _mountName = mount.Name;
        CustomMinimumSize = SkillBook.CardSize;
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", HudStyle.Flat(new Color(0.09f, 0.072f, 0.058f), HudStyle.BronzeDark, 1, 5, 6, 5));
        TooltipText = g.Name;
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8); AddChild(row);
        // True only for mount actions with no mount icon supplied; it dims the icon and name and
        // adds the missing-mount line.
        var noMount = g.Mount && mount.Icon == null;
        row.AddChild(new GeneralIcon(g, GeneralActions.Icon(g, mount.Icon), noMount) { SizeFlagsVertical = SizeFlags.ShrinkBegin });
        var body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        body.AddThemeConstantOverride("separation", 0); row.AddChild(body);
        var head = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        var nm = ItemTooltip.Label(g.Name, 13, noMount ? HudStyle.Muted : HudStyle.GoldBright, true);
        nm.SizeFlagsHorizontal = SizeFlags.ExpandFill; head.AddChild(nm);
        // Görünür çip: kartın çubuktaki yuvasını gösterir; tıklanınca o yuva parlar.
        _chip = new Button { FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(HudStyle.Px(44), 0), Name = "Cip" };
        HudStyle.Chip(_chip); _chip.AddThemeFontSizeOverride("font_size", 11);
        _chip.Pressed += () => _book?.Highlight(_barSlot);
        head.AddChild(_chip); body.AddChild(head);
        body.AddChild(ItemTooltip.Label($"Kısayol {Keybinds.Label(g.Key)} · anında · bekleme yok", 11, new Color("a8c8ff")));
        // Wraps at 38 characters and shows two lines: a description that wraps to three lines
        // shows lines one and two plus an ellipsis.
        var lines = ItemTooltip.Wrap(g.Description, 38).Split('\n');
        body.AddChild(ItemTooltip.Label(string.Join("\n", lines.Take(2)) + (lines.Length > 2 ? "…" : ""), 11, HudStyle.TextLight));
        if (noMount) body.AddChild(ItemTooltip.Label("Takılı binek yok", 11, ItemTooltip.Worse));
        // Starts in the off-bar state, with the chip reading "—" and disabled until the book
        // assigns a slot.
        SetChip(-1, "");
    }
    public void SetChip(int barSlot, string key)
    {
        _barSlot = barSlot;
        var t = barSlot >= 0 ? key : "—";
        // Skips the assignment when the text is unchanged, so repeated calls with the same key
        // leave the button text alone.
        if (_chip.Text != t) _chip.Text = t;
        _chip.Disabled = barSlot < 0;
        _chip.TooltipText = barSlot >= 0 ? "Çubukta: tıkla, yuvası parlasın" : "Çubukta değil: sürükle ya da çift tıkla";
    }
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton m && m.ButtonIndex == MouseButton.Left && m.DoubleClick)
        { _book?.PlaceGeneral(Action); AcceptEvent(); }
    }
    public override GodotObject _MakeCustomTooltip(string forText) =>
        forText.Length == 0 ? null : GeneralActions.Card(Action, "Sürükle: çubuğa koy · Çift tık: ilk boş yuva", _mountName);
}

/// <summary>Genel ikon gövdesi: taze simge ya da isminin baş harfleri (büyü simgeleriyle aynı çerçeve).</summary>
public partial class GeneralIcon : Control
{
    private readonly GeneralActions.Info _g;
    private readonly Texture2D _tex;
    private readonly bool _dim;

    public GeneralIcon() : this(GeneralActions.All[0], null, false) { }
    public GeneralIcon(GeneralActions.Info g, Texture2D tex, bool dim)
    {
        _g = g; _tex = tex; _dim = dim;
        CustomMinimumSize = new Vector2(HudStyle.Px(56), HudStyle.Px(56));
        MouseFilter = MouseFilterEnum.Pass;
        // Without a texture the initials label is the only child; with one, _Draw paints the
        // texture instead.
        if (tex == null)
        {
            var init = HudStyle.Text(SkillSlot.IconText(g.Name), 15, dim ? HudStyle.Muted : new Color("f3d58a"));
            init.HorizontalAlignment = HorizontalAlignment.Center;
            init.VerticalAlignment = VerticalAlignment.Center;
            init.SetAnchorsPreset(LayoutPreset.FullRect);
            AddChild(init);
        }
    }
    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        DrawStyleBox(HudStyle.SlotFlat(_dim ? HudStyle.BronzeDark : HudStyle.Bronze), r);
        // The texture is inset 3 pixels inside the frame and tinted to 40% grey when dimmed.
        if (_tex != null) DrawTextureRect(_tex, r.Grow(-3), false, _dim ? new Color(0.4f, 0.4f, 0.4f) : Colors.White);
    }
    public override Variant _GetDragData(Vector2 atPosition)
    {
        Control p;
        // The drag preview is never dimmed, and it is a fixed 36 by 36 when a texture is used.
        if (_tex == null) p = HudStyle.Text(SkillSlot.IconText(_g.Name), 15, new Color("f3d58a"));
        else { p = new TextureRect { Texture = _tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            Size = new Vector2(36, 36), StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered }; }
        SetDragPreview(p);
        return "general-" + _g.Id;
    }
}
