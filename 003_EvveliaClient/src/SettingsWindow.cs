/*
 * Builds a settings panel whose tab pages are filled by helper methods. Each helper creates a
 * control, wires the control's change event to a GameSettings setter followed by Changed, and
 * registers a refresh closure that reads the current value back into the control. Changed applies
 * and saves the settings, then reruns every refresh closure; the _building flag keeps change
 * handlers quiet while values are pushed into controls. On the controls page, clicking a key
 * button stores the action in _capturing, and _Input binds the next fresh key press to it. Escape
 * either cancels a capture or closes the window, and in both cases the event is consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>Ayarlar penceresi. Her değişiklik hemen uygulanır ve kaydedilir;
/// ayrı bir onay adımı yoktur. Kapatınca Esc oyuna sızmaz, aksi halde
/// ayarları açıp kapatmak karaktere saldırtırdı.</summary>
public partial class SettingsWindow : CenterContainer
{
    /// <summary>
    /// Raised by Close only after capture has been cleared and the window hidden.
    /// </summary>
    public event Action? Closed;

    /// <summary>Eylem çubuklarındaki yuva sayısı. Tuş sekmesinin bölüm dökümü
    /// buna göre kurulur.</summary>
    public int SkillSlots { get; init; } = 10;

    /// <summary>Arkasındaki oyun ekranını karart. Kapalıyken pencere
    /// MouseFilter.Ignore ile çizilir; arkadaki sahne (ve kamera) kullanılmaya
    /// devam edebilir.</summary>
    public bool DimBackground { get; init; } = true;

    /// <summary>
    /// True from the moment a key button is clicked until the next key press or Close.
    /// </summary>
    public bool Capturing => _capturing is not null;

    /// <summary>
    /// Assigned in _Ready, so Page, ShowTab and ResetTab must not run before the node is ready.
    /// </summary>
    private TabContainer _tabs = null!;
    /// <summary>
    /// Null means no capture is active; BeginCapture sets it, and _Input or Close clears it.
    /// </summary>
    private GameAction? _capturing;

    // Kurma aşamasında set edilen Changed tetiklenmesin diye.
    private bool _building;

    // Her "şunu göster" fonksiyonu Refresh listesine eklenir; açılışta,
    // varsayılana dönüşte ve her değişiklikten sonra hepsi tekrar çağrılır
    // ve UI ayarlarla eşitlenir.
    private readonly List<Action> _refresh = new();
    /// <summary>
    /// Filled once by BuildControls and read by RefreshKeys; because entries are stored with the
    /// indexer, an action listed twice keeps only its last row.
    /// </summary>
    private readonly Dictionary<GameAction, (Button Button, Label Conflict)> _keyRows = new();

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Evaluated once, which works because DimBackground is init-only and cannot change after
        // construction.
        MouseFilter = DimBackground ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        Theme = Ui.Theme;

        // Close is handed to the window builder as its close callback, so that path also clears
        // capture and raises Closed.
        var window = Ui.Window(Texts.SettingsTitle, out var body, Close);
        window.CustomMinimumSize = new Vector2(760, 560);
        AddChild(window);

        _tabs = new TabContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        body.AddChild(_tabs);

        // The order of these calls fixes the tab indices used by ResetTab (0 graphics, 1 audio, 2
        // controls, 3 gameplay); reordering them resets the wrong settings.
        _building = true;
        BuildGraphics(Page(Texts.TabGraphics));
        BuildAudio(Page(Texts.TabAudio));
        BuildControls(Page(Texts.TabControls, scroll: true));
        BuildGameplay(Page(Texts.TabGameplay));
        _building = false;

        var bar = new HBoxContainer();
        bar.AddThemeConstantOverride("separation", 10);
        body.AddChild(bar);

        var defaults = new Button { Text = Texts.SettingsDefaults };
        defaults.TooltipText = "Yalnızca açık sekmedeki ayarları varsayılana döndürür.";
        defaults.Pressed += ResetTab;
        bar.AddChild(defaults);

        // The expanding spacer pushes the note and the close button to the right edge of the bar.
        bar.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });

        var note = Ui.Label("Değişiklikler hemen uygulanır ve kaydedilir.", 13, Ui.Muted);
        note.VerticalAlignment = VerticalAlignment.Center;
        bar.AddChild(note);

        var close = new Button { Text = "Kapat" };
        close.CustomMinimumSize = new Vector2(120, 0);
        close.Pressed += Close;
        bar.AddChild(close);

        // Syncs every control and key label with the stored settings before the first display.
        RefreshAll();
    }

    public override void _Draw()
    {
        // Size covers the full screen because of the FullRect preset, so a half-transparent black
        // layer darkens everything behind the window.
        if (DimBackground) DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, 0.5f));
    }

    public void Open()
    {
        Visible = true;
        // Rereads every value because settings can change elsewhere while the window is hidden;
        // for example, the player frame toggles the bar percentage.
        RefreshAll();
        // Sekmeleri Tab ile gezebilsin diye odağı ilk sekmeye (sekme çubuğuna).
        _tabs.GetTabBar().GrabFocus();
    }

    public void Close()
    {
        // Clearing capture first means a pending capture cannot bind a key after the window is
        // reopened, and RefreshKeys then shows key labels instead of the prompt.
        _capturing = null;
        Visible = false;
        RefreshKeys();
        Closed?.Invoke();
    }

    /// <summary>
    /// Out-of-range indexes are clamped: with four tabs, ShowTab(9) selects tab 3 and ShowTab(-1)
    /// selects tab 0.
    /// </summary>
    public void ShowTab(int i) => _tabs.CurrentTab = Math.Clamp(i, 0, _tabs.GetTabCount() - 1);

    // ============================================================ sekmeler

    /// <summary>Sekme sayfası (Görüntü / Ses / Kontroller / Oynanış). Uzun
    /// olan tuş sekmesi (scroll) kaydırılabilir.</summary>
    private VBoxContainer Page(string title, bool scroll = false)
    {
        // TabContainer takes the tab title from the child node's name, so the title string becomes
        // the node Name.
        var page = new VBoxContainer { Name = title };
        page.AddThemeConstantOverride("separation", 10);
        if (!scroll)
        {
            _tabs.AddChild(page);
            return page;
        }

        // In the scroll case the ScrollContainer is the tab child and carries the title, and the
        // inner page is renamed so the two names don't clash.
        var scroller = new ScrollContainer
        {
            Name = title,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        page.Name = "Icerik";
        // Horizontal scrolling is disabled, so the page must expand to the scroller's width for
        // its rows to fill the tab.
        page.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroller.AddChild(page);
        _tabs.AddChild(scroller);
        return page;
    }

    /// <summary>
    /// The fixed 250-pixel label column lines up every control across rows. Labels ignore the mouse
    /// by default, so MouseFilter is switched to Pass only when there is a tooltip to show.
    /// </summary>
    private static HBoxContainer Row(VBoxContainer page, string label, string? tip = null)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 12);
        var l = Ui.Label(label, 16);
        l.CustomMinimumSize = new Vector2(250, 0);
        l.VerticalAlignment = VerticalAlignment.Center;
        if (tip is not null) { l.TooltipText = tip; l.MouseFilter = MouseFilterEnum.Pass; }
        row.AddChild(l);
        page.AddChild(row);
        return row;
    }

    /// <summary>Değişikliği anında uygular + kaydeder. Kurma ya da yenileme
    /// sırasında çağrılırsa bir şey yapmaz.</summary>
    private void Changed()
    {
        // Setting control values from code fires their signals. Without this guard every refresh
        // would save again and loop back through RefreshAll.
        if (_building) return;
        GameSettings.ApplyAndSave(GetTree());
        // Refreshing after each change updates dependent controls. For example, a quality preset
        // pulls shadows, view distance and anti-aliasing to new values, and the window mode
        // enables or disables the resolution row.
        RefreshAll();
    }

    /// <summary>Her sekmedeki tüm denetimleri ayarlardaki güncel değerlere
    /// getirir (sıfırlama sonrası ve pencere açılırken).</summary>
    private void RefreshAll()
    {
        // Every closure runs with _building set, so the signals it triggers return early from
        // Changed and from the slider handler.
        _building = true;
        foreach (var f in _refresh) f();
        _building = false;
        // Run outside the flag because key rows only set text and wire no change handlers.
        RefreshKeys();
    }

    private void Options(VBoxContainer page, string label, string[] items,
        Func<int> get, Action<int> set, Func<bool>? enabled = null, string? tip = null)
    {
        var row = Row(page, label, tip);
        var ob = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        foreach (var it in items) ob.AddItem(it);
        // The selected index arrives as a long and is narrowed to int before it reaches the
        // setter.
        ob.ItemSelected += i => { set((int)i); Changed(); };
        row.AddChild(ob);
        _refresh.Add(() =>
        {
            ob.Selected = get();
            // The enabled check runs on every refresh; for example, the resolution row is disabled
            // whenever WindowMode is not 0.
            if (enabled is not null) ob.Disabled = !enabled();
        });
    }

    private void Toggle(VBoxContainer page, string label, Func<bool> get, Action<bool> set, string? tip = null)
    {
        var row = Row(page, label, tip);
        var cb = new CheckButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // When a refresh changes the checked state, this handler writes back the value just read,
        // and Changed then returns early because _building is set.
        cb.Toggled += on => { set(on); cb.Text = on ? "Açık" : "Kapalı"; Changed(); };
        row.AddChild(cb);
        _refresh.Add(() => { cb.ButtonPressed = get(); cb.Text = cb.ButtonPressed ? "Açık" : "Kapalı"; });
    }

    private void Slider(VBoxContainer page, string label, float min, float max, float step,
        Func<float> get, Action<float> set, bool applyOnRelease = false, string? tip = null)
    {
        var row = Row(page, label, tip);
        var sl = new HSlider
        {
            MinValue = min, MaxValue = max, Step = step,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        var val = Ui.Label("", 16, Ui.Accent);
        val.CustomMinimumSize = new Vector2(64, 0);
        val.HorizontalAlignment = HorizontalAlignment.Right;
        // Each slider captures its own dragging flag, so sliders never share drag state.
        var dragging = false;
        sl.DragStarted += () => dragging = true;
        sl.ValueChanged += v =>
        {
            // The label shows the value times 100 as a percentage: 0.75 gives %75, and a camera
            // sensitivity of 2 gives %200.
            val.Text = $"%{v * 100:0}";
            // The label always updates. With applyOnRelease, a drag only updates the label, while
            // clicks or keyboard steps that happen outside a drag still apply immediately.
            if (_building || (applyOnRelease && dragging)) return;
            set((float)v);
            Changed();
        };
        sl.DragEnded += changed =>
        {
            dragging = false;
            // changed is true only when the drag actually moved the value, so a click-and-release
            // without movement saves nothing.
            if (applyOnRelease && changed) { set((float)sl.Value); Changed(); }
        };
        row.AddChild(sl);
        row.AddChild(val);
        // The label is set explicitly because assigning an unchanged Value fires no ValueChanged.
        _refresh.Add(() => { sl.Value = get(); val.Text = $"%{sl.Value * 100:0}"; });
    }

    // ================================================================ görüntü

    private void BuildGraphics(VBoxContainer p)
    {
        // Picking a preset changes several other settings, which appear in their controls through
        // the RefreshAll that follows Changed.
        Options(p, "Görsel kalite", GameSettings.QualityNames,
            () => GameSettings.Quality, GameSettings.SetQualityPreset,
            tip: "Düşük: zayıf ekran kartları (kısa gölge, seyrek çimen, son işleme yok). "
                + "Orta: ortam örtme ve parıltı. Yüksek: dolaylı ışık ve hacimli sis de açık. "
                + "Seçince gölge, görüş mesafesi ve kenar yumuşatma önerilen değere çekilir; "
                + "çimen yoğunluğu bir sonraki harita yüklemesinde değişir.");
        Toggle(p, "Boyama hissi", () => GameSettings.Painting, v => GameSettings.Painting = v,
            "El boyaması görünüm: yumuşak bantlı ışık, üstten boyalı gölge, " +
            "kenar vurgusu ve bölge paleti. Kapatmak karakter ve eşyaları " +
            "özgün malzemelerine döndürür (çok az FPS kazandırır).");
        Options(p, "Pencere kipi", GameSettings.WindowModes, () => GameSettings.WindowMode, v => GameSettings.WindowMode = v);
        // Yalnız pencereli kipte anlamlı; tam ekranda ekran çözünürlüğü kullanılır.
        Options(p, "Çözünürlük (pencerede)",
            GameSettings.Resolutions.Select(r => $"{r.X} × {r.Y}").ToArray(),
            () => GameSettings.Resolution, v => GameSettings.Resolution = v,
            () => GameSettings.WindowMode == 0);
        Toggle(p, "Dikey eşitleme (VSync)", () => GameSettings.VSync, v => GameSettings.VSync = v,
            "Ekran yırtılmasını önler; kapalıyken FPS sınırsızdır.");
        // Düşük donanımlar için en büyük kazanç bu düğmede: oyun daha düşük
        // çözünürlükte çizilir, arayüz keskin kalır.
        Slider(p, "Çizim ölçeği", 0.5f, 1f, 0.05f,
            () => GameSettings.RenderScale, v => GameSettings.RenderScale = v,
            tip: "3B sahnenin çizildiği çözünürlük. Düşürmek FPS'i artırır; " +
                 "arayüz keskin kalır.");
        Options(p, "Gölgeler", GameSettings.ShadowLevels, () => GameSettings.Shadows, v => GameSettings.Shadows = v);
        Options(p, "Görüş mesafesi", GameSettings.ViewDistances,
            () => GameSettings.ViewDistance, v => GameSettings.ViewDistance = v,
            tip: "Yakın: sis kalınlaşır, uzaktaki ağaçlar çizilmez " +
                 "(zayıf ekran kartları için).");
        Options(p, "Kenar yumuşatma", GameSettings.AntiAliasModes, () => GameSettings.AntiAlias, v => GameSettings.AntiAlias = v,
            tip: "MSAA daha keskin ama daha pahalıdır; FXAA ucuz ama biraz bulanıklaştırır.");

        // This note is added once at build time and is not updated by refresh.
        if (GameSettings.LockWindow)
            p.AddChild(Ui.Label("Test kipinde pencere boyutu ve ölçek değiştirilmez.", 13, Ui.Muted));
    }

    // ============================================================ ses

    private void BuildAudio(VBoxContainer p)
    {
        // Volumes range from 0 to 1 in steps of 0.05 and display as %0 to %100.
        Slider(p, "Ana ses", 0f, 1f, 0.05f, () => GameSettings.MasterVolume, v => GameSettings.MasterVolume = v);
        Slider(p, "Müzik", 0f, 1f, 0.05f, () => GameSettings.MusicVolume, v => GameSettings.MusicVolume = v,
            tip: "Bölge, gün/gece, savaş ve zindan müzikleri (geçişler yumuşaktır).");
        Slider(p, "Efektler", 0f, 1f, 0.05f, () => GameSettings.SfxVolume, v => GameSettings.SfxVolume = v,
            tip: "Yetenekler, vuruşlar, canavar sesleri, ayak sesleri, akçe.");
        Slider(p, "Ortam", 0f, 1f, 0.05f, () => GameSettings.AmbientVolume, v => GameSettings.AmbientVolume = v,
            tip: "Rüzgâr, kuşlar, gece böcekleri, mağara damlaları.");
        Slider(p, "Arayüz", 0f, 1f, 0.05f, () => GameSettings.UiVolume, v => GameSettings.UiVolume = v,
            tip: "Düğmeler, pencereler, görev ve seviye bildirimleri.");
    }

    // ============================================================ oynanış

    private void BuildGameplay(VBoxContainer p)
    {
        // The range 0.25 to 2 displays as %25 to %200.
        Slider(p, "Kamera duyarlılığı", 0.25f, 2f, 0.05f, () => GameSettings.CameraSensitivity, v => GameSettings.CameraSensitivity = v);
        Toggle(p, "Dikey kamerayı ters çevir", () => GameSettings.InvertY, v => GameSettings.InvertY = v);
        Toggle(p, "Ad levhaları", () => GameSettings.ShowNameplates, v => GameSettings.ShowNameplates = v,
            tip: "Kapalıyken yalnızca seçili hedefin ad levhası görünür.");
        Toggle(p, "Kendi ad levham", () => GameSettings.ShowOwnNameplate, v => GameSettings.ShowOwnNameplate = v,
            tip: "Açıkken kendi adın da karakterinin üstünde görünür (hedefin "
                + "levhasıyla üst üste binebilir).");
        Toggle(p, "Hasar sayıları", () => GameSettings.DamageNumbers, v => GameSettings.DamageNumbers = v);
        Toggle(p, "Kamera sarsıntısı", () => GameSettings.CameraShake, v => GameSettings.CameraShake = v,
            tip: "İsabet alınca, kritik vuruşta ve yakındaki büyük alan " +
                 "saldırılarında kamera hafifçe sarsılır.");
        Toggle(p, "Eğitim ipuçları", () => GameSettings.TutorialHints, v => GameSettings.TutorialHints = v,
            tip: "Yeni karakterlerde ilk adımları anlatan ipuçları.");

        Options(p, "İkinci eylem çubuğu", GameSettings.SecondBarModes,
            () => GameSettings.SecondBarMode, v => GameSettings.SecondBarMode = v,
            tip: "Alt çubuğun üstünde 10 yuva daha (Ctrl + yetenek tuşları). "
                + "Otomatik: yalnızca içinde bir şey varken ya da sürüklerken görünür.");
        Toggle(p, "Eylem çubuklarını kilitle", () => GameSettings.ActionBarLock,
            v => GameSettings.ActionBarLock = v,
            tip: "Açıkken yuvalar yanlışlıkla sürüklenmez: taşımak/kaldırmak için " +
                 "Shift basılı tut. Sağ tık her zaman kullanır.");
        Toggle(p, "Çubuklarda yüzde", () => GameSettings.BarPercent,
            v => GameSettings.BarPercent = v,
            tip: "Can ve mana çubuklarında sayı yerine yüzde " +
                 "(oyuncu çerçevesine tıklayarak da değişir).");
        // applyOnRelease keeps the interface from rescaling at every step while the handle is
        // being dragged.
        Slider(p, "Arayüz ölçeği", 0.8f, 1.5f, 0.05f,
            () => GameSettings.UiScale, v => GameSettings.UiScale = v, applyOnRelease: true,
            tip: "Arayüz çözünürlüğe göre kendiliğinden ölçeklenir (720p ×1, 1080p ×1,5, "
                + "1440p ×2); bu çarpan onun üstüne uygulanır. %100 = otomatik.");

        var reset = Row(p, "Pencere yerleşimi",
            "Sürükleyerek taşıdığın pencereler, sohbet ve mini harita varsayılan yerlerine döner.");
        var resetBtn = new Button { Text = "Yerleşimi sıfırla", Name = "YerlesimiSifirla" };
        // The order here is: reset the stored layout, save it, move the open windows back, then
        // call Changed, which applies, saves and refreshes.
        resetBtn.Pressed += () =>
        {
            GameSettings.ResetLayout();
            GameSettings.SaveLayout();
            WindowManager.ResetPositions();
            Changed();
        };
        reset.AddChild(resetBtn);
    }

    // ============================================================ kontroller

    private void BuildControls(VBoxContainer p)
    {
        p.AddChild(Ui.Label("Değiştirmek için tuşa tıkla, sonra yeni tuşa bas. Esc sabittir (menü/kapat); fare tuşları atanmaz.", 13, Ui.Muted));

        // Groups depend on SkillSlots, which is init-only, so the slot count is fixed before
        // _Ready builds this page.
        foreach (var (group, actions) in Keybinds.Groups(SkillSlots))
        {
            p.AddChild(Ui.Title(group, 18));
            foreach (var a in actions)
            {
                var row = Row(p, Keybinds.ActionName(a));
                var button = new Button { CustomMinimumSize = new Vector2(150, 0), ToggleMode = false };
                var action = a;
                button.Pressed += () => BeginCapture(action);
                row.AddChild(button);
                var conflict = Ui.Label("", 13, Ui.Error);
                conflict.VerticalAlignment = VerticalAlignment.Center;
                conflict.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                conflict.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                row.AddChild(conflict);
                // The button and the conflict label are kept together so RefreshKeys can update
                // both without searching the tree.
                _keyRows[a] = (button, conflict);
            }
        }
    }

    private void BeginCapture(GameAction a)
    {
        _capturing = a;
        RefreshKeys();
    }

    private void RefreshKeys()
    {
        // Conflicts are recomputed for every action, because one rebinding can create or clear
        // conflicts on other rows.
        foreach (var (a, (button, conflict)) in _keyRows)
        {
            button.Text = _capturing == a ? Texts.PressAKey : Keybinds.Label(a);
            var other = Keybinds.Conflicts(a).ToList();
            conflict.Text = other.Count > 0 ? Texts.KeyConflict(other) : "";
        }
    }

    public override void _Input(InputEvent e)
    {
        // A hidden window ignores all input, so keys go to the game.
        if (!Visible) return;

        // Tuş atama modu: herhangi bir tuş bu eyleme bağlanır.
        if (_capturing is { } a && e is InputEventKey kb && kb.Pressed && !kb.Echo)
        {
            // Consuming the press keeps the key from also triggering its old action in the game.
            GetViewport().SetInputAsHandled();
            // The physical keycode is preferred so the binding follows key position rather than
            // layout; Keycode is the fallback when no physical code is reported.
            var key = kb.PhysicalKeycode != Key.None ? kb.PhysicalKeycode : kb.Keycode;
            // Capture ends on any key; pressing Escape just cancels it without binding anything.
            _capturing = null;
            if (key != Key.Escape) // Esc ataması yok (menü/kapat sabit)
            {
                Keybinds.Set(a, key);
                // Saves directly instead of calling Changed, since only the key labels need
                // refreshing.
                GameSettings.ApplyAndSave(GetTree());
            }
            RefreshKeys();
            return;
        }

        // Esc pencereyi kapatır ve oyuna sızmaz.
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.Escape)
        {
            // Consuming Escape keeps it from also reaching the game after the window closes.
            GetViewport().SetInputAsHandled();
            Close();
        }
    }

    private void ResetTab()
    {
        // These indices follow the build order in _Ready; the default branch covers the gameplay
        // tab and any later index.
        switch (_tabs.CurrentTab)
        {
            case 0: GameSettings.ResetGraphics(); break;
            case 1: GameSettings.ResetAudio(); break;
            case 2: Keybinds.ResetAll(); break;
            default: GameSettings.ResetGameplay(); break;
        }
        // Applies, saves and refreshes the whole window, not just the current tab.
        GameSettings.ApplyAndSave(GetTree());
        RefreshAll();
    }
}
