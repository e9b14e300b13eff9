/*
 * Draws the war HUD on its own canvas layer: a top bar with the timer, both side scores and one
 * progress bar per zone, a fading centre announcement, a scoreboard panel, and a screen marker for
 * each zone. SetState stores the latest WarState and resets _age. _Process then adds frame time to
 * _age, so UpdateTop can count the server's second values down locally between updates. _Process
 * also runs the announcement and scoreboard countdowns and queues a marker redraw every frame.
 * While State is null or the war is inactive, the top bar shows only the next-war and buff lines,
 * and no markers are drawn.
 */
using System;
using System.Collections.Generic;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Savaş arayüzü: bölge bayrakları için ekranda işaretçiler (ekran dışındaysa kenarda yön oklu),
/// üstte sayaç/skor, ortada savaş duyuruları ve P tuşuyla tam skor tablosu. Koordinatlar her zaman X/Z.
/// </summary>
public partial class WarHud : CanvasLayer
{
    /// <summary>
    /// Compared with each scoreboard row's name through SocialUi.NameEquals so the player's own row
    /// gets a highlight tint.
    /// </summary>
    public string MyName { get; set; } = "";
    /// <summary>
    /// Supplies the player's world position; when null, the region-distance title suffix and the
    /// per-marker distances are left out.
    /// </summary>
    public Func<Vector3>? PlayerPosition { get; set; }

    public static readonly Color AkColor = new("8fc4ff");
    public static readonly Color BozkurtColor = new("f0913a");
    public static readonly Color NeutralColor = new("c8c4b4");

    /// <summary>
    /// Any side other than the two named ones, Side.None included, falls through to the neutral
    /// colour.
    /// </summary>
    public static Color SideColor(Side s) => s switch
    {
        Side.AkBoylar => AkColor,
        Side.BozkurtBoylari => BozkurtColor,
        _ => NeutralColor,
    };

    /// <summary>
    /// Stays null until the first SetState; until then UpdateTop hides the whole top column and
    /// DrawMarkers draws nothing.
    /// </summary>
    public WarState? State { get; private set; }
    public bool Active => State?.Phase == WarPhase.Active;
    public bool ScoreboardVisible => _board.Visible;

    /// <summary>Üst çubuğun (sayaç/nokta) ekranda işgal ettiği en alttaki y konumu; yoksa 0.</summary>
    public float TopHeight => _column.Visible ? _column.Position.Y + _column.Size.Y + 6f : 0f;

    /// <summary>
    /// Every HUD control ignores the mouse so the overlay never swallows clicks meant for the game.
    /// </summary>
    private Control _root = null!;
    private Control _markers = null!;
    private VBoxContainer _column = null!;
    private PanelContainer _panel = null!;
    private PanelContainer _board = null!;
    private Label _title = null!;
    private Label _scoreAk = null!, _scoreBoz = null!, _timer = null!, _info = null!;
    private Label _announce = null!;
    private HBoxContainer _pointsRow = null!;
    /// <summary>
    /// _age is the seconds since the last SetState and is subtracted from the state's second
    /// counts; _announceLeft and _boardAuto are countdowns in seconds that _Process decrements.
    /// </summary>
    private double _age, _announceLeft, _announceTotal, _boardAuto;
    private bool _boardHeld;
    private Label _boardTitle = null!, _boardScore = null!;
    private GridContainer _boardGrid = null!;
    /// <summary>
    /// Pool of zone views that only grows; views beyond the current point count are hidden rather
    /// than freed.
    /// </summary>
    private readonly List<PointView> _points = [];

    private sealed class PointView
    {
        public required VBoxContainer Root;
        public required Label Name;
        public required Label Counts;
        public required Control Bar;
        /// <summary>
        /// Latest zone data, read by the bar's Draw callback at paint time.
        /// </summary>
        public WarPointInfo Info;
    }

    public override void _Ready()
    {
        Layer = 1;
        _root = new Control { Theme = Ui.Theme, MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        _markers = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _markers.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // DrawMarkers runs whenever a redraw is queued on this control, which _Process does every
        // frame.
        _markers.Draw += DrawMarkers;
        _root.AddChild(_markers);

        BuildPanel();
        BuildAnnounce();
        BuildScoreboard();
    }

    private void BuildPanel()
    {
        _column = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _column.AddThemeConstantOverride("separation", 4);
        _root.AddChild(_column);
        _column.GrowHorizontal = Control.GrowDirection.Both;
        // Grow direction is set before the CenterTop preset, so the column stays horizontally
        // centred 10 px below the top edge as its content width changes.
        _column.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop, Control.LayoutPresetMode.Minsize, 10);

        // Holds only the live-war part and is visible only in the Active phase; _info sits outside
        // it, so the column can still show next-war or buff lines on their own.
        _panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _panel.AddThemeStyleboxOverride("panel", Ui.HudPanel(14, 8));
        _column.AddChild(_panel);
        var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", 4);
        _panel.AddChild(box);

        _title = Ui.Label("", 13, Ui.Accent);
        _title.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(_title);

        var score = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        score.AddThemeConstantOverride("separation", 14);
        box.AddChild(score);
        score.AddChild(Ui.Label(Texts.SideName(Side.AkBoylar), 14, AkColor));
        _scoreAk = Ui.Title("0", 26, AkColor);
        score.AddChild(_scoreAk);
        _timer = Ui.Title("00:00", 22, new Color("f2e6c0"));
        _timer.CustomMinimumSize = new Vector2(86, 0);
        _timer.HorizontalAlignment = HorizontalAlignment.Center;
        score.AddChild(_timer);
        _scoreBoz = Ui.Title("0", 26, BozkurtColor);
        score.AddChild(_scoreBoz);
        score.AddChild(Ui.Label(Texts.SideName(Side.BozkurtBoylari), 14, BozkurtColor));
        // The side names and the larger title-font numbers differ in height, so every label is
        // centred vertically within the row.
        foreach (var child in score.GetChildren())
        {
            if (child is Label l) l.VerticalAlignment = VerticalAlignment.Center;
        }

        _pointsRow = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        _pointsRow.AddThemeConstantOverride("separation", 14);
        box.AddChild(_pointsRow);

        _info = Ui.Label("", 14, new Color("f2e6c0"));
        _info.HorizontalAlignment = HorizontalAlignment.Center;
        _info.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        _info.AddThemeConstantOverride("outline_size", 5);
        _column.AddChild(_info);
    }

    /// <summary>Bölge ilerleme çubuğu: ortadan ilerleme kadar (Ak sağa, Bozkurt sola).</summary>
    private PointView MakePoint()
    {
        var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 1);
        var name = Ui.Label("", 13);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(name);
        var bar = new Control
        {
            CustomMinimumSize = new Vector2(128, 10),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        col.AddChild(bar);
        var counts = Ui.Label("", 11, Ui.Muted);
        counts.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(counts);
        var view = new PointView { Root = col, Name = name, Counts = counts, Bar = bar };
        // The lambda reads view.Info at draw time rather than capturing a value, so later SetState
        // assignments show up on the next redraw.
        bar.Draw += () => DrawPointBar(bar, view.Info);
        _pointsRow.AddChild(col);
        return view;
    }

    private static void DrawPointBar(Control c, WarPointInfo p)
    {
        var rect = new Rect2(Vector2.Zero, c.Size);
        c.DrawRect(rect, new Color(0.05f, 0.05f, 0.05f, 0.85f));
        // Fill starts at the middle: with width 128, Progress 0.5 fills x 64–96 in Ak colour, and
        // Progress -0.25 fills x 48–64 in Bozkurt colour.
        float mid = rect.Size.X / 2f;
        float prog = Mathf.Clamp(p.Progress, -1f, 1f);
        // Progress values within 0.001 of zero draw no fill at all.
        if (Mathf.Abs(prog) > 0.001f)
        {
            float fill = Mathf.Abs(prog) * mid;
            float left = prog > 0 ? mid : mid - fill;
            c.DrawRect(new Rect2(left, 1, fill, rect.Size.Y - 2), prog > 0 ? AkColor : BozkurtColor);
        }
        c.DrawLine(new Vector2(mid, -1), new Vector2(mid, rect.Size.Y + 1), new Color(1, 1, 1, 0.7f), 1f);
        // Outline in the owner's colour, 1 px when unowned and 2 px when a side holds the zone.
        c.DrawRect(rect, SideColor(p.Owner), false, p.Owner == Side.None ? 1f : 2f);
    }

    private void BuildAnnounce()
    {
        _announce = Ui.Label("", 34, new Color("ffe9a8"));
        if (Ui.TitleFont != null) _announce.AddThemeFontOverride("font", Ui.TitleFont);
        _announce.HorizontalAlignment = HorizontalAlignment.Center;
        _announce.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _announce.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
        _announce.AddThemeConstantOverride("outline_size", 9);
        _announce.MouseFilter = Control.MouseFilterEnum.Ignore;
        _announce.Visible = false;
        _root.AddChild(_announce);
        // Horizontal anchors give the label 70% of screen width to wrap in; top and bottom anchors
        // are both 0.30, placing it at 30% of screen height.
        _announce.AnchorLeft = 0.15f;
        _announce.AnchorRight = 0.85f;
        _announce.AnchorTop = _announce.AnchorBottom = 0.30f;
    }

    private void BuildScoreboard()
    {
        _board = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(720, 0) };
        _root.AddChild(_board);
        var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", 8);
        _board.AddChild(box);

        var head = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddChild(head);
        _boardTitle = Ui.Title(BoyWarTexts.ScoreboardTitle, 22);
        _boardTitle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(_boardTitle);
        _boardScore = Ui.Label("", 16);
        _boardScore.VerticalAlignment = VerticalAlignment.Center;
        head.AddChild(_boardScore);

        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0, 360),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        box.AddChild(scroll);
        // Each player row below adds eight cells (name, side, class and five numbers), so
        // ScoreColumns needs that many headers for rows to line up.
        _boardGrid = new GridContainer
        {
            Columns = BoyWarTexts.ScoreColumns.Length,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _boardGrid.AddThemeConstantOverride("h_separation", 18);
        _boardGrid.AddThemeConstantOverride("v_separation", 3);
        scroll.AddChild(_boardGrid);

        box.AddChild(Ui.Label("P basılı tut: skor tablosu", 12, Ui.Muted));

        // Growing both ways around the Center preset keeps the board centred as its content
        // resizes.
        _board.GrowHorizontal = Control.GrowDirection.Both;
        _board.GrowVertical = Control.GrowDirection.Both;
        _board.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    public void SetState(WarState s)
    {
        State = s;
        // The new state carries fresh second counts, so local elapsed time restarts from zero.
        _age = 0;
        // Null points are treated as an empty array, which hides every pooled view.
        var pts = s.Points ?? [];
        while (_points.Count < pts.Length) _points.Add(MakePoint());
        for (int i = 0; i < _points.Count; i++)
        {
            var pv = _points[i];
            // Extra pooled views are hidden when the new state has fewer zones than before.
            pv.Root.Visible = i < pts.Length;
            if (i >= pts.Length) continue;
            var p = pts[i];
            pv.Info = p;
            pv.Name.Text = p.Name;
            pv.Name.AddThemeColorOverride("font_color", SideColor(p.Owner));
            pv.Name.TooltipText = p.Owner == Side.None ? "Tarafsız" : Texts.SideName(p.Owner);
            pv.Counts.Text = $"Ak {p.AkCount} · {p.BozkurtCount} Bozkurt";
            // Info changed, so the bar must be repainted; Draw fires only on request.
            pv.Bar.QueueRedraw();
        }
        _scoreAk.Text = s.ScoreAk.ToString();
        _scoreBoz.Text = s.ScoreBozkurt.ToString();
    }

    /// <summary>
    /// Restarts the announcement with full opacity; _Process keeps it opaque until its final
    /// second, then fades it out.
    /// </summary>
    public void Announce(string text, Color color, double seconds = 5)
    {
        _announce.Text = text;
        _announce.AddThemeColorOverride("font_color", color);
        _announce.Visible = true;
        _announce.Modulate = Colors.White;
        _announceLeft = _announceTotal = seconds;
    }

    public void ShowScoreboard(WarScoreboard sb, double autoSeconds = 0)
    {
        // Children are detached before QueueFree so the old cells no longer occupy grid slots
        // while the new ones are added in the same frame.
        foreach (var child in _boardGrid.GetChildren())
        {
            _boardGrid.RemoveChild(child);
            child.QueueFree();
        }
        _boardTitle.Text = sb.Final ? "Skor tablosu — " + BoyWarTexts.Winner(sb.Winner) : BoyWarTexts.ScoreboardTitle;
        _boardTitle.AddThemeColorOverride("font_color", sb.Final ? SideColor(sb.Winner) : Ui.Accent);
        _boardScore.Text = $"Ak {sb.ScoreAk} — {sb.ScoreBozkurt} Bozkurt";
        foreach (var h in BoyWarTexts.ScoreColumns) _boardGrid.AddChild(Ui.Label(h, 13, Ui.Accent));
        var rows = sb.Rows ?? [];
        // With no rows, the message takes the first cell and empty Controls pad the rest, so the
        // grid row stays complete.
        if (rows.Length == 0)
        {
            _boardGrid.AddChild(Ui.Label(BoyWarTexts.ScoreboardEmpty, 13, Ui.Muted));
            for (int i = 1; i < BoyWarTexts.ScoreColumns.Length; i++) _boardGrid.AddChild(new Control());
        }
        foreach (var r in rows)
        {
            var mine = SocialUi.NameEquals(r.Name, MyName);
            var tint = mine ? new Color("ffe9a8") : Ui.TextColor;
            _boardGrid.AddChild(Ui.Label(r.Name, 14, tint));
            _boardGrid.AddChild(Ui.Label(BoyWarTexts.ShortSide(r.Side), 14, SideColor(r.Side)));
            _boardGrid.AddChild(Ui.Label(Texts.ClassName(r.Class), 14, Ui.Muted));
            foreach (int v in new[] { r.Kills, r.Deaths, r.Captures, r.Score, r.San })
            {
                var l = Ui.Label(v.ToString(), 14, tint);
                l.HorizontalAlignment = HorizontalAlignment.Right;
                _boardGrid.AddChild(l);
            }
        }
        // An autoSeconds of 0 leaves any running auto-show countdown untouched, while a positive
        // value replaces it.
        if (autoSeconds > 0) _boardAuto = autoSeconds;
        _board.Visible = _boardHeld || _boardAuto > 0;
    }

    /// <summary>
    /// Releasing the key hides the board only when no auto-show time remains; otherwise _Process
    /// hides it once that countdown ends.
    /// </summary>
    public void SetScoreboardHeld(bool held)
    {
        _boardHeld = held;
        if (held) _board.Visible = true;
        else if (_boardAuto <= 0) _board.Visible = false;
    }

    public override void _Process(double delta)
    {
        _age += delta;
        UpdateTop();

        if (_announceLeft > 0)
        {
            _announceLeft -= delta;
            // Alpha is the remaining time clamped to 0–1: a 5 s announcement stays opaque until 1
            // s is left, and at 0.4 s left it is 40% visible.
            float alpha = Mathf.Clamp((float)_announceLeft, 0f, 1f);
            _announce.Modulate = new Color(1, 1, 1, alpha);
            if (_announceLeft <= 0) _announce.Visible = false;
        }

        if (_boardAuto > 0)
        {
            _boardAuto -= delta;
            // An expiring auto timer does not close the board while the key is still held.
            if (_boardAuto <= 0 && !_boardHeld) _board.Visible = false;
        }

        // The camera and player move every frame, so marker positions must be recomputed every
        // frame.
        _markers.QueueRedraw();
    }

    /// <summary>Üst çubuk: savaş sayaç/skor ya da savaşın dışında bir sonraki savaşa sayaç.</summary>
    private void UpdateTop()
    {
        if (State is null) { _column.Visible = false; return; }
        bool live = State.Phase == WarPhase.Active;
        _panel.Visible = live;
        var lines = new List<string>();
        if (live)
        {
            // Example: SecondsLeft 120 and 3.5 s since the last update gives a clock of 116.5 s.
            _timer.Text = BoyWarTexts.Clock(State.SecondsLeft - _age);
            string title = string.IsNullOrEmpty(State.RegionName) ? BoyWarTexts.WarTitle : "Sınır Savaşı — " + State.RegionName;
            var pos = PlayerPosition?.Invoke();
            // Distance is measured to the region edge on X/Z: with centre (0,0), radius 50 and the
            // player at X 80, the title shows 30 m; at or inside the edge, or within 1 m outside
            // it, no suffix is added.
            if (pos is { } pp && State.RegionRadius > 0)
            {
                float d = new Vector2(pp.X - State.RegionCenter.X, pp.Z - State.RegionCenter.Z).Length() - State.RegionRadius;
                if (d > 1f) title += $" · bölgeye {d:0} m";
            }
            _title.Text = title;
        }
        else if (State.SecondsLeft >= 0)
        {
            lines.Add(BoyWarTexts.NextWar(State.SecondsLeft - _age));
        }

        // The buff line is shown in any phase while its local countdown is positive.
        double buffLeft = State.BuffSecondsLeft - _age;
        if (State.BuffSide != Side.None && buffLeft > 0) lines.Add(BoyWarTexts.Buff(State.BuffSide, buffLeft));
        _info.Text = string.Join("\n", lines);
        _info.Visible = lines.Count > 0;
        // The buff tint applies only when the buff is the sole line; otherwise the shared label
        // keeps the default colour.
        if (State.BuffSide != Side.None && buffLeft > 0 && lines.Count == 1)
            _info.AddThemeColorOverride("font_color", SideColor(State.BuffSide).Lightened(0.3f));
        else
            _info.AddThemeColorOverride("font_color", new Color("f2e6c0"));
        // The column hides entirely when there is neither a live war nor any info line, which also
        // makes TopHeight 0.
        _column.Visible = live || lines.Count > 0;
    }

    /// <summary>
    /// Bölge işaretçileri: bayrağın ekrandaki yeri; ekran dışındaysa (ya da kameranın arkasındaysa)
    /// ekran kenarına sabitlenir ve yönünü gösteren bir ok çizilir. Altında ad ve oyuncuya uzaklık.
    /// </summary>
    private void DrawMarkers()
    {
        // Markers are drawn only during an active war with at least one zone.
        if (State is not { Phase: WarPhase.Active, Points.Length: > 0 }) return;
        var cam = _markers.GetViewport()?.GetCamera3D();
        if (cam is null) return;

        const float margin = 34f;
        var font = Ui.BoldFont ?? ThemeDB.FallbackFont;
        Vector2 size = _markers.Size;
        Vector2 center = size / 2f;
        var playerPos = PlayerPosition?.Invoke();

        foreach (var p in State.Points)
        {
            // Markers point 2.5 units above the zone centre rather than at ground level.
            var world = new Vector3(p.Center.X, p.Center.Y + 2.5f, p.Center.Z);
            bool behind = cam.IsPositionBehind(world);
            Vector2 screen = cam.UnprojectPosition(world);
            // A projection of a point behind the camera is unreliable, so it is mirrored through
            // the screen centre and scaled far out, which forces the edge-clamping path below.
            if (behind) screen = center - (screen - center) * 1000f;
            // A point within 34 px of any edge counts as off-screen so the marker never touches
            // the border.
            bool onScreen = !behind && screen.X >= margin && screen.X <= size.X - margin
                            && screen.Y >= margin && screen.Y <= size.Y - margin;
            Vector2 dir = screen - center;
            if (!onScreen)
            {
                // A direction of almost zero length would give no usable scale, so it defaults to
                // pointing down.
                if (dir.LengthSquared() < 1f) dir = Vector2.Down;
                // Scales dir to whichever edge it hits first: on 1280×720 with dir (1000,100), sx
                // 0.606 beats sy 3.26, placing the marker at (1246, 420.6) on the right margin.
                float sx = Mathf.Abs(dir.X) > 0.001f ? (center.X - margin) / Mathf.Abs(dir.X) : float.MaxValue;
                float sy = Mathf.Abs(dir.Y) > 0.001f ? (center.Y - margin) / Mathf.Abs(dir.Y) : float.MaxValue;
                screen = center + dir * Mathf.Min(sx, sy);
            }

            var color = SideColor(p.Owner);
            _markers.DrawCircle(screen, 11f, new Color(0, 0, 0, 0.6f));
            _markers.DrawArc(screen, 10f, 0f, Mathf.Tau, 24, color, 3f, true);
            // Inner arc starts at the top and sweeps a fraction of a full turn equal to the
            // clamped absolute progress, in the leading side's colour.
            if (Mathf.Abs(p.Progress) > 0.01f)
            {
                float start = -Mathf.Pi / 2f;
                _markers.DrawArc(screen, 6f, start, start + Mathf.Tau * Mathf.Clamp(Mathf.Abs(p.Progress), 0f, 1f), 20,
                    p.Progress > 0 ? AkColor : BozkurtColor, 3f, true);
            }
            if (!onScreen)
            {
                // Arrow triangle: tip 20 px out along the direction, base 12 px out with a
                // half-width of 7 px.
                Vector2 n = dir.Normalized();
                Vector2 tip = screen + n * 20f;
                Vector2 side = new Vector2(-n.Y, n.X) * 7f;
                _markers.DrawColoredPolygon([tip, screen + n * 12f + side, screen + n * 12f - side], color);
            }

            string label = p.Name;
            if (playerPos is { } pp)
            {
                // Player distance is horizontal (X/Z) to the zone centre, unlike the title's
                // distance to the region edge.
                float d = new Vector2(pp.X - p.Center.X, pp.Z - p.Center.Z).Length();
                label += $"  {d:0} m";
            }
            // The 160 px label box starts 80 px left so it is centred; it sits above the marker
            // unless the marker is pinned to the upper half, where it goes below to stay on
            // screen.
            var at = screen + new Vector2(-80f, onScreen || screen.Y > center.Y ? -18f : 30f);
            // Outline is drawn first so the coloured text is painted over it.
            _markers.DrawStringOutline(font, at, label, HorizontalAlignment.Center, 160f, 13, 4, new Color(0, 0, 0, 0.85f));
            _markers.DrawString(font, at, label, HorizontalAlignment.Center, 160f, 13, color);
        }
    }
}
