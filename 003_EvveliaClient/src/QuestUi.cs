/*
 * Builds and keeps up to date the quest UI on Godot canvas layers: an NPC offer window, a quest
 * log window with active quests and daily tasks, a corner tracker, a centred completion toast and
 * an event bar. Callers push data in through ShowOffer, SetLog, ApplyProgress, SetDailies and
 * StepEvent. These update the shared Active, Completed, Dailies and selection fields, then rebuild
 * the affected widgets from scratch by clearing their containers. Player actions do not change
 * quest state here; they raise the Accept, Complete, Abandon or DailyClaim events and wait for new
 * data. _Ready must run before any refresh, because the builders create the containers the
 * refreshers fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Görev ekranları: teklif (NPC'de görev al/teslim et), günlük (aktif görevler),
/// alttaki tracker ve yükseliş bildirimi.
///
/// Kural: HER metin Türkçe.
/// </summary>
public partial class QuestUi : CanvasLayer
{
    /// <summary>
    /// The tracker lists at most this many active quests and sums up the rest in one line. For
    /// example, with 7 active quests it shows 5 and then "… ve 2 görev daha".
    /// </summary>
    public const int TrackerMax = 5;

    private Control _root = null!;

    // Teklif penceresi
    private PanelContainer _offerWin = null!;
    private Label _offerTitle = null!;
    private Label _offerGreeting = null!;
    private VBoxContainer _offerList = null!;
    private VBoxContainer _offerDetail = null!;
    private HBoxContainer _offerButtons = null!;

    // Günlük penceresi
    private PanelContainer _logWin = null!;
    private VBoxContainer _logList = null!;
    private VBoxContainer _logDetail = null!;
    private HBoxContainer _logButtons = null!;
    private Label _logFooter = null!;

    // Tracker
    private PanelContainer _tracker = null!;
    private VBoxContainer _trackerBox = null!;

    // Yükseliş bildirimi
    private VBoxContainer _toast = null!;
    private Label _toastTitle = null!;
    private Label _toastBody = null!;
    /// <summary>
    /// Seconds left before the toast hides. _Process counts it down and, during the last second,
    /// also uses it as the toast's alpha.
    /// </summary>
    private double _toastLeft;

    /// <summary>
    /// Id of the quest highlighted in the offer window. It is null when the offer lists no quests.
    /// </summary>
    private string? _offerSelected;
    /// <summary>
    /// Holds either an active quest id or a daily key built by DailyKey ("daily:N"). DailySelected
    /// tells the two apart by the prefix.
    /// </summary>
    private string? _logSelected;
    /// <summary>
    /// Index into the selected quest's Rewards.Choices, or -1 for no choice. It is reset when the
    /// selected offer quest changes and set by the reward radio buttons.
    /// </summary>
    private int _choice = -1;
    /// <summary>
    /// One entry for each Goto step shown in the tracker. RefreshTracker rebuilds the list, and
    /// _Process reads it each frame to turn the arrow and update the distance label.
    /// </summary>
    private readonly List<(DirArrow Arrow, Label Dist, Vec3[] Positions)> _arrows = [];

    /// <summary>
    /// ItemRow, ShowCompleted and ShowDailyClaimed dereference this without a null check, so it has
    /// to be assigned before any reward row or toast is built.
    /// </summary>
    public ItemState Items { get; set; } = null!;

    public event Action<string, long>? AcceptRequested;
    public event Action<string, long, int>? CompleteRequested;
    public event Action<string>? AbandonRequested;

    /// <summary>
    /// Read on every LevelColor call, so colours reflect the player level at the time of the last
    /// rebuild; the default returns 1.
    /// </summary>
    public Func<int> PlayerLevel { get; set; } = () => 1;
    /// <summary>Ayak üstü efekti pusulayı çevirir.</summary>
    public Func<(Vector3 Pos, Vector3 Forward, Vector3 Right)> View { get; set; } = () => (Vector3.Zero, Vector3.Forward, Vector3.Right);

    public QuestOffer? Offer { get; private set; }
    /// <summary>
    /// Returns 0 while no offer is held, for example after CloseOffer.
    /// </summary>
    public long OfferNpcId => Offer?.NpcEntityId ?? 0;
    public bool OfferVisible => _offerWin.Visible;
    public bool LogVisible => _logWin.Visible;
    public Control LogWindow => _logWin;
    /// <summary>
    /// Setting both offsets to the same value moves the tracker vertically while it keeps its
    /// minimum-size height. The null check lets callers assign this before _Ready has built the
    /// tracker.
    /// </summary>
    public float TrackerTop { set { if (_tracker is not null) { _tracker.OffsetTop = value; _tracker.OffsetBottom = value; } } }

    public override void _Ready()
    {
        // Layer 2 draws these windows above the tracker, which lives on its own layer 1 canvas.
        Layer = 2;
        // The full-screen root ignores the mouse, so clicks on empty screen areas pass through to
        // the game; the windows inside it still take input.
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Theme = HudStyle.GameTheme };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);
        BuildOffer();
        BuildLog();
        BuildTracker();
        BuildToast();
        BuildEventBar();
        // Runs once after building so the tracker starts hidden when there are no active quests
        // and no unclaimed dailies.
        RefreshTracker();
    }

    /// <summary>
    /// Creates a window through GameWindow, parents it to _root and registers it with
    /// WindowManager, docked left under the given id. The optional fit callback, the title bar and
    /// the close action are handed to the registration.
    /// </summary>
    private PanelContainer Window(string id, string title, Vector2 minSize, out VBoxContainer body, out Label titleLabel, Action onClose,
        Action<float>? fit = null)
    {
        var win = GameWindow.Create(title, out body, out var head, out titleLabel, onClose);
        win.CustomMinimumSize = minSize;
        _root.AddChild(win);
        WindowManager.Register(win, id, WindowDock.Left, head, onClose, fit);
        return win;
    }

    /// <summary>
    /// Listeler sabit bir yüksekliğe boğulmaz: pencere alanı artık büyüdüğü için
    /// küçültülünce de o kadar birlikte küçülürler. Diğer her şeyden sonra çekilir,
    /// yalnız yere sığmayacak kadar uzarlar.
    /// </summary>
    private static void FitScrolls(Control win, float maxH, float full, float least, params ScrollContainer[] scrolls)
    {
        // First drops every scroll to the least height, so the window's combined minimum measures
        // the rest of the content plus one least-height scroll.
        foreach (var s in scrolls)
        {
            var c = (Control)s;
            var m = c.CustomMinimumSize;
            m.Y = least;
            c.CustomMinimumSize = m;
        }
        // Collapses the window to its new minimum before measuring, so an earlier, taller scroll
        // height does not inflate the result.
        win.ResetSize();
        // Only one least is subtracted. This matches the single scroll of the offer window and the
        // two side-by-side scrolls of the log, whose HBox is only as tall as one of them.
        var other = win.GetCombinedMinimumSize().Y - least;
        // Worked example for the log: maxH 600 with 250 of other content gives clamp(350, 200,
        // 380) = 350. With maxH 400, 150 is raised to 200, so the window can end up taller than
        // maxH.
        var room = Mathf.Clamp(maxH - other, least, full);
        foreach (var s in scrolls)
        {
            var c = (Control)s;
            var m = c.CustomMinimumSize;
            m.Y = room;
            c.CustomMinimumSize = m;
        }
    }

    // --- Teklif (NPC'de F / sağ tık) ----------------------------------

    private void BuildOffer()
    {
        // The fit lambda reads offerScroll when it is called rather than when it is created, so it
        // sees the scroll assigned further below.
        ScrollContainer? offerScroll = null;
        // The title starts empty because ShowOffer sets it to the NPC name. CloseOffer is also the
        // close action, so closing the window clears Offer as well.
        _offerWin = Window("gorev_teklif", "", new Vector2(560, 0), out var box, out _offerTitle, CloseOffer,
            maxH => FitScrolls(_offerWin, maxH, 230f, 140f, offerScroll!));
        _offerGreeting = Ui.Label("", 15, new Color("d8cfae"));
        _offerGreeting.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _offerGreeting.CustomMinimumSize = new Vector2(500, 0);
        box.AddChild(_offerGreeting);
        box.AddChild(new HSeparator());

        _offerList = new VBoxContainer();
        _offerList.AddThemeConstantOverride("separation", 4);
        box.AddChild(_offerList);

        // A height of 230 matches the full value given to FitScrolls. Horizontal scrolling is off,
        // so wrapped text has to fit the 510 width.
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(510, 230), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        offerScroll = scroll;
        _offerDetail = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _offerDetail.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_offerDetail);
        box.AddChild(scroll);

        _offerButtons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        _offerButtons.AddThemeConstantOverride("separation", 8);
        box.AddChild(_offerButtons);
    }

    // --- Günlük (K) ---------------------------------------------------

    private void BuildLog()
    {
        ScrollContainer? listScroll = null, detailScroll = null;
        // The title embeds the key label bound at build time. Closing only hides the window and
        // keeps the selection, unlike the offer window.
        _logWin = Window("gorev_gunlugu", "Görev günlüğü (" + Keybinds.Label(GameAction.Quests) + ")", new Vector2(720, 0), out var box, out _,
            () => _logWin.Visible = false, maxH => FitScrolls(_logWin, maxH, 380f, 200f, listScroll!, detailScroll!));
        var columns = new HBoxContainer();
        columns.AddThemeConstantOverride("separation", 12);
        box.AddChild(columns);

        // Both log columns start at 380, the full height passed to FitScrolls.
        listScroll = new ScrollContainer { CustomMinimumSize = new Vector2(230, 380), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _logList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _logList.AddThemeConstantOverride("separation", 4);
        listScroll.AddChild(_logList);
        columns.AddChild(listScroll);

        detailScroll = new ScrollContainer { CustomMinimumSize = new Vector2(440, 380), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _logDetail = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _logDetail.AddThemeConstantOverride("separation", 6);
        detailScroll.AddChild(_logDetail);
        columns.AddChild(detailScroll);

        var foot = new HBoxContainer();
        _logFooter = Ui.Label("", 13, Ui.Muted);
        _logFooter.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        foot.AddChild(_logFooter);
        _logButtons = new HBoxContainer();
        _logButtons.AddThemeConstantOverride("separation", 8);
        foot.AddChild(_logButtons);
        box.AddChild(foot);

        box.AddChild(MarkerLegend());              // simgelerin ne demek olduğu (kural 5)
    }

    // --- Tracker ------------------------------------------------------

    private void BuildTracker()
    {
        _tracker = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _tracker.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.05f, 0.06f, 0.05f, 0.45f),
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
            ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 6, ContentMarginBottom = 8
        });
        _trackerBox = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(260, 0) };
        _trackerBox.AddThemeConstantOverride("separation", 2);
        _tracker.AddChild(_trackerBox);
        // Küçük harita (layer 1) alanı varsa altına iner, yoksa köşeye gelir.
        var layer = new CanvasLayer { Layer = 1, Name = "GorevIzleyici" };
        AddChild(layer);
        var host = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Theme = HudStyle.GameTheme };
        host.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(host);
        host.AddChild(_tracker);
        WindowManager.RegisterTracker(_tracker);
        // Growing from the start edge makes wider rows extend leftwards, keeping the right edge
        // pinned 12 px from the corner.
        _tracker.GrowHorizontal = Control.GrowDirection.Begin;
        _tracker.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.TopRight, Control.LayoutPresetMode.Minsize, 12);
        // Equal top and bottom offsets of 64 place the tracker below the top edge; the TrackerTop
        // setter later replaces both values.
        _tracker.OffsetTop = 64;
        _tracker.OffsetBottom = 64;
    }

    private void BuildToast()
    {
        // The toast starts hidden; ShowCompleted and ShowDailyClaimed show it and set the
        // countdown.
        _toast = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _toast.AddThemeConstantOverride("separation", 2);
        _toastTitle = Ui.Title("", 34, new Color("ffd75e"));
        _toastTitle.HorizontalAlignment = HorizontalAlignment.Center;
        _toastTitle.AddThemeColorOverride("font_outline_color", new Color(0.1f, 0.05f, 0, 0.9f));
        _toastTitle.AddThemeConstantOverride("outline_size", 10);
        _toast.AddChild(_toastTitle);
        _toastBody = Ui.Label("", 18, new Color("f3e9c8"));
        _toastBody.HorizontalAlignment = HorizontalAlignment.Center;
        _toastBody.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        _toastBody.AddThemeConstantOverride("outline_size", 6);
        _toast.AddChild(_toastBody);
        _root.AddChild(_toast);
        _toast.GrowHorizontal = Control.GrowDirection.Both;
        // Growing both ways keeps the toast centred as the text width changes; the margin of 300
        // sets its distance from the top edge.
        _toast.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop, Control.LayoutPresetMode.Minsize, 300);
    }

    // --- veri ----------------------------------------------------------

    /// <summary>Ayak üstü görev-olay çubuğu.</summary>
    public QuestEventBar EventBar { get; private set; } = null!;
    /// <summary>
    /// Starts as an empty array, so the log and tracker refreshers can run before SetDailies is
    /// first called.
    /// </summary>
    public DailyTaskInfo[] Dailies { get; private set; } = [];
    /// <summary>Bugün kapanma anı.</summary>
    public long DailyResetAt { get; private set; }
    public event Action<int>? DailyClaimRequested;

    /// <summary>Teklif panelinin altına dışarıdan bir satır ekle
    /// (eşya üretimi: "Bu eşyanın tarifi var").</summary>
    public Func<QuestOffer, Godot.Button?>? OfferExtra { get; set; }

    public void ShowOffer(QuestOffer offer)
    {
        // This is true only when the window is already open for the same NPC, meaning a fresh
        // offer from that NPC should keep the player's selection.
        var sameNpc = Offer?.NpcEntityId == offer.NpcEntityId && _offerWin.Visible;
        Offer = offer;
        _offerTitle.Text = offer.NpcName;
        _offerGreeting.Text = "“" + offer.Greeting + "”";
        // Aynı tezgâhtayken açılan pencere yenilenmesin: hedef seçimi boşa gitmesin.
        if (!sameNpc || offer.Quests.All(q => q.Quest.Id != _offerSelected))
        {
            // Picks ReadyToComplete first, then Available, then anything else. OrderBy is stable,
            // so the server order holds within each group. Example: [InProgress A, Available B,
            // Ready C] selects C; an empty list gives null.
            _offerSelected = offer.Quests.OrderBy(q => q.Status switch
            {
                QuestOfferStatus.ReadyToComplete => 0, QuestOfferStatus.Available => 1, _ => 2
            }).FirstOrDefault()?.Quest.Id;
            // A new selection invalidates any earlier reward pick.
            _choice = -1;
        }
        RebuildOffer();
        _offerWin.Visible = true;
    }

    public void CloseOffer()
    {
        _offerWin.Visible = false;
        Offer = null;
    }

    /// <summary>
    /// Every call clears and recreates the list, detail and buttons, so every click that changes
    /// the selection rebuilds the window and reattaches fresh closures.
    /// </summary>
    private void RebuildOffer()
    {
        Clear(_offerList);
        Clear(_offerDetail);
        Clear(_offerButtons);
        var offer = Offer;
        if (offer is null) return;

        if (offer.Quests.Length == 0)
            _offerList.AddChild(Ui.Label(Texts.QuestNoOffers, 15, Ui.Muted));
        foreach (var e in offer.Quests)
        {
            // "!" marks an Available quest; every other status gets "?".
            var mark = e.Status == QuestOfferStatus.Available ? "!" : "?";
            var b = new Button
            {
                Text = $"{mark}  {e.Quest.Title}   (Sv {e.Quest.Level}) — {Texts.OfferStatusName(e.Status)}",
                ToggleMode = true, ButtonPressed = e.Quest.Id == _offerSelected, Alignment = HorizontalAlignment.Left,
                FocusMode = Control.FocusModeEnum.None
            };
            // In-progress quests are muted; all others are coloured by the difference between
            // quest level and player level.
            b.AddThemeColorOverride("font_color", e.Status == QuestOfferStatus.InProgress ? Ui.Muted : LevelColor(e.Quest.Level));
            b.AddThemeColorOverride("font_pressed_color",
                e.Status == QuestOfferStatus.InProgress ? Ui.Muted : LevelColor(e.Quest.Level).Lightened(0.2f));
            var id = e.Quest.Id;
            // Choosing a different quest resets the reward choice, while clicking the same one
            // keeps it. The rebuild also restores the pressed state a toggle click would otherwise
            // flip.
            b.Pressed += () => { if (_offerSelected != id) _choice = -1; _offerSelected = id; RebuildOffer(); };
            _offerList.AddChild(b);
        }

        var sel = offer.Quests.FirstOrDefault(q => q.Quest.Id == _offerSelected);
        if (sel is not null)
        {
            var q = sel.Quest;
            var done = sel.Status == QuestOfferStatus.ReadyToComplete;
            Header(_offerDetail, q);
            // The completion text replaces the quest text only when the quest is ready to hand in
            // and the completion text is not empty.
            Paragraph(_offerDetail, done && q.CompletionText.Length > 0 ? q.CompletionText : q.Text);
            // Passes the matching Active entry when the player already holds the quest, so
            // progress is shown. A quest that has not been accepted gets null and shows bare
            // targets.
            Steps(_offerDetail, q, Active.FirstOrDefault(a => a.Quest.Id == q.Id));
            // Choice rewards are listed for Available and ReadyToComplete quests, but radio
            // buttons appear only when the quest is ready to hand in.
            Rewards(_offerDetail, q.Rewards, chooser: sel.Status is QuestOfferStatus.Available or QuestOfferStatus.ReadyToComplete, selectable: done);

            switch (sel.Status)
            {
                case QuestOfferStatus.Available:
                {
                    var accept = HudStyle.Primary(new Button { Text = "Kabul", FocusMode = Control.FocusModeEnum.None });
                    accept.Pressed += () => AcceptRequested?.Invoke(q.Id, offer.NpcEntityId);
                    _offerButtons.AddChild(accept);
                    break;
                }
                case QuestOfferStatus.ReadyToComplete:
                {
                    var turnIn = HudStyle.Primary(new Button { Text = Texts.QuestTurnIn, FocusMode = Control.FocusModeEnum.None });
                    var needsChoice = q.Rewards.Choices.Length > 0;
                    // Turn-in stays disabled until a reward is picked. The radio handler in
                    // Rewards re-enables it by matching this button's text.
                    turnIn.Disabled = needsChoice && _choice < 0;
                    turnIn.TooltipText = turnIn.Disabled ? Texts.QuestChooseReward : "";
                    // _choice is read when the button is pressed, not when it is built, so a pick
                    // made after the rebuild is sent.
                    turnIn.Pressed += () => CompleteRequested?.Invoke(q.Id, offer.NpcEntityId, needsChoice ? _choice : -1);
                    _offerButtons.AddChild(turnIn);
                    break;
                }
                default:
                    // For any other status the button shows the status name and is disabled.
                    _offerButtons.AddChild(new Button { Text = Texts.OfferStatusName(sel.Status), Disabled = true, FocusMode = Control.FocusModeEnum.None });
                    break;
            }
        }

        // OfferExtra may return null to add nothing. Adding its button before Close keeps Close as
        // the last button.
        if (OfferExtra?.Invoke(offer) is { } extra)
            _offerButtons.AddChild(extra);

        var close = new Button { Text = Texts.QuestClose, FocusMode = Control.FocusModeEnum.None };
        close.Pressed += CloseOffer;
        _offerButtons.AddChild(close);
    }

    /// <summary>Pencere açmadan görevi kabul et (F / sağ tık).</summary>
    public bool PressAccept(string questId)
    {
        var offer = Offer;
        // Returns false unless the held offer lists this quest with Available status; without an
        // offer it also returns false.
        if (offer is null || offer.Quests.All(q => q.Quest.Id != questId || q.Status != QuestOfferStatus.Available)) return false;
        AcceptRequested?.Invoke(questId, offer.NpcEntityId);
        return true;
    }

    public bool PressTurnIn(string questId)
    {
        var offer = Offer;
        var sel = offer?.Quests.FirstOrDefault(q => q.Quest.Id == questId && q.Status == QuestOfferStatus.ReadyToComplete);
        if (sel is null) return false;
        // Unlike the window's button, this path does not wait for a pick: with choices and none
        // picked, Math.Max sends 0, the first choice. Without choices it sends -1.
        CompleteRequested?.Invoke(questId, offer!.NpcEntityId, sel.Quest.Rewards.Choices.Length > 0 ? Math.Max(0, _choice) : -1);
        return true;
    }

    /// <summary>
    /// Kept in server order; the tracker shows the first TrackerMax entries of this list.
    /// </summary>
    public List<QuestLogEntry> Active { get; } = [];
    public HashSet<string> Completed { get; } = [];

    public void SetLog(QuestLog log)
    {
        Active.Clear();
        Active.AddRange(log.Active);
        Completed.Clear();
        foreach (var id in log.Completed) Completed.Add(id);
        // Keeps a daily selection or a quest id that is still active. Otherwise it moves to the
        // first active quest, or to null when none remain.
        if (!DailySelected && (_logSelected is null || Active.All(a => a.Quest.Id != _logSelected)))
            _logSelected = Active.FirstOrDefault()?.Quest.Id;
        RefreshAll();
    }

    /// <summary>Tek görevin ilerlemesi değişti: (eski durum, eski sayaçlar) — ipucu karşılaştırması için.</summary>
    public (QuestLogEntry Prev, QuestState State, int[] Counters)? ApplyProgress(QuestProgress p)
    {
        // Returns null without refreshing when the quest is not in Active.
        var i = Active.FindIndex(a => a.Quest.Id == p.QuestId);
        if (i < 0) return null;
        var prev = Active[i];
        // The record is replaced through `with`, so prev still holds the old state and counters
        // for the return value.
        Active[i] = prev with { State = p.State, Step = p.Step, Counters = p.Counters };
        RefreshAll();
        // The first tuple item is the updated entry; the state and counters that follow are the
        // values from before the update.
        return (Active[i], prev.State, prev.Counters);
    }

    public void ToggleLog()
    {
        _logWin.Visible = !_logWin.Visible;
        // The log is rebuilt only on opening; RefreshAll also rebuilds it while hidden, so this
        // catches nothing stale in practice.
        if (_logWin.Visible) RefreshLog();
    }

    /// <summary>Esc: açık görev penceresi varsa true döner (ana menüyü açma).</summary>
    public bool CloseAll()
    {
        // Captures whether either window was open before hiding both, so the Esc handler knows
        // whether it consumed the key.
        var was = _logWin.Visible || _offerWin.Visible;
        _logWin.Visible = false;
        CloseOffer();
        return was;
    }

    private void RefreshAll()
    {
        RefreshLog();
        RefreshTracker();
        // The offer window is rebuilt only while visible, since a hidden offer has nothing to
        // show.
        if (_offerWin.Visible) RebuildOffer();
    }

    private void RefreshLog()
    {
        // Guards calls that arrive before _Ready has built the log.
        if (_logList is null) return;
        Clear(_logList);
        Clear(_logDetail);
        Clear(_logButtons);
        // The footer shows the active count against a fixed 20, plus the number of completed
        // quests.
        _logFooter.Text = $"{Active.Count}/20 görev · teslim edilen: {Completed.Count}";

        // With no active quests and nothing selected, the first daily is selected so the detail
        // pane is not left empty.
        if (_logSelected is null && Active.Count == 0 && Dailies.Length > 0)
            _logSelected = DailyKey(Dailies[0].Index);

        // The empty message appears only when there is neither an active quest nor a selected
        // daily to show.
        if (Active.Count == 0 && !DailySelected)
            _logDetail.AddChild(Ui.Label(Texts.QuestNoneActive, 15, Ui.Muted)
                .With(l => { l.AutowrapMode = TextServer.AutowrapMode.WordSmart; l.CustomMinimumSize = new Vector2(420, 0); }));

        foreach (var e in Active)
        {
            var done = e.State == QuestState.ReadyToComplete;
            var b = new Button { Text = e.Quest.Title + (done ? " (bitti)" : ""), ToggleMode = true, ButtonPressed = e.Quest.Id == _logSelected,
                Alignment = HorizontalAlignment.Left, FocusMode = Control.FocusModeEnum.None, ClipText = true,
                CustomMinimumSize = new Vector2(220, 0) };
            b.AddThemeColorOverride("font_color", done ? Ui.Ok : LevelColor(e.Quest.Level));
            var id = e.Quest.Id;
            b.Pressed += () => { _logSelected = id; RefreshLog(); };
            _logList.AddChild(b);
        }
        // The list order is active quests, then dailies, then nearby quest givers.
        AddDailyList();
        AddNearbyGivers();          // B2: bittikten hemen sonra "nereden alınacak?" sorusu hiç kalmaz

        // A daily selection replaces the whole quest detail and its buttons.
        if (DailySelected) { ShowDailyDetail(); return; }

        var entry = Active.FirstOrDefault(a => a.Quest.Id == _logSelected);
        if (entry is null) return;
        Header(_logDetail, entry.Quest);
        Paragraph(_logDetail, entry.Quest.Summary, new Color("e8dcb0"));
        Steps(_logDetail, entry.Quest, entry);
        if (entry.State == QuestState.ReadyToComplete)
            _logDetail.AddChild(Ui.Label("Tamamlandı — teslim edilebilir", 16, Ui.Ok));
        // Choices are listed for information only; picking happens in the offer window at turn-in.
        Rewards(_logDetail, entry.Quest.Rewards, chooser: true, selectable: false);
        Paragraph(_logDetail, entry.Quest.Text, Ui.Muted);

        var abandon = new Button { Text = "Görevi bırak", FocusMode = Control.FocusModeEnum.None };
        var q = entry.Quest;
        abandon.Pressed += () => ConfirmAbandon(q);
        _logButtons.AddChild(abandon);
        var close = new Button { Text = Texts.QuestClose, FocusMode = Control.FocusModeEnum.None };
        close.Pressed += () => _logWin.Visible = false;
        _logButtons.AddChild(close);
    }

    private void ConfirmAbandon(QuestInfo q)
    {
        // A fresh dialog is made per request. AbandonRequested fires only on confirm, and the
        // dialog frees itself once it hides after OK or Cancel.
        var dialog = new ConfirmationDialog
        {
            DialogText = Texts.QuestAbandonConfirm(q.Title),
            OkButtonText = "Bırak",
            CancelButtonText = "Vazgeç",
            Title = "Görevi bırak",
        };
        dialog.Confirmed += () => AbandonRequested?.Invoke(q.Id);
        dialog.VisibilityChanged += () => { if (!dialog.Visible) dialog.QueueFree(); };
        AddChild(dialog);
        dialog.PopupCentered();
    }

    // --- tracker -------------------------------------------------------

    private void RefreshTracker()
    {
        // Guards calls that arrive before BuildTracker.
        if (_trackerBox is null) return;
        Clear(_trackerBox);
        // Arrow entries point at labels that Clear has just freed, so they are dropped together
        // with them.
        _arrows.Clear();
        // The tracker is visible while any quest is active or any daily is still unclaimed.
        _tracker.Visible = Active.Count > 0 || TrackedDailies.Any();     // günlük de izlenir
        if (Active.Count > 0)
        {
            var h = Ui.Title("Görevler", 16, Ui.Accent);
            h.MouseFilter = Control.MouseFilterEnum.Ignore;
            _trackerBox.AddChild(h);
        }
        foreach (var e in Active.Take(TrackerMax))
        {
            var title = Outline(Ui.Label(e.Quest.Title, 15, e.State == QuestState.ReadyToComplete ? Ui.Ok : new Color("f0d890")));
            _trackerBox.AddChild(title);
            if (e.State == QuestState.ReadyToComplete)
            {
                _trackerBox.AddChild(Outline(Ui.Label("   Tamamlandı — teslim edilebilir", 13, Ui.Ok)));
                continue;
            }
            // Only the row for the current step, e.Step, is emitted. For example, Step 1 of 3
            // shows just the second step; a Step outside the range adds no row.
            for (int i = 0; i < e.Quest.Steps.Length; i++)
            {
                if (i != e.Step) continue;   // aktif adım
                var st = e.Quest.Steps[i];
                var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                row.AddThemeConstantOverride("separation", 6);
                row.AddChild(Outline(Ui.Label("   • " + StepLine(st, Counter(e, i)), 13, new Color("ece6d2"))));
                // Goto steps with at least one position get a compass arrow and a distance label,
                // registered in _arrows for the per-frame update.
                if (st.Type == QuestStepType.Goto && st.Positions.Length > 0)
                {
                    // Pusula oku (ayak üstü kalemlerinde olduğu gibi): "yön" düz ok değil artık.
                    var arrow = new DirArrow { CustomMinimumSize = new Vector2(18, 18), MouseFilter = Control.MouseFilterEnum.Ignore };
                    var dist = Outline(Ui.Label("", 13, new Color("9fd8ff")));
                    row.AddChild(arrow);
                    row.AddChild(dist);
                    _arrows.Add((arrow, dist, st.Positions));
                }
                _trackerBox.AddChild(row);
            }
        }
        if (Active.Count > TrackerMax)
            _trackerBox.AddChild(Outline(Ui.Label($"… ve {Active.Count - TrackerMax} görev daha ({Keybinds.Label(GameAction.Quests)})", 12, Ui.Muted)));
        AddDailyTracker();
    }

    /// <summary>Tracker satırını okunaklı yapar: doku üstünde kontur.</summary>
    private static Label Outline(Label l)
    {
        l.MouseFilter = Control.MouseFilterEnum.Ignore;
        l.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        l.AddThemeConstantOverride("outline_size", 5);
        return l;
    }

    /// <summary>
    /// A Counters array shorter than the step list reads as 0 for the missing steps.
    /// </summary>
    private static int Counter(QuestLogEntry e, int i) => i < e.Counters.Length ? e.Counters[i] : 0;

    /// <summary>Adım satırı + var ise tek tıklamalık somut öneri.</summary>
    private static string StepLine(QuestStepInfo st, int counter) =>
        (st.Type is QuestStepType.Kill or QuestStepType.Collect or QuestStepType.Interact
            ? $"{st.Text} {Math.Min(counter, st.Count)}/{st.Count}" : st.Text) + StepHint(st);

    // --- ayak üstü bildirimler -----------------------------------

    public override void _Process(double delta)
    {
        if (_toastLeft > 0)
        {
            _toastLeft -= delta;
            // Full opacity until the last second, then alpha equals the seconds left. With 5.5 s
            // the toast stays opaque for 4.5 s, and with 0.4 s left its alpha is 0.4.
            _toast.Modulate = new Color(1, 1, 1, (float)Math.Clamp(_toastLeft / 1.0, 0, 1));
            if (_toastLeft <= 0) _toast.Visible = false;
        }
        // Runs before the early return, so the daily reset label updates even with no arrows.
        ProcessDailies(delta);
        if (_arrows.Count == 0) return;
        var (pos, fwd, right) = View();         // ekranda neredeysek, orayı düz ileri simgeliriz
        foreach (var (arrow, dist, positions) in _arrows)
        {
            // Birden fazla noktası olanlar (seri görev: dağınık liderler) en yakına bakar.
            var t = positions.Select(p => new Vector3(p.X, 0, p.Z)).OrderBy(p => p.DistanceSquaredTo(pos)).First() - pos;
            t.Y = 0;
            var d = t.Length();
            // Ekran-uzayı: sağ kenar = +X(ekran), üst = -Z(ileri) — köşeyi basan pusula.
            arrow.Angle = Mathf.Atan2(t.Dot(right), t.Dot(fwd));
            // Distances below 1000 are rounded to whole metres.
            dist.Text = d < 1000f ? $"{d:0} m" : "";   // 1 km ve üstünde mesafe yazılmaz
        }
    }

    /// <summary>"+Deneyim · +Altın · Eşya" — Site #29.</summary>
    public void ShowCompleted(QuestCompleted c)
    {
        // The body lists XP, gold and each item by template name, falling back to the raw id, with
        // a ×N suffix only when the quantity is above 1. A reward with none of these leaves the
        // body empty.
        _toastTitle.Text = Texts.QuestCompletedTitle(c.Title);
        var parts = new List<string>();
        if (c.Xp > 0) parts.Add($"+{c.Xp} deneyim");
        if (c.Gold > 0) parts.Add($"+{c.Gold} akçe");
        foreach (var it in c.Items) parts.Add((Items.Template(it.TemplateId)?.Name ?? it.TemplateId) + (it.Quantity > 1 ? $" ×{it.Quantity}" : ""));
        _toastBody.Text = string.Join(" · ", parts);
        _toast.Visible = true;
        _toast.Modulate = Colors.White;
        _toastLeft = 5.5;
    }

    private Color LevelColor(int questLevel)
    {
        // Seviye takibinin renk dükümü — gri/yeşil/sarı/turuncu/kırmızı.
        var diff = questLevel - PlayerLevel();
        // Bands by diff = quest level − player level: ≥5 red, 3–4 orange, −2…2 yellow, −5…−3
        // green, ≤−6 grey. Example: quest 10 and player 7 give diff 3, so orange.
        return diff >= 5 ? new Color("ff5a4a") : diff >= 3 ? new Color("ff9a3c") : diff >= -2 ? new Color("ffd84a")
               : diff >= -5 ? new Color("7fd36f") : new Color("a0a098");
    }

    // --- ortak parçalar ------------------------------------------------

    private void Header(VBoxContainer box, QuestInfo q)
    {
        box.AddChild(Ui.Title(q.Title, 21, LevelColor(q.Level)));
        box.AddChild(Ui.Label($"Önerilen seviye {q.Level} · en az {q.MinLevel}{(q.Repeatable ? " · tekrarlanabilir" : "")}", 13, Ui.Muted));
    }

    private static void Paragraph(VBoxContainer box, string text, Color? color = null)
    {
        // Blank or whitespace text adds nothing, so an empty summary or text leaves no gap.
        if (string.IsNullOrWhiteSpace(text)) return;
        var l = Ui.Label(text, 15, color ?? Ui.TextColor);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.CustomMinimumSize = new Vector2(420, 0);
        box.AddChild(l);
    }

    private static void Steps(VBoxContainer box, QuestInfo q, QuestLogEntry? entry)
    {
        box.AddChild(Ui.Title("Hedefler", 16, Ui.Accent));
        for (int i = 0; i < q.Steps.Length; i++)
        {
            var st = q.Steps[i];
            string line;
            Color color;
            if (entry is null)
            {
                // Before acceptance only Kill and Collect show their count in parentheses;
                // Interact counts appear only once progress exists.
                line = st.Type is QuestStepType.Kill or QuestStepType.Collect
                    ? $"{st.Text} ({st.Count})" : st.Text;
                color = Ui.TextColor;
            }
            else
            {
                // Steps before the current one, and all steps once the quest is ready, count as
                // done and show their full count.
                var done = i < entry.Step || entry.State == QuestState.ReadyToComplete;
                line = StepLine(st, done ? st.Count : Counter(entry, i)) + (done ? "  — tamam" : "");
                // Done steps are green, the current step is bright and later steps are muted.
                color = done ? Ui.Ok : (i == entry.Step ? new Color("f3ecd6") : Ui.Muted);
            }
            box.AddChild(Ui.Label($"{i + 1}. {line}", 15, color));
        }
    }

    private void Rewards(VBoxContainer box, QuestRewardInfo r, bool chooser, bool selectable)
    {
        box.AddChild(Ui.Title("Ödüller", 16, Ui.Accent));
        var parts = new List<string>();
        if (r.Xp > 0) parts.Add($"{r.Xp} deneyim");
        if (r.Gold > 0) parts.Add($"{r.Gold} akçe");
        if (parts.Count > 0) box.AddChild(Ui.Label(string.Join(" · ", parts), 15, new Color("ffd36b")));
        foreach (var it in r.Items)
            box.AddChild(ItemRow(it, null));
        // Fixed items are always listed; choices appear only with chooser set.
        if (r.Choices.Length > 0 && chooser)
        {
            box.AddChild(Ui.Label(selectable ? Texts.QuestChooseReward : "Teslimde birini seçeceksin:", 14, Ui.Muted));
            var group = new ButtonGroup();
            for (int i = 0; i < r.Choices.Length; i++)
            {
                CheckBox? radio = null;
                if (selectable)
                {
                    // The shared ButtonGroup makes the radios exclusive, and pre-pressing from
                    // _choice keeps the pick across RebuildOffer.
                    radio = new CheckBox { ButtonGroup = group, ButtonPressed = i == _choice, FocusMode = Control.FocusModeEnum.None };
                    int index = i;
                    radio.Toggled += on =>
                    {
                        if (!on) return;
                        _choice = index;
                        // Re-enables turn-in in place, without a rebuild, by finding it by text
                        // among the offer buttons. Only the offer window passes selectable, so
                        // only its buttons are searched.
                        foreach (var b in _offerButtons.GetChildren(false).OfType<Button>())
                            if (b.Text == Texts.QuestTurnIn) b.Disabled = false;
                    };
                }
                box.AddChild(ItemRow(r.Choices[i], radio));
            }
        }
    }

    private Control ItemRow(QuestRewardItem it, CheckBox? radio)
    {
        // Template may be null; the row then uses the raw id, the default colour and no tooltip.
        var t = Items.Template(it.TemplateId);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        if (radio is not null) row.AddChild(radio);
        var icon = Icons.ItemIcon(t, it.TemplateId, 34, 2);
        row.AddChild(icon);
        var name = Ui.Label((t?.Name ?? it.TemplateId) + (it.Quantity > 1 ? $" ×{it.Quantity}" : ""), 15, t is null ? null : ItemState.RarityColor(t.Rarity));
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        if (t is not null)
        {
            // Tooltip: ad, simge ve seçim kutusu aynı açıklamayı gösterir.
            var tip = ItemState.Tooltip(t, it.Quantity);
            name.TooltipText = tip;
            name.MouseFilter = Control.MouseFilterEnum.Pass;
            icon.TooltipText = tip;
            if (radio is not null) radio.TooltipText = tip;
        }
        row.AddChild(name);
        // Ödül silah/zırh ise hangi sınıfa düştüğünü söyle (tercihi karıştırmasın) — Site #29.
        if (t is not null && t.Type is ItemType.Weapon or ItemType.Armor)
            row.AddChild(Ui.Label(t.Classes.Length > 0 ? string.Join("/", t.Classes.Select(Texts.ClassName)) : Texts.ItemTypeName(t.Type), 12, Ui.Muted));
        return row;
    }

    private static void Clear(Node n)
    {
        foreach (var c in n.GetChildren(false))
        {
            // Removing the child before QueueFree detaches it at once, so a rebuild in the same
            // frame and the GetChildren scan in Rewards see only the new children.
            n.RemoveChild(c);
            c.QueueFree();
        }
    }

    // --- yakındaki görev verenler + görev-olay çubuğu --------------

    public Func<IEnumerable<(string Name, QuestMarker State, float Dist)>>? NearbyGivers { get; set; }

    private void BuildEventBar()
    {
        EventBar = new QuestEventBar();
        _root.AddChild(EventBar);
        EventBar.GrowHorizontal = Control.GrowDirection.Both;
        EventBar.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop, Control.LayoutPresetMode.Minsize, 12);
    }

    /// <summary>Bir görev-OLAY satırı geldi: ana çubuğa okunaklı bir imza — görevden
    /// bağımsız (eşya kazanma dahil), aktif görev adımıyla güçlenir.</summary>
    public void StepEvent(QuestStepEvent ev, Func<(int Got, int Need, string First)?>? ward)
    {
        // The step is resolved only when the quest is active and the index is within range;
        // otherwise null is passed and the event is still forwarded.
        var entry = Active.FirstOrDefault(a => a.Quest.Id == ev.QuestId);
        var step = entry is not null && ev.Step >= 0 && ev.Step < entry.Quest.Steps.Length ? entry.Quest.Steps[ev.Step] : null;
        EventBar.OnEvent(ev, entry?.Quest, step, ward);
    }

    /// <summary>Aktif görev satırının sonuna tek dokunuşluk idare yardımcısı.</summary>
    private static string StepHint(QuestStepInfo st) => st.Type switch
    {
        QuestStepType.Talk => "  (" + Keybinds.Label(GameAction.Interact) + " / sağ tık)",
        QuestStepType.OpenUi => UiKey(st.TargetId) is { } k ? "  (" + Keybinds.Label(k) + ")" : "",
        QuestStepType.UseItem => "  (çantada sağ tık)",
        QuestStepType.Interact => "  (sağ tık / çubuk)",
        QuestStepType.Escort => "  (yakınında kal)",
        QuestStepType.Defend => st.Waves > 0 ? $"  ({st.Waves} dalga)" : "",
        _ => "",
    };

    /// <summary>Ui vitrini anahtarı → menü kısayolu.</summary>
    private static GameAction? UiKey(string id) => id switch
    {
        "canta" => GameAction.Inventory,
        "karakter" => GameAction.Character,
        "yetenek" => GameAction.SkillBook,
        "gunluk" => GameAction.Quests,
        "zanaat" => GameAction.Crafting,
        _ => null,
    };

    private void AddNearbyGivers()
    {
        // NearbyGivers is optional and no section is added without it. Only Available,
        // ReadyToTurnIn and LowLevel givers are kept, nearest first, at most 6.
        var list = NearbyGivers?.Invoke().Where(g => g.State is QuestMarker.Available or QuestMarker.ReadyToTurnIn or QuestMarker.LowLevel)
            .OrderBy(g => g.Dist).Take(6).ToList();
        if (list is null || list.Count == 0) return;
        _logList.AddChild(new HSeparator());
        _logList.AddChild(Ui.Title("Yakındaki görevler", 15, Ui.Accent));
        foreach (var g in list)
        {
            var row = new HBoxContainer { Name = "Yakin_" + g.Name };
            row.AddThemeConstantOverride("separation", 6);
            row.AddChild(MarkerGlyph(g.State));
            // Low-level givers are muted; the tooltip repeats the marker's meaning as text.
            var l = Ui.Label($"{ItemTooltip.Fit(g.Name, 18)} · {g.Dist:0} m", 13, g.State == QuestMarker.LowLevel ? Ui.Muted : Ui.TextColor);
            l.TooltipText = MarkerText(g.State);    // satır da okunur (efsane tek-kaynak)
            l.MouseFilter = Control.MouseFilterEnum.Pass;
            row.AddChild(l);
            _logList.AddChild(row);
        }
    }

    // --- simge efsanesi (tek-kaynak) ---------------------
    // Kural 5: simgeye ALTERNATİF metin verilir, renk tek anlam değildir.

    /// <summary>Tek simgenin alternatif metni (renk tek anlam değil — kural 5).</summary>
    private static string MarkerText(QuestMarker m) => m switch
    {
        QuestMarker.Available => "Alınabilir görev var", QuestMarker.LowLevel => "Görev var ama seviyen biraz düşük (yakında alabilirsin)",
        QuestMarker.ReadyToTurnIn => "Teslim edilecek görev var", QuestMarker.InProgress => "Görev sürüyor",
        QuestMarker.Objective => "Görev nesnesi: kullan", _ => "",
    };

    /// <summary>! / ? imzası (tek-kaynak): sarı alınabilir ve teslim,
    /// gri sürüyor ve kilitli, altın nesne.</summary>
    private static Label MarkerGlyph(QuestMarker m)
    {
        // "?" marks InProgress and ReadyToTurnIn; all other markers show "!".
        var glyph = m is QuestMarker.InProgress or QuestMarker.ReadyToTurnIn ? "?" : "!";
        // InProgress and LowLevel are grey, Objective is bright gold and the rest are yellow.
        var color = m switch { QuestMarker.InProgress or QuestMarker.LowLevel => new Color("a8a8a0"), QuestMarker.Objective => HudStyle.GoldBright, _ => new Color("ffd21a") };
        var l = HudStyle.Bold(glyph, 17, color, 4);
        l.CustomMinimumSize = new Vector2(14, 0); l.HorizontalAlignment = HorizontalAlignment.Center;
        l.TooltipText = MarkerText(m);
        l.MouseFilter = Control.MouseFilterEnum.Pass;
        return l;
    }

    /// <summary>İşaretler ve anlamları.</summary>
    private static Control MarkerLegend()
    {
        var flow = new HFlowContainer();            // dar pencerede satır sarar, taşırmaz
        flow.Name = "IsaretAciklamasi";
        flow.AddThemeConstantOverride("h_separation", 14);
        // The legend reuses MarkerGlyph, so its samples always match the glyphs in the list.
        foreach (var (s, t) in new (QuestMarker S, string T)[]
        {
            (QuestMarker.Available, "alınabilir"), (QuestMarker.LowLevel, "seviyen biraz düşük"),
            (QuestMarker.ReadyToTurnIn, "teslim et"), (QuestMarker.InProgress, "sürüyor"),
            (QuestMarker.Objective, "görev nesnesi (F)"),
        })
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 4);
            row.AddChild(MarkerGlyph(s));
            row.AddChild(Ui.Label(t, 12, Ui.Muted));
            flow.AddChild(row);
        }
        return flow;
    }

    // --- Günlük İşler ------------------------------------------------

    private bool DailySelected => _logSelected?.StartsWith(DailyPrefix, StringComparison.Ordinal) == true;
    // Tracker ödülü alınmış günlük işleri gizler.
    private IEnumerable<DailyTaskInfo> TrackedDailies => Dailies.Where(d => !d.Claimed);
    /// <summary>
    /// Example: index 3 gives "daily:3".
    /// </summary>
    private static string DailyKey(int index) => DailyPrefix + index;
    private const string DailyPrefix = "daily:";

    public void SetDailies(DailyTaskInfo[] tasks, long resetAt)
    {
        Dailies = tasks;
        DailyResetAt = resetAt;
        // If the selected daily vanished from the new set, selection falls back to the first
        // active quest, or to null.
        if (DailySelected && Dailies.All(d => DailyKey(d.Index) != _logSelected))
            _logSelected = Active.FirstOrDefault()?.Quest.Id;
        RefreshLog();
        RefreshTracker();
    }

    public void ShowDaily(int index)
    {
        // The index is not checked here; ShowDailyDetail shows only the close button when no daily
        // matches.
        _logSelected = DailyKey(index);
        _logWin.Visible = true;
        RefreshLog();
    }

    public bool PressDailyClaim(int index)
    {
        var d = Dailies.FirstOrDefault(x => x.Index == index);
        // A claim is sent only for an existing, unclaimed daily that CraftState.DailyDone reports
        // as finished.
        if (d is null || d.Claimed || !CraftState.DailyDone(d)) return false;
        DailyClaimRequested?.Invoke(index);
        return true;
    }

    private void AddDailyList()
    {
        if (Dailies.Length == 0) return;
        // The separator is added only when quest buttons sit above it.
        if (Active.Count > 0) _logList.AddChild(new HSeparator());
        var title = Ui.Title(Texts.DailyTitle, 17, Ui.Accent);
        _logList.AddChild(title);
        foreach (var d in Dailies)
        {
            var done = CraftState.DailyDone(d);
            var b = new Button
            {
                Text = d.Claimed ? "✓ " + d.Title : done ? d.Title + " (bitti)" : $"{d.Title} {Math.Min(d.Progress, d.Count)}/{d.Count}",
                ToggleMode = true, ButtonPressed = DailyKey(d.Index) == _logSelected, Alignment = HorizontalAlignment.Left,
                FocusMode = Control.FocusModeEnum.None, ClipText = true, CustomMinimumSize = new Vector2(220, 0)
            };
            b.AddThemeColorOverride("font_color", d.Claimed ? Ui.Muted : done ? Ui.Ok : new Color("9fd8ff"));
            var key = DailyKey(d.Index);
            b.Pressed += () => { _logSelected = key; RefreshLog(); };
            _logList.AddChild(b);
        }
    }

    /// <summary>
    /// Points at the reset label of the daily detail currently shown, or null; ProcessDailies
    /// rewrites its text.
    /// </summary>
    private Label? _dailyResetLabel;
    /// <summary>
    /// Seconds until the next reset-label update; it starts at 0, so the first visible frame
    /// updates at once.
    /// </summary>
    private double _dailyTick;

    private void ShowDailyDetail()
    {
        // Cleared first, so a missing daily leaves no stale label for ProcessDailies.
        _dailyResetLabel = null;
        var close = new Button { Text = Texts.QuestClose, FocusMode = Control.FocusModeEnum.None };
        close.Pressed += () => _logWin.Visible = false;
        var d = Dailies.FirstOrDefault(x => DailyKey(x.Index) == _logSelected);
        if (d is null) { _logButtons.AddChild(close); return; }
        var done = CraftState.DailyDone(d);
        _logDetail.AddChild(Ui.Title(d.Title, 21, new Color("9fd8ff")));
        _logDetail.AddChild(Ui.Label("Günlük İşler · " + Texts.DailyKindName(d.Kind), 13, Ui.Muted));
        _logDetail.AddChild(Ui.Title("Hedef", 16, Ui.Accent));
        var goal = d.Kind switch
        {
            DailyTaskKind.Kill => d.TargetName + " öldür",
            DailyTaskKind.Gather => d.TargetId == "any" ? "Herhangi bir kaynak topla" : d.TargetName + " topla",
            DailyTaskKind.Craft => d.TargetId == "any" ? "Herhangi bir şey üret" : d.TargetName + " üret",
            _ => d.TargetName,
        };
        _logDetail.AddChild(Ui.Label($"{goal} {Math.Min(d.Progress, d.Count)}/{d.Count}{(done ? "  — tamam" : "")}", 15, done ? Ui.Ok : Ui.TextColor));
        // MaxValue is at least 1, so a Count of 0 still gives a valid range.
        var bar = new ProgressBar { MaxValue = Math.Max(1, d.Count), Value = Math.Min(d.Progress, d.Count), ShowPercentage = false,
            CustomMinimumSize = new Vector2(300, 10) };
        bar.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = done ? Ui.Ok : new Color("6fb8e0"),
            CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3, CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3 });
        bar.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = new Color(0.1f, 0.12f, 0.1f, 0.9f),
            ContentMarginTop = 5f, ContentMarginBottom = 5f, CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3,
            CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3 });
        _logDetail.AddChild(bar);
        _logDetail.AddChild(Ui.Title("Ödüller", 16, Ui.Accent));
        var parts = new List<string>();
        if (d.Reward.Xp > 0) parts.Add($"{d.Reward.Xp} deneyim");
        if (d.Reward.Gold > 0) parts.Add($"{d.Reward.Gold} akçe");
        if (parts.Count > 0) _logDetail.AddChild(Ui.Label(string.Join(" · ", parts), 15, new Color("ffd36b")));
        foreach (var it in d.Reward.Items)
            _logDetail.AddChild(ItemRow(it, null));
        _dailyResetLabel = Ui.Label(Texts.DailyReset(DailyResetAt), 13, Ui.Muted);
        _logDetail.AddChild(_dailyResetLabel);
        Paragraph(_logDetail, "Günlük işler her gün yenilenir. Bitirdiğin işin ödülünü her yerden alabilirsin.", Ui.Muted);
        var claim = new Button { Text = d.Claimed ? "Ödül alındı" : "Ödülü al", Disabled = d.Claimed || !done,
            FocusMode = Control.FocusModeEnum.None, Name = "GunlukOdul",
            TooltipText = d.Claimed || done ? "" : "Önce işi bitir." };
        int index = d.Index;
        // Disabled right away so repeated presses send nothing more before new data rebuilds the
        // log.
        claim.Pressed += () => { claim.Disabled = true; DailyClaimRequested?.Invoke(index); };
        _logButtons.AddChild(claim);
        _logButtons.AddChild(close);
    }

    private void AddDailyTracker()
    {
        // Claimed dailies are left out of the tracker.
        var active = TrackedDailies.ToList();
        if (active.Count == 0) return;
        var title = Ui.Title(Texts.DailyTitle, 15, Ui.Accent);
        title.MouseFilter = Control.MouseFilterEnum.Ignore;
        _trackerBox.AddChild(title);
        foreach (var d in active)
        {
            var done = CraftState.DailyDone(d);
            var l = Outline(Ui.Label(done ? $"   ✓ {d.Title} — {"Ödülü al".ToLowerInvariant()} ({Keybinds.Label(GameAction.Quests)})"
                : $"   • {d.Title} {Math.Min(d.Progress, d.Count)}/{d.Count}", 13, done ? Ui.Ok : new Color("cfe6f2")));
            _trackerBox.AddChild(l);
        }
    }

    /// <summary>
    /// Rebuilds the log and tracker after daily progress changes made outside SetDailies.
    /// </summary>
    public void RefreshDailies() { RefreshLog(); RefreshTracker(); }

    /// <summary>
    /// Same body layout as ShowCompleted, but with a 5 s countdown.
    /// </summary>
    public void ShowDailyClaimed(string title, DailyClaimed c)
    {
        _toastTitle.Text = "Günlük iş tamam: " + title;
        var parts = new List<string>();
        if (c.Xp > 0) parts.Add($"+{c.Xp} deneyim");
        if (c.Gold > 0) parts.Add($"+{c.Gold} akçe");
        foreach (var it in c.Items) parts.Add((Items.Template(it.TemplateId)?.Name ?? it.TemplateId) + (it.Quantity > 1 ? $" ×{it.Quantity}" : ""));
        _toastBody.Text = string.Join(" · ", parts);
        _toast.Visible = true;
        _toast.Modulate = Colors.White;
        _toastLeft = 5;
    }

    /// <summary>Yenilenme sayacı: günlük penceresi açıkken saniyede bir güncellenir.</summary>
    private void ProcessDailies(double delta)
    {
        // Skips work while the log is hidden or no daily detail is on screen.
        if (_dailyResetLabel is null || !_logWin.Visible) return;
        _dailyTick -= delta;
        if (_dailyTick > 0) return;
        // Resetting to 1 limits the label update to once per second.
        _dailyTick = 1;
        // The label is freed when the log is rebuilt into a quest view, so its validity is checked
        // before writing.
        if (GodotObject.IsInstanceValid(_dailyResetLabel))
            _dailyResetLabel.Text = Texts.DailyReset(DailyResetAt);
    }
}

file static class QuestComponentExtension
{
    /// <summary>
    /// Runs f on n and returns n, allowing a control to be set up inline within an expression, as
    /// RefreshLog does.
    /// </summary>
    public static T With<T>(this T n, Action<T> f) { f(n); return n; }
}
