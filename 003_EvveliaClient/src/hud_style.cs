/*
 * Builds the look of the game's HUD in Godot: a shared color palette, style boxes, hand-drawn
 * ornaments, one lazily built Theme, cached number strings and a panel that combines frame and
 * trim. Tex loads each texture under the HUD folder once and caches the result, including a miss;
 * Textured turns a hit into a nine-patch StyleBoxTexture, and most public factories try that first
 * and fall back to a StyleBoxFlat through ??. DrawTrim draws gold corner trim only when no "frame"
 * texture exists, so a textured frame and the drawn trim never appear together. GameTheme reads
 * Ui.Theme and Ui fonts on its first access only.
 */
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

public static class HudStyle
{
    public static readonly Color Felt = new(0.105f, 0.085f, 0.070f, 0.88f);
    public static readonly Color FeltSolid = new("1B1612");
    public static readonly Color Leather = new("3a2a1d");
    public static readonly Color LeatherLight = new("5a4330");
    public static readonly Color Bronze = new("8a6a3a");
    public static readonly Color BronzeDark = new("4e3b22");
    public static readonly Color Gold = new("d8b25a");
    public static readonly Color GoldBright = new("f2d58a");
    public static readonly Color Ink = new(0.04f, 0.03f, 0.025f, 0.95f);
    public static readonly Color Trail = new("f4e2b8");
    public static readonly Color NoManaTint = new(0.45f, 0.55f, 1f, 0.8f);
    public static readonly Color OutOfRangeTint = new(1f, 0.45f, 0.38f, 0.9f);
    public static readonly Color NoTargetTint = new(0.62f, 0.60f, 0.56f, 0.85f);
    public static readonly Color LockedTint = new(0.42f, 0.42f, 0.42f, 0.85f);
    public static readonly Color GoodAura = new("6fcf5f");
    public static readonly Color BadAura = new("e0574a");
    public static readonly Color GoldText = new("ffd36b");
    public static readonly Color SanText = new("e8a6ff");
    public static readonly Color MarkHostile = new("ff7a26");
    public static readonly Color MarkFriendly = new("5cc4f0");
    public static readonly Color MarkParty = new("6fd6ff");
    public static readonly Color MarkObject = new("f2d58a");
    public static readonly Color PartyRing = new("7fe2ff");
    public static readonly Color FoeRing = new("ff3a2a");
    public static readonly Color WorldInk = new(0.06f, 0.045f, 0.03f, 0.92f);

    /// <summary>
    /// Nine-patch inset in pixels for each texture key, applied to all four sides by Textured; any
    /// key not listed gets 8, and "glow" and "bar_sheen" are only used as raw textures through Tex.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> TextureKeys = new Dictionary<string, int>
    {
        ["frame"] = 14,
        ["slot"] = 10,
        ["slot_empty"] = 10,
        ["slot_hover"] = 10,
        ["bar_bg"] = 6,
        ["tooltip"] = 12,
        ["window"] = 16,
        ["badge"] = 6,
    };
    /// <summary>
    /// Also holds null for keys whose file was missing, so the disk is checked once per key and a
    /// file that appears later is not seen.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> TexCache = new();
    private const string Dir = "res://assets/ui/hud/";

    public static readonly Color WindowBg = new(0.106f, 0.086f, 0.071f, 0.97f);
    public static readonly Color WellBg = new(0.060f, 0.050f, 0.040f, 1.0f);
    public static readonly Color Muted = new("a89c84");
    public static readonly Color TextLight = new("ece2c8");
    public static readonly Color TextDark = new("bfb196");     // okunmuş, sönük metin (koyu zeminde)
    public static readonly Color Parchment = new("f3e6c4");    // parşömen rengi gövde metni
    public static readonly Color Bad = new("ff7a66");
    public static readonly Color Good = new("7fdc8a");
    public static readonly Color ManaBlue = new("4aa8e8");
    public static readonly Color Ember = new("b0281c");

    public const int FontBody = 12;
    public const int FontBadge = 10;

    private static Theme? _gameTheme;

    /// <summary>
    /// Returns the cached texture or null, loading and caching on the first request for a key.
    /// </summary>
    private static Texture2D? Tex(string key)
    {
        if (TexCache.TryGetValue(key, out var t))
        {
            return t;
        }
        var path = Dir + key + ".png";
        // Checking Exists first turns a missing file into a cached null instead of a failed load.
        t = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
        TexCache[key] = t;
        return t;
    }

    /// <summary>
    /// Returns null when the texture is absent, which is what lets callers chain a flat fallback
    /// with ??; content margins are set in horizontal and vertical pairs.
    /// </summary>
    private static StyleBox? Textured(string key, int contentH, int contentV)
    {
        var texture = Tex(key);
        if (texture == null)
        {
            return null;
        }
        var inset = TextureKeys.TryGetValue(key, out var i) ? i : 8;
        return new StyleBoxTexture
        {
            Texture = texture,
            TextureMarginLeft = inset,
            TextureMarginRight = inset,
            TextureMarginTop = inset,
            TextureMarginBottom = inset,
            ContentMarginLeft = contentH,
            ContentMarginRight = contentH,
            ContentMarginTop = contentV,
            ContentMarginBottom = contentV,
        };
    }

    /// <summary>
    /// Builds a box with the same border width and corner radius on every side; the content margins
    /// default to zero.
    /// </summary>
    public static StyleBoxFlat Flat(Color bg, Color border, int borderWidth, int radius,
        int contentH = 0, int contentV = 0)
    {
        return new StyleBoxFlat
        {
            BgColor = bg,
            BorderColor = border,
            BorderWidthLeft = borderWidth,
            BorderWidthRight = borderWidth,
            BorderWidthTop = borderWidth,
            BorderWidthBottom = borderWidth,
            CornerRadiusTopLeft = radius,
            CornerRadiusTopRight = radius,
            CornerRadiusBottomLeft = radius,
            CornerRadiusBottomRight = radius,
            ContentMarginLeft = contentH,
            ContentMarginRight = contentH,
            ContentMarginTop = contentV,
            ContentMarginBottom = contentV,
        };
    }

    /// <summary>
    /// A textured frame carries its own look, so the drop shadow is added only to the flat
    /// fallback.
    /// </summary>
    public static StyleBox Frame(int contentH = 10, int contentV = 7)
    {
        var texture = Textured("frame", contentH, contentV);
        if (texture != null)
        {
            return texture;
        }
        var s = Flat(Felt, Bronze, 2, 5, contentH, contentV);
        s.ShadowColor = new Color(0f, 0f, 0f, 0.45f);
        s.ShadowSize = 4;
        s.ShadowOffset = new Vector2(0f, 2f);
        return s;
    }

    /// <summary>
    /// Uses the "window" texture, with a 16 pixel inset, under the inset name; the flat fallback is
    /// a darker, semi-transparent well.
    /// </summary>
    public static StyleBox Inset(int content = 8)
    {
        return Textured("window", content, content) ?? Flat(new Color(0.06f, 0.05f, 0.04f, 0.72f), BronzeDark, 1, 4, content, content);
    }

    /// <summary>
    /// Supplies the default near-opaque dark background for the three-argument overload.
    /// </summary>
    public static StyleBoxFlat SlotFlat(Color border, int width = 2)
    {
        return SlotFlat(border, width, new Color(0.07f, 0.06f, 0.05f, 0.94f));
    }

    public static StyleBoxFlat SlotFlat(Color border, int width, Color bg)
    {
        var s = Flat(bg, border, width, 4);
        s.ShadowColor = new Color(0f, 0f, 0f, 0.5f);
        s.ShadowSize = 2;
        return s;
    }

    /// <summary>
    /// Unlike Frame or Inset there is no flat fallback, so callers must handle a null result.
    /// </summary>
    public static StyleBox? SlotTexture(bool empty) => Textured(empty ? "slot_empty" : "slot", 4, 4);

    public static StyleBox? SlotHoverTexture() => Textured("slot_hover", 4, 4);

    public static Texture2D? Glow => Tex("glow");

    public static Texture2D? BarSheen => Tex("bar_sheen");

    /// <summary>
    /// Zero content margins keep the fill flush with the bar background.
    /// </summary>
    public static StyleBox BarBackground() => Textured("bar_bg", 0, 0) ?? Flat(new Color(0.05f, 0.04f, 0.035f, 0.94f), Ink, 1, 3);

    /// <summary>
    /// The border is fully transparent with zero width, so only the fill color and a 2 pixel radius
    /// show.
    /// </summary>
    public static StyleBoxFlat BarFill(Color c) => Flat(c, new Color(0f, 0f, 0f, 0f), 0, 2);

    public static StyleBox Tooltip()
        => Textured("tooltip", 10, 8) ?? Flat(new Color(0.08f, 0.065f, 0.05f, 0.98f), Bronze, 1, 5, 10, 8);

    /// <summary>
    /// The textured path ignores bg; the color only affects the flat fallback.
    /// </summary>
    public static StyleBox Badge(Color bg)
        => Textured("badge", 3, 1) ?? Flat(bg, new Color(0f, 0f, 0f, 0.7f), 1, 3, 3, 0);

    /// <summary>
    /// Skips drawing entirely when a frame texture exists. Corners sit 3 pixels inside each edge
    /// with arms pointing inward, and a small diamond, 8 wide and 6 tall, is centered 1 pixel below
    /// the top edge.
    /// </summary>
    public static void DrawTrim(CanvasItem ci, Rect2 r, float size = 7f)
    {
        if (Tex("frame") != null)
        {
            return;
        }
        var c = Gold;
        float w = 1.5f;
        Corner(ci, r.Position + new Vector2(3, 3), 1, 1, size, c, w);
        Corner(ci, new Vector2(r.End.X - 3, r.Position.Y + 3), -1, 1, size, c, w);
        Corner(ci, new Vector2(r.Position.X + 3, r.End.Y - 3), 1, -1, size, c, w);
        Corner(ci, r.End - new Vector2(3, 3), -1, -1, size, c, w);
        var mid = new Vector2(r.Position.X + r.Size.X / 2f, r.Position.Y + 1f);
        ci.DrawLine(mid + new Vector2(-4, 0), mid + new Vector2(0, -3), c, w, true);
        ci.DrawLine(mid + new Vector2(0, -3), mid + new Vector2(4, 0), c, w, true);
        ci.DrawLine(mid + new Vector2(4, 0), mid + new Vector2(0, 3), c, w, true);
        ci.DrawLine(mid + new Vector2(0, 3), mid + new Vector2(-4, 0), c, w, true);
    }

    /// <summary>
    /// Draws an L from at with arms of length s in the sx and sy directions, then a half-circle
    /// curl of radius 0.3·s at each arm tip; with s = 7 each curl has a radius of 2.1.
    /// </summary>
    private static void Corner(CanvasItem ci, Vector2 at, int sx, int sy, float s, Color c, float w)
    {
        var h = at + new Vector2(sx * s, 0);
        var v = at + new Vector2(0, sy * s);
        ci.DrawLine(at, h, c, w, true);
        ci.DrawLine(at, v, c, w, true);
        float bulge = s * 0.3f;
        // The curl center is offset by sy, and the sign of sy picks which half circle is drawn, so
        // mirrored corners curl the mirrored way.
        ci.DrawArc(h + new Vector2(0, sy * bulge), bulge, sy > 0 ? -Mathf.Pi / 2f : Mathf.Pi / 2f,
            sy > 0 ? Mathf.Pi / 2f : 3f * Mathf.Pi / 2f, 8, c, w, true);
        ci.DrawArc(v + new Vector2(sx * bulge, 0), bulge, sx > 0 ? Mathf.Pi : 0f, sx > 0 ? 2f * Mathf.Pi : Mathf.Pi, 8, c, w, true);
    }

    /// <summary>
    /// Draws a round class badge that fits the shorter side of r. For a 40×32 rect, rr = 15, the
    /// glyph scale s = 8.25 and the stroke w = max(1.5, 1.35) = 1.5.
    /// </summary>
    public static void DrawEmblem(CanvasItem ci, Rect2 r, CharacterClass cls)
    {
        var ctr = r.GetCenter();
        float rr = Mathf.Min(r.Size.X, r.Size.Y) / 2f - 1f;
        ci.DrawCircle(ctr, rr, Ink);
        // The inner disc is 2.5 pixels smaller than the ink disc, which leaves a dark rim around
        // the class color.
        ci.DrawCircle(ctr, rr - 2.5f, SocialUi.ClassColor(cls).Darkened(0.25f));
        ci.DrawArc(ctr, rr - 1f, 0f, Mathf.Tau, 40, Gold, 2f, true);
        ci.DrawArc(ctr, rr - 4.5f, 0f, Mathf.Tau, 40, new Color(Gold, 0.35f), 1f, true);
        float s = rr * 0.55f;
        var c = GoldBright;
        float w = Mathf.Max(1.5f, rr * 0.09f);
        // Alp and Kam each get their own glyph; every other class shares the circle-and-cross
        // glyph in the default branch.
        switch (cls)
        {
            case CharacterClass.Alp:
                ci.DrawLine(ctr + new Vector2(-s, s), ctr + new Vector2(s * 0.8f, -s * 0.8f), c, w * 1.3f, true);
                ci.DrawLine(ctr + new Vector2(-s * 0.75f, s * 0.15f), ctr + new Vector2(-s * 0.15f, s * 0.75f), c, w, true);
                ci.DrawCircle(ctr + new Vector2(-s * 1.02f, s * 1.02f), w * 0.9f, c);
                break;
            case CharacterClass.Kam:
                ci.DrawArc(ctr + new Vector2(s * 0.35f, 0), s * 1.05f, Mathf.Pi * 0.62f, Mathf.Pi * 1.38f, 16, c, w, true);
                ci.DrawLine(ctr + new Vector2(-s * 0.45f, -s * 0.97f), ctr + new Vector2(-s * 0.45f, s * 0.97f), new Color(c, 0.7f), w * 0.6f, true);
                ci.DrawLine(ctr + new Vector2(-s * 0.9f, 0), ctr + new Vector2(s, 0), c, w * 0.8f, true);
                ci.DrawLine(ctr + new Vector2(s, 0), ctr + new Vector2(s * 0.65f, -s * 0.25f), c, w * 0.8f, true);
                ci.DrawLine(ctr + new Vector2(s, 0), ctr + new Vector2(s * 0.65f, s * 0.25f), c, w * 0.8f, true);
                break;
            default:
                ci.DrawArc(ctr, s, 0f, Mathf.Tau, 28, c, w, true);
                ci.DrawLine(ctr + new Vector2(0, -s), ctr + new Vector2(0, s), c, w * 0.7f, true);
                ci.DrawLine(ctr + new Vector2(-s, 0), ctr + new Vector2(s, 0), c, w * 0.7f, true);
                // Puts four dots on the diagonals (45°, 135°, 225°, 315°) at 0.55·s from the
                // center.
                for (int i = 0; i < 4; i++)
                {
                    float a = Mathf.Pi / 4f + i * Mathf.Pi / 2f;
                    ci.DrawCircle(ctr + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * s * 0.55f, w * 0.7f, c);
                }
                break;
        }
    }

    public static Label Text(string text, int size, Color color, int outline = 4)
        => Ui.Outlined(Ui.Label(text, size, color), outline);

    /// <summary>
    /// Keeps the regular font when no bold font is loaded, so the result is still an outlined
    /// label.
    /// </summary>
    public static Label Bold(string text, int size, Color color, int outline = 4)
    {
        var label = Text(text, size, color, outline);
        if (Ui.BoldFont != null)
        {
            label.AddThemeFontOverride("font", Ui.BoldFont);
        }
        return label;
    }

    /// <summary>
    /// Divides by 1.5 and rounds to the nearest integer: Px(30) = 20 and Px(16) = 10.67, which
    /// gives 11.
    /// </summary>
    public static int Px(float p1080) => Mathf.RoundToInt(p1080 / 1.5f);

    /// <summary>
    /// Always flat; no texture is looked up for windows.
    /// </summary>
    public static StyleBoxFlat WindowBox(int contentH = 12, int contentV = 10)
    {
        var s = Flat(WindowBg, Bronze, 2, 6, contentH, contentV);
        s.ShadowColor = new Color(0f, 0f, 0f, 0.55f);
        s.ShadowSize = 8;
        s.ShadowOffset = new Vector2(0f, 3f);
        return s;
    }

    public static StyleBoxFlat Well(int content = 6)
        => Flat(WellBg, BronzeDark, 1, 4, content, content);

    /// <summary>
    /// CreateGameTheme uses 0 for normal, 1 for hover, 2 for pressed and 3 for disabled; any other
    /// value gets the normal look.
    /// </summary>
    public static StyleBoxFlat ButtonBox(int state)
    {
        var (bg, border) = state switch
        {
            1 => (LeatherLight, GoldBright),
            2 => (new Color("2a1e14"), Gold),
            3 => (new Color("251d16"), BronzeDark),
            _ => (Leather, Bronze),
        };
        return Flat(bg, border, 1, 4, 10, 4);
    }

    /// <summary>
    /// Sets overrides on this one button: a gold fill with dark text. The disabled font color is
    /// not overridden, so it still comes from the theme.
    /// </summary>
    public static T Primary<T>(T b) where T : Button
    {
        b.AddThemeStyleboxOverride("normal", Flat(Gold, GoldBright, 1, 4, 10, 4));
        b.AddThemeStyleboxOverride("hover", Flat(GoldBright, new Color("fff1c4"), 1, 4, 10, 4));
        b.AddThemeStyleboxOverride("pressed", Flat(new Color("b8913f"), Gold, 1, 4, 10, 4));
        b.AddThemeStyleboxOverride("disabled", ButtonBox(3));
        // All four states share one dark text color so the text stays readable on any of the gold
        // fills.
        foreach (var key in new[] { "font_color", "font_hover_color", "font_pressed_color", "font_focus_color" })
        {
            b.AddThemeColorOverride(key, new Color("221810"));
        }
        return b;
    }

    /// <summary>
    /// Radius 9 gives a pill shape. hover_pressed covers toggled chips under the cursor, and focus
    /// mode None keeps the focus box from being drawn.
    /// </summary>
    public static T Chip<T>(T b) where T : BaseButton
    {
        b.AddThemeStyleboxOverride("normal", Flat(new Color("241b13"), BronzeDark, 1, 9, 8, 2));
        b.AddThemeStyleboxOverride("hover", Flat(Leather, Bronze, 1, 9, 8, 2));
        b.AddThemeStyleboxOverride("pressed", Flat(new Color("4a3620"), GoldBright, 2, 9, 8, 2));
        b.AddThemeStyleboxOverride("hover_pressed", Flat(new Color("55402a"), GoldBright, 2, 9, 8, 2));
        b.AddThemeStyleboxOverride("disabled", Flat(new Color("1e1813"), new Color("3a2c1c"), 1, 9, 8, 2));
        b.AddThemeColorOverride("font_color", Muted);
        b.AddThemeColorOverride("font_hover_color", TextLight);
        b.AddThemeColorOverride("font_pressed_color", GoldBright);
        b.AddThemeColorOverride("font_hover_pressed_color", GoldBright);
        b.AddThemeColorOverride("font_disabled_color", new Color("6a5f50"));
        b.AddThemeFontSizeOverride("font_size", FontBody);
        b.FocusMode = Control.FocusModeEnum.None;
        return b;
    }

    /// <summary>
    /// Built on first access and reused, so later changes to Ui.Theme or the Ui fonts do not reach
    /// an existing GameTheme.
    /// </summary>
    public static Theme GameTheme => _gameTheme ??= CreateGameTheme();

    private static Theme CreateGameTheme()
    {
        var theme = new Theme();
        // Copies Ui.Theme into the new theme first, so the settings below replace the matching
        // entries.
        theme.MergeWith(Ui.Theme);
        theme.DefaultFontSize = 14;
        if (Ui.BodyFont != null)
        {
            theme.DefaultFont = Ui.BodyFont;
        }

        // Every PanelContainer gets the window box by default; TrimPanel replaces it per instance
        // with Frame.
        theme.SetStylebox("panel", "PanelContainer", WindowBox(12, 10));

        theme.SetStylebox("panel", "TooltipPanel", Tooltip());
        theme.SetColor("font_color", "TooltipLabel", TextLight);
        theme.SetFontSize("font_size", "TooltipLabel", FontBody);

        theme.SetStylebox("panel", "PopupMenu", WindowBox(6, 6));
        theme.SetStylebox("panel", "PopupPanel", WindowBox(8, 8));

        foreach (var t in new[] { "Button", "MenuButton", "OptionButton" })
        {
            theme.SetStylebox("normal", t, ButtonBox(0));
            theme.SetStylebox("hover", t, ButtonBox(1));
            theme.SetStylebox("pressed", t, ButtonBox(2));
            theme.SetStylebox("disabled", t, ButtonBox(3));
            theme.SetColor("font_color", t, GoldBright);
            theme.SetColor("font_hover_color", t, new Color("fff1c4"));
            theme.SetColor("font_pressed_color", t, Gold);
            theme.SetColor("font_disabled_color", t, new Color("7a6c58"));
        }

        var tabBox = Flat(Leather, Gold, 1, 4, 12, 4);
        // Removing the bottom border lets the selected tab join the panel below it.
        tabBox.BorderWidthBottom = 0;
        theme.SetStylebox("tab_selected", "TabContainer", tabBox);
        theme.SetStylebox("tab_hovered", "TabContainer", Flat(new Color("2e2218"), Bronze, 1, 4, 12, 4));
        theme.SetStylebox("tab_unselected", "TabContainer", Flat(new Color("1f1812"), BronzeDark, 1, 4, 12, 4));
        theme.SetStylebox("tab_disabled", "TabContainer", Flat(new Color("1a1410"), new Color("3a2c1c"), 1, 4, 12, 4));
        theme.SetStylebox("panel", "TabContainer", Flat(WellBg, BronzeDark, 1, 4, 8, 8));
        theme.SetColor("font_selected_color", "TabContainer", GoldBright);
        theme.SetColor("font_unselected_color", "TabContainer", Muted);
        theme.SetColor("font_hovered_color", "TabContainer", TextLight);
        theme.SetColor("font_disabled_color", "TabContainer", new Color("6a5f50"));
        theme.SetFontSize("font_size", "TabContainer", 13);

        theme.SetStylebox("normal", "LineEdit", Flat(WellBg, BronzeDark, 1, 4, 8, 3));
        theme.SetStylebox("focus", "LineEdit", Flat(WellBg, Gold, 1, 4, 8, 3));
        theme.SetColor("font_color", "LineEdit", TextLight);
        theme.SetColor("font_placeholder_color", "LineEdit", new Color(Muted, 0.7f));

        // Negative grow values shorten the line by 2 pixels at each end.
        theme.SetStylebox("separator", "HSeparator", new StyleBoxLine { Color = BronzeDark, Thickness = 1, GrowBegin = -2f, GrowEnd = -2f });
        theme.SetConstant("separation", "HSeparator", 8);
        theme.SetStylebox("separator", "VSeparator", new StyleBoxLine { Color = BronzeDark, Thickness = 1, Vertical = true });

        theme.SetColor("font_color", "Label", TextLight);
        theme.SetColor("font_color", "CheckBox", TextLight);
        return theme;
    }

    /// <summary>
    /// Walks the four edges clockwise from the top-left, and each edge restarts its own dash
    /// pattern.
    /// </summary>
    public static void DrawDashedRect(CanvasItem ci, Rect2 r, Color c, float width = 2f, float dash = 5f)
    {
        Edge(ci, r.Position, new Vector2(r.End.X, r.Position.Y), c, width, dash);
        Edge(ci, new Vector2(r.End.X, r.Position.Y), r.End, c, width, dash);
        Edge(ci, r.End, new Vector2(r.Position.X, r.End.Y), c, width, dash);
        Edge(ci, new Vector2(r.Position.X, r.End.Y), r.Position, c, width, dash);
    }

    /// <summary>
    /// Dashes repeat every 2·dash, and the last one is clipped at the edge end: with len = 22 and
    /// dash = 5 the segments are 0–5, 10–15 and 20–22.
    /// </summary>
    private static void Edge(CanvasItem ci, Vector2 a, Vector2 b, Color c, float width, float dash)
    {
        var len = a.DistanceTo(b);
        // The 0.001 floor avoids dividing by zero on a zero-length edge, where the loop then draws
        // nothing.
        var dir = (b - a) / Mathf.Max(len, 0.001f);
        for (float d = 0f; d < len; d += dash * 2f)
        {
            ci.DrawLine(a + dir * d, a + dir * Mathf.Min(len, d + dash), c, width);
        }
    }

    /// <summary>
    /// Only the first character is checked against the bold font. An empty glyph or a missing bold
    /// font returns the fallback.
    /// </summary>
    public static string Glyph(string glyph, string fallback)
    {
        var font = Ui.BoldFont;
        return font != null && glyph.Length > 0 && font.HasChar(glyph[0]) ? glyph : fallback;
    }
}

/// <summary>
/// Caches number strings so repeated HUD updates reuse one string per value.
/// </summary>
public static class NumText
{
    /// <summary>
    /// Strings for 0 through 9999 and for tenths 0.0 through 9.9, filled lazily as values are
    /// requested.
    /// </summary>
    private static readonly string[] Ints = new string[10000];
    private static readonly string[] Tenths = new string[100];

    public static string Int(int v)
    {
        // Values outside 0–9999 are formatted on every call and are not cached.
        return v >= 0 && v < Ints.Length ? Ints[v] ??= v.ToString() : v.ToString();
    }

    /// <summary>
    /// Rounds up to the next tenth, and the −0.001 stops a value already on a tenth from being
    /// bumped by float error. For example, 2.3 gives 22.999, which becomes 23 and then "2,3" with
    /// the tr-TR decimal comma, while 2.31 gives 24 and "2,4".
    /// </summary>
    public static string Tenth(float v)
    {
        int tenths = (int)float.Ceiling(v * 10f - 0.001f);
        // Negative values and values that round to 10.0 or more fall back to whole numbers rounded
        // up: 9.95 gives 100 tenths, so the result is Int(10), "10".
        return tenths < 0 || tenths >= Tenths.Length
            ? Int((int)float.Ceiling(v))
            : Tenths[tenths] ??= (tenths / 10f).ToString("0.0", CultureInfo.GetCultureInfo("tr-TR"));
    }
}

public partial class TrimPanel : PanelContainer
{
    /// <summary>
    /// Ignoring the mouse lets clicks pass through to the controls under the panel, and the frame
    /// override replaces the PanelContainer box from GameTheme.
    /// </summary>
    public TrimPanel(int contentH = 10, int contentV = 7)
    {
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", HudStyle.Frame(contentH, contentV));
    }

    /// <summary>
    /// Gives the engine a constructor with no arguments to call, and it matches the defaults of the
    /// main constructor.
    /// </summary>
    public TrimPanel() : this(10, 7) { }

    /// <summary>
    /// Draws the trim in local coordinates over the panel's full size; when a frame texture exists
    /// DrawTrim draws nothing.
    /// </summary>
    public override void _Draw()
    {
        HudStyle.DrawTrim(this, new Rect2(Vector2.Zero, Size), 7f);
    }
}
