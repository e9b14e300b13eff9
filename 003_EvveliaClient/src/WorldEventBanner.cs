/*
 * Shows a top-centred panel for the world event in the furthest phase, driven by server states
 * pushed through SetState and redrawn every frame. SetState keeps each event's latest state
 * together with the local time it arrived, and tracks the largest seconds-left seen for each event
 * and phase; an Idle state removes both. _Process picks one event, counts its timer down locally
 * from the arrival time, fills in the texts, bar and pips, and then centres the panel. _Ready must
 * run first, because _Process and the size properties use the panel it builds.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Dünya olayının dikey şeridi — tüm sunucu aynı yere bakarken. Üç parça:
/// ne var (olayın adı ve simgesi), ne durumda (dalga, süre, sefere katkın),
/// nereye (uyarı sırasında bölgeler). Kimlik olay kataloğundan gelir; yeni
/// olay geldiğinde burada yalnız simge ve ad eşlemesi bilinmeli, geri kalanı hazır.
/// </summary>
public partial class WorldEventBanner : CanvasLayer
{
    /// <summary>
    /// Vertical pixel offset that is reapplied every frame when the panel is positioned.
    /// </summary>
    public float Top { get; set; } = HudStyle.Px(96);

    private PanelContainer _panel = null!;
    private Label _title = null!, _clock = null!, _line = null!, _wave = null!;
    private TextureRect _icon = null!;
    private ProgressBar _time = null!;
    private HBoxContainer _pips = null!;
    /// <summary>
    /// At is the value of _now when the state arrived, so the time left is SecondsLeft minus the
    /// time elapsed since then.
    /// </summary>
    private readonly Dictionary<string, (WorldEventState S, double At)> _states = new();
    /// <summary>
    /// Keyed "eventId/Phase"; it holds the largest SecondsLeft seen, which becomes the progress
    /// bar's maximum.
    /// </summary>
    private readonly Dictionary<string, float> _totals = new();
    /// <summary>
    /// Sum of frame deltas; it is only ever used as a difference against At.
    /// </summary>
    private double _now;
    /// <summary>
    /// The "waves/wave" pair the pips were last built for, so the dots are not recreated every
    /// frame.
    /// </summary>
    private string _pipKey = "";

    /// <summary>
    /// The property pattern yields false while _panel is still null before _Ready.
    /// </summary>
    public bool Showing => _panel is { Visible: true };
    /// <summary>Üst şeridin alt kenarı — altına yerleşen öğeler buna göre kayar.</summary>
    public float Bottom => _panel.Position.Y + _panel.Size.Y;
    public float Height => _panel.Size.Y;
    /// <summary>
    /// A hidden panel never counts as overlapping, even if its last rectangle would intersect.
    /// </summary>
    public bool Overlaps(Rect2 r)
        => Showing && new Rect2(_panel.Position, _panel.Size).Intersects(r);

    public override void _Ready()
    {
        Layer = 1;
        // Stays hidden until _Process finds a state; Ignore lets clicks pass through to what is
        // underneath.
        _panel = new PanelContainer { Name = "DunyaOlayi", Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(HudStyle.Px(440), 0) };
        _panel.AddThemeStyleboxOverride("panel", HudStyle.Flat(
            new Color(0.07f, 0.085f, 0.12f, 0.90f), new Color("7fa6d8"), 1, 6, 12, 6));
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 10);
        _icon = UlakIcons.Rect("", HudStyle.Px(44));
        row.AddChild(_icon);
        var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        col.AddThemeConstantOverride("separation", 3);
        var head = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _title = HudStyle.Bold("", 15, new Color("cfe6ff"), 4);
        _title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(_title);
        _clock = HudStyle.Bold("", 17, HudStyle.GoldBright, 4);
        _clock.Name = "Sayac";
        head.AddChild(_clock);
        col.AddChild(head);
        var bar = new Control { CustomMinimumSize = new Vector2(0, HudStyle.Px(8)), MouseFilter = Control.MouseFilterEnum.Ignore };
        _time = new ProgressBar { MinValue = 0, MaxValue = 1, ShowPercentage = false,
            MouseFilter = Control.MouseFilterEnum.Ignore, Name = "Sure" };
        _time.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _time.AddThemeStyleboxOverride("background", HudStyle.BarBackground());
        _time.AddThemeStyleboxOverride("fill", HudStyle.BarFill(new Color("6aa8e8")));
        bar.AddChild(_time);
        col.AddChild(bar);
        var foot = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        foot.AddThemeConstantOverride("separation", 8);
        _wave = HudStyle.Bold("", 12, HudStyle.TextLight, 0);
        _wave.Name = "DalgaSayaci";
        foot.AddChild(_wave);
        _pips = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _pips.AddThemeConstantOverride("separation", 4);
        foot.AddChild(_pips);
        _line = HudStyle.Text("", 12, HudStyle.TextLight);
        _line.HorizontalAlignment = HorizontalAlignment.Right;
        _line.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        foot.AddChild(_line);
        col.AddChild(foot);
        row.AddChild(col);
        _panel.AddChild(row);
        AddChild(_panel);
    }

    public void SetState(WorldEventState s)
    {
        if (s.Phase == WorldEventPhase.Idle)
        {
            _states.Remove(s.EventId);
            // ToList copies the keys because removing entries while enumerating the dictionary
            // throws; the trailing "/" stops id "a" from also clearing "ab/..." totals.
            foreach (var key in _totals.Keys.Where(x => x.StartsWith(s.EventId + "/")).ToList())
                _totals.Remove(key);
            return;
        }
        _states[s.EventId] = (s, _now);
        // Dönem boyunca görülen en büyük süre — sayı aşağı indi diye
        // şeridin ölçeği küçülmesin.
        var k = $"{s.EventId}/{s.Phase}";
        // Example: Warning states arrive with 300 and then 240, so the total stays 300 and the bar
        // reads 240/300.
        if (!_totals.TryGetValue(k, out var prev) || s.SecondsLeft > prev)
            _totals[k] = s.SecondsLeft;
    }

    /// <summary>Şu an gösterilen olay (en ileri dönemdeki).</summary>
    public WorldEventState Current
        => _states.Values.OrderByDescending(x => x.S.Phase).Select(x => x.S).FirstOrDefault();

    /// <summary>
    /// Every id other than the one listed falls back to the same default icon.
    /// </summary>
    private static string IconId(string eventId) => eventId switch
    {
        "gok_kartal_gocu" => "kartal_gocunu_karsilayan",
        _ => "kara_kisi_savan",
    };

    public override void _Process(double delta)
    {
        _now += delta;
        // Sorting on the Phase enum picks its highest value; with no states, the default tuple has
        // a null S.
        var shown = _states.Values.OrderByDescending(x => x.S.Phase).FirstOrDefault();
        if (shown.S == null) { _panel.Visible = false; return; }
        var w = shown.S;
        var warn = w.Phase == WorldEventPhase.Warning;
        // Example: 90 seconds arrives at _now 10, and at _now 40 left is 60; it is clamped to 0 if
        // the next update is late.
        var left = System.Math.Max(0, w.SecondsLeft - (_now - shown.At));
        _icon.Texture = Icons.Achievement(IconId(w.EventId));
        _title.Text = warn ? $"{w.Name} yaklaşıyor" : w.Name;
        // With left = 125.7, the integer cast gives 125, which is shown as "2:05".
        _clock.Text = $"{(int)left / 60}:{(int)left % 60:00}";
        _clock.Modulate = !warn && left < 60 ? new Color("ff9a7a") : Colors.White;
        // With no recorded total, the current left is used; the Max with 1 keeps a zero total from
        // giving the bar a zero range.
        var total = _totals.GetValueOrDefault($"{w.EventId}/{w.Phase}", (float)left);
        _time.MaxValue = System.Math.Max(1, total);
        _time.Value = left;
        _wave.Text = warn ? "" : $"Dalga {w.Wave}/{w.Waves}";
        // During Warning, passing 0 waves clears all pips.
        RebuildPips(warn ? 0 : w.Waves, w.Wave);
        _line.Text = warn
            ? string.Join(", ", w.Sites)
            : $"{ (w.Boss == (byte)WorldEventBossState.Fighting ? "Patron sahada · " : w.Boss == (byte)WorldEventBossState.Downed ? "Patron yenildi · " : "") }Katkın: {w.Contribution}";
        _panel.Visible = true;
        var vw = GetViewport().GetVisibleRect().Size;
        // ResetSize shrinks the panel to its content before centring; for example, a 1920-wide
        // view and a 440 panel give x = 740.
        _panel.ResetSize();
        _panel.Position = new Vector2((vw.X - _panel.Size.X) / 2f, Top);
    }

    private void RebuildPips(int waves, int wave)
    {
        var key = $"{waves}/{wave}";
        if (key == _pipKey) return;
        _pipKey = key;
        // QueueFree removes the old dots at the end of the frame, while the new ones are added
        // immediately.
        foreach (Node c in _pips.GetChildren(false)) c.QueueFree();
        for (int i = 1; i <= waves; i++)
        {
            // For wave 2 of 5, the first two dots are filled and the other three are dark.
            bool done = i <= wave;
            var dot = new Panel { CustomMinimumSize = new Vector2(HudStyle.Px(12), HudStyle.Px(12)),
                MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            dot.AddThemeStyleboxOverride("panel", HudStyle.Flat(done ? new Color("6aa8e8") : new Color(.1f, .1f, .13f), done ? new Color("cfe6ff") : HudStyle.Gold, 1, 6, 0, 0));
            _pips.AddChild(dot);
        }
    }
}
