/*
 * A HUD panel that leads a character through the ordered TutorialStep chain and saves the reached
 * step index per character in a config file. Create restores the saved index, and _Ready builds
 * the widgets and then calls Refresh. Callers pass Check a predicate whenever game state changes.
 * A satisfied step shows "Tamam!" and, after a short delay, Advance increments, saves and restarts
 * the fade. _Process runs that delay, the per-step timeout, the fade-in and combat dimming, and
 * re-docks the panel every frame.
 */
using System;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// İlk adımlar rehberi: <c>TutorialStep</c> adımlarını sırayla gösterir, yapılınca bir sonrakine geçer.
/// Her adım atlanabilir; 90 sn'de kendiliğinden geçer; savaşta soluklaşır. Adım sayacı karaktere
/// kayıtlı (<c>user://tutorial.cfg</c>). Tuş adları <c>Keybinds</c>'tan gelir.
/// </summary>
public partial class Tutorial : PanelContainer
{
    /// <summary>
    /// Entries sit in the "characters" section, keyed by the character id as a string, with the
    /// step index as the value.
    /// </summary>
    public const string File = "user://tutorial.cfg";

    /// <summary>Zincirdeki adım sayısı.</summary>
    public static readonly int Total = Enum.GetValues<TutorialStep>().Length;

    /// <summary>Çerçeve, içeriğe göre 1,6 kat hızlı belirir.</summary>
    public const float BgLead = 1.6f;

    /// <summary>Bu kadar saniye sonra adım kendiliğinden geçilir.</summary>
    public const double StepTimeout = 90;

    /// <summary>Savaşta neredeyse çekilir (ama oyuncu yeteneklerini unutmasın).</summary>
    public const float CombatAlpha = 0.35f;

    public const float Width = 360;

    private Label _title;
    private Label _text;
    private Label _done;

    /// <summary>
    /// The first value multiplies the panel's self-modulate alpha by the window background's own
    /// alpha and the node modulate. The second is the stored fade alpha times the node modulate.
    /// </summary>
    public (float Content, float Chrome) Opacity =>
        (SelfModulate.A * HudStyle.WindowBg.A * Modulate.A, _alpha * Modulate.A);

    /// <summary>Üstüne yerleşilecek HUD dikdörtgeni (HUD sağlar).</summary>
    public Func<Rect2> DockRect { get; set; }
    /// <summary>Oyuncu savaşta mı (savaşta rehber soluklaşır).</summary>
    public Func<bool> InCombat { get; set; }

    private long _characterId;
    private int _step;
    private double _advanceIn; // "Tamam!" sonrası gecikmeli geçiş; 0 = hayır
    /// <summary>
    /// Fade-in progress from 0 to 1; it rises by 3 per second, so a step needs about 0.33 s to
    /// appear fully.
    /// </summary>
    private double _appear;
    /// <summary>
    /// Seconds spent on the current step; it is compared with StepTimeout and reset by Advance.
    /// </summary>
    private double _stepTime;
    private VBoxContainer _col;
    private float _alpha;

    /// <summary><c>null</c> = zincir bitti.</summary>
    public TutorialStep? Current => _step < Total ? (TutorialStep)_step : null;
    public bool Finished => _step >= Total;

    public static Tutorial Create(long characterId)
    {
        var t = new Tutorial { _characterId = characterId, Name = "Egitim" };
        var cfg = new ConfigFile();
        if (cfg.Load(File) == Error.Ok)
        {
            // A missing key gives 0. Clamping to 0..Total keeps an out-of-range saved value
            // usable, and a value of Total means the chain is finished. If loading fails, the step
            // stays 0.
            t._step = Math.Clamp(cfg.GetValue("characters", characterId.ToString(), 0).AsInt32(), 0, Total);
        }

        return t;
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Pass;
        Theme = HudStyle.GameTheme;
        AddThemeStyleboxOverride("panel", HudStyle.WindowBox(12, 12));
        CustomMinimumSize = new Vector2(Width, 0);
        SetAnchorsPreset(LayoutPreset.TopLeft);

        var col = _col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 4);
        AddChild(col);

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 8);
        col.AddChild(head);
        _title = Ui.Title("", 16, HudStyle.GoldBright);
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(_title);
        _done = Ui.Label("", 14, HudStyle.Good);
        head.AddChild(_done);
        var skip = HudStyle.Chip(new Button { Text = Texts.TutorialNext, TooltipText = "Bu adımı atla" });
        skip.AddThemeFontSizeOverride("font_size", 13);
        // Skipping bypasses the "Tamam!" delay and advances at once.
        skip.Pressed += () => Complete(instant: true);
        head.AddChild(skip);
        var hide = new Button { Text = "×", FocusMode = FocusModeEnum.None,
                                TooltipText = "İpuçlarını kapat (Ayarlar → Oynanış'tan yeniden açılır)" };
        hide.Pressed += () =>
        {
            // This turns hints off in the game settings instead of advancing a step.
            GameSettings.TutorialHints = false;
            GameSettings.ApplyAndSave(GetTree());
        };
        head.AddChild(hide);

        _text = Ui.Label("", 14, HudStyle.TextLight);
        _text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _text.CustomMinimumSize = new Vector2(Width - 28, 0);
        col.AddChild(_text);

        // The panel starts transparent so _Process can fade it in.
        SetAlpha(0);
        Refresh();
    }

    /// <summary>Metni/ilerlemeyi mevcut adıma göre güncelle.</summary>
    public void Refresh()
    {
        // Refresh can be called before _Ready has built the labels; until then it does nothing.
        if (_title == null)
        {
            return;
        }

        // Because _Process returns early while the panel is hidden, the advance delay and the step
        // timeout pause whenever hints are off.
        Visible = !Finished && GameSettings.TutorialHints;
        if (Finished)
        {
            return;
        }

        // The progress shown is 1-based: index 2 is displayed as step 3.
        _title.Text = "İlk adımlar · " + Texts.TutorialProgress(_step + 1, Total);
        _text.Text = StepText((TutorialStep)_step);
        _done.Text = "";
    }

    /// <summary>Adımın anlatı metni — her zaman güncel tuş adları (<c>Keybinds.Label</c>).</summary>
    public static string StepText(TutorialStep s) => s switch
    {
        TutorialStep.Move =>
            $"Yürümek için {Q(GameAction.MoveForward)} {Q(GameAction.MoveLeft)} {Q(GameAction.MoveBack)} "
            + $"{Q(GameAction.MoveRight)} tuşlarını kullan. {Q(GameAction.Walk)} basılıyken yavaş yürürsün.",
        TutorialStep.Camera => "Sağ fare tuşunu basılı tutup sürükleyerek kamerayı döndür; tekerlekle yakınlaştır ya da uzaklaştır.",
        TutorialStep.Target => "Bir düşmana sol tıkla ya da " + Q(GameAction.TargetNext)
            + " ile en yakın düşmanı seç. Kara Kurtlar yurdun dışında dolaşır; mini haritada turuncu üçgenler.",
        TutorialStep.Attack => "Düşmana sağ tıkla ya da " + Q(GameAction.AutoAttack) + " ile otomatik saldırıyı başlat.",
        TutorialStep.Skill =>
            $"Eylem çubuğundaki yetenekleri {Q(GameAction.Skill1)}, {Q(GameAction.Skill2)}, {Q(GameAction.Skill3)}… "
            + "tuşlarıyla kullan. Üzerine gelince ne yaptığı görünür.",
        TutorialStep.Loot => "Ölen canavarın yerinde parıldayan torbaya sol tıkla ve ganimeti al.",
        TutorialStep.Quest =>
            "Başında sarı \"!\" olan görev verene sağ tıkla ve bir görev al. Görev günlüğü: " + Q(GameAction.Quests) + ".",
        TutorialStep.Merchant =>
            "Yurttaki tüccara (haritada yeşil kare) sağ tıkla: iksir al; çantadaki (" + Q(GameAction.Inventory)
            + ") eşyaya sağ tıklayarak sat.",
        _ => "",
    };

    /// <summary>Verilen koşul mevcut adımı sağlıyorsa adımı tamamlar.</summary>
    public void Check(Func<TutorialStep, bool> satisfied)
    {
        // A pending delayed advance blocks further checks, so one completion cannot skip two
        // steps.
        if (Finished || _advanceIn > 0)
        {
            return;
        }

        if (satisfied((TutorialStep)_step))
        {
            Complete(instant: false);
        }
    }

    private void Complete(bool instant)
    {
        if (Finished)
        {
            return;
        }
        if (instant)
        {
            Advance();
            return;
        }

        _done.Text = "Tamam!";
        // The 1.3 s countdown is consumed in _Process, which then calls Advance.
        _advanceIn = 1.3;
        Sfx.Ui("ui_click", -22, 1);
    }

    private void Advance()
    {
        _advanceIn = 0;
        _stepTime = 0;
        _step++;

        var cfg = new ConfigFile();
        // The file is reloaded before writing so that other characters' entries are kept. If
        // loading fails, the saved file holds only this character's entry.
        cfg.Load(File);
        cfg.SetValue("characters", _characterId.ToString(), _step);
        cfg.Save(File);

        // Resetting the fade makes the next step's text fade in from transparent.
        _appear = 0;
        SetAlpha(0);
        Refresh();
    }

    public override void _Process(double delta)
    {
        if (!Visible)
        {
            return;
        }

        // Decrement and test happen in one expression; at delta 0.016 the 1.3 s delay lasts about
        // 82 frames.
        if (_advanceIn > 0 && (_advanceIn -= delta) <= 0)
        {
            Advance();
        }
        else if (_advanceIn <= 0 && !Finished && (_stepTime += delta) >= StepTimeout)
        {
            // The timeout only counts while no advance is pending; after 90 s the step is skipped
            // instantly.
            Complete(instant: true);
        }

        Place();
        if (_appear < 1)
        {
            _appear = Math.Min(1, _appear + (double)delta * 3);
        }

        // Once the fade-in is complete, the target is 1 out of combat and 0.35 in combat.
        var target = (float)_appear * ((InCombat?.Invoke() ?? false) ? CombatAlpha : 1f);
        // During the fade-in, alpha follows the target directly. After that it eases toward the
        // target at 3 per second, so a drop from 1 to 0.35 takes about 0.22 s.
        SetAlpha(_appear < 1 ? (float)target : Mathf.MoveToward(_alpha, (float)target, (float)delta * 3));
    }

    /// <summary>İçeriğin ve çerçevenin görünürlüğünü ayarlar; çerçeve önde gelir.</summary>
    private void SetAlpha(float a)
    {
        _alpha = a;
        _col.Modulate = new Color(1, 1, 1, a);
        // The frame leads the content: at a = 0.5 the frame is at 0.8, and it reaches full opacity
        // once a is 0.625.
        SelfModulate = new Color(1, 1, 1, Mathf.Min(1, a * BgLead));
    }

    /// <summary>HUD dikdörtgeninin üstüne otur (yoksa sol kenara); ekran kenarına kısıtlanır.</summary>
    private void Place()
    {
        var vp = GetViewportRect().Size;
        var size = GetCombinedMinimumSize();
        var dock = DockRect?.Invoke();
        // With a dock of positive height, the panel aligns to the dock's left edge and sits 12 px
        // above its top. Otherwise it sits at x = 12 with its bottom at 62% of the viewport
        // height.
        Vector2 pos = dock is { Size.Y: > 0 } r
            ? new Vector2(r.Position.X, r.Position.Y - 12 - size.Y)
            : new Vector2(12, vp.Y * 0.62f - size.Y);
        // Max(0, …) keeps the clamp range valid when the panel is larger than the viewport,
        // pinning it to 0.
        pos = new Vector2(Mathf.Clamp(pos.X, 0, Mathf.Max(0, vp.X - size.X)), Mathf.Clamp(pos.Y, 0, Mathf.Max(0, vp.Y - size.Y)));
        // Moves smaller than half a pixel (squared distance 0.25) are ignored.
        if (Position.DistanceSquaredTo(pos) > 0.25f)
        {
            Position = pos;
        }
    }

    /// <summary>
    /// StepText calls this every time, so the texts always show the current key bindings.
    /// </summary>
    internal static string Q(GameAction a) => Keybinds.Label(a);
}
