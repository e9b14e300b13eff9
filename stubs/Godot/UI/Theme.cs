// Stand-in for the Godot engine API (Godot 4 C#): Theme (items by name and theme type, default
// font and size, type variations), ThemeDB (fallbacks and a small default theme), and the
// StyleBox family (content margins and minimum size; drawing does nothing).
namespace Godot;

public partial class Theme : Resource
{
    Dictionary<(string, string), Color> _colors = new();
    Dictionary<(string, string), int> _constants = new();
    Dictionary<(string, string), Font> _fonts = new();
    Dictionary<(string, string), int> _fontSizes = new();
    Dictionary<(string, string), Texture2D> _icons = new();
    Dictionary<(string, string), StyleBox> _styleboxes = new();
    Dictionary<string, string> _variations = new();
    Font? _defaultFont;
    int _defaultFontSize = -1;
    float _defaultBaseScale;

    public Font? DefaultFont
    {
        get => _defaultFont;
        set { _defaultFont = value; Touch(); }
    }

    public int DefaultFontSize
    {
        get => _defaultFontSize;
        set { _defaultFontSize = value; Touch(); }
    }

    /// <summary>Every edit: controls re-measure, and the resource emits Changed.</summary>
    void Touch()
    {
        UiCache.Bump();
        EmitChanged();
    }

    public bool HasDefaultFont() => _defaultFont != null;
    public bool HasDefaultFontSize() => _defaultFontSize > 0;
    public bool HasDefaultBaseScale() => _defaultBaseScale > 0;

    static (string, string) K(StringName name, StringName themeType) => (themeType ?? "", name ?? "");

    // ---- colors ----
    public void SetColor(StringName name, StringName themeType, Color color) { _colors[K(name, themeType)] = color; Touch(); }
    public Color GetColor(StringName name, StringName themeType) => _colors.TryGetValue(K(name, themeType), out var c) ? c : new Color(0, 0, 0, 1);
    /// <summary>
    /// Clearing a color that was never set still raises Changed and bumps the cache here. Godot
    /// instead reports an error and leaves the theme and its signal alone.
    /// </summary>
    public void ClearColor(StringName name, StringName themeType) { _colors.Remove(K(name, themeType)); Touch(); }

    // ---- constants ----
    public void SetConstant(StringName name, StringName themeType, int constant) { _constants[K(name, themeType)] = constant; Touch(); }
    public int GetConstant(StringName name, StringName themeType) => _constants.TryGetValue(K(name, themeType), out var c) ? c : 0;
    public bool HasConstant(StringName name, StringName themeType) => _constants.ContainsKey(K(name, themeType));

    // ---- fonts: a theme with a default font has every font ----
    public Font GetFont(StringName name, StringName themeType) =>
        _fonts.TryGetValue(K(name, themeType), out var f) ? f : _defaultFont ?? ThemeDB.FallbackFont;
    public bool HasFont(StringName name, StringName themeType) => _fonts.ContainsKey(K(name, themeType)) || HasDefaultFont();

    // ---- font sizes: a theme with a default size has every size ----
    public void SetFontSize(StringName name, StringName themeType, int fontSize) { _fontSizes[K(name, themeType)] = fontSize; Touch(); }
    public int GetFontSize(StringName name, StringName themeType) =>
        _fontSizes.TryGetValue(K(name, themeType), out var s) && s > 0 ? s : HasDefaultFontSize() ? _defaultFontSize : ThemeDB.FallbackFontSize;
    public bool HasFontSize(StringName name, StringName themeType) =>
        (_fontSizes.TryGetValue(K(name, themeType), out var s) && s > 0) || HasDefaultFontSize();

    // ---- icons ----
    public Texture2D GetIcon(StringName name, StringName themeType) => _icons.TryGetValue(K(name, themeType), out var t) ? t : ThemeDB.FallbackIcon!;
    public bool HasIcon(StringName name, StringName themeType) => _icons.ContainsKey(K(name, themeType));

    // ---- styleboxes ----
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture)
    {
        if (texture == null) _styleboxes.Remove(K(name, themeType)); else _styleboxes[K(name, themeType)] = texture;
        Touch();
    }
    public StyleBox GetStylebox(StringName name, StringName themeType) => _styleboxes.TryGetValue(K(name, themeType), out var s) ? s : ThemeDB.FallbackStylebox;
    public bool HasStylebox(StringName name, StringName themeType) => _styleboxes.ContainsKey(K(name, themeType));

    // ---- type variations ----
    public StringName GetTypeVariationBase(StringName themeType) => _variations.TryGetValue(themeType, out var b) ? b : new StringName();

    /// <summary>Copies every item of <paramref name="other"/> into this theme (other's win), and its
    /// default font, size and scale where it has them.</summary>
    public void MergeWith(Theme other)
    {
        if (other == null) return;
        foreach (var kv in other._colors) _colors[kv.Key] = kv.Value;
        foreach (var kv in other._constants) _constants[kv.Key] = kv.Value;
        foreach (var kv in other._fonts) _fonts[kv.Key] = kv.Value;
        foreach (var kv in other._fontSizes) _fontSizes[kv.Key] = kv.Value;
        foreach (var kv in other._icons) _icons[kv.Key] = kv.Value;
        foreach (var kv in other._styleboxes) _styleboxes[kv.Key] = kv.Value;
        foreach (var kv in other._variations) _variations[kv.Key] = kv.Value;
        if (other.HasDefaultFont()) _defaultFont = other._defaultFont;
        if (other.HasDefaultFontSize()) _defaultFontSize = other._defaultFontSize;
        if (other.HasDefaultBaseScale()) _defaultBaseScale = other._defaultBaseScale;
        Touch();
    }

    public void Clear()
    {
        _colors.Clear(); _constants.Clear(); _fonts.Clear(); _fontSizes.Clear(); _icons.Clear(); _styleboxes.Clear();
        _variations.Clear();
        Touch();
    }

    /// <summary>A copy with its own item tables (the items themselves are shared unless
    /// <paramref name="subresources"/>).</summary>
    public override Resource Duplicate(bool subresources = false)
    {
        var t = (Theme)base.Duplicate(subresources);
        t._colors = new(_colors);
        t._constants = new(_constants);
        t._fonts = new(_fonts);
        t._fontSizes = new(_fontSizes);
        t._icons = new(_icons);
        t._styleboxes = subresources
            ? _styleboxes.ToDictionary(kv => kv.Key, kv => (StyleBox)kv.Value.Duplicate())
            : new(_styleboxes);
        t._variations = new(_variations);
        return t;
    }
}

/// <summary>The theme database: the fallback font (never null), size, stylebox and icon, and the
/// engine's default theme (the constants and styleboxes that size controls).</summary>
public static partial class ThemeDB
{
    static Font _fallbackFont = new FontFile { ResourceName = "fallback" };
    static Theme? _default;

    public static Font FallbackFont
    {
        get => _fallbackFont;
        set { _fallbackFont = value ?? new FontFile(); UiCache.Bump(); }
    }

    static int _fallbackFontSize = 16;

    public static int FallbackFontSize
    {
        get => _fallbackFontSize;
        set { _fallbackFontSize = value; UiCache.Bump(); }
    }
    public static StyleBox FallbackStylebox { get; set; } = new StyleBoxEmpty();
    public static Texture2D? FallbackIcon { get; set; }

    public static Theme GetDefaultTheme() => _default ??= MakeDefaultTheme();

    /// <summary>The parts of Godot's default theme that decide sizes: separations, margins and the
    /// content margins of the controls' normal styleboxes (4 px, as make_flat_stylebox gives).</summary>
    static Theme MakeDefaultTheme()
    {
        // No default font or size here: lookups that find none end at ThemeDB's fallbacks.
        var t = new Theme();
        foreach (var type in new[] { "BoxContainer", "HBoxContainer", "VBoxContainer" }) t.SetConstant("separation", type, 4);
        foreach (var type in new[] { "GridContainer", "FlowContainer", "HFlowContainer", "VFlowContainer" })
        {
            t.SetConstant("h_separation", type, 4);
            t.SetConstant("v_separation", type, 4);
        }
        t.SetConstant("separation", "HSeparator", 4);
        t.SetConstant("separation", "VSeparator", 4);
        t.SetConstant("line_spacing", "Label", 3);
        t.SetConstant("h_separation", "Button", 4);
        t.SetConstant("h_separation", "CheckBox", 4);
        t.SetConstant("h_separation", "CheckButton", 4);
        t.SetConstant("h_separation", "OptionButton", 4);
        t.SetConstant("arrow_margin", "OptionButton", 4);
        t.SetConstant("minimum_character_width", "LineEdit", 4);
        t.SetConstant("line_separation", "ItemList", 2);
        t.SetConstant("h_separation", "ItemList", 4);
        t.SetConstant("v_separation", "PopupMenu", 4);
        t.SetConstant("h_separation", "PopupMenu", 4);
        t.SetConstant("side_margin", "TabContainer", 8);
        t.SetConstant("buttons_separation", "AcceptDialog", 10);

        StyleBoxFlat Flat(float l, float tp, float r, float b) => new()
        {
            BgColor = new Color(0.1f, 0.1f, 0.1f, 0.6f),
            ContentMarginLeft = l, ContentMarginTop = tp, ContentMarginRight = r, ContentMarginBottom = b,
        };
        foreach (var type in new[] { "Button", "MenuButton", "OptionButton", "LineEdit", "TextEdit", "SpinBox" })
            foreach (var state in new[] { "normal", "hover", "pressed", "disabled", "focus", "read_only" })
                t.SetStylebox(state, type, Flat(4, 4, 4, 4));
        foreach (var type in new[] { "CheckBox", "CheckButton" })
            t.SetStylebox("normal", type, new StyleBoxEmpty { ContentMarginLeft = 4, ContentMarginTop = 4, ContentMarginRight = 4, ContentMarginBottom = 4 });
        t.SetStylebox("panel", "ItemList", Flat(4, 4, 4, 4));
        t.SetStylebox("panel", "PopupMenu", Flat(4, 4, 4, 4));
        t.SetStylebox("panel", "AcceptDialog", Flat(8, 8, 8, 8));
        t.SetStylebox("panel", "Panel", Flat(0, 0, 0, 0));
        t.SetStylebox("panel", "PanelContainer", Flat(0, 0, 0, 0));
        t.SetStylebox("panel", "TabContainer", Flat(0, 0, 0, 0));
        foreach (var state in new[] { "tab_selected", "tab_unselected", "tab_hovered", "tab_disabled" })
        {
            t.SetStylebox(state, "TabContainer", Flat(10, 4, 10, 4));
            t.SetStylebox(state, "TabBar", Flat(10, 4, 10, 4));
        }
        t.SetStylebox("background", "ProgressBar", Flat(2, 2, 2, 2));
        t.SetStylebox("fill", "ProgressBar", Flat(2, 2, 2, 2));
        t.SetStylebox("normal", "Label", new StyleBoxEmpty());
        t.SetStylebox("normal", "RichTextLabel", new StyleBoxEmpty());
        t.SetStylebox("panel", "ScrollContainer", new StyleBoxEmpty());

        var light = new Color(0.875f, 0.875f, 0.875f, 1);
        t.SetColor("font_color", "Label", new Color(1, 1, 1, 1));
        t.SetColor("default_color", "RichTextLabel", new Color(1, 1, 1, 1));
        foreach (var type in new[] { "Button", "MenuButton", "OptionButton", "CheckBox", "CheckButton", "LineEdit", "TextEdit", "ItemList", "PopupMenu", "TabContainer", "TabBar", "ProgressBar" })
            t.SetColor("font_color", type, light);
        return t;
    }
}

public partial class StyleBox : Resource
{
    float _cl = -1, _ct = -1, _cr = -1, _cb = -1;

    public float ContentMarginLeft { get => _cl; set { _cl = value; UiCache.Bump(); } }
    public float ContentMarginTop { get => _ct; set { _ct = value; UiCache.Bump(); } }
    public float ContentMarginRight { get => _cr; set { _cr = value; UiCache.Bump(); } }
    public float ContentMarginBottom { get => _cb; set { _cb = value; UiCache.Bump(); } }

    /// <summary>The style's own margin on a side (left, top, right, bottom), used where the content
    /// margin is unset (negative): the border of a flat box, the texture margin of a texture box.</summary>
    private protected virtual float StyleMargin(int side) => 0;

    float Margin(int side)
    {
        float c = side switch { 0 => ContentMarginLeft, 1 => ContentMarginTop, 2 => ContentMarginRight, _ => ContentMarginBottom };
        return c >= 0 ? c : StyleMargin(side);
    }

    internal float MarginLeft => Margin(0);
    internal float MarginTop => Margin(1);
    internal float MarginRight => Margin(2);
    internal float MarginBottom => Margin(3);

    /// <summary>Left plus right and top plus bottom margins.</summary>
    public Vector2 GetMinimumSize() => new(Margin(0) + Margin(2), Margin(1) + Margin(3));
    public Vector2 GetOffset() => new(Margin(0), Margin(1));
}

public partial class StyleBoxEmpty : StyleBox { }

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f, 1);
    public bool DrawCenter { get; set; } = true;
    int _bl, _bt, _br, _bb;

    public int BorderWidthLeft { get => _bl; set { _bl = value; UiCache.Bump(); } }
    public int BorderWidthTop { get => _bt; set { _bt = value; UiCache.Bump(); } }
    public int BorderWidthRight { get => _br; set { _br = value; UiCache.Bump(); } }
    public int BorderWidthBottom { get => _bb; set { _bb = value; UiCache.Bump(); } }
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f, 1);
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public float ExpandMarginLeft { get; set; }
    public float ExpandMarginTop { get; set; }
    public float ExpandMarginRight { get; set; }
    public float ExpandMarginBottom { get; set; }
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public int ShadowSize { get; set; }
    public Vector2 ShadowOffset { get; set; }

    private protected override float StyleMargin(int side) =>
        side switch { 0 => BorderWidthLeft, 1 => BorderWidthTop, 2 => BorderWidthRight, _ => BorderWidthBottom };
}

public partial class StyleBoxLine : StyleBox
{
    public Color Color { get; set; } = new(0, 0, 0, 1);
    public float GrowBegin { get; set; } = 1;
    public float GrowEnd { get; set; } = 1;
    int _thickness = 1;
    bool _vertical;

    public int Thickness { get => _thickness; set { _thickness = value; UiCache.Bump(); } }
    public bool Vertical { get => _vertical; set { _vertical = value; UiCache.Bump(); } }

    private protected override float StyleMargin(int side) =>
        Vertical ? (side is 0 or 2 ? Thickness / 2f : 0) : (side is 1 or 3 ? Thickness / 2f : 0);
}

public partial class StyleBoxTexture : StyleBox
{
    public Texture2D? Texture { get; set; }
    float _tl, _tt, _tr, _tb;

    public float TextureMarginLeft { get => _tl; set { _tl = value; UiCache.Bump(); } }
    public float TextureMarginTop { get => _tt; set { _tt = value; UiCache.Bump(); } }
    public float TextureMarginRight { get => _tr; set { _tr = value; UiCache.Bump(); } }
    public float TextureMarginBottom { get => _tb; set { _tb = value; UiCache.Bump(); } }
    public float ExpandMarginLeft { get; set; }
    public float ExpandMarginTop { get; set; }
    public float ExpandMarginRight { get; set; }
    public float ExpandMarginBottom { get; set; }
    public Rect2 RegionRect { get; set; }
    public Color ModulateColor { get; set; } = new(1, 1, 1, 1);
    public bool DrawCenter { get; set; } = true;

    private protected override float StyleMargin(int side) =>
        side switch { 0 => TextureMarginLeft, 1 => TextureMarginTop, 2 => TextureMarginRight, _ => TextureMarginBottom };
}

internal static class UiMath
{
    internal static Vector2 Floor(Vector2 v) => new(MathF.Floor(v.X), MathF.Floor(v.Y));
    internal static Vector2 Max(Vector2 a, Vector2 b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    /// <summary>Godot's Math::round: halves away from zero.</summary>
    internal static double Round(double v) => Math.Round(v, MidpointRounding.AwayFromZero);
}
