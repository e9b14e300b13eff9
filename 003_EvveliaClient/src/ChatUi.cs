/*
 * Builds a chat panel anchored to the bottom-left corner. It keeps every received line, up to a
 * cap, with its channel, and shows in a RichTextLabel only the lines that match the selected
 * channel tab; switching tabs rebuilds the log from that list. Focusing the input row darkens the
 * background and shows the channel tag, and a non-blank Enter raises Submitted. Two small handles
 * at the top-right resize and move the panel by changing its offsets, and releasing the mouse
 * saves the rect and tab index to GameSettings. ApplyLayout reads these back whenever
 * GameSettings.Changed fires, and ClampToViewport keeps the panel on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>"Hepsi | Söz | Haykırış | Taraf | Parti" sekmeleriyle filtrelenebilir sohbet paneli — etiketler GameSettings'e kaydedilir. Panel
/// aktifken (arka plan koyulaşınca) sürüklenip boyutlandırılarak HUD'un istediği yere konabilir.</summary>
public partial class ChatUi : Control
{
    /// <summary>
    /// Raised with the untrimmed text, but only when the trimmed text is non-empty; the input has
    /// already been cleared by then.
    /// </summary>
    public event Action<string>? Submitted;

    /// <summary>Sohbette geçen bir ada (meta) tıklandı.</summary>
    public event Action<string>? NameClicked;

    public bool Typing => _input.HasFocus();
    public int LineCount => _lines.Count;

    /// <summary>
    /// Once the list grows past this count, the oldest lines are dropped and the visible log is
    /// rebuilt.
    /// </summary>
    public const int MaxLines = 200;
    public const float MinWidth = 260f, MinHeight = 140f;
    public const float DefaultWidth = 296f, DefaultHeight = 236f;

    /// <summary>
    /// A filter's position here is both its tab index and the value stored in
    /// GameSettings.ChatFilter, so reordering entries changes what saved indexes mean; a null
    /// channel means all channels.
    /// </summary>
    private static readonly (string Label, ChatChannel? Channel)[] Filters =
    [
        ("Hepsi", null), ("Söz", ChatChannel.Say), ("Haykırış", ChatChannel.Shout),
        ("Taraf", ChatChannel.Side), ("Boy", ChatChannel.Boy),
        ("Parti", ChatChannel.Party), ("Fısıltı", ChatChannel.Whisper), ("Sistem", ChatChannel.System),
    ];
    public static readonly Color PartyColor = new("6fd6ff");
    public static readonly Color BoyColor = new("b3a6ff");

    private readonly List<(ChatChannel Channel, string Text)> _lines = new(); // tüm hat — filtre değişince buradan yeniden kurulur
    private readonly List<Button> _tabs = [];
    private PanelContainer _panel = null!;
    private StyleBoxFlat _bg = null!;
    private RichTextLabel _log = null!;
    private LineEdit _input = null!;
    private Label _tag = null!;
    /// <summary>
    /// Counts the lines appended since the last Clear, so AppendLine knows whether a newline must
    /// come first.
    /// </summary>
    private int _shown;
    /// <summary>
    /// Set by a left press on the grip or mover and cleared on release; mouse motion acts only
    /// while the flag is set.
    /// </summary>
    private bool _resizing, _moving;
    private int _filterIndex;
    private ChatChannel? _filter;

    /// <summary>
    /// Any channel without its own case, System included, gets the gold default colour.
    /// </summary>
    public static Color ChannelColor(ChatChannel c) => c switch
    {
        ChatChannel.Say => new Color("ece6d0"), ChatChannel.Shout => new Color("ff9a5c"),
        ChatChannel.Side => new Color("a8dc8c"), ChatChannel.Boy => BoyColor,
        ChatChannel.Party => PartyColor, ChatChannel.Whisper => new Color("e79cf0"), _ => new Color("ffd36b"),
    };

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore; // HUD etiketleri gibi: kendi alanı dışındaki tıklamalar oyuna geçer
        AnchorLeft = AnchorRight = 0f; AnchorTop = AnchorBottom = 1f;     // alt-sol köşeye sabit üç kenar
        OffsetLeft = 12f; OffsetBottom = -12f;
        // Resize derives the right and top offsets from left and bottom, so those two must be set
        // first.
        Resize(DefaultWidth, DefaultHeight);

        // Stop keeps clicks inside the panel from reaching the game, while the root control passes
        // clicks through.
        _panel = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        _bg = new StyleBoxFlat
        {
            BgColor = new Color(0.04f, 0.06f, 0.05f, 0.42f),
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
            ContentMarginLeft = 6, ContentMarginRight = 6, ContentMarginTop = 4, ContentMarginBottom = 5,
            BorderColor = new Color(0.79f, 0.7f, 0.48f, 0.25f), BorderWidthTop = 1, BorderWidthBottom = 1, BorderWidthLeft = 1, BorderWidthRight = 1,
        };
        _panel.AddThemeStyleboxOverride("panel", _bg);
        _panel.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_panel);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 3);
        _panel.AddChild(col);

        // Sekmeler toplam genişliği aşınca alta kayar
        var tabBar = new HFlowContainer();
        tabBar.AddThemeConstantOverride("h_separation", 2);
        tabBar.AddThemeConstantOverride("v_separation", 2);
        col.AddChild(tabBar);
        var group = new ButtonGroup();
        for (int i = 0; i < Filters.Length; i++)
        {
            var (label, ch) = Filters[i];
            // The ButtonGroup lets only one tab be pressed at a time, and the first tab starts
            // pressed to match _filterIndex 0; FocusMode None keeps a tab click from taking focus
            // away from the input.
            var b = new Button { Text = label, ToggleMode = true, ButtonGroup = group, FocusMode = FocusModeEnum.None, ButtonPressed = i == 0, TooltipText = ch is null ? "Bütün kanallar" : $"Yalnızca {label}" };
            b.AddThemeFontSizeOverride("font_size", 11);
            b.AddThemeStyleboxOverride("normal", TabBox(new Color(0.15f, 0.17f, 0.15f, 0.55f)));
            b.AddThemeStyleboxOverride("hover", TabBox(new Color(0.24f, 0.27f, 0.22f, 0.75f)));
            b.AddThemeStyleboxOverride("pressed", TabBox(new Color(0.42f, 0.36f, 0.2f, 0.85f)));
            b.AddThemeStyleboxOverride("hover_pressed", TabBox(new Color(0.48f, 0.41f, 0.23f, 0.9f)));
            if (ch is { } c) b.AddThemeColorOverride("font_color", ChannelColor(c).Darkened(0.1f));
            // Copies the loop variable so each lambda captures its own tab index.
            int index = i;
            // Only the newly pressed tab acts; the Toggled(false) from the released tab is
            // ignored.
            b.Toggled += (on) => { if (on) SetFilter(index); };
            tabBar.AddChild(b); _tabs.Add(b);
        }

        _log = new RichTextLabel
        {
            BbcodeEnabled = true, ScrollFollowing = true, SelectionEnabled = false,
            SizeFlagsVertical = SizeFlags.ExpandFill, FocusMode = FocusModeEnum.None, MetaUnderlined = false,
        };
        _log.AddThemeFontSizeOverride("normal_font_size", 13);
        if (Ui.BoldFont is { } boldFont) _log.AddThemeFontOverride("bold_font", boldFont);
        _log.AddThemeFontSizeOverride("bold_font_size", 13);
        _log.AddThemeColorOverride("default_color", ChannelColor(ChatChannel.Say));
        _log.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.75f));
        _log.AddThemeConstantOverride("outline_size", 3);
        // Meta values embedded in the bbcode lines reach NameClicked as strings.
        _log.MetaClicked += (Variant meta) => NameClicked?.Invoke(meta.AsString());
        col.AddChild(_log);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        col.AddChild(row);
        _tag = Ui.Label("", 12);
        _tag.VerticalAlignment = VerticalAlignment.Center;
        row.AddChild(_tag);
        _input = new LineEdit
        {
            PlaceholderText = Texts.ChatPlaceholder,
            SizeFlagsHorizontal = SizeFlags.ExpandFill, MaxLength = 240,
            ContextMenuEnabled = false, CaretBlink = true,
        };
        _input.AddThemeFontSizeOverride("font_size", 13);
        var inBox = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0.35f), CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4, ContentMarginLeft = 6, ContentMarginRight = 6, ContentMarginTop = 2, ContentMarginBottom = 2 };
        _input.AddThemeStyleboxOverride("normal", inBox);
        // A duplicate, so changing the focus style leaves the normal style untouched.
        var inFocus = (StyleBoxFlat)inBox.Duplicate();
        inFocus.BgColor = new Color(0, 0, 0, 0.6f); inFocus.BorderColor = Ui.Accent; inFocus.BorderWidthLeft = inFocus.BorderWidthRight = inFocus.BorderWidthTop = inFocus.BorderWidthBottom = 1;
        _input.AddThemeStyleboxOverride("focus", inFocus);
        _input.TextSubmitted += OnSubmit;
        _input.GuiInput += OnInputGui;
        _input.FocusEntered += () => SetActive(true); // odak = etkileşimli → koyu arka plan
        _input.FocusExited += () => SetActive(false);
        row.AddChild(_input);

        var grip = new ColorRect { Color = new Color(0.79f, 0.7f, 0.48f, 0.35f), TooltipText = "Sürükle: boyutlandır", MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.Bdiagsize };
        grip.SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
        // A 14×14 resize square in the top-right corner; the move bar sits 3 px to its left.
        grip.OffsetLeft = -14f; grip.OffsetBottom = 14f;
        grip.GuiInput += OnGripInput;
        AddChild(grip);

        var mover = new ColorRect { Color = new Color(0.79f, 0.7f, 0.48f, 0.22f), TooltipText = "Sürükle: taşı", MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.Move };
        mover.SetAnchorsAndOffsetsPreset(LayoutPreset.TopRight);
        mover.OffsetLeft = -30f; mover.OffsetRight = -17f; mover.OffsetBottom = 14f;
        mover.GuiInput += OnMoverInput;
        AddChild(mover);

        SetActive(false);
        SetChannelTag(ChatChannel.Say, null);
        ApplyLayout();

        // Both subscriptions are removed on TreeExiting, so a static event cannot keep calling
        // into a freed node.
        GetViewport().SizeChanged += ClampToViewport;
        GameSettings.Changed += ApplyLayout;
        TreeExiting += () => { GameSettings.Changed -= ApplyLayout; GetViewport().SizeChanged -= ClampToViewport; };
    }

    /// <summary>GameSettings'teki konum, boyut ve sekmeyi uygular.</summary>
    public void ApplyLayout()
    {
        // ChatRect uses the same layout as LayoutRect: left edge, distance from the bottom, width
        // and height.
        var r = GameSettings.ChatRect;
        if (r.Size.X <= 0) { OffsetLeft = 12f; OffsetBottom = -12f; Resize(DefaultWidth, DefaultHeight); } // henüz konulmamış: varsayılan
        else { OffsetLeft = r.Position.X; OffsetBottom = -r.Position.Y; Resize(r.Size.X, r.Size.Y); }
        ClampToViewport(); // çözünürlük değişince panel ekran dışına sarkmasın
        int i = Math.Clamp(GameSettings.ChatFilter, 0, Filters.Length - 1);
        // SetFilter saves only when the index differs from GameSettings.ChatFilter; here they are
        // equal, so applying saved settings does not write them back. For example, a saved value
        // of 9 is clamped to 7 (Sistem).
        if (i != _filterIndex) _tabs[i].ButtonPressed = true; // SetFilter'ı tetikler, o da Rebuild'i
    }

    /// <summary>Paneli minimum ölçülerle ekran sınırları içinde tutar. Viewport çok küçükse (ilk frame/çok küçük pencere)
    /// olduğu gibi bırak, sonraki SizeChanged yeniden dener.</summary>
    private void ClampToViewport()
    {
        if (!IsInsideTree()) return;
        var vp = GetViewportRect().Size;
        // The 24 px side margin and 120 px vertical reserve set the size caps; for example, a
        // 1280×720 viewport limits the panel to 1256×600 and its left edge to 1280 − width.
        if (vp.X < MinWidth + 24 || vp.Y < MinHeight + 120) return;
        float w = Mathf.Clamp(OffsetRight - OffsetLeft, MinWidth, Math.Max(MinWidth, vp.X - 24f));
        float h = Mathf.Clamp(OffsetBottom - OffsetTop, MinHeight, Math.Max(MinHeight, vp.Y - 120f));
        OffsetLeft = Mathf.Clamp(OffsetLeft, 0f, Math.Max(0f, vp.X - w));
        // OffsetBottom is negative, so it is turned into a positive distance from the bottom,
        // clamped, and negated back; with vp.Y 720 and h 236, the distance stays in 0..484.
        OffsetBottom = -Mathf.Clamp(-OffsetBottom, 0f, Math.Max(0f, vp.Y - h));
        Resize(w, h);
    }

    /// <summary>Şu anki sohbet panelinin alanı: (solKenar, alttan uzaklık, genişlik, yükseklik).</summary>
    public Rect2 LayoutRect => new(OffsetLeft, -OffsetBottom, OffsetRight - OffsetLeft, OffsetBottom - OffsetTop);

    private void SaveLayout()
    {
        // Saved in the same convention as LayoutRect, together with the current tab index, then
        // persisted.
        GameSettings.ChatRect = new Rect2(OffsetLeft, -OffsetBottom, OffsetRight - OffsetLeft, OffsetBottom - OffsetTop);
        GameSettings.ChatFilter = _filterIndex;
        GameSettings.SaveLayout();
    }

    private static StyleBoxFlat TabBox(Color c) => new() { BgColor = c, CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3, ContentMarginLeft = 5, ContentMarginRight = 5, ContentMarginTop = 1, ContentMarginBottom = 1 };

    private void Resize(float w, float h)
    {
        OffsetRight = OffsetLeft + w;
        // For example, OffsetBottom −12 with h 236 gives OffsetTop −248.
        OffsetTop = OffsetBottom - h; // aşağıya hizalı: büyüdükçe alanın üst sınırına doğru genişliyor
    }

    private void SetActive(bool on)
    {
        // 0.72 alpha while typing, 0.42 otherwise; the channel tag shows only while active.
        _bg.BgColor = new Color(0.04f, 0.06f, 0.05f, on ? 0.72f : 0.42f);
        _tag.Visible = on;
    }

    public void Open(string prefill = "")
    {
        if (prefill.Length > 0) _input.Text = prefill;
        _input.GrabFocus();
        // Puts the caret after any prefilled text so typing continues it.
        _input.CaretColumn = _input.Text.Length;
    }

    public void Close(bool clear)
    {
        if (clear) _input.Text = "";
        if (_input.HasFocus()) _input.ReleaseFocus();
    }

    public void SetChannelTag(ChatChannel ch, string? target)
    {
        // A whisper with a known target shows an arrow and the target's name; every other case
        // shows the channel name.
        _tag.Text = ch == ChatChannel.Whisper && target is not null ? $"→ {target}:" : Texts.ChannelName(ch) + ":";
        _tag.AddThemeColorOverride("font_color", ChannelColor(ch));
    }

    /// <summary>
    /// Strips every bracketed run, including the [lb]/[rb] escapes, so literal brackets are lost as
    /// well: "[color=#fff]a[lb]b[rb][/color]" becomes "ab". A non-positive n yields no lines, and
    /// an n past the count yields them all.
    /// </summary>
    public string[] RecentPlain(int n) => // renk/biçim etiketlerini at, son n satır (sistem dahil)
        _lines.Skip(Math.Max(0, _lines.Count - n)).Select(l => Regex.Replace(l.Text, @"\[[^\]]*\]", "")).ToArray();

    public void Add(ChatChannel channel, string bbcode)
    {
        _lines.Add((channel, bbcode));
        // Each Add appends one line, so normally exactly one old line is removed; the rebuild then
        // also draws the new line, so it is not appended separately.
        if (_lines.Count > MaxLines)
        {
            _lines.RemoveRange(0, _lines.Count - MaxLines);
            Rebuild();
        }
        else if (Shows(channel)) AppendLine(bbcode);
    }

    private void AppendLine(string bbcode)
    {
        // Post-increment puts a newline only before the second and later lines.
        if (_shown++ > 0) _log.Newline();
        _log.AppendText(bbcode);
    }

    /// <summary>
    /// The text is escaped so its brackets stay literal, then wrapped in the system colour;
    /// ToHtml(false) leaves out the alpha.
    /// </summary>
    public void System(string text) => Add(ChatChannel.System, $"[color=#{ChannelColor(ChatChannel.System).ToHtml(false)}]{Escape(text)}[/color]");

    private bool Shows(ChatChannel ch) => _filter is null || _filter == ch;

    private void SetFilter(int index)
    {
        _filterIndex = index;
        _filter = Filters[index].Channel;
        Rebuild();
        // Saving only on a real change keeps ApplyLayout's tab press from writing settings again.
        if (index != GameSettings.ChatFilter) SaveLayout();
    }

    private void Rebuild()
    {
        _log.Clear(); _shown = 0;
        // Replays the full list through the current filter, so filtered-out lines return when the
        // filter is widened.
        foreach (var (ch, text) in _lines) if (Shows(ch)) AppendLine(text);
    }

    /// <summary>Sohbette [kömür]/[altın] ve sistem mesajlarındaki [tag] gibi gerçek etiketler anlamlı kalsın; oyuncu adı/mesajı bunlardan biri değil.</summary>
    public static string Escape(string s) => s.Replace("[", "\u0001").Replace("]", "[rb]").Replace("\u0001", "[lb]");

    private void OnSubmit(string text)
    {
        _input.Text = "";
        _input.ReleaseFocus(); // LineEdit Enter'da odağı kendisi bırakmıyor
        if (text.Trim().Length > 0) Submitted?.Invoke(text);
    }

    private void OnInputGui(InputEvent e)
    {
        // Escape clears the text and drops focus, and AcceptEvent stops the key from reaching
        // other handlers.
        if (e is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            Close(true);
            AcceptEvent();
        }
    }

    private void OnGripInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            // Saves only when a release ends an active drag, not on every click.
            if (_resizing && !mb.Pressed) SaveLayout();
            _resizing = mb.Pressed;
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion mm && _resizing)
        {
            var vp = GetViewportRect().Size;
            // Rightward motion widens the panel, up to the 24 px margin or the space right of the
            // left edge; upward motion (negative Relative.Y) makes it taller, up to the 120 px
            // reserve or the space above the bottom edge. For example, at 720 high with
            // OffsetBottom −12 the height cap is min(600, 708) = 600.
            float w = Mathf.Clamp(Size.X + mm.Relative.X, MinWidth, Math.Max(MinWidth, Math.Min(vp.X - 24f, vp.X - OffsetLeft)));
            float h = Mathf.Clamp(Size.Y - mm.Relative.Y, MinHeight, Math.Max(MinHeight, Math.Min(vp.Y - 120f, vp.Y + OffsetBottom)));
            Resize(w, h);
            AcceptEvent();
        }
    }

    private void OnMoverInput(InputEvent e)
    {
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (_moving && !mb.Pressed) SaveLayout();
            _moving = mb.Pressed;
            AcceptEvent();
        }
        else if (e is InputEventMouseMotion mm && _moving)
        {
            var vp = GetViewportRect().Size;
            float w = Size.X, h = Size.Y;
            // Moving keeps the current size; downward motion shrinks the distance from the bottom,
            // which is clamped to 0..vp.Y − h, just as the left edge is clamped to 0..vp.X − w.
            OffsetLeft = Mathf.Clamp(OffsetLeft + mm.Relative.X, 0f, Math.Max(0f, vp.X - w));
            OffsetBottom = -Mathf.Clamp(-OffsetBottom - mm.Relative.Y, 0f, Math.Max(0f, vp.Y - h));
            Resize(w, h);
            AcceptEvent();
        }
    }
}
