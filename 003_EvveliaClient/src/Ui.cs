using System;
using Godot;

namespace Evvelia.Client;

/// <summary>Tema sistemi: paleta, koyu yeşil arayüz, küçük kontrol yardımcıları.</summary>
public static class Ui
{
    /// <summary>
    /// Default horizontal content padding for HudPanel, and also used as the horizontal padding of
    /// textured buttons and field insets in CreateTheme.
    /// </summary>
    public const int HudMargin = 12;
    public const int HudGap = 8;

    /// <summary>
    /// Panel is the fallback fill of the window frame, Accent the default title color, and Error
    /// and Muted the two colors SetStatus switches between.
    /// </summary>
    public static readonly Color Bg = new("1d2420");
    public static readonly Color Panel = new("2a332d");
    public static readonly Color Accent = new("c9b37a");
    public static readonly Color TextColor = new("e8e2c8");
    public static readonly Color Muted = new("9aa596");
    public static readonly Color Error = new("e0796b");
    public static readonly Color Ok = new("8fcf8a");

    // Oyun içi çubuk ve isim renkleri.
    public static readonly Color HpColor = new("2fa37a");
    public static readonly Color HpLowColor = new("e69f00");
    public static readonly Color MpColor = new("4aa8e8");
    public static readonly Color XpColor = new("b07cd8");
    public static readonly Color HostileHpColor = new("d5602a");
    public static readonly Color FriendlyNameColor = new("86e08a");
    /// <summary>
    /// Same hex as HpColor, kept as a separate field.
    /// </summary>
    public static readonly Color FriendlyHpColor = new("2fa37a");
    /// <summary>Arka plan illüstrasyonu; yoksa düz Bg alanı kalır.</summary>
    public static Texture2D? Backdrop { get; set; }

    private const string UiDir = "res://assets/ui/";
    private const string FontDir = "res://assets/fonts/";

    /// <summary>
    /// Null until first access. A font that fails to load leaves its field null, so ??= tries the
    /// load again on every later access.
    /// </summary>
    private static Theme? _theme;
    private static Font? _body;
    private static Font? _bodyBold;
    private static Font? _title;

    /// <summary>
    /// Built once per process, then returned from _theme.
    /// </summary>
    public static Theme Theme => _theme ??= CreateTheme();

    /// <summary>Noto Sans (variable) örnekleri — tüm UI gövdesi ve başlıkları.</summary>
    public static Font? BodyFont => _body ??= LoadVariable(FontDir + "NotoSans-Variable.ttf", 400);
    /// <summary>
    /// Same file as BodyFont at weight 650 instead of 400. Each property makes its own
    /// FontVariation, so the two weights never share one variation.
    /// </summary>
    public static Font? BoldFont => _bodyBold ??= LoadVariable(FontDir + "NotoSans-Variable.ttf", 650);
    /// <summary>
    /// Loaded as a plain FontFile with no weight variation; null when the file is absent.
    /// </summary>
    public static Font? TitleFont => _title ??= ResourceLoader.Exists(FontDir + "Marcellus-Regular.ttf")
        ? GD.Load<FontFile>(FontDir + "Marcellus-Regular.ttf")
        : null;

    /// <summary>
    /// Returns null when the file is missing. Otherwise it wraps the font in a FontVariation whose
    /// OpenType "weight" axis is set to the given value.
    /// </summary>
    private static Font? LoadVariable(string path, int weight)
    {
        if (!ResourceLoader.Exists(path)) return null;
        var file = GD.Load<FontFile>(path);
        var fv = new FontVariation { BaseFont = file };
        // VariationOpentype is keyed by numeric axis tags, so the axis name is converted through
        // the active text server.
        long wTag = TextServerManager.GetPrimaryInterface().NameToTag("weight");
        fv.VariationOpentype = new Godot.Collections.Dictionary { { wTag, weight } };
        return fv;
    }

    /// <summary>Illüstrasyon kutusu (9-dilimli); bulunamazsa null.</summary>
    private static StyleBox? Tex(string file, int margin, int contentH, int contentV,
        Color? modulate = null)
    {
        // margin is the 9-slice border on all four sides; contentH pads left and right, contentV
        // pads top and bottom. For example, Tex("panel_window.png", 16, 26, 22) keeps 16 px edges
        // unstretched and insets content by 26 px horizontally and 22 px vertically.
        string path = UiDir + file;
        if (!ResourceLoader.Exists(path)) return null;
        var box = new StyleBoxTexture
        {
            Texture = GD.Load<Texture2D>(path),
            TextureMarginLeft = margin, TextureMarginRight = margin,
            TextureMarginTop = margin, TextureMarginBottom = margin,
            ContentMarginLeft = contentH, ContentMarginRight = contentH,
            ContentMarginTop = contentV, ContentMarginBottom = contentV,
        };
        // Tints the texture, which lets one field_inset.png give differently shaded normal, focus
        // and list boxes.
        if (modulate.HasValue) box.ModulateColor = modulate.Value;
        return box;
    }

    /// <summary>HUD kabı; resim yoksa düz yarı saydam kutu.</summary>
    public static StyleBox HudPanel(int marginH = HudMargin, int marginV = 8)
        => Tex("panel_hud.png", 16, marginH, marginV)
           ?? (StyleBox)new StyleBoxFlat
           {
               // Fallback when panel_hud.png is absent: near-black green at 78% opacity with 6 px
               // corners, using the same content margins as the textured box.
               BgColor = new Color(0.08f, 0.1f, 0.09f, 0.78f),
               CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
               CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
               ContentMarginLeft = marginH, ContentMarginRight = marginH,
               ContentMarginTop = marginV, ContentMarginBottom = marginV,
           };

    /// <summary>Düz renkli, yuvarlak köşeli kutu (sekme ve kaydırıcı parçaları).</summary>
    internal static StyleBoxFlat Flat(string hex, float alpha = 1f, int radius = 4)
    {
        // new Color(color, alpha) replaces the hex color's alpha. Padding is fixed at 14 by 6, and
        // callers such as the slider track overwrite it afterwards.
        var box = new StyleBoxFlat
        {
            BgColor = new Color(new Color(hex), alpha),
            CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius,
            CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius,
            ContentMarginLeft = 14, ContentMarginRight = 14, ContentMarginTop = 6, ContentMarginBottom = 6,
        };
        return box;
    }

    private static Theme CreateTheme()
    {
        // The textured path pads content HudMargin by 6, while the flat fallback pads 14 by 7, so
        // button size can shift slightly when the images are missing.
        StyleBox Btn(string file, string hex) =>
            Tex(file, 8, HudMargin, 6) ?? (StyleBox)new StyleBoxFlat
            {
                BgColor = new Color(hex), CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5,
                CornerRadiusBottomLeft = 5, CornerRadiusBottomRight = 5,
                ContentMarginLeft = 14, ContentMarginRight = 14, ContentMarginTop = 7, ContentMarginBottom = 7,
            };

        // 17 is the font size for every control without an override. DefaultFont is set only when
        // the body font loaded, so Godot's built-in font stays otherwise.
        var theme = new Theme { DefaultFontSize = 17 };
        var body = BodyFont;
        if (body != null) theme.DefaultFont = body;

        // Ana pencere kabı — çerçeve resmi (resim yoksa koyu flat).
        StyleBox window = Tex("panel_window.png", 16, 26, 22)
                          ?? (StyleBox)new StyleBoxFlat
                          {
                              BgColor = Panel,
                              CornerRadiusTopLeft = 8, CornerRadiusTopRight = 8,
                              CornerRadiusBottomLeft = 8, CornerRadiusBottomRight = 8,
                              ContentMarginLeft = 24, ContentMarginRight = 24,
                              ContentMarginTop = 20, ContentMarginBottom = 20,
                              BorderColor = new Color("3d4a41"), BorderWidthBottom = 1, BorderWidthTop = 1,
                              BorderWidthLeft = 1, BorderWidthRight = 1,
                          };
        // Applies to every PanelContainer, including those Window returns. A panel that wants
        // another look needs its own override, such as HudPanel.
        theme.SetStylebox("panel", "PanelContainer", window);
        // Tooltips reuse the HUD box with 9 px vertical padding.
        theme.SetStylebox("panel", "TooltipPanel", HudPanel(marginV: 9));
        theme.SetColor("font_color", "TooltipLabel", TextColor);
        theme.SetFontSize("font_size", "TooltipLabel", 14);

        // Düğmeler — resimli; resim yoksa duruma göre tonlu düz kutu.
        theme.SetStylebox("normal", "Button", Btn("button_normal.png", "4a5a45"));
        theme.SetStylebox("hover", "Button", Btn("button_hover.png", "5a6d53"));
        theme.SetStylebox("pressed", "Button", Btn("button_pressed.png", "3a4736"));
        theme.SetStylebox("disabled", "Button", Btn("button_disabled.png", "333b31"));

        // Odak çerçevesi — klavye/pad ile hangi kontrolde olduğumuz her zaman belli.
        var focus = new StyleBoxFlat
        {
            DrawCenter = false,
            BorderColor = new Color(Accent, 0.9f),
            BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2,
            CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
            ExpandMarginLeft = 2, ExpandMarginRight = 2, ExpandMarginTop = 2, ExpandMarginBottom = 2,
        };
        // One StyleBoxFlat instance is shared by all these types and by tab_focus, so editing it
        // changes every focus frame.
        foreach (string t in new[] { "Button", "OptionButton", "CheckButton", "CheckBox", "HSlider", "LineEdit", "ItemList" })
            theme.SetStylebox("focus", t, focus);
        theme.SetStylebox("tab_selected", "TabContainer", Flat("4a5a45", 1f, 4));
        theme.SetStylebox("tab_hovered", "TabContainer", Flat("3d4a39", 1f, 4));
        theme.SetStylebox("tab_unselected", "TabContainer", Flat("252c26", 1f, 4));
        theme.SetStylebox("tab_focus", "TabContainer", focus);
        theme.SetStylebox("panel", "TabContainer", new StyleBoxFlat
        {
            BgColor = new Color(0.07f, 0.08f, 0.07f, 0.6f),
            ContentMarginLeft = 16, ContentMarginRight = 16, ContentMarginTop = 14, ContentMarginBottom = 14,
            CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4, CornerRadiusTopRight = 4,
        });
        theme.SetColor("font_selected_color", "TabContainer", Accent);
        theme.SetColor("font_unselected_color", "TabContainer", Muted);
        theme.SetColor("font_hovered_color", "TabContainer", TextColor);

        // A StyleBox's minimum size comes from its content margins, so 3 + 3 makes the track and
        // fill 6 px tall.
        var track = Flat("1a1f1b", 1f, 3);
        track.ContentMarginTop = track.ContentMarginBottom = 3;
        theme.SetStylebox("slider", "HSlider", track);
        var fill = Flat("8a7a4c", 1f, 3);
        fill.ContentMarginTop = fill.ContentMarginBottom = 3;
        theme.SetStylebox("grabber_area", "HSlider", fill);
        // The same fill box for both states keeps the filled part unchanged while hovered.
        theme.SetStylebox("grabber_area_highlight", "HSlider", fill);
        theme.SetColor("font_color", "CheckButton", TextColor);
        theme.SetColor("font_color", "CheckBox", TextColor);
        theme.SetColor("font_hover_color", "CheckButton", new Color("fff6d8"));
        theme.SetColor("font_color", "Button", TextColor);
        theme.SetColor("font_hover_color", "Button", new Color("fff6d8"));
        theme.SetColor("font_pressed_color", "Button", Accent);
        theme.SetColor("font_disabled_color", "Button", new Color("8a8676"));
        theme.SetColor("font_color", "Label", TextColor);

        // Alan/liste içi kutusu (9 parça), tonlanmış.
        var inset = Tex("field_inset.png", 10, HudMargin, 8, new Color(0.42f, 0.4f, 0.38f, 1f));
        // When field_inset.png is missing, LineEdit, ItemList and PopupMenu keep Godot's default
        // boxes. The PopupMenu panel is only set inside this branch.
        if (inset != null)
        {
            theme.SetStylebox("normal", "LineEdit", inset);
            // Runs after the shared focus loop, so a LineEdit gets this brighter-tinted inset as
            // its focus box instead of the outline frame.
            theme.SetStylebox("focus", "LineEdit", Tex("field_inset.png", 10, HudMargin, 8, new Color(0.6f, 0.55f, 0.46f, 1f)));
            theme.SetStylebox("normal", "ItemList", Tex("field_inset.png", 10, 8, 8, new Color(0.3f, 0.29f, 0.28f, 1f)));
            theme.SetStylebox("panel", "PopupMenu", HudPanel(8, 8));
        }
        theme.SetColor("font_color", "LineEdit", new Color("f3ecd6"));
        theme.SetColor("font_placeholder_color", "LineEdit", new Color(0.85f, 0.8f, 0.7f, 0.55f));
        theme.SetColor("font_color", "ItemList", TextColor);

        // Yatay çizgi — ayraç resmi.
        if (ResourceLoader.Exists(UiDir + "divider.png"))
        {
            // No texture margins are set, so the divider image stretches as a whole. Its 4 + 4
            // content margins give the box an 8 px minimum height.
            var sep = new StyleBoxTexture { Texture = GD.Load<Texture2D>(UiDir + "divider.png"), ContentMarginTop = 4, ContentMarginBottom = 4 };
            theme.SetStylebox("separator", "HSeparator", sep);
            theme.SetConstant("separation", "HSeparator", 14);
        }

        return theme;
    }

    /// <summary>Ekran arkasındaki illüstrasyon; yoksa düz renk.</summary>
    public static Control Background() => new BackdropView();

    /// <summary>Başlıklı, kapat düğmeli pencere; <paramref name="onClose"/> verilmezse kapat düğmesi pencereyi gizler.
    /// İçeriği body'ye koy (başlık + kapat düğmesi otomatik).</summary>
    public static PanelContainer Window(string title, out VBoxContainer body, Action? onClose = null, int titleSize = 24)
    {
        // Layout is win → outer VBox → head (title and close button) then body, with 10 px between
        // head and body.
        var win = new PanelContainer();
        var outer = new VBoxContainer();
        outer.AddThemeConstantOverride("separation", 10);
        win.AddChild(outer);

        var head = new HBoxContainer();
        var t = Title(title, titleSize);
        t.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(t);

        // FocusMode None keeps the close button out of keyboard and pad focus navigation.
        var close = new Button { Text = "×", TooltipText = "Kapat", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(34, 0) };
        // Without onClose the window only hides and stays in the tree. Hiding raises
        // VisibilityChanged, which WindowSounds turns into the close sound.
        close.Pressed += () => { if (onClose != null) onClose(); else win.Visible = false; };
        head.AddChild(close);

        outer.AddChild(head);

        body = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 8);
        outer.AddChild(body);

        WindowSounds(win);
        return win;
    }

    /// <summary>Açılış/kapanış sesleri; pencere oluşturulduktan sonraki ilk 0,5 sn içinde ve
    /// ağaçta değilken çalınmaz.</summary>
    private static void WindowSounds(PanelContainer win)
    {
        // born and shown are captured per window, so each window keeps its own creation time and
        // last seen visibility.
        ulong born = Time.GetTicksMsec();
        bool shown = win.Visible;
        win.VisibilityChanged += () =>
        {
            // Ignores notifications that leave the window's own Visible unchanged, so only real
            // open or close transitions pass.
            if (win.Visible == shown) return;
            shown = win.Visible;
            // shown is updated before this check, so a muted change still counts as the new state.
            // Example: created at 10000 ms and hidden at 10300 ms gives 300 < 500, so no sound
            // plays.
            if (!win.IsInsideTree() || Time.GetTicksMsec() - born < 500) return;
            Sfx.Ui(shown ? Sfx.WindowOpen : Sfx.WindowClose, -16f, 1f);
        };
    }

    /// <summary>Seçildiğinde altın işaretli düğme (sekme, filtre, seçenek) — toggle oldukları her yerde aynı dil.</summary>
    public static T Selectable<T>(T b) where T : BaseButton
    {
        // Builds a rounded box from a background hex, a border hex and a border width, with 10 by
        // 6 padding.
        StyleBoxFlat Box(string bg, string border, int bw)
        {
            var box = new StyleBoxFlat
            {
                BgColor = new Color(bg), BorderColor = new Color(border), BorderWidthLeft = bw, BorderWidthRight = bw,
                BorderWidthTop = bw, BorderWidthBottom = bw,
                CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5, CornerRadiusBottomLeft = 5, CornerRadiusBottomRight = 5,
            };
            box.ContentMarginLeft = box.ContentMarginRight = 10;
            box.ContentMarginTop = box.ContentMarginBottom = 6;
            return box;
        }
        // These per-button overrides take precedence over the theme. The pressed and hover_pressed
        // states show the gold border at width 2 only while a toggle button is on; this method
        // does not turn ToggleMode on.
        b.AddThemeStyleboxOverride("normal", Box("232a24", "4a5a45", 1));
        b.AddThemeStyleboxOverride("hover", Box("2e382f", "8a7a4c", 1));
        b.AddThemeStyleboxOverride("pressed", Box("5a5132", "e0c886", 2));
        b.AddThemeStyleboxOverride("hover_pressed", Box("675d3a", "f0d896", 2));
        b.AddThemeColorOverride("font_color", Muted);
        b.AddThemeColorOverride("font_pressed_color", new Color("fff6d8"));
        b.AddThemeColorOverride("font_hover_pressed_color", new Color("fff6d8"));
        return b;
    }

    /// <summary>Yazıya siyah dış çizgi; etiket fare olaylarını yok sayar.</summary>
    public static Label Outlined(Label l, int size = 5)
    {
        // Black outline at 85% opacity; the width comes from size, 5 by default.
        l.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.85f));
        l.AddThemeConstantOverride("outline_size", size);
        l.MouseFilter = Control.MouseFilterEnum.Ignore;
        return l;
    }

    /// <summary>
    /// A size of 0 or less adds no override, so the theme's 17 applies. Without color, the theme's
    /// Label font_color is used.
    /// </summary>
    public static Label Label(string text, int size = 0, Color? color = null)
    {
        var l = new Label { Text = text };
        if (size > 0) l.AddThemeFontSizeOverride("font_size", size);
        if (color.HasValue) l.AddThemeColorOverride("font_color", color.Value);
        return l;
    }

    /// <summary>Başlık (Marcellus); başlık fontu yoksa Label'daki ile aynı gövde fontu kullanılır.</summary>
    public static Label Title(string text, int size, Color? color = null)
    {
        // The color defaults to Accent. The font override is added only when TitleFont loaded.
        var l = Label(text, size, color ?? Accent);
        var tf = TitleFont;
        if (tf != null) l.AddThemeFontOverride("font", tf);
        return l;
    }

    /// <summary>
    /// A 320 px minimum width keeps empty fields from collapsing. secret masks the typed text.
    /// </summary>
    public static LineEdit Field(string placeholder, string text = "", bool secret = false)
        => new() { PlaceholderText = placeholder, Text = text, Secret = secret, CustomMinimumSize = new Vector2(320, 0) };

    /// <summary>
    /// Word-smart wrapping needs a width to wrap against; the 320 px minimum provides it.
    /// </summary>
    public static Label Status()
        => new() { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(320, 0) };

    /// <summary>
    /// Each call replaces the previous color override, so the same label can switch between error
    /// and normal text.
    /// </summary>
    public static void SetStatus(Label l, string text, bool isError = false)
    {
        l.Text = text;
        l.AddThemeColorOverride("font_color", isError ? Error : Muted);
    }
}
