/*
 * Builds and drives the Path window, a Godot CanvasLayer with a header (emblem, path name, role,
 * point counter), a scrollable body and a footer with reset info and a reset button. Data arrives
 * through SetCatalog, SetState and SetLevel, and each of them calls Rebuild. Rebuild redraws the
 * header and then fills the body with choice cards when no path is chosen, or with the tree and a
 * node detail panel when one is. Choosing, spending and resetting are sent to the network as
 * PathChoose, PathSpend and PathReset messages. Choosing and resetting first pass through one
 * shared confirm overlay, which stores the action to run in _overlayYes. _Process counts down
 * footer notices and polls ResetNpc, and both feed RefreshReset; the PathTree built here calls
 * back into Hovered to change the detail panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Yol penceresi: üstte Yolun sancağı, alanı, puan sayacı; altta Yol ağacı (düğüme tıkla →
/// ayrıntı paneli → "Puan harca"). Hiç Yol seçilmemişse iki Yolun özetiyle "Bu Yolu seç" görünür.
/// </summary>
public partial class PathWindow : CanvasLayer
{
    /// <summary>
    /// Base size scaled by HudStyle.Px; the height can later be lowered by the WindowManager
    /// callback registered in _Ready.
    /// </summary>
    public static readonly Vector2 WindowSize = new((float)HudStyle.Px(900), (float)HudStyle.Px(700));

    private TrimWindow _win = null!;
    private PathEmblem _emblem = null!;
    private Label _title = null!, _role = null!;
    private Label _points = null!, _pointsSub = null!, _resetText = null!;
    private Button _reset = null!;
    private Control _content = null!;
    // Onay: pencerenin içinde saydam perde + kart; pencerenin alanını örter ve karar verilene kadar
    // arkaya tıklanamaz.
    private PanelContainer _overlay = null!;
    private VBoxContainer _overlayBody = null!;
    private PathTree? _tree;
    private VBoxContainer? _detail;
    /// <summary>
    /// Id of the node shown in the detail panel; it survives rebuilds, and BuildTree replaces it
    /// when it no longer belongs to the current path.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// Countdown in seconds to the next ResetNpc poll; _Process only lowers it while the window is
    /// visible and resets it to 0.5 after each poll.
    /// </summary>
    private double _npcTimer;
    /// <summary>
    /// Seconds a footer notice stays up; while it is positive, RefreshReset leaves the footer text
    /// alone.
    /// </summary>
    private double _noticeLeft;
    /// <summary>
    /// Last NPC returned by ResetNpc; an Id of 0 means nobody is nearby, and RefreshReset reads it
    /// to enable the reset button.
    /// </summary>
    private (long Id, string Name) _npc;
    /// <summary>
    /// Action run by the confirm button; each ShowOverlay overwrites it, so only the latest request
    /// can be confirmed.
    /// </summary>
    private Action? _overlayYes;
    private ScrollContainer _scroll = null!;
    private Button _overlayOk = null!;
    private PathEmblem _overlayEmblem = null!;
    private Label _overlayTitle = null!, _overlayText = null!;

    /// <summary>
    /// Raised with a message and an error flag by RequestChoose and ConfirmReset; this class does
    /// not show it itself, ShowNotice is the separate display entry.
    /// </summary>
    public event Action<string, bool>? Notice;

    /// <summary>Boştaki Yol puanı değişince (seçim seviyesinin altında 0).</summary>
    public event Action<int>? FreePointsChanged;

    public PathCatalog? Catalog { get; private set; }
    public PathState? State { get; private set; }
    /// <summary>
    /// Starts at 0, so until SetLevel is called every choice button is disabled and RequestChoose
    /// refuses.
    /// </summary>
    public int PlayerLevel { get; private set; }

    /// <summary>Üst pencere görünür mü.</summary>
    public bool WindowVisible => _win.Visible;
    public Control Window => _win;
    public bool ConfirmVisible => _overlay.Visible;
    public string? SelectedNode => _selected;

    /// <summary>Sıfırlama için yakındaki tüccarın ya da görev verenin no'su ve adı; yakında kimse yoksa 0.</summary>
    public Func<(long Id, string Name)>? ResetNpc { get; set; }
    /// <summary>
    /// When null, gold checks are skipped: ConfirmReset does not test it and RefreshReset treats
    /// the gold as long.MaxValue.
    /// </summary>
    public Func<long>? Gold { get; set; }

    public override void _Ready()
    {
        // Puts the window on canvas layer 2 so it draws above lower layers.
        Layer = 2;
        // Full-rect holder that carries the game theme but ignores the mouse, so screen areas
        // outside the window stay clickable.
        var holder = new Control { Theme = HudStyle.GameTheme, MouseFilter = Control.MouseFilterEnum.Ignore };
        holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(holder);

        // The close callback captures _win, which is assigned by this very statement; that works
        // because the callback only runs later.
        _win = GameWindow.Create("Yol dalları (" + Keybinds.Label(GameAction.Paths) + ")", out var body, out var header, out _, () => _win.Visible = false);
        _win.Name = "YolPenceresi";
        _win.CustomMinimumSize = WindowSize;
        holder.AddChild(_win);
        // Clipping keeps the overlay and the tree inside the window bounds when the body is taller
        // than the window.
        _win.ClipContents = true;

        // Üst şerit: sancak / başlık / puan.
        var top = new PanelContainer();
        top.AddThemeStyleboxOverride("panel", HudStyle.Inset(8));
        body.AddChild(top);
        var topRow = new HBoxContainer();
        topRow.AddThemeConstantOverride("separation", HudStyle.Px(14));
        top.AddChild(topRow);

        _emblem = new PathEmblem { CustomMinimumSize = new Vector2(HudStyle.Px(52), HudStyle.Px(52)) };
        topRow.AddChild(_emblem);
        // Başlık ve alan sancakla dikeyde ortalı.
        var leveled = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
        leveled.AddThemeConstantOverride("separation", 0);
        _title = Ui.Title("", HudStyle.Px(24), HudStyle.GoldBright);
        leveled.AddChild(_title);
        _role = Ui.Label("", 12, HudStyle.Muted);
        leveled.AddChild(_role);
        topRow.AddChild(leveled);

        // Puan kutusu: boştaki puan, altında harcanan/kazanılan.
        var points = new PanelContainer { Name = "YolPuani", SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, TooltipText = "" };
        points.AddThemeStyleboxOverride("panel", HudStyle.Flat(HudStyle.WellBg, HudStyle.Bronze, 1, 6, 12, 4));
        topRow.AddChild(points);
        var pointsBox = new VBoxContainer();
        pointsBox.AddThemeConstantOverride("separation", 0);
        points.AddChild(pointsBox);
        _points = HudStyle.Bold("", HudStyle.Px(24), HudStyle.GoldBright);
        _points.HorizontalAlignment = HorizontalAlignment.Center;
        pointsBox.AddChild(_points);
        _pointsSub = Ui.Label("", 11, HudStyle.Muted);
        _pointsSub.HorizontalAlignment = HorizontalAlignment.Center;
        pointsBox.AddChild(_pointsSub);

        // Alan: kaydırılan içerik; onay perdesi bunun üstüne biner.
        var bodyArea = new MarginContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        body.AddChild(bodyArea);
        var content = new PanelContainer();
        content.AddThemeStyleboxOverride("panel", HudStyle.Well(8));
        bodyArea.AddChild(content);
        _scroll = new ScrollContainer { Name = "YolKaydir", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        content.AddChild(_scroll);
        _content = new MarginContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _scroll.AddChild(_content);
        // The overlay is added after the content into the same MarginContainer, so it covers the
        // same rectangle and draws on top of the scroll area.
        _overlay = BuildOverlay();
        bodyArea.AddChild(_overlay);

        // Alt çubuk: sıfırlama bilgisi + düğme.
        var footer = new HBoxContainer();
        footer.AddThemeConstantOverride("separation", 8);
        _resetText = Ui.Label("", 12, HudStyle.Muted);
        _resetText.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _resetText.VerticalAlignment = VerticalAlignment.Center;
        _resetText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _resetText.CustomMinimumSize = new Vector2(HudStyle.Px(600), 0);
        footer.AddChild(_resetText);
        _reset = HudStyle.Chip(new Button { Text = "Sıfırla", Name = "YolSifirla", CustomMinimumSize = new Vector2(HudStyle.Px(170), HudStyle.Px(36)) });
        _reset.Pressed += ConfirmReset;
        footer.AddChild(_reset);
        body.AddChild(footer);

        // Pencere gizlenince onay da gizlensin.
        _win.VisibilityChanged += () => { if (!_win.Visible) _overlay.Visible = false; };

        // The last callback receives the largest allowed height and caps the minimum size with it;
        // for example, a maxH of 600 gives a minimum size of (scaled 900, 600) when 600 is below
        // the scaled 700.
        WindowManager.Register(_win, "yol", WindowDock.Left, header, () => _win.Visible = false, maxH =>
            _win.CustomMinimumSize = new Vector2(WindowSize.X, Mathf.Min(WindowSize.Y, maxH)));

        // _content has no children yet, so this first Rebuild runs even while hidden and shows the
        // waiting text.
        Rebuild();
    }

    // --- Dışarıdan ---

    public void Toggle()
    {
        // Rebuilds only when showing, because Rebuild skips a hidden window that already has
        // content; updates that came in while hidden are drawn here.
        _win.Visible = !_win.Visible;
        if (_win.Visible) Rebuild();
    }

    public void Open()
    {
        _win.Visible = true;
        Rebuild();
    }

    /// <summary>Esc: önce onay, sonra pencere kapanır; pencere zaten kapalıysa false.</summary>
    public bool Close()
    {
        // Esc closes the confirm overlay first and leaves the window open, returning true so the
        // caller treats the key as handled.
        if (_overlay.Visible) { _overlay.Visible = false; return true; }
        bool had = _win.Visible;
        _win.Visible = false;
        return had;
    }

    public void SetCatalog(PathCatalog c)
    {
        Catalog = c;
        Rebuild();
    }

    public void SetState(PathState s)
    {
        // -1 stands for no earlier state, so the first SetState fires FreePointsChanged unless its
        // FreePoints happens to equal -1.
        int oldFreePoints = State?.FreePoints ?? -1;
        State = s;
        // Any pending confirmation is dropped, because its text and action were built from the
        // previous state.
        _overlay.Visible = false;
        Rebuild();
        // Reports 0 below the choosing level, defaulting to 10 without a catalog; for example,
        // level 8 with PointsFromLevel 10 and 3 free points reports 0.
        if (s.FreePoints != oldFreePoints)
            FreePointsChanged?.Invoke(PlayerLevel >= (Catalog?.PointsFromLevel ?? 10) ? s.FreePoints : 0);
    }

    public void SetLevel(int level)
    {
        // An unchanged level neither rebuilds nor raises the event.
        if (level == PlayerLevel) return;
        PlayerLevel = level;
        Rebuild();
        // Fires even when FreePoints did not change, because crossing PointsFromLevel changes the
        // reported value from 0 to the real count.
        if (State != null)
            FreePointsChanged?.Invoke(PlayerLevel >= (Catalog?.PointsFromLevel ?? 10) ? State.FreePoints : 0);
    }

    /// <summary>
    /// These send straight away without confirmation or local state change; the window only changes
    /// when SetState is later called.
    /// </summary>
    public void Choose(string pathId) => Net.I.Send(new PathChoose(pathId), LiteNetLib.DeliveryMethod.ReliableOrdered);
    public void Spend(string nodeId) => Net.I.Send(new PathSpend(nodeId), LiteNetLib.DeliveryMethod.ReliableOrdered);

    /// <summary>Yol seçimi: önce onay sorulur.</summary>
    public void RequestChoose(string pathId)
    {
        // An unknown path id, or a missing catalog, is ignored silently.
        var p = Catalog?.Paths.FirstOrDefault(a => a.Id == pathId);
        if (p == null) return;
        // Catalog is non-null here because p was found in it; this re-checks the level even though
        // the choice buttons are already disabled below it.
        if (PlayerLevel < Catalog!.PointsFromLevel)
        {
            Notice?.Invoke(PathTexts.Error("low_level"), true);
            return;
        }
        // Only the first node with a granted skill is named in the confirmation text.
        var grant = p.Nodes.FirstOrDefault(n => n.GrantSkill != null);
        ShowOverlay(p, p.Name + " seçilsin mi?",
            $"{p.Role}. {p.Description}\n\nBoştaki {State?.FreePoints ?? 0} puanını bu Yolun düğümlerine harcayabileceksin" +
            (grant != null ? $"; 4. katta yeni yetenek: {grant.Name}." : ".") +
            "\nYolu değiştirmek için bir tüccarın ya da görev verenin yanında akçeyle sıfırlaman gerekir.", "Yolu seç", () => Choose(p.Id));
    }

    private void ConfirmReset()
    {
        var s = State;
        // Reset needs a chosen path; with no state or no PathId the button press does nothing.
        if (s == null || s.PathId == null) return;
        // Without a ResetNpc provider, the default tuple has Id 0 and is treated as nobody nearby.
        var npc = ResetNpc?.Invoke() ?? default;
        if (npc.Id == 0) { Notice?.Invoke("Yol, bir tüccarın ya da görev verenin yanında (5 m) sıfırlanır.", true); return; }
        // Re-checks gold at press time, since the button state from RefreshReset can be up to half
        // a second old.
        if (Gold != null && Gold() < s.ResetCost) { Notice?.Invoke(PathTexts.Error("no_gold"), true); return; }
        var path = Catalog?.Paths.FirstOrDefault(p => p.Id == s.PathId);
        // Refund count is Points minus FreePoints, so 7 earned with 2 free shows 5; the NPC id
        // captured here is the one sent with PathReset.
        ShowOverlay(path, "Yolu sıfırla",
            $"{path?.Name ?? "Yolun"} ve harcanmış {s.Points - s.FreePoints} puanın geri verilsin mi?\n\n" +
            $"Bedel: {s.ResetCost} akçe ({npc.Name} alır). Sonraki sıfırlama daha pahalı olur; bitiş yeteneği çubuktan kalkar.",
            $"Sıfırla ({s.ResetCost})", () => Net.I.Send(new PathReset(npc.Id), LiteNetLib.DeliveryMethod.ReliableOrdered));
    }

    public void Select(string nodeId)
    {
        // Unlike Hovered, this always refreshes the detail panel, even when the same node is
        // chosen again.
        _selected = nodeId;
        _tree?.SetSelected(nodeId);
        FillDetail();
    }

    /// <summary>Onay perdesi: pencerenin alanını karartır, ortada başlıklı kart ve "Vazgeç"/onay düğmeleri.</summary>
    private PanelContainer BuildOverlay()
    {
        var overlay = new PanelContainer { Visible = false, Name = "YolOnay" };
        // Stop makes the overlay swallow clicks, so the tree and buttons behind it cannot be used
        // until a choice is made.
        overlay.MouseFilter = Control.MouseFilterEnum.Stop;
        overlay.AddThemeStyleboxOverride("panel", HudStyle.Flat(new Color(0, 0, 0, 0.6f), new Color(0, 0, 0, 0), 0, 4, 0, 0));
        overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);

        var center = new CenterContainer();
        overlay.AddChild(center);
        var card = new PanelContainer { CustomMinimumSize = new Vector2(HudStyle.Px(560), 0) };
        card.AddThemeStyleboxOverride("panel", HudStyle.Flat(HudStyle.FeltSolid, HudStyle.Gold, 2, 6, 16, 14));
        center.AddChild(card);
        _overlayBody = new VBoxContainer();
        _overlayBody.AddThemeConstantOverride("separation", HudStyle.Px(10));
        card.AddChild(_overlayBody);

        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 10);
        _overlayEmblem = new PathEmblem { CustomMinimumSize = new Vector2(HudStyle.Px(56), HudStyle.Px(56)) };
        top.AddChild(_overlayEmblem);
        _overlayTitle = Ui.Title("", HudStyle.Px(24), HudStyle.GoldBright);
        _overlayTitle.VerticalAlignment = VerticalAlignment.Center;
        _overlayTitle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        top.AddChild(_overlayTitle);
        _overlayBody.AddChild(top);

        _overlayText = Wrap("", HudStyle.TextLight, minWidth: 520);
        _overlayText.CustomMinimumSize = new Vector2(HudStyle.Px(520), 0);
        _overlayBody.AddChild(_overlayText);

        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        row.AddThemeConstantOverride("separation", 10);
        var cancel = HudStyle.Chip(new Button { Text = "Vazgeç", Name = "OnayVazgec", CustomMinimumSize = new Vector2(HudStyle.Px(140), HudStyle.Px(38)) });
        // Cancel only hides the overlay; _overlayYes stays set but can run only after a new
        // ShowOverlay replaces it.
        cancel.Pressed += () => overlay.Visible = false;
        row.AddChild(cancel);
        _overlayOk = HudStyle.Primary(new Button { Name = "OnayEvet", CustomMinimumSize = new Vector2(HudStyle.Px(180), HudStyle.Px(38)), FocusMode = Control.FocusModeEnum.None });
        // The overlay is hidden before the action runs, so an action that opens a new overlay is
        // not hidden right after.
        _overlayOk.Pressed += () => { overlay.Visible = false; _overlayYes?.Invoke(); };
        row.AddChild(_overlayOk);
        _overlayBody.AddChild(row);
        return overlay;
    }

    private void ShowOverlay(PathInfo? path, string title, string text, string ok, Action yes)
    {
        _overlayEmblem.Set(path);
        // The reset confirmation may have no path, for example without a catalog, and then the
        // emblem is hidden.
        _overlayEmblem.Visible = path != null;
        _overlayTitle.Text = title;
        _overlayText.Text = text;
        _overlayOk.Text = ok;
        _overlayYes = yes;
        _overlay.Visible = true;
    }

    /// <summary>Alt çubukta birkaç saniyelik bildirim; süresi dolunca sıfırlama bilgisi geri gelir.</summary>
    public void ShowNotice(string text, bool error)
    {
        // Guards calls that arrive before _Ready has built the footer.
        if (_resetText == null) return;
        // The notice holds for 6 seconds; _Process counts this down and then restores the reset
        // info.
        _noticeLeft = 6;
        _resetText.Text = (error ? "✕ " : "✓ ") + text;
        _resetText.AddThemeColorOverride("font_color", error ? HudStyle.Bad : HudStyle.Good);
    }

    public string FooterText => _resetText.Text;

    public override void _Process(double delta)
    {
        // The decrement happens inside the condition; once it crosses zero, RefreshReset runs once
        // and puts back the reset text.
        if (_noticeLeft > 0 && (_noticeLeft -= delta) <= 0)
            RefreshReset();
        // Short-circuiting means the poll timer only runs down while the window is visible, so
        // after a long hidden period the first visible frame polls at once.
        if (_win == null || !_win.Visible || (_npcTimer -= delta) > 0) return;
        _npcTimer = 0.5;
        var npc = ResetNpc?.Invoke() ?? default;
        // Both the id and the name are compared, so the footer also refreshes when only the name
        // differs.
        if (npc.Id != _npc.Id || npc.Name != _npc.Name)
        {
            _npc = npc;
            RefreshReset();
        }
    }

    private void RefreshReset()
    {
        // Leaves the footer alone while a notice is up; the button state is then only updated when
        // the notice ends.
        if (_noticeLeft > 0) return;
        var s = State;
        if (s?.PathId == null)
        {
            _reset.Visible = false;
            // Stays empty until a catalog exists, because the text quotes PointsFromLevel.
            _resetText.Text = Catalog == null ? "" :
                $"Yol {Catalog.PointsFromLevel}. seviyede seçilir; sonra her seviyede 1 Yol puanı gelir. Seçim kalıcıdır, " +
                "değiştirmek için bir tüccarın ya da görev verenin yanında akçeyle sıfırlarsın.";
            return;
        }
        _reset.Visible = true;
        // A missing Gold provider counts as unlimited, so enough is then always true.
        long gold = Gold?.Invoke() ?? long.MaxValue;
        bool enough = gold >= s.ResetCost;
        _reset.Text = $"Sıfırla · {s.ResetCost} akçe";
        // Disabled when nobody is nearby or gold is short; ConfirmReset still checks both again.
        _reset.Disabled = _npc.Id == 0 || !enough;
        _reset.TooltipText = _npc.Id == 0 ? "Yol, bir tüccarın ya da görev verenin yanında (5 m) sıfırlanır."
            : enough ? "Yolu ve bütün puanları geri al (onay sorulur)." : "Akçe yetersiz.";
        _resetText.Text = _npc.Id != 0
            ? $"Sıfırlama: {_npc.Name} yanında · bedel {s.ResetCost} akçe" + (enough ? "" : $" (✕ akçen {gold})")
            : $"Sıfırlama bedeli {s.ResetCost} akçe. Bir tüccarın ya da görev verenin yanına git (5 m).";
        _resetText.AddThemeColorOverride("font_color", _npc.Id != 0 && enough ? HudStyle.TextLight : HudStyle.Muted);
    }

    private void Rebuild()
    {
        // Skips hidden windows that already have content; Toggle and Open rebuild when the window
        // is shown, so the skipped changes appear then.
        if (_content == null || (!_win.Visible && _content.GetChildCount() > 0)) return;
        foreach (var ch in _content.GetChildren()) ch.QueueFree();
        // Clears references to the freed children so Select, Hovered and FillDetail do not touch
        // them; FillDetail returns early while _detail is null.
        _tree = null;
        _detail = null;

        var cat = Catalog;
        var st = State;
        // Null when there is no state, no chosen PathId, or the id is missing from the catalog,
        // and every such case shows the choice screen.
        var path = cat?.Paths.FirstOrDefault(p => p.Id == st?.PathId);
        _emblem.Set(path);
        _title.Text = path?.Name ?? "Yolunu seç";
        _role.Text = path != null
            ? $"{path.Role} · {Texts.ClassName(ClassOf(path))}"
            : cat == null ? "Yol bilgisi bekleniyor…" : $"Sınıfının iki Yolu var; birini seçersin ({cat.PointsFromLevel}. seviyeden).";

        // Points spent are the sum of all node ranks in the state.
        int spent = st?.Ranks.Sum(r => r.Rank) ?? 0;
        // One point per level from PointsFromLevel through 25; for example, PointsFromLevel 10
        // gives 25 - 10 + 1 = 16, clamped to 0.
        int earned = cat == null ? 0 : Math.Max(0, 25 - cat.PointsFromLevel + 1);
        _points.Text = st == null ? "—" : $"{st.FreePoints} boşta";
        _points.AddThemeColorOverride("font_color", st != null && st.FreePoints > 0 ? HudStyle.GoldBright : HudStyle.Muted);
        // First tier threshold above the points spent, or 0 when none is higher; with TierPoints
        // [0,3,6] and 4 spent this is 6.
        int nextTier = cat == null ? 0 : (cat.TierPoints.FirstOrDefault(t => t > spent));
        // In that example, with a path chosen, the line reads "3. kata 2 puan", because IndexOf
        // gives 2 and 6 - 4 = 2.
        _pointsSub.Text = st == null
            ? "Yol puanı"
            : $"harcanan {spent} · kazanılan {st.Points}/{earned}" +
            (path != null && nextTier > spent ? $"\n{Array.IndexOf(cat!.TierPoints, nextTier) + 1}. kata {nextTier - spent} puan" : "");

        // Runs before the catalog check so the footer updates even while the body only shows the
        // waiting text.
        RefreshReset();

        if (cat == null || cat.Paths.Length == 0)
        {
            _content.AddChild(Wrap("Yol bilgisi bekleniyor…", HudStyle.Muted));
            return;
        }

        if (path == null) BuildChoice(cat);
        else BuildTree(cat, path, st!);
        // Deferred so the window is resized next frame, after the children queued above are freed
        // and the new ones are added.
        Callable.From(() => _win.ResetSize()).CallDeferred();
    }

    /// <summary>Yolun hangi sınıfa ait olduğu: kimliğin önekinden.</summary>
    private static CharacterClass ClassOf(PathInfo p) =>
        p.Id.StartsWith("mergen", StringComparison.Ordinal) ? CharacterClass.Mergen :
        p.Id.StartsWith("kam", StringComparison.Ordinal) ? CharacterClass.Kam : CharacterClass.Alp;

    /// <summary>
    /// A size of 0 falls back to 12; the minimum width is scaled by HudStyle.Px so wrapping labels
    /// do not shrink to nothing.
    /// </summary>
    private static Label Wrap(string text, Color color, int size = 0, float minWidth = 270)
    {
        var l = Ui.Label(text, size > 0 ? size : 12, color);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        l.CustomMinimumSize = new Vector2(HudStyle.Px(minWidth), 0);
        l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        return l;
    }

    /// <summary>Yol seçilmemişken: her Yol için bir kart, ağaç önizlemesi ve seçme düğmesi.</summary>
    private void BuildChoice(PathCatalog cat)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", HudStyle.Px(14));
        _content.AddChild(row);
        // Below the choosing level every card button is disabled and labelled with the required
        // level.
        bool tooLow = PlayerLevel < cat.PointsFromLevel;
        foreach (var path in cat.Paths)
        {
            var card = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Name = "Yol_" + path.Id };
            card.AddThemeStyleboxOverride("panel", HudStyle.Flat(new Color(0.09f, 0.072f, 0.058f), HudStyle.Bronze, 1, 6, 12, 10));
            row.AddChild(card);
            var box = new VBoxContainer();
            box.AddThemeConstantOverride("separation", HudStyle.Px(8));
            card.AddChild(box);

            var head = new HBoxContainer();
            head.AddThemeConstantOverride("separation", 10);
            var crest = new PathEmblem { CustomMinimumSize = new Vector2(HudStyle.Px(64), HudStyle.Px(64)) };
            crest.Set(path);
            head.AddChild(crest);
            var hc = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Alignment = BoxContainer.AlignmentMode.Center };
            hc.AddThemeConstantOverride("separation", 2);
            hc.AddChild(Ui.Title(path.Name, HudStyle.Px(24), HudStyle.GoldBright));
            var roleTag = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
            roleTag.AddThemeStyleboxOverride("panel", HudStyle.Flat(PathEmblem.RoleColor(path).Darkened(0.55f), PathEmblem.RoleColor(path), 1, 8, 8, 1));
            roleTag.AddChild(Ui.Label(path.Role, 12, HudStyle.TextLight));
            hc.AddChild(roleTag);
            head.AddChild(hc);
            box.AddChild(head);

            box.AddChild(Wrap(path.Description, HudStyle.TextLight, minWidth: 380));

            var preview = new PathTree { CustomMinimumSize = new Vector2(0, (float)HudStyle.Px(150)), Mini = true, Name = "Onizleme" };
            // The preview gets no state, level 0 and no owner window, so NodeStatus shows every
            // node as locked and no hover callbacks reach this window.
            preview.Setup(cat, path, null, 0, null);
            box.AddChild(preview);
            var grant = path.Nodes.FirstOrDefault(n => n.GrantSkill != null);
            if (grant != null)
            {
                var gr = new HBoxContainer();
                gr.AddThemeConstantOverride("separation", 8);
                var gTex = Icons.Skill(grant.GrantSkill!);
                if (gTex != null)
                    gr.AddChild(new TextureRect { Texture = gTex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(HudStyle.Px(40), HudStyle.Px(40)) });
                // Quotes the last tier threshold as the point count after which the finishing
                // skill is earned.
                var gl = Wrap($"Bitiş yeteneği ({cat.TierPoints[^1]} puandan sonra): {grant.Name}", HudStyle.GoldText);
                gr.AddChild(gl);
                box.AddChild(gr);
            }
            box.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });
            var pick = HudStyle.Primary(new Button { Text = tooLow ? $"{cat.PointsFromLevel}. seviyede seçilir" : "Bu Yolu seç", Name = "Sec_" + path.Id, Disabled = tooLow, CustomMinimumSize = new Vector2(0, (float)HudStyle.Px(40)), FocusMode = Control.FocusModeEnum.None });
            // Each card's button keeps its own path id through this local copy.
            string id = path.Id;
            pick.Pressed += () => RequestChoose(id);
            box.AddChild(pick);
        }
    }

    /// <summary>Yol seçilmişken: solda Yol ağacı, sağda seçili düğümün ayrıntısı.</summary>
    private void BuildTree(PathCatalog cat, PathInfo path, PathState st)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", HudStyle.Px(12));
        _content.AddChild(row);

        _tree = new PathTree { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill, Name = "YolAgaci" };
        // Passing this lets the tree call Hovered when the pointer moves over nodes.
        _tree.Setup(cat, path, st, PlayerLevel, this);
        row.AddChild(_tree);

        var detailHolder = new PanelContainer { CustomMinimumSize = new Vector2(HudStyle.Px(300), 0), Name = "DugumAyrinti" };
        detailHolder.AddThemeStyleboxOverride("panel", HudStyle.Flat(new Color(0.09f, 0.072f, 0.058f), HudStyle.BronzeDark, 1, 6, 12, 10));
        row.AddChild(detailHolder);
        _detail = new VBoxContainer();
        _detail.AddThemeConstantOverride("separation", HudStyle.Px(8));
        detailHolder.AddChild(_detail);

        // Keeps the earlier selection if it still exists in this path; otherwise it picks the
        // first spendable node, falling back to the first node.
        if (_selected == null || path.Nodes.All(n => n.Id != _selected))
            _selected = path.Nodes.FirstOrDefault(n => NodeStatus(cat, path, st, n).CanSpend)?.Id ?? path.Nodes[0].Id;
        _tree.SetSelected(_selected);
        FillDetail();
    }

    /// <summary>
    /// Returns rank, tier unlock, prerequisite link, spendability and the points needed. The points
    /// needed come from TierPoints[Tier - 1], or 0 past the array end. With TierPoints [0,5,10], a
    /// tier-2 node with 6 spent needs 5 and is unlocked. A node is unlocked only for the state's
    /// own chosen path, and it is spendable only when it is also linked, below MaxRank and there
    /// are free points.
    /// </summary>
    internal static (int Rank, bool Unlocked, bool Connected, bool CanSpend, int Need) NodeStatus(PathCatalog cat, PathInfo path, PathState? st, PathNodeInfo n)
    {
        var ranks = st?.Ranks.ToDictionary(r => r.NodeId, r => r.Rank) ?? new Dictionary<string, int>();
        int spent = ranks.Values.Sum();
        int need = n.Tier - 1 < cat.TierPoints.Length ? cat.TierPoints[n.Tier - 1] : 0;
        int rank = ranks.GetValueOrDefault(n.Id);
        bool unlocked = st?.PathId == path.Id && spent >= need;
        bool connected = n.Requires == null || ranks.GetValueOrDefault(n.Requires) > 0;
        return (rank, unlocked, connected, unlocked && connected && rank < n.MaxRank && st!.FreePoints > 0, need);
    }

    internal void Hovered(string nodeId)
    {
        // Returns early on the same node so repeated hover events do not rebuild the detail panel
        // every frame.
        if (_selected == nodeId) return;
        _selected = nodeId;
        _tree?.SetSelected(nodeId);
        FillDetail();
    }

    private void FillDetail()
    {
        // Does nothing until BuildTree has created the detail panel and both catalog and state
        // exist.
        if (_detail == null || Catalog == null || State == null) return;
        var path = Catalog.Paths.FirstOrDefault(p => p.Id == State.PathId);
        if (path == null) return;
        // Old children are queued for freeing before the new rows are added.
        foreach (var ch in _detail.GetChildren()) ch.QueueFree();
        var n = path.Nodes.FirstOrDefault(q => q.Id == _selected);
        if (n == null) return;
        var (rank, unlocked, connected, canSpend, need) = NodeStatus(Catalog, path, State, n);
        _detail.AddChild(Ui.Title(n.Name, HudStyle.Px(22), rank > 0 ? HudStyle.GoldBright : HudStyle.TextLight));
        _detail.AddChild(Ui.Label($"{n.Tier}. kat · rütbe {rank}/{n.MaxRank}", 12, HudStyle.Gold));
        _detail.AddChild(new HSeparator());
        // The effect lines come from PathTexts for the current rank, so they change as points are
        // spent.
        foreach (var (line, col) in PathTexts.EffectLines(n, rank))
            _detail.AddChild(Wrap(line, col));
        if (n.GrantSkill != null)
        {
            var gr = new HBoxContainer();
            gr.AddThemeConstantOverride("separation", 8);
            var tex = Icons.Skill(n.GrantSkill);
            if (tex != null) gr.AddChild(new TextureRect { Texture = tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, CustomMinimumSize = new Vector2(HudStyle.Px(48), HudStyle.Px(48)) });
            gr.AddChild(Wrap(rank > 0 ? "Yetenek kitabında (Y): çubuğa sürükle." : "Alınca yetenek kitabına (Y) eklenir.", HudStyle.Muted));
            _detail.AddChild(gr);
        }
        _detail.AddChild(new HSeparator());
        // A need of 0 is shown as a tier that is always open, whatever the node's tier number.
        _detail.AddChild(Wrap((unlocked ? "✓ " : "✕ ") + (need == 0 ? "1. kat her zaman açık" : $"{n.Tier}. kat: Yola {need} puan harcanmış olmalı"), unlocked ? HudStyle.Good : HudStyle.Bad));
        if (n.Requires != null)
            _detail.AddChild(Wrap((connected ? "✓ " : "✕ ") + "Önce: " + path.Nodes.FirstOrDefault(x => x.Id == n.Requires)?.Name, connected ? HudStyle.Good : HudStyle.Bad));
        _detail.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });
        var spend = HudStyle.Primary(new Button { Name = "PuanHarca", Disabled = !canSpend, CustomMinimumSize = new Vector2(0, (float)HudStyle.Px(40)), FocusMode = Control.FocusModeEnum.None });
        // Button text is chosen in order: max rank first, then no free points, then spendable, and
        // otherwise locked.
        spend.Text = rank >= n.MaxRank ? "En yüksek rütbe" : State!.FreePoints <= 0 ? "Boşta puan yok" : canSpend ? "+1 puan harca" : "Kilitli";
        string id = n.Id;
        // The press only sends PathSpend; this panel redraws when a new state arrives through
        // SetState.
        spend.Pressed += () => Spend(id);
        _detail.AddChild(spend);
        _detail.AddChild(Ui.Label("Ağaçta düğüme tıkla: 1 puan harca", 10, HudStyle.Muted));
    }
}
