/*
 * Builds and drives the looking-for-group board window. _Ready builds the filter chips, the
 * scrolling card list and the posting form once. Filtering, posting, removing and inviting only
 * send messages through Net.I; what the board shows changes when the server's list arrives in
 * SetList, which rebuilds every card and records each countdown label with its expiry on a local
 * clock. _Process advances that clock every frame, asks for the list again every 20 seconds while
 * the window is visible, and refreshes the countdowns twice a second. ErrorText turns server error
 * codes into text for ShowError, and the Smoke methods run the same paths without clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using LiteNetLib;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// "Kurultay Taşı": ilan panosu. Üstte etkinlik süzgeci; "Seviyeme uygun"
/// yalnızca senin seviyenin girdiği aralıkta arayanları getirir.
/// Ortada ilan kartları: sınıf amblemi, etkinlik, ilanı veren oyuncu, aranan seviye,
/// parti kutuları, not, düşmesine kalan süre; Fısılda / Davet düğmeleri.
/// Altta İlan ver formu. Her şey sunucudan; açıkken kendiliğinden yenilenir.
/// </summary>
public partial class KurultayWindow : CanvasLayer
{
    /// <summary>
    /// Single table behind both chip rows and the name and icon lookups; its order is the order of
    /// the chips. LfgActivity.None is not listed, so the "Hepsi" filter chip is added on its own in
    /// _Ready.
    /// </summary>
    public static readonly (LfgActivity Kind, string Name, string Icon)[] Activities =
    {
        (LfgActivity.Gorev, "Görev",    "lfg_gorev"),
        (LfgActivity.Zindan, "Zindan",   "lfg_zindan"),
        (LfgActivity.KizilAna, "Kızıl Ana", "lfg_kizil_ana"),
        (LfgActivity.Patron, "Patron",  "lfg_patron"),
        (LfgActivity.Savas, "Savaş",    "lfg_savas"),
        (LfgActivity.Olay, "Olay",    "lfg_olay"),
    };

    /// <summary>Etkinlik türünün Türkçe adı.</summary>
    public static string ActivityName(LfgActivity a) =>
        Activities.FirstOrDefault(x => x.Kind == a).Name ?? "?";

    /// <summary>Etkinlik türünün ikon dosya adı (uzantısız); yoksa boş.</summary>
    public static string ActivityIcon(LfgActivity a) =>
        Activities.FirstOrDefault(x => x.Kind == a).Icon ?? "";

    /// <summary>İlan panosunun açık/kapalı hali.</summary>
    public bool WindowVisible => _win.Visible;

    /// <summary>Listedeki satır sayısı.</summary>
    public int RowCount => _rows.GetChildCount();

    /// <summary>Bir kartta "Fısılda"ya basılınca oyuncunun adıyla çağrılır.</summary>
    public event Action<string>? WhisperRequested;

    /// <summary>
    /// Last list passed to SetList, null until the first one arrives; Toggle reads its Mine to
    /// decide whether to preset the level range.
    /// </summary>
    public LfgList? List { get; private set; }
    /// <summary>Oyuncunun seviyesi.</summary>
    public Func<int> Level { get; set; } = () => 1;
    /// <summary>Oyuncunun parti büyüklüğü.</summary>
    public Func<int> MyPartySize { get; set; } = () => 1;

    /// <summary>Şu an hangi etkinlik süzülüyor (Any = hepsi).</summary>
    private LfgActivity _filter;
    /// <summary>Şu an hangi türde ilan verilecek (seçilmediğinde: Görev).</summary>
    private LfgActivity _postActivity = LfgActivity.Gorev;
    /// <summary>
    /// Every filter chip, "Hepsi" included; SelectFilter walks it so that only the chosen chip
    /// stays pressed.
    /// </summary>
    private readonly List<Button> _filterChips = new();
    /// <summary>
    /// Every posting chip, walked by SelectPost the same way.
    /// </summary>
    private readonly List<Button> _postChips = new();
    /// <summary>Geri sayım etiketleri ve ilanın düşeceği an.</summary>
    private readonly List<(Label Label, double Until)> _timers = new();
    /// <summary>
    /// These controls are assigned only in _Ready, so nothing may use them before the node is
    /// ready.
    /// </summary>
    private TrimWindow _win = null!;
    private CheckBox _myLevel = null!;
    private VBoxContainer _rows = null!;
    /// <summary>
    /// Both run 1–25; the ValueChanged handlers in _Ready keep min at or below max.
    /// </summary>
    private SpinBox _min = null!, _max = null!;
    private LineEdit _note = null!;
    private Label _mine = null!, _count = null!, _noteCount = null!, _status = null!;
    private Button _remove = null!, _send = null!;
    /// <summary>
    /// _now is the sum of _Process deltas and is the clock for auto-refresh and countdowns;
    /// _nextTick starts at zero, so the first visible frame updates the countdowns at once.
    /// </summary>
    private double _now, _nextRefresh, _nextTick;
    private const double AutoRefreshSeconds = 20;
    /// <summary>
    /// Caps both the note field's MaxLength and the "n/80" counter.
    /// </summary>
    private const int NoteMax = 80;
    /// <summary>
    /// Party size cap used for the invite check and the party labels on cards.
    /// </summary>
    private const int PartyMax = 6;

    /// <summary>
    /// Builds the whole window tree once and registers it; the window starts hidden and sends
    /// nothing until Toggle opens it.
    /// </summary>
    public override void _Ready()
    {
        Layer = 2;
        // The full-screen root ignores the mouse so it does not swallow clicks outside the window.
        var root = new Control { Theme = HudStyle.GameTheme, MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);

        // The title shows the current key for the window, and the close callback only hides it.
        _win = GameWindow.Create($"Kurultay Taşı ({Keybinds.Label(GameAction.Kurultay)})",
            out var content, out var header, out _, () => _win.Visible = false);
        _win.Name = "KurultayTasi";
        _win.CustomMinimumSize = new Vector2(HudStyle.Px(700), HudStyle.Px(620));
        root.AddChild(_win);
        content.AddThemeConstantOverride("separation", HudStyle.Px(8));

        // ── Süzgeç ──
        var filters = new HBoxContainer { Name = "KurultaySuzgec" };
        filters.AddThemeConstantOverride("separation", 4);
        filters.AddChild(FilterChip(LfgActivity.None, "Hepsi", ""));
        foreach (var (kind, name, icon) in Activities) filters.AddChild(FilterChip(kind, name, icon));
        content.AddChild(filters);

        var tools = new HBoxContainer();
        tools.AddThemeConstantOverride("separation", 8);
        _myLevel = new CheckBox { Text = "Seviyeme uygun", Name = "KurultaySeviye", TooltipText = "Yalnızca aradığı seviye aralığına girdiğin ilanlar." };
        // Turning "Seviyeme uygun" on or off sends a new list request straight away.
        _myLevel.Toggled += _ => Refresh();
        tools.AddChild(_myLevel);
        _count = Ui.Label("", 11, HudStyle.Muted);
        _count.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _count.VerticalAlignment = VerticalAlignment.Center;
        tools.AddChild(_count);
        var refresh = HudStyle.Chip(new Button { Text = "↻ Yenile", Name = "KurultayYenile", TooltipText = "Açıkken 20 sn'de bir kendiliğinden yenilenir." });
        refresh.Pressed += Refresh;
        tools.AddChild(refresh);
        content.AddChild(tools);

        // ── İlanlar ──
        var well = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        well.AddThemeStyleboxOverride("panel", HudStyle.Well(5));
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, Name = "KurultayKaydir" };
        _rows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Name = "KurultayIlanlari" };
        _rows.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_rows);
        well.AddChild(scroll);
        content.AddChild(well);

        // ── İlan ver ──
        var form = new PanelContainer { Name = "KurultayForm" };
        form.AddThemeStyleboxOverride("panel", HudStyle.Flat(new Color(0.14f, 0.11f, 0.08f, 0.95f), HudStyle.BronzeDark, 1, 5, 10, 8));
        var formBox = new VBoxContainer();
        formBox.AddThemeConstantOverride("separation", HudStyle.Px(6));
        form.AddChild(formBox);

        var head = new HBoxContainer();
        head.AddChild(HudStyle.Bold("İlan ver", 13, HudStyle.GoldText, 0));
        var hint = Ui.Label("kendin ya da partin için (partide yalnızca lider) · 30 dk", 11, HudStyle.Muted);
        hint.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        hint.HorizontalAlignment = HorizontalAlignment.Right;
        head.AddChild(hint);
        formBox.AddChild(head);

        var kinds = new HBoxContainer { Name = "KurultayEtkinlik" };
        kinds.AddThemeConstantOverride("separation", 4);
        foreach (var (kind, name, icon) in Activities) kinds.AddChild(PostChip(kind, name, icon));
        formBox.AddChild(kinds);

        var line = new HBoxContainer();
        line.AddThemeConstantOverride("separation", 6);
        line.AddChild(HudStyle.Bold("Sv", 12, HudStyle.Muted, 0));
        _min = new SpinBox { MinValue = 1, MaxValue = 25, Value = 1, Rounded = true, Name = "KurultayMin", TooltipText = "Aranan en düşük seviye" };
        _max = new SpinBox { MinValue = 1, MaxValue = 25, Value = 25, Rounded = true, Name = "KurultayMax", TooltipText = "Aranan en yüksek seviye" };
        // Keeps the range ordered: raising min to 12 while max is 10 pushes max up to 12, and
        // lowering max below min drags min down.
        _min.ValueChanged += v => { if (_max.Value < v) _max.Value = v; };
        _max.ValueChanged += v => { if (_min.Value > v) _min.Value = v; };
        line.AddChild(_min);
        line.AddChild(Ui.Label("–", 12, HudStyle.Muted));
        line.AddChild(_max);
        _note = new LineEdit { PlaceholderText = "Not (ör. şifacı aranıyor, Kızıl Ana'ya)", MaxLength = NoteMax, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Name = "KurultayNot" };
        _note.TextChanged += t => _noteCount.Text = $"{t.Length}/{NoteMax}";
        // Pressing Enter in the note posts, just like the button.
        _note.TextSubmitted += _ => Post();
        line.AddChild(_note);
        _noteCount = Ui.Label($"0/{NoteMax}", 11, HudStyle.Muted);
        _noteCount.VerticalAlignment = VerticalAlignment.Center;
        line.AddChild(_noteCount);
        _send = HudStyle.Primary(new Button { Text = "İlan ver", Name = "KurultayIlanVer" });
        _send.Pressed += Post;
        line.AddChild(_send);
        formBox.AddChild(line);

        var mineRow = new HBoxContainer();
        mineRow.AddThemeConstantOverride("separation", 6);
        _mine = Ui.Label("İlanın yok.", 11, HudStyle.Muted);
        _mine.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _mine.VerticalAlignment = VerticalAlignment.Center;
        mineRow.AddChild(_mine);
        _remove = HudStyle.Chip(new Button { Text = "İlanı kaldır", Disabled = true, Name = "KurultayKaldir" });
        // Only sends the removal; the label and buttons change when the next SetList arrives.
        _remove.Pressed += () => Net.I.Send(new LfgRemove(), DeliveryMethod.ReliableOrdered);
        mineRow.AddChild(_remove);
        formBox.AddChild(mineRow);

        _status = Ui.Label("", 11, HudStyle.Bad);
        _status.Visible = false;
        _status.Name = "KurultayDurum";
        formBox.AddChild(_status);
        content.AddChild(form);

        // Marks "Hepsi" as active without sending a request while the window is still hidden.
        SelectFilter(LfgActivity.None, false);
        SelectPost(LfgActivity.Gorev);
        _win.Visible = false;
        // Docks the window on the left; the resize callback keeps the width and caps the minimum
        // height at the smaller of 620 scaled px and the given height.
        WindowManager.Register(_win, "kurultay", WindowDock.Left, header, () => _win.Visible = false,
            h => _win.CustomMinimumSize = new Vector2(HudStyle.Px(700), Mathf.Min(HudStyle.Px(620), h)));
    }

    /// <summary>
    /// Toggle-mode chip; the icon is set only for a non-empty name that UiIcons.Get resolves, and
    /// its width is capped at 26 scaled px.
    /// </summary>
    private Button IconChip(string text, string icon, string name)
    {
        var chip = HudStyle.Chip(new Button { Text = text, ToggleMode = true, Name = name });
        if (icon.Length > 0 && UiIcons.Get(icon) is { } tex)
        {
            chip.Icon = tex;
            chip.ExpandIcon = false;
            chip.AddThemeConstantOverride("icon_max_width", HudStyle.Px(26));
        }
        return chip;
    }

    private Button FilterChip(LfgActivity a, string name, string icon)
    {
        var chip = IconChip(name, icon, $"Suzgec_{a}");
        // The kind is stored as an int in the "act" meta, which SelectFilter compares against when
        // it re-marks the chips.
        chip.SetMeta("act", (int)a);
        chip.Pressed += () => SelectFilter(a);
        _filterChips.Add(chip);
        return chip;
    }

    private Button PostChip(LfgActivity a, string name, string icon)
    {
        var chip = IconChip(name, icon, $"Etkinlik_{a}");
        chip.SetMeta("act", (int)a);
        chip.Pressed += () => SelectPost(a);
        _postChips.Add(chip);
        return chip;
    }

    private void SelectFilter(LfgActivity a, bool refresh = true)
    {
        _filter = a;
        // In toggle mode, clicking the already active chip would release it; this loop presses it
        // again, and SetPressedNoSignal changes the look without raising the toggle signal.
        foreach (var c in _filterChips) c.SetPressedNoSignal((int)c.GetMeta("act") == (int)a);
        if (refresh) Refresh();
    }

    private void SelectPost(LfgActivity a)
    {
        _postActivity = a;
        foreach (var c in _postChips) c.SetPressedNoSignal((int)c.GetMeta("act") == (int)a);
    }

    /// <summary>
    /// Hides any old error, then sends the chosen kind, the range and the trimmed note; its result
    /// comes back as a new list or as an error code for ErrorText.
    /// </summary>
    private void Post()
    {
        _status.Visible = false;
        Net.I.Send(new LfgPost(_postActivity, (int)_min.Value, (int)_max.Value, _note.Text.Trim()), DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// Fills the form as a user would and posts it.
    /// </summary>
    public void SmokePost(LfgActivity a, int min, int max, string note)
    {
        SelectPost(a);
        _min.Value = min;
        _max.Value = max;
        _note.Text = note;
        // Assigning LineEdit.Text from code does not raise TextChanged, so the counter is set here
        // by hand.
        _noteCount.Text = $"{note.Length}/{NoteMax}";
        Post();
    }

    /// <summary>
    /// Setting the checkbox without its signal keeps Toggled from sending a request, so
    /// SelectFilter sends just one.
    /// </summary>
    public void SmokeFilter(LfgActivity a, bool myLevel)
    {
        _myLevel.SetPressedNoSignal(myLevel);
        SelectFilter(a);
    }

    public void SmokeRemove() => Net.I.Send(new LfgRemove(), DeliveryMethod.ReliableOrdered);

    /// <summary>
    /// The message stays up until the next Post hides it.
    /// </summary>
    public void ShowError(string text)
    {
        _status.Text = "✕ " + text;
        _status.Visible = true;
    }

    /// <summary>
    /// On opening with no own listing (or no list yet) it presets the range to level ±2 within
    /// 1–25: level 1 gives 1–3, level 24 gives 22–25. Every opening then sends a request.
    /// </summary>
    public void Toggle()
    {
        _win.Visible = !_win.Visible;
        if (!_win.Visible) return;
        if (List?.Mine is null)
        {
            int level = Level();
            _min.Value = Math.Max(1, level - 2);
            _max.Value = Math.Min(25, level + 2);
        }
        Refresh();
    }

    /// <summary>
    /// Returns whether the window was open, so the caller can tell whether this close did anything.
    /// </summary>
    public bool Close()
    {
        bool was = _win.Visible;
        _win.Visible = false;
        return was;
    }

    /// <summary>
    /// Each request, manual or automatic, pushes the next automatic one 20 seconds later; a level
    /// of 0 is sent when the level filter is off.
    /// </summary>
    private void Refresh()
    {
        _nextRefresh = _now + AutoRefreshSeconds;
        Net.I.Send(new LfgListRequest(_filter, _myLevel.ButtonPressed ? Level() : 0), DeliveryMethod.ReliableOrdered);
    }

    /// <summary>
    /// _now keeps running while the window is hidden, so expiry times recorded earlier stay
    /// correct; hidden frames send nothing.
    /// </summary>
    public override void _Process(double delta)
    {
        _now += delta;
        if (!_win.Visible) return;
        if (_now >= _nextRefresh) Refresh();
        // Countdowns are redrawn every 0.5 s from their stored expiry times.
        if (_now < _nextTick) return;
        _nextTick = _now + 0.5;
        foreach (var (label, until) in _timers) SetCountdown(label, until - _now);
    }

    /// <summary>
    /// Rounds the time left up to whole seconds: 125.2 s becomes 126 s and shows "2:06"; zero or
    /// less shows "düştü", and under 300 s the label turns orange.
    /// </summary>
    private static void SetCountdown(Label label, double left)
    {
        left = Math.Max(0, left);
        var t = TimeSpan.FromSeconds(Math.Ceiling(left));
        label.Text = left <= 0 ? "düştü" : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
        label.AddThemeColorOverride("font_color", left < 300 ? new Color("ffb070") : HudStyle.Muted);
    }

    /// <summary>
    /// Rebuilds the list from scratch; QueueFree removes the old cards only at the end of the
    /// frame, so RowCount still counts them until then.
    /// </summary>
    public void SetList(LfgList list)
    {
        List = list;
        // Cleared first so the timer loop stops touching labels of cards being freed.
        _timers.Clear();
        foreach (var child in _rows.GetChildren()) child.QueueFree();

        // The own listing is drawn first with its badge and skipped in the main loop by character
        // id, so it never appears twice.
        long? mineId = list.Mine?.CharacterId;
        if (list.Mine is { } own) _rows.AddChild(Row(own, true));
        int shown = 0;
        foreach (var e in list.Listings)
        {
            if (e.CharacterId == mineId) continue;
            _rows.AddChild(Row(e, false));
            shown++;
        }
        // shown counts only other players' listings, so the empty notice can appear under one's
        // own card; its wording depends on whether any filter is on.
        if (shown == 0)
        {
            var empty = Ui.Label(_filter == LfgActivity.None && !_myLevel.ButtonPressed
                ? "Şu an başka ilan yok. Kendi ilanını aşağıdan ver; görenler sana fısıldar."
                : "Bu süzgeçle ilan yok. Süzgeci genişlet ya da kendi ilanını ver.", 12, HudStyle.Muted);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            empty.CustomMinimumSize = new Vector2(0, HudStyle.Px(60));
            empty.VerticalAlignment = VerticalAlignment.Center;
            _rows.AddChild(empty);
        }

        // For example "3 ilan · Zindan · Sv 12" when the Zindan filter and the level filter are
        // both on.
        _count.Text = $"{shown} ilan"
            + (_filter != LfgActivity.None ? " · " + ActivityName(_filter) : "")
            + (_myLevel.ButtonPressed ? $" · Sv {Level()}" : "");
        _remove.Disabled = list.Mine is null;
        _send.Text = list.Mine is null ? "İlan ver" : "Güncelle";
        // Minutes are rounded up with a floor of 1: 61 s shows "2 dk" and 0 s shows "1 dk".
        _mine.Text = list.Mine is { } m
            ? $"İlanın yayında: {ActivityName(m.Activity)} · Sv {m.MinLevel}–{m.MaxLevel} · {Math.Max(1, (int)Math.Ceiling(m.ExpiresInSeconds / 60f))} dk kaldı (güncellemek süreyi tazeler)"
            : "İlanın yok.";
        _mine.AddThemeColorOverride("font_color", list.Mine is null ? HudStyle.Muted : HudStyle.Good);
    }

    /// <summary>
    /// Builds one card; the own card gets the gold border of width 2, the remove button and no
    /// level check mark.
    /// </summary>
    private Control Row(LfgListing e, bool mine)
    {
        var card = new PanelContainer { Name = mine ? "IlanBenim" : $"Ilan_{e.CharacterId}" };
        card.AddThemeStyleboxOverride("panel", HudStyle.Flat(
            mine ? new Color(0.2f, 0.16f, 0.08f, 0.95f) : new Color(0.12f, 0.1f, 0.08f, 0.92f),
            mine ? HudStyle.Gold : HudStyle.BronzeDark, mine ? 2 : 1, 5, 8, 5));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        row.AddChild(new EmblemView(e.Class, HudStyle.Px(44)) { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter });
        var icon = UiIcons.Rect(ActivityIcon(e.Activity), HudStyle.Px(36));
        icon.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        icon.TooltipText = ActivityName(e.Activity);
        icon.MouseFilter = Control.MouseFilterEnum.Pass;
        row.AddChild(icon);

        var info = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        info.AddThemeConstantOverride("separation", 1);
        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 6);
        top.AddChild(HudStyle.Bold(ActivityName(e.Activity), 13, HudStyle.GoldText, 0));
        top.AddChild(HudStyle.Bold(e.Name, 13, HudStyle.TextLight, 0));
        top.AddChild(Ui.Label($"{Texts.ClassName(e.Class)} · Sv {e.Level}", 12, HudStyle.Muted));
        if (mine)
        {
            var badge = new PanelContainer();
            badge.AddThemeStyleboxOverride("panel", HudStyle.Flat(HudStyle.Gold, HudStyle.Ink, 1, 6, 4, 0));
            badge.AddChild(HudStyle.Bold("Senin ilanın", 10, HudStyle.Ink, 0));
            badge.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
            top.AddChild(badge);
        }
        info.AddChild(top);

        var meta = new HBoxContainer();
        meta.AddThemeConstantOverride("separation", 10);
        int level = Level();
        // Both ends are inclusive: at level 10 a range of 8–10 fits and gets the green check.
        bool fits = level >= e.MinLevel && level <= e.MaxLevel;
        var range = Ui.Label($"Aranan Sv {e.MinLevel}–{e.MaxLevel}" + (mine ? "" : fits ? " ✓" : " ✕"), 11,
            mine ? HudStyle.Muted : fits ? HudStyle.Good : HudStyle.Muted);
        range.TooltipText = mine ? "" : fits ? "Seviyen bu aralıkta." : "Seviyen bu aralıkta değil.";
        range.MouseFilter = Control.MouseFilterEnum.Pass;
        meta.AddChild(range);
        meta.AddChild(new PartyPips(e.PartySize) { TooltipText = e.PartySize > 1 ? $"Parti: {e.PartySize}/{PartyMax}" : "Tek başına" });
        meta.AddChild(Ui.Label(e.PartySize > 1 ? $"parti {e.PartySize}/{PartyMax}" : "tek", 11, HudStyle.Muted));
        info.AddChild(meta);
        if (e.Note.Length > 0)
        {
            var note = Ui.Label("“" + e.Note + "”", 12, HudStyle.TextLight);
            note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            info.AddChild(note);
        }
        row.AddChild(info);

        var side = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        side.AddThemeConstantOverride("separation", 3);
        var timer = HudStyle.Bold("", 12, HudStyle.Muted, 0);
        timer.HorizontalAlignment = HorizontalAlignment.Right;
        timer.TooltipText = "İlanın düşmesine kalan süre";
        timer.MouseFilter = Control.MouseFilterEnum.Pass;
        timer.Name = "Sure";
        SetCountdown(timer, e.ExpiresInSeconds);
        // Stores the expiry as _now plus the seconds left, so later ticks count down without
        // asking the server.
        _timers.Add((timer, _now + e.ExpiresInSeconds));
        side.AddChild(timer);

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 4);
        if (mine)
        {
            var remove = HudStyle.Chip(new Button { Text = "Kaldır", Name = "Kaldir" });
            remove.Pressed += () => Net.I.Send(new LfgRemove(), DeliveryMethod.ReliableOrdered);
            actions.AddChild(remove);
        }
        else
        {
            // The name is copied into a local so the button closures keep it.
            string name = e.Name;
            var whisper = HudStyle.Chip(new Button { Text = "Fısılda", Name = "Fisilda", TooltipText = name + " kişisine fısıltı başlat." });
            whisper.Pressed += () => WhisperRequested?.Invoke(name);
            actions.AddChild(whisper);
            // The invite is disabled when the merged party would exceed 6: a listing party of 4
            // plus one's own 3 makes 7.
            bool full = e.PartySize + MyPartySize() > PartyMax;
            var invite = HudStyle.Chip(new Button
            {
                Text = "Davet",
                Name = "Davet",
                Disabled = full,
                TooltipText = full ? $"Partiler birleşince {PartyMax} kişiyi aşar."
                    : e.PartySize > 1 ? "Kendi partine davet et (onun partisi varsa önce fısılda)." : "Partine davet et.",
            });
            invite.Pressed += () => Net.I.Send(new PartyInvite(name, 0), DeliveryMethod.ReliableOrdered);
            actions.AddChild(invite);
        }
        side.AddChild(actions);
        row.AddChild(side);
        card.AddChild(row);
        return card;
    }

    /// <summary>
    /// Codes not in the table are shown as they are.
    /// </summary>
    public static string ErrorText(string code) => code switch
    {
        "not_leader" => "Partide yalnızca lider ilan verebilir.",
        "invalid_level" => "Seviye aralığı geçersiz.",
        "invalid_activity" => "Etkinlik seç.",
        "too_long" => "Not çok uzun.",
        "rate_limited" => "Çok sık ilan verdin; biraz bekle.",
        _ => code,
    };
}
