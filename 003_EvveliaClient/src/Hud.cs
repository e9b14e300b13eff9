using System;
using System.Collections.Generic;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// HUD: durum cubukları, aktif görev, hedef paneli, eylem çubuğu, otomatik saldırı
/// göstergesi ve geri sayımlı mesajlar. Tüm arayüz Theme + dinamik StyleBox üzerinden
/// kuruluyor (bkz. Ui.cs).
/// </summary>
public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Keys 1..10 map to slots 0..9; the second row (slots 10..19) reuses the same keys with Ctrl,
    /// so TotalSlots is twice SlotCount.
    /// </summary>
    public const int SlotCount = 10;
    /// <summary>Eylem çubuğu iki sıra: ikinci sıra aynı tuşları Ctrl ile kullanıyor.</summary>
    public const int TotalSlots = 20;

    /// <summary>
    /// Cached StringName for the vignette shader uniform, so the per-frame SetShaderParameter call
    /// does not build a new name each time.
    /// </summary>
    static readonly StringName PIntensity = "intensity";

    /// <summary>
    /// Full-rect root that owns every HUD control except the notices; it ignores the mouse so
    /// clicks reach the world unless a child stops them.
    /// </summary>
    Control _root;
    /// <summary>Duyuru katmanı: cephane/seviye/toplanma yazıları üst pencerelerle (ör. tam
    /// ekran harita) çakışmasın diye arayüzden bir kat üstte.</summary>
    Control _noticeRoot;
    /// <summary>
    /// Canvas layer index for the notice layer; it only needs to be above this HUD's own layer and
    /// the windows it should not be hidden by.
    /// </summary>
    public const int NoticeLayer = 5;
    /// <summary>
    /// _info and _stats live in the hidden debug panel; _flash, _error, _levelUp and _emote are the
    /// centred notice labels, each cleared by its own countdown in _Process.
    /// </summary>
    Label _info, _stats, _flash, _error, _levelUp, _autoAttack, _mode, _emote, _clock;
    public Godot.VBoxContainer PartySlot { get; private set; }
    public PathPointsButton PathButton { get; } = new();
    public MailboxButton MailButton { get; } = new();
    /// <summary>
    /// Seconds left for each timed notice; a value at or below zero means that label is idle.
    /// </summary>
    double _flashLeft, _errorLeft, _levelUpLeft, _emoteLeft;
    /// <summary>
    /// Engine tick in milliseconds when the error sound last played, used by Error to limit the
    /// sound rate.
    /// </summary>
    ulong _errorSoundAt;

    // Dünya boss çerçevesi üst merkezde, hedef çerçevesi onun altında — ikisi aynı
    // kolonda olduğu için boss'un boyu ne olursa olsun aralık korunuyor
    PanelContainer _bossPanel;
    Label _bossName;
    Label _bossPhase;
    HudBar _bossBar;
    /// <summary>
    /// Set by SetBoss; while true and the panel is visible, _Process pulses the bar colour and
    /// panel tint.
    /// </summary>
    bool _bossEnraged;
    /// <summary>
    /// Running time fed to the boss pulse sine; it only grows while the boss is enraged.
    /// </summary>
    double _bossPulse;

    // alt benlik çerçevesi
    Label _playerName, _playerLevel;
    EmblemView _emblem;
    HudBar _hpBar, _mpBar;
    AuraRow _playerAuras;
    // son gösterilen değerler — metinler yalnızca değişince yeniden yazılıyor
    string _shownName = "";
    /// <summary>
    /// Cached values start at impossible numbers (-1) so the first SetPlayer always writes the
    /// level label and the XP bar.
    /// </summary>
    int _shownLevel = -1;
    long _shownXp = -1, _shownXpNext = -1;
    /// <summary>
    /// Last whole second written into the death label; -1 forces the next frame to rewrite the
    /// text.
    /// </summary>
    int _deathShown = -1;

    // hedef çerçevesi
    PanelContainer _targetPanel;
    Label _targetName, _targetSub, _targetOf;
    HudBar _targetHp, _totBar;
    HBoxContainer _totRow;
    Label _targetNodeState, _targetNodeDetail, _targetNodeWarn;
    AuraRow _targetAuras;
    /// <summary>
    /// The target's own cast bar, separate from the player's _cast at the bottom.
    /// </summary>
    CastBarView _targetCast;
    // hedefin değişip değişmediği ad karşılaştırmasıyla anlaşılıyor
    TargetView _shownTarget;

    // alt ortada
    CastBarView _cast;
    /// <summary>
    /// Row holding the attack icon and the auto-attack text; hidden while auto-attack is off.
    /// </summary>
    HBoxContainer _autoAttackRow;
    public ActionBar Bar { get; private set; }

    // ölüm perdesi — ekranı soldurup ortada geri sayım gösteren tam ekran shader
    ColorRect _deathOverlay;
    Label _deathLabel;
    ColorRect _deathBand;
    public const int DeathFontSize = 30;
    public const int DeathBandHalf = 32;
    double _deathLeft;
    /// <summary>
    /// Raw linear progress of the death overlay; _Process eases it through smoothstep before it
    /// reaches the shader.
    /// </summary>
    double _deathAmount;   // 0-1, perde şu an ne kadar örtülü
    bool _deathFading;     // ilk görüntüde yumuşak aç, dirilince yumuşak kapat
    ShaderMaterial _deathMat;
    const double DeathFadeIn = 0.25;
    const double DeathFadeOut = 0.5;

    // üst köşeler ve alt tutucu — WindowManager konumlandırılabilir pencerelerin yığılmaması
    // için onları buradan okuyor
    PanelContainer _infoPanel, _topRight;
    VBoxContainer _bottom;
    ColorRect _vignette;
    ShaderMaterial _vignetteMat;
    /// <summary>
    /// Player HP fraction from the last SetPlayer; starts at 1 so no low-HP warning shows before
    /// data arrives.
    /// </summary>
    float _hpRatio = 1f;
    /// <summary>
    /// Accumulated phase of the vignette pulse; its rate depends on how low HP is.
    /// </summary>
    double _vignetteT;
    /// <summary>
    /// Remembered so RefreshKeys can rebuild the auto-attack text with a changed key label.
    /// </summary>
    bool _autoAttackOn;

    public Minimap Minimap { get; private set; }
    public VBoxContainer RightColumn { get; private set; }
    public Compass Compass { get; private set; }
    /// <summary>Sağ üst panelin alt kenarı — panel ölçülerine dayanıyor, yerleşim
    /// değişince elle güncelleme gerekmiyor.</summary>
    public float TopRightBottom => _topRight.Position.Y + _topRight.Size.Y;
    /// <summary>Alt kümenin (mod yazısı, döküm ve eylem çubuğu) en küçük yüksekliği ve
    /// bir pay; kurulmadan önce 160.</summary>
    public float BottomReserve => _bottom != null ? _bottom.GetCombinedMinimumSize().Y + 12f : 160f;
    /// <summary>Eylem çubuğunun (konum dahil) ekran içindeki dikdörtgeni.</summary>
    public Rect2 BarRect => Bar != null ? Bar.GetGlobalRect() : default;
    /// <summary>
    /// Reads _infoPanel, so it is only valid after _Ready has built the player frame.
    /// </summary>
    public bool DebugVisible => _infoPanel.Visible;

    /// <summary>
    /// Raised by RequestLogout; the HUD itself only forwards the request.
    /// </summary>
    public event Action LogoutRequested;
    /// <summary>
    /// Carries the action bar slot index reported by ActionBar.Activated.
    /// </summary>
    public event Action<int> SkillPressed;
    /// <summary>
    /// True for the HP potion, false for the MP potion, as reported by ActionBar.PotionActivated.
    /// </summary>
    public event Action<bool> PotionPressed;
    public event Action MenuRequested;
    public event Action HelpRequested;
    public event Action PathsRequested;

    /// <summary>
    /// Build order matters: the frames and bottom bar must exist before RefreshKeys at the end,
    /// which reads Bar, _hpBar, _mpBar and _targetHp, and CenterLabel needs _noticeRoot to exist
    /// before the notice labels are made.
    /// </summary>
    public override void _Ready()
    {
        _root = new Control { Theme = Ui.Theme, MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        // Built first so it is the earliest child of _root and draws underneath every frame and
        // bar added after it.
        BuildVignette();
        BuildPlayerFrame();
        BuildTargetFrame();
        BuildBottom();
        BuildTopRight();

        // Anlık duyuru yazıları arayüzün üstünde ayrı bir katmanda — tam ekran pencereler
        // bu yazıları örtmesin.
        var notices = new CanvasLayer { Layer = NoticeLayer, Name = "Duyurular" };
        AddChild(notices);
        _noticeRoot = new Control { Theme = Ui.Theme, MouseFilter = Control.MouseFilterEnum.Ignore };
        _noticeRoot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        notices.AddChild(_noticeRoot);

        // The last argument is the distance from the top edge, so flash, error, level-up and emote
        // stack at 150, 180, 210 and 262 px from the top.
        _flash = CenterLabel(20, new Color("ffe9a8"), 150);
        _error = CenterLabel(18, new Color("ff7a66"), 180);
        _levelUp = CenterLabel(40, new Color("ffd75e"), 210);
        // Sohbet satırı yerine ekranın ortasında gösterilen kısa duyurular için ayrı bir
        // etiket — uzunluğu değişken olduğundan geniş ve satır sarmalı
        _emote = CenterLabel(28, new Color("ffb27a"), 262);
        _emote.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _emote.CustomMinimumSize = new Vector2(760, 0);
        _emote.AddThemeConstantOverride("outline_size", 9);
        // Falls back to the theme font when no title font is available.
        var serifFont = Ui.TitleFont;
        if (serifFont != null) _emote.AddThemeFontOverride("font", serifFont);

        // ölüm perdesi: arkadaki sahneyi soldurup kenarları karartan ekran shader'ı
        _deathMat = new ShaderMaterial {
            Shader = new Shader {
                Code = @"shader_type canvas_item;
uniform sampler2D screen : hint_screen_texture, filter_linear;
uniform float amount : hint_range(0.0, 1.0) = 0.0;
void fragment() {
    vec3 c = texture(screen, SCREEN_UV).rgb;
    float g = dot(c, vec3(0.299, 0.587, 0.114));
    vec3 pale = mix(c, vec3(g * 0.82 + 0.04) * vec3(0.94, 0.97, 1.0), 0.82 * amount);
    vec2 d = (UV - vec2(0.5)) * vec2(1.5, 1.0);
    float edge = smoothstep(0.22, 0.85, length(d));
    pale = mix(pale, vec3(0.045, 0.035, 0.035), edge * 0.88 * amount);
    COLOR = vec4(pale, 1.0);
}",
            },
        };
        // Added to _root after the frames, so it draws above them and reads back the screen behind
        // it through the screen texture. Hidden until ShowDeath.
        _deathOverlay = new ColorRect { Material = _deathMat, MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _deathOverlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_deathOverlay);

        // geri sayım yazısının arkasındaki koyu bant
        _deathBand = new ColorRect {
            Color = new Color(0.035f, 0.028f, 0.03f, 0.72f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The band spans the full width and is anchored to the vertical centre; with offsets of
        // 170 ± 32 it is a 64 px strip whose middle sits 170 px below screen centre.
        _deathBand.AnchorLeft = 0f; _deathBand.AnchorRight = 1f;
        _deathBand.AnchorTop = _deathBand.AnchorBottom = 0.5f;
        _deathBand.OffsetLeft = _deathBand.OffsetRight = 0f;
        _deathBand.OffsetTop = 170f - DeathBandHalf;
        _deathBand.OffsetBottom = 170f + DeathBandHalf;
        _deathOverlay.AddChild(_deathBand);

        _deathLabel = Ui.Label("", DeathFontSize, new Color("f6dc96"));
        _deathLabel.HorizontalAlignment = HorizontalAlignment.Center;
        _deathLabel.VerticalAlignment = VerticalAlignment.Center;
        _deathLabel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // A full-rect label shifted down 170 px on both edges keeps its full height, so its
        // centred text lands on the same line as the band's middle.
        _deathLabel.OffsetTop = _deathLabel.OffsetBottom = 170f;
        _deathLabel.AddThemeColorOverride("font_outline_color", new Color(0.04f, 0.03f, 0.03f, 0.9f));
        _deathLabel.AddThemeConstantOverride("outline_size", 8);
        _deathOverlay.AddChild(_deathLabel);

        // Writes the first key labels, the percent setting and the auto-attack text once
        // everything exists.
        RefreshKeys();
    }

    /// <summary>
    /// Makes a notice label on the notice layer, centred horizontally and placed `top` px below the
    /// top edge. Growing both ways keeps it centred as the text width changes.
    /// </summary>
    Label CenterLabel(int size, Color color, int top)
    {
        var l = Ui.Label("", size, color);
        l.HorizontalAlignment = HorizontalAlignment.Center;
        l.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        l.AddThemeConstantOverride("outline_size", 6);
        l.MouseFilter = Control.MouseFilterEnum.Ignore;
        _noticeRoot.AddChild(l);
        l.GrowHorizontal = Control.GrowDirection.Both;
        // Minsize mode sizes the label to its text, and the last argument is the top margin.
        l.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop, Control.LayoutPresetMode.Minsize, top);
        return l;
    }

    /// <summary>
    /// Plain HUD panel used for the debug info box; it ignores the mouse so it never blocks clicks.
    /// </summary>
    static PanelContainer Panel()
    {
        var p = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        p.AddThemeStyleboxOverride("panel", Ui.HudPanel());
        return p;
    }

    /// <summary>
    /// HP düşükken ekranın kenarlarından içeri doğru atan hafif kırmızı.
    /// </summary>
    void BuildVignette()
    {
        // The shader stretches the UV offset horizontally by 1.6 so the falloff is oval rather
        // than round. Alpha rises from 0 near the middle to full past 0.82 and is scaled by
        // `intensity`, which _Process drives.
        _vignetteMat = new ShaderMaterial {
            Shader = new Shader {
                Code = @"shader_type canvas_item;
uniform float intensity : hint_range(0.0, 1.0) = 0.0;
void fragment() {
    vec2 d = (UV - vec2(0.5)) * vec2(1.6, 1.0);
    float edge = smoothstep(0.38, 0.82, length(d));
    COLOR = vec4(0.75, 0.05, 0.02, edge * intensity * 0.85);
}",
            },
        };
        _vignette = new ColorRect { Material = _vignetteMat, MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _vignette.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_vignette);
    }

    void BuildTopRight()
    {
        // Top-right column: clock and header buttons, then the compass and a 196 px minimap.
        _topRight = new TrimPanel(10);
        _root.AddChild(_topRight);
        var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 6);
        _topRight.AddChild(col);

        var head = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        head.AddThemeConstantOverride("separation", 6);
        col.AddChild(head);

        _clock = Ui.Label("", 15, new Color("e8dcb0"));
        _clock.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _clock.VerticalAlignment = VerticalAlignment.Center;
        _clock.TooltipText = "Oyun saati (bir oyun günü 2 gerçek saat). Gece 20:00–06:00: bazı canavarlar daha güçlüdür.";
        _clock.MouseFilter = Control.MouseFilterEnum.Pass;
        head.AddChild(_clock);

        // Local helper for the small header buttons. FocusMode None keeps them from taking
        // keyboard focus, so game keys still reach the game after a click.
        static Button headBtn(string text, string tip, Action a)
        {
            var b = new Button { Text = text, TooltipText = tip, FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = new Vector2(30, 28) };
            b.AddThemeFontSizeOverride("font_size", 14);
            b.Pressed += a;
            return b;
        }
        // MailButton and PathButton are public properties created with the HUD; only PathButton's
        // press is forwarded here, as PathsRequested.
        head.AddChild(MailButton);
        PathButton.Pressed += () => PathsRequested?.Invoke();
        head.AddChild(PathButton);
        head.AddChild(headBtn("?", "Yardım", () => HelpRequested?.Invoke()));
        head.AddChild(headBtn("Menü", "Oyun menüsü (Esc)", () => MenuRequested?.Invoke()));

        // yön göstergesi ve harita özeti sağ sütunda aynı genişlikte
        Compass = new Compass { CustomMinimumSize = new Vector2(196, 22) };
        col.AddChild(Compass);
        Minimap = new Minimap(false, 196);
        col.AddChild(Minimap);
        RightColumn = col;

        // Growing toward the beginning makes the panel widen to the left from its top-right anchor
        // instead of running off screen; 12 is the margin from the corner.
        _topRight.GrowHorizontal = Control.GrowDirection.Begin;
        _topRight.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight, Control.LayoutPresetMode.Minsize, 12);
    }

    /// <summary>
    /// Toggles the debug panel and stores the same value in DevConfig.HudDebug in one assignment.
    /// </summary>
    public void ToggleDebug() => DevConfig.HudDebug = _infoPanel.Visible = !_infoPanel.Visible;

    public void RequestLogout() => LogoutRequested?.Invoke();

    /// <summary>Tuş haritası değişince gösterimi de (merkez paneli dahil) tazele.</summary>
    public void RefreshKeys()
    {
        // Ctrl marker shown on second-row slots; Glyph is given a symbol and a plain letter
        // alternative.
        var ctrl = HudStyle.Glyph("⌃", "C");
        // Slot 13, for example, takes the label for SkillAction(3) with the Ctrl marker in front,
        // because i % SlotCount folds both rows onto the same ten actions.
        for (int i = 0; i < TotalSlots; i++)
        {
            var key = Keybinds.Label(Keybinds.SkillAction(i % SlotCount));
            // alt sırada (11-20) ayırt edici Ctrl öneki geliyor
            Bar.Slot(i).SetKeyLabel(i < SlotCount ? key : ctrl + key);
        }
        Bar.Potion(true).SetKeyLabel(Keybinds.Label(GameAction.PotionHp));
        Bar.Potion(false).SetKeyLabel(Keybinds.Label(GameAction.PotionMp));
        Bar.UpdateSecondBar();
        Bar.RefreshLockHint();
        // The percent-or-number setting is reapplied to the three main bars here, so the click
        // handler on the player frame only needs to call RefreshKeys.
        foreach (var bar in new HudBar[] { _hpBar, _mpBar, _targetHp })
            bar.ShowPercent = GameSettings.BarPercent;
        SetAutoAttack(_autoAttackOn); // otomatik saldırı yazısındaki tuş etiketi de tazelensin
    }

    // ---------------- kareler ----------------

    void BuildPlayerFrame()
    {
        // Left column at (12, 12): player frame, player auras, the party slot that outside code
        // fills, then the debug panel.
        var col = new VBoxContainer { Position = new Vector2(12, 12), MouseFilter = Control.MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 8);
        _root.AddChild(col);

        // Unlike most HUD containers this panel stops the mouse, so a click on it toggles the
        // percent display instead of passing through.
        var panel = new TrimPanel(10) { MouseFilter = Control.MouseFilterEnum.Stop, Name = "OyuncuCercevesi" };
        panel.TooltipText = "Tıkla: sayı ↔ yüzde";
        panel.GuiInput += (e) =>
        {
            // Only a left-button press counts; releases, other buttons and motion events are
            // ignored.
            if (e is not InputEventMouseButton mb || mb.ButtonIndex != MouseButton.Left || !mb.Pressed) return;
            GameSettings.BarPercent = !GameSettings.BarPercent;
            // Saved right away so the choice persists, then RefreshKeys pushes it to every bar.
            GameSettings.Save();
            RefreshKeys();
            panel.AcceptEvent();  // yoksa tıklama 3D dünyaya geçiyordu
        };
        col.AddChild(panel);
        var portrait = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        portrait.AddThemeConstantOverride("separation", 10);
        panel.AddChild(portrait);
        _emblem = new EmblemView(CharacterClass.Alp, 62) { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        portrait.AddChild(_emblem);

        var text = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        text.AddThemeConstantOverride("separation", 3);
        portrait.AddChild(text);
        var nameRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        text.AddChild(nameRow);
        _playerName = Ui.Title("", 17, HudStyle.GoldBright);
        _playerName.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _playerName.MouseFilter = Control.MouseFilterEnum.Ignore;
        nameRow.AddChild(_playerName);
        _playerLevel = LevelBadge(nameRow);

        // The HP bar switches to LowColor below 30%, the same threshold _Process uses for the
        // vignette.
        _hpBar = new HudBar(Ui.HpColor, 230, 20, 13) { LowThreshold = 0.30f, LowColor = Ui.HpLowColor, Name = "CanCubugu" };
        text.AddChild(_hpBar);
        _mpBar = new HudBar(Ui.MpColor, 230, 14, 11) { Name = "ManaCubugu" };
        text.AddChild(_mpBar);

        _playerAuras = new AuraRow(26, true, 14) { CustomMinimumSize = new Vector2(310, 0) };
        col.AddChild(_playerAuras);

        PartySlot = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        col.AddChild(PartySlot);

        // Starts hidden; ToggleDebug shows it, and SetCharacter/SetStats fill its two labels.
        _infoPanel = Panel();
        _infoPanel.Visible = false;
        col.AddChild(_infoPanel);
        var infoColumn = new VBoxContainer();
        _infoPanel.AddChild(infoColumn);
        _info = Ui.Label("", 14, Ui.Muted);
        infoColumn.AddChild(_info);
        _stats = Ui.Label("", 12, Ui.Muted);
        infoColumn.AddChild(_stats);
    }

    /// <summary>Ad satırındaki seviye rozeti.</summary>
    static Label LevelBadge(Control parent)
    {
        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        panel.AddThemeStyleboxOverride("panel", HudStyle.Badge(HudStyle.Leather));
        var l = HudStyle.Bold("", 12, HudStyle.GoldBright);
        l.HorizontalAlignment = HorizontalAlignment.Center;
        panel.AddChild(l);
        panel.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        parent.AddChild(panel);
        return l;
    }

    /// <summary>
    /// Centre-top column: boss panel first, then the target panel, target auras and the auto-attack
    /// row, so a visible boss frame pushes the target frame down by its own height.
    /// </summary>
    void BuildTargetFrame()
    {
        var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 5);
        _root.AddChild(col);
        col.GrowHorizontal = Control.GrowDirection.Both;
        // Anchored at the top centre with a 12 px top offset; SetTopInset later shifts it using
        // that same 12 px base.
        col.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop, Control.LayoutPresetMode.Minsize, 12);
        // Saved so SetTopInset, TargetSafeRect and TargetColumnTop can move and measure the
        // column.
        _targetColumn = col;
        BuildBossBar(col);
        _targetPanel = new TrimPanel(10) { Visible = false, Name = "HedefCercevesi" };
        col.AddChild(_targetPanel);
        var v = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        v.AddThemeConstantOverride("separation", 3);
        _targetPanel.AddChild(v);
        var head = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        head.AddThemeConstantOverride("separation", 6);
        v.AddChild(head);
        _targetName = Ui.Title("", 17);
        _targetName.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // uzun adlar çerçeveden taşmasın diye kırpılıyor
        _targetName.ClipText = true;
        head.AddChild(_targetName);
        _targetSub = Ui.Label("", 13, Ui.Muted);
        _targetSub.VerticalAlignment = VerticalAlignment.Center;
        head.AddChild(_targetSub);

        _targetHp = new HudBar(Ui.HostileHpColor, 300, 20, 13);
        v.AddChild(_targetHp);
        _targetNodeState = Ui.Label("", 15);
        _targetNodeDetail = Ui.Label("", 13, Ui.Muted);
        _targetNodeWarn = Ui.Label("", 13, Ui.Error);
        // Node labels start hidden; SetTarget shows them only for action-node targets.
        foreach (var l in new[] { _targetNodeState, _targetNodeDetail, _targetNodeWarn })
        {
            l.Visible = false;
            v.AddChild(l);
        }

        // hedefin hedefi: adı ve küçük HP çubuğu
        _totRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _totRow.AddThemeConstantOverride("separation", 6);
        v.AddChild(_totRow);
        _targetOf = Ui.Label("", 12, Ui.Muted);
        _targetOf.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _targetOf.ClipText = true;
        _totRow.AddChild(_targetOf);
        // Small target-of-target bar without text, coloured by SetTarget according to hostility.
        _totBar = new HudBar(Ui.FriendlyHpColor, 110, 7, 12) { NoText = true, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        _totRow.AddChild(_totBar);

        _targetCast = new CastBarView(300, 16, 12) { Name = "HedefDokum" };
        v.AddChild(_targetCast);

        _targetAuras = new AuraRow(26, true, 14) { CustomMinimumSize = new Vector2(320, 0) };
        col.AddChild(_targetAuras);

        _autoAttackRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _autoAttackRow.Alignment = BoxContainer.AlignmentMode.Center;
        _autoAttackRow.AddThemeConstantOverride("separation", 6);
        // The attack icon is added only when Icons.Skill returns a texture, so the row still works
        // without it.
        if (Icons.Skill("attack") is { } atkIcon)
            _autoAttackRow.AddChild(new TextureRect { Texture = atkIcon, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                CustomMinimumSize = new Vector2(24, 24), MouseFilter = Control.MouseFilterEnum.Ignore });
        _autoAttack = Ui.Outlined(Ui.Label("", 14, new Color("ffc890")));
        _autoAttack.HorizontalAlignment = HorizontalAlignment.Center;
        _autoAttackRow.AddChild(_autoAttack);
        col.AddChild(_autoAttackRow);
    }

    /// <summary>
    /// The bar sits inside a plain 560×24 host so the tick marks and their labels can be placed by
    /// absolute position over it.
    /// </summary>
    void BuildBossBar(VBoxContainer col)
    {
        // boss çerçevesi yayvan ama kısa, yalnızca boss varken görünür
        _bossPanel = new TrimPanel(12) { Visible = false };
        col.AddChild(_bossPanel);
        var v = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        v.AddThemeConstantOverride("separation", 4);
        _bossPanel.AddChild(v);

        var head = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        v.AddChild(head);
        _bossName = Ui.Title("", 24, new Color("ffb070"));
        _bossName.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(_bossName);
        _bossPhase = Ui.Label("", 14, new Color("f0c8a0"));
        _bossPhase.VerticalAlignment = VerticalAlignment.Center;
        head.AddChild(_bossPhase);

        // daha kalın çubuk + %50/%25 çizgileri
        var barHost = new Control { CustomMinimumSize = new Vector2(560, 24), MouseFilter = Control.MouseFilterEnum.Ignore };
        v.AddChild(barHost);
        _bossBar = new HudBar(new Color("a8321f"), 560, 24, 13);
        barHost.AddChild(_bossBar);
        // Each tick is 2 px wide and centred on its fraction: at 0.5 it starts at 279 and covers
        // 279–281, and at 0.25 it covers 139–141. It runs from y -4 to 28, so it overhangs the 24
        // px bar by 4 px above and below.
        foreach (var mark in new[] { 0.5f, 0.25f })
        {
            var tick = new ColorRect {
                Color = new Color(1f, 0.85f, 0.55f, 0.9f),
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Size = new Vector2(2, 32),
                Position = new Vector2(560 * mark - 1, -4),
            };
            barHost.AddChild(tick);
            // The label reads %50 or %25 and starts 12 px left of the tick, 2 px below the bar.
            var lbl = Ui.Label($"%{mark * 100:0}", 10, new Color(1f, 0.85f, 0.55f, 1f));
            lbl.Position = new Vector2(560 * mark - 12, 26);
            lbl.MouseFilter = Control.MouseFilterEnum.Ignore;
            barHost.AddChild(lbl);
        }

        // Spacer below the boss bar that leaves room for the tick labels hanging under it.
        v.AddChild(new Control { CustomMinimumSize = new Vector2(0, 8), MouseFilter = Control.MouseFilterEnum.Ignore });
    }

    // boss + hedef kolonu; SetTopInset onu üstteki içeriğe göre aşağı kaydırıyor
    Control _targetColumn;

    /// <summary>
    /// Moves the target column so its top sits `px` below the usual 12 px margin. For example, px =
    /// 40 with OffsetTop at 12 gives delta 40. Both offsets move together, so the column keeps its
    /// height.
    /// </summary>
    public void SetTopInset(float px)
    {
        float delta = (12f + px) - _targetColumn.OffsetTop;
        // Shifts under half a pixel are skipped, so repeated calls with the same inset do not keep
        // touching the layout.
        if (Mathf.Abs(delta) < 0.5f) return;
        _targetColumn.OffsetTop += delta;
        _targetColumn.OffsetBottom += delta;
    }

    /// <summary>Üst ortadaki boss + hedef kolonunun kapladığı, pencerelerin girmemesi gereken
    /// alan; kolon küçük olsa da en az bir emniyet boyu bırakılıyor.</summary>
    public Rect2 TargetSafeRect
    {
        get
        {
            // Before the column exists, or after it is freed, the rect is empty.
            if (!GodotObject.IsInstanceValid(_targetColumn)) return default;
            var view = _root.GetViewportRect();
            var size = view.Size;
            // Half-width is the larger of a scaled 240 px floor and half the column's width plus
            // 8. If Px(240f) gives 240, a 400 px column on a 1920 px screen yields a rect from x
            // 720 to 1200.
            float halfWidth = Mathf.Max(HudStyle.Px(240f), _targetColumn.Size.X / 2f + 8f);
            // Height runs from the screen top to the column top plus the larger of its height and
            // a scaled 178 px, so an empty target area still reserves space.
            float height = _targetColumn.Position.Y + Mathf.Max(HudStyle.Px(178f), _targetColumn.Size.Y);
            return new Rect2(size.X / 2f - halfWidth, 0f, halfWidth * 2f, height);
        }
    }

    public float TargetColumnTop => GodotObject.IsInstanceValid(_targetColumn) ? _targetColumn.Position.Y : 0f;

    public bool BossVisible => _bossPanel.Visible;

    /// <summary>
    /// A null name hides the boss panel and ignores the other arguments.
    /// </summary>
    public void SetBoss(string name, int level, int hp, int maxHp, int phase, bool enraged, bool dead)
    {
        _bossPanel.Visible = name != null;
        if (name == null) return;
        _bossName.Text = name;
        // Phase 0 shows only the level; phase 1 shows "Aşama 2", because the displayed stage is
        // phase + 1. A dead boss shows only "Yenildi".
        _bossPhase.Text = dead ? "Yenildi"
            : phase > 0 ? $"Sv {level} · Aşama {phase + 1}"
            : $"Sv {level}";
        // A maxHp of zero or less gives a ratio of 0 instead of dividing. For example, hp 3000 of
        // 12000 gives 0.25 and the text "3000 / 12000  (%25)".
        var ratio = maxHp > 0 ? Math.Clamp((double)hp / maxHp, 0, 1) : 0;
        _bossBar.SetOverride(dead ? "Ölü" : $"{hp} / {maxHp}  (%{ratio * 100:0})");
        // At least 1 is passed as the maximum, so a zero max never reaches the bar.
        _bossBar.Set(hp, Math.Max(1, maxHp), false);
        // öfkeliyken renk _Process'te nabız gibi atıyor; değilse sabit renge dön
        _bossEnraged = enraged && !dead;
        // Resetting the colour here matters: the pulse in _Process leaves whatever colour it last
        // set, and a boss that stops being enraged would otherwise keep it.
        if (!_bossEnraged) _bossBar.SetColor(new Color("a8321f"));
    }

    /// <summary>Sohbete düşmeden ekranın ortasında bir süre gösterilen duyuru; son
    /// saniyelerde soluyor.</summary>
    public void Emote(string text, double seconds = 6)
    {
        _emote.Text = text;
        _emoteLeft = seconds;
        // Resets the alpha in case a previous emote was mid-fade.
        _emote.Modulate = Colors.White;
    }

    /// <summary>Sağ üstteki oyun saati yazısı.</summary>
    public void SetClock(string text) => _clock.Text = text;

    /// <summary>
    /// Bottom-centre stack, top to bottom: mode text, cast bar, a spacer and the action bar. It is
    /// aligned to its end and grows upward, so the action bar stays on the bottom margin as rows
    /// above change size.
    /// </summary>
    void BuildBottom()
    {
        // alt küme: mod yazısı, döküm çubuğu ve eylem çubuğu ekranın alt ortasında
        var shell = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        shell.Alignment = BoxContainer.AlignmentMode.End;
        shell.Name = "AltKume";
        shell.AddThemeConstantOverride("separation", 4);
        _root.AddChild(shell);
        _bottom = shell;

        _mode = Ui.Outlined(Ui.Label("", 15, new Color("9fd8ff")));
        _mode.HorizontalAlignment = HorizontalAlignment.Center;
        shell.AddChild(_mode);

        var center = new CenterContainer
        {
            CustomMinimumSize = new Vector2(0, HudStyle.Px(22)),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        shell.AddChild(center);
        _cast = new CastBarView(HudStyle.Px(360), HudStyle.Px(22)) { Name = "DokumCubugu" };
        center.AddChild(_cast);
        // döküm ile eylem çubuğu arasındaki boşluk ölçekle birlikte büyüyor
        shell.AddChild(new Control {
            CustomMinimumSize = new Vector2(0, HudStyle.Px(16)),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });

        Bar = new ActionBar { Name = "EylemCubugu" };
        // ActionBar events are re-raised as the HUD's own events, so callers subscribe only to
        // Hud.
        Bar.Activated += (i) => SkillPressed?.Invoke(i);
        Bar.PotionActivated += (hp) => PotionPressed?.Invoke(hp);
        var barWrap = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        barWrap.AddChild(Bar);
        shell.AddChild(barWrap);

        shell.GrowHorizontal = Control.GrowDirection.Both;
        shell.GrowVertical = Control.GrowDirection.Begin;
        shell.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterBottom, Control.LayoutPresetMode.Minsize, HudStyle.Px(12));
        // WindowManager pencereleri yerleştirirken HUD'un kapladığı alanları buradan okuyor
        WindowManager.BarRect = () => GodotObject.IsInstanceValid(Bar) && Bar.IsInsideTree()
            ? Bar.GetGlobalRect() : default;
        WindowManager.TargetRect = () => GodotObject.IsInstanceValid(this) && IsInsideTree()
            ? TargetSafeRect : default;
        WindowManager.RightLeft = () => GodotObject.IsInstanceValid(_topRight) && _topRight.IsInsideTree()
            ? _topRight.Position.X : 0f;
        WindowManager.RightTop = () => GodotObject.IsInstanceValid(_topRight) && _topRight.IsInsideTree()
            ? TopRightBottom : 0f;
    }

    public void SetCharacter(string text) => _info.Text = text;

    public void SetClass(CharacterClass c) => _emblem.Class = c;

    public void SetStats(string text) => _stats.Text = text;

    /// <summary>
    /// A new flash replaces the current one and restarts its timer; _Process clears the text when
    /// it runs out.
    /// </summary>
    public void Flash(string text, double seconds = 3) { _flash.Text = text; _flashLeft = seconds; }

    /// <summary>
    /// A new error replaces the text and timer at once, but the sound plays only when more than 400
    /// ms have passed since it last played. Three errors within 300 ms give one sound.
    /// </summary>
    public void Error(string text, double seconds = 2)
    {
        // art arda gelen hatalarda ses en fazla 400 ms'de bir çalıyor
        if (Godot.Time.GetTicksMsec() - _errorSoundAt > 400)
        {
            _errorSoundAt = Godot.Time.GetTicksMsec();
            Sfx.Ui("ui_error");
        }
        _error.Text = text; _errorLeft = seconds;
    }

    /// <summary>
    /// The level-up text stays 3 s; _Process ties its alpha to the seconds left, so it is solid for
    /// 2 s and fades over the last second.
    /// </summary>
    public void LevelUp(int level) { _levelUp.Text = $"Seviye {level}!"; _levelUpLeft = 3; }

    /// <summary>
    /// Called with the full player state. Name, level and XP labels are rewritten only when their
    /// values differ from the cached ones; the HP and MP bars are set every call.
    /// </summary>
    public void SetPlayer(string name, int level, int hp, int maxHp, int mp, int maxMp, long xp, long xpToNext)
    {
        // Compares string references, not contents: an equal name in a new string instance just
        // rewrites the same text.
        if (!ReferenceEquals(name, _shownName)) { _shownName = name; _playerName.Text = name; }
        if (level != _shownLevel) { _shownLevel = level; _playerLevel.Text = "Sv " + NumText.Int(level); }
        _hpBar.Set(hp, maxHp);
        // Stored for the low-HP vignette. A maxHp of 0 counts as full health, so no warning shows.
        _hpRatio = maxHp > 0 ? (float)hp / maxHp : 1f;
        _mpBar.Set(mp, maxMp);
        if (xp != _shownXp || xpToNext != _shownXpNext)
        {
            _shownXp = xp; _shownXpNext = xpToNext;
            Bar.Xp.Set(xp, xpToNext, level);
            Bar.PlayerLevel = level;
        }
    }

    /// <summary>Hedef paneli üç durumdan birinde: yaşayan varlık (HP barı), eylem
    /// düğümü ya da boş.</summary>
    public void SetTarget(TargetView t)
    {
        // Targets are matched by name only, so two targets sharing a name count as the same. The
        // result decides the last argument of the bar updates below.
        bool same = t?.Name == _shownTarget?.Name;
        _shownTarget = t;
        _targetPanel.Visible = t != null;
        // Clearing the target also clears its auras and cancels its cast bar, so nothing from the
        // old target stays visible.
        if (t == null) { _targetAuras.Set(System.Array.Empty<AuraView>()); _targetCast.Cancel(); return; }
        _targetName.Text = t.Name;
        _targetName.AddThemeColorOverride("font_color", t.Dead ? Ui.Muted
            : t.Hostile ? new Color("f0a07a") : new Color("8fdcc0"));
        _targetSub.Text = t.Sub;

        // Node targets swap the HP bar for the state, detail and optional warning labels.
        _targetHp.Visible = t.Node == null;
        _targetNodeState.Visible = _targetNodeDetail.Visible = t.Node != null;
        _targetNodeWarn.Visible = t.Node?.Warning != null;
        if (t.Node != null)
        {
            // This replaces the name colour set above: a node whose state colour is muted gets a
            // muted name, and any other node gets a green name.
            _targetName.AddThemeColorOverride("font_color", t.Node.StateColor == Ui.Muted
                ? Ui.Muted : new Color("b8e0a0"));
            _targetNodeState.Text = t.Node.State;
            _targetNodeState.AddThemeColorOverride("font_color", t.Node.StateColor);
            _targetNodeDetail.Text = t.Node.Detail;
            _targetNodeWarn.Text = t.Node.Warning ?? "";
            // Nodes have no target of their own, so the target-of-target row is hidden.
            _totRow.Visible = false;
        }
        else
        {
            _targetHp.SetColor(t.Hostile ? Ui.HostileHpColor : Ui.FriendlyHpColor);
            _targetHp.SetOverride(t.Dead ? "Ölü" : null);
            // At least 1 is passed as the maximum, so a zero max never reaches the bar.
            _targetHp.Set(t.Hp, Math.Max(1, t.MaxHp), !same);
            _totRow.Visible = t.TargetOf != null;
            if (t.TargetOf != null)
            {
                _targetOf.Text = "▸ Hedefi: " + t.TargetOf;
                // A negative TargetOfRatio means no health is known: the name still shows but the
                // small bar is hidden and left as it was.
                _totBar.Visible = t.TargetOfRatio >= 0;
                _totBar.SetColor(t.TargetOfHostile ? Ui.HostileHpColor : Ui.FriendlyHpColor);
                if (t.TargetOfRatio >= 0) _totBar.SetRatio(t.TargetOfRatio, !same);
            }
        }
    }

    /// <summary>Hedefin döküm çubuğu; kesilebilir dökümler ayrı renkte ve işaretli.</summary>
    public void SetTargetCast(string label, float total, double elapsed, bool kickable)
    {
        // A null label cancels the target's cast bar; otherwise the bar starts already advanced by
        // `elapsed` seconds, so a cast seen mid-way lines up with the server.
        if (label == null) { _targetCast.Cancel(); return; }
        _targetCast.Start(kickable ? label + " — kesilebilir!" : label, total,
            kickable ? CastBarView.KickableFill : CastBarView.NormalFill, elapsed);
    }

    /// <summary>Hedefin dökümü yarıda kesildi — çubuk anlık kapanmak yerine kısa bir
    /// geri bildirimle biter.</summary>
    public void TargetCastInterrupted(string text) => _targetCast.Fail(text);

    public bool TargetCastVisible => _targetCast.Visible;

    public void SetAuras(bool forTarget, IReadOnlyList<AuraView> auras)
        => (forTarget ? _targetAuras : _playerAuras).Set(auras);

    public void SetSkills(IReadOnlyList<SkillInfo> skills) => Bar.SetSkills(skills);

    /// <summary>Yeni öğrenilen becerinin eylem çubuğundaki yuvasını açar ve duyurur.</summary>
    public void SkillLearned(string skillId, string name)
    {
        // IndexOf returns a negative index when the skill has no slot on the bar; the flash notice
        // is shown either way, for 4 s.
        int slot = Bar.Layout.IndexOf(ActionKind.Skill, skillId);
        if (slot >= 0) Bar.Slot(slot).Learned();
        Flash(Texts.SkillLearned(name), 4);
    }

    /// <summary>
    /// Indices outside 0..TotalSlots-1 count as unlocked instead of reaching Bar.Slot.
    /// </summary>
    public bool SlotLocked(int slot) => slot >= 0 && slot < TotalSlots && Bar.Slot(slot).Locked;

    /// <summary>
    /// The text includes the current auto-attack key label, which is why RefreshKeys calls this
    /// again after keys change.
    /// </summary>
    public void SetAutoAttack(bool on) { _autoAttackOn = on; _autoAttack.Text = on ? "Otomatik saldırı açık (" + Keybinds.Label(GameAction.AutoAttack) + ")" : ""; _autoAttackRow.Visible = on; }

    /// <summary>Alt ortadaki mod yazısı.</summary>
    public void SetMode(string text) => _mode.Text = text ?? "";

    /// <summary>
    /// The player's cast always starts from zero elapsed, and uses the normal fill colour unless
    /// one is given.
    /// </summary>
    public void StartCast(string name, float castTime, Color? fill = null) =>
        _cast.Start(name, castTime, fill ?? CastBarView.NormalFill, 0);

    public void EndCast() => _cast.Finish();

    public void InterruptCast(string reason) => _cast.Fail("Kesildi — " + reason);

    public bool CastBarVisible => _cast.Visible;

    public double CastProgress => _cast.Progress;

    public bool DeathVisible => _deathOverlay.Visible;
    public float DeathAmount => (float)_deathAmount;
    public string DeathText => _deathLabel.Text;

    /// <summary>
    /// Starts or restarts the death screen. _deathAmount is not reset, so a death shown during a
    /// fade-out fades back in from its current coverage. Resetting _deathShown makes the next frame
    /// rewrite the countdown text. Any running player cast is cancelled.
    /// </summary>
    public void ShowDeath(double seconds)
    {
        _deathLeft = seconds;
        _deathShown = -1;
        _deathFading = false;
        _deathOverlay.Visible = true;
        _deathMat.SetShaderParameter("amount", (float)_deathAmount);
        _cast.Cancel();
    }

    /// <summary>Dirilince perde yumuşakça kapanıyor (bkz. DeathFadeOut).</summary>
    public void HideDeath()
    {
        if (!_deathOverlay.Visible) return;
        _deathFading = true;
    }

    /// <summary>
    /// Runs every frame: counts down notices, pulses the enraged boss frame, drives the low-HP
    /// vignette and animates the death screen. The vignette check runs before the death block, so
    /// the vignette stays off while the death overlay is visible.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_flashLeft > 0) { _flashLeft -= delta; if (_flashLeft <= 0) _flash.Text = ""; }
        if (_emoteLeft > 0)
        {
            _emoteLeft -= delta;
            // Alpha is the seconds left divided by 1.2 and clamped to 0..1, so only the last 1.2 s
            // fade.
            _emote.Modulate = new Color(1, 1, 1, (float)Math.Clamp(_emoteLeft / 1.2, 0, 1));
            if (_emoteLeft <= 0) _emote.Text = "";
        }
        // öfkeli boss'un çubuğu ve paneli nabız gibi atıyor
        if (_bossEnraged && _bossPanel.Visible)
        {
            _bossPulse += delta;
            // k swings between 0 and 1; a sine speed of 6 radians per second gives about one pulse
            // per second, lerping the bar between two reds and tinting the panel by up to 60%.
            float k = (float)(0.5 + 0.5 * Math.Sin(_bossPulse * 6));
            _bossBar.SetColor(new Color("c0281a").Lerp(new Color("ff5a2a"), k));
            _bossPanel.SelfModulate = Colors.White.Lerp(new Color(1f, 0.55f, 0.5f), k * 0.6f);
        }
        else if (_bossPanel.SelfModulate != Colors.White) _bossPanel.SelfModulate = Colors.White;
        if (_errorLeft > 0) { _errorLeft -= delta; if (_errorLeft <= 0) _error.Text = ""; }
        if (_levelUpLeft > 0)
        {
            _levelUpLeft -= delta;
            _levelUp.Modulate = new Color(1, 1, 1, (float)Math.Clamp(_levelUpLeft, 0, 1));
            if (_levelUpLeft <= 0) _levelUp.Text = "";
        }

        // düşük can uyarısı yalnızca yaşarken, ölüm perdesi açık değilken
        bool warn = !_deathOverlay.Visible && _hpRatio < 0.30f && _hpRatio > 0;
        if (_vignette.Visible != warn) _vignette.Visible = warn;
        if (warn)
        {
            // At 15% HP severity is 0.5 and the phase advances 2.5 + 3.5 × 0.5 = 4.25 units per
            // second. The sine takes 2 units per cycle, so that is about 2.1 pulses per second.
            float severity = 1f - _hpRatio / 0.30f;
            _vignetteT += delta * (2.5 + 3.5 * severity);  // can azaldıkça nabız hızlanıyor
            float pulse = 0.55f + 0.45f * (float)Math.Sin(_vignetteT * Math.PI);
            // pulse runs from 0.10 to 1.0. At severity 0.5 the peak intensity is 0.35 + 0.325 =
            // 0.675.
            _vignetteMat.SetShaderParameter(PIntensity, Mathf.Clamp((0.35f + 0.65f * severity) * pulse, 0f, 1f));
        }

        if (_deathOverlay.Visible)
        {
            // Coverage moves linearly: it takes 0.25 s to reach 1 when showing and 0.5 s to fall
            // from 1 to 0 when fading out, clamped to 0..1.
            _deathAmount = _deathFading
                ? Math.Max(0, _deathAmount - delta / DeathFadeOut)
                : Math.Min(1, _deathAmount + delta / DeathFadeIn);
            // smoothstep eğrisi: perde ne çok yavaş ne çok hızlı açılıp kapanıyor
            float a = (float)(_deathAmount * _deathAmount * (3 - 2 * _deathAmount));
            _deathMat.SetShaderParameter("amount", a);
            _deathLabel.Modulate = new Color(1, 1, 1, a);
            _deathBand.Modulate = new Color(1, 1, 1, a);
            // sönüm bitti — perde gizleniyor
            if (_deathFading && _deathAmount <= 0) { _deathOverlay.Visible = false; _deathFading = false; }
            _deathLeft = Math.Max(0, _deathLeft - delta);
            // Rounds up, so 4.2 s left shows 5 and the label reaches 0 only when the timer does.
            // The text is rebuilt only when the whole second changes.
            int secs = (int)Math.Ceiling(_deathLeft);
            if (secs != _deathShown) { _deathShown = secs; _deathLabel.Text = $"Öldün, yurdunda yeniden doğacaksın · {secs}"; }
        }
    }
}
