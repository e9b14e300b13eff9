/*
 * Draws and runs a cast progress bar for the Godot HUD. Start turns on per-frame processing, and
 * the bar fills by elapsed over total time while a cast runs. Finish and Fail stop the cast but
 * keep the bar on screen for a short timer, after which _Process hides it and turns processing
 * off; Cancel hides it at once. _Draw reads the shared progress and fill colour on each redraw.
 */
using Godot;

namespace Evvelia.Client;

/// <summary>
/// HUD cast bar: the filling bar, the label (spell name or failure text), and the
/// remaining time on the right.
/// </summary>
public partial class CastBarView : Control
{
    /// <summary>
    /// Fail applies FailFill, and the fill style box starts as NormalFill.
    /// </summary>
    public static readonly Color NormalFill = new("d8a84a");
    public static readonly Color GatherFill = new("5fb85a");
    public static readonly Color KickableFill = new("9a6ad8");
    public static readonly Color FailFill = new("c0392b");

    private readonly Label _name;
    private readonly Label _time;
    private readonly StyleBox _bg = HudStyle.BarBackground();
    /// <summary>
    /// This one style box has its BgColor changed by Start and Fail, so a colour stays until the
    /// next such call.
    /// </summary>
    private readonly StyleBoxFlat _fill = HudStyle.BarFill(NormalFill);

    private double _total;
    private double _elapsed;
    /// <summary>
    /// Seconds left before hiding once no cast runs; zero means no hide is pending.
    /// </summary>
    private double _hideIn;
    private bool _casting;
    private float _progress;
    /// <summary>
    /// Caches the last shown remaining time in tenths, so the label text is only rewritten when it
    /// changes; -1 forces the first write.
    /// </summary>
    private int _shownTenth = -1;

    public bool Casting => _casting;
    public float Progress => _progress;

    public CastBarView(float width, float height, int fontSize = 13)
    {
        CustomMinimumSize = new Vector2(width, height);
        MouseFilter = MouseFilterEnum.Ignore;

        _name = HudStyle.Text("", fontSize, Ui.TextColor);
        _name.VerticalAlignment = VerticalAlignment.Center;
        _name.SetAnchorsPreset(LayoutPreset.FullRect);
        _name.OffsetLeft = 6;
        _name.ClipText = true;
        // Leaves room on the right for the time label.
        _name.OffsetRight = -40;
        AddChild(_name);

        _time = HudStyle.Bold("", fontSize - 1, HudStyle.GoldBright);
        _time.HorizontalAlignment = HorizontalAlignment.Right;
        _time.VerticalAlignment = VerticalAlignment.Center;
        _time.SetAnchorsPreset(LayoutPreset.FullRect);
        _time.OffsetRight = -6;
        AddChild(_time);

        Visible = false;
        // Stays hidden and idle until Start or Fail.
        SetProcess(false);
    }

    public CastBarView() : this(300f, 20f) { }

    /// <summary>Cast started. `elapsed` starts in — the late-join mid-cast case.</summary>
    public void Start(string label, float total, Color fill, double elapsed = 0)
    {
        _casting = true;
        // The floor keeps the division in _Process away from zero; a total of 0 becomes a 0.05
        // second bar.
        _total = System.Math.Max(0.05, total);
        // If elapsed already reaches total, the bar is full on the first frame but still counts as
        // casting until Finish, Fail or Cancel.
        _elapsed = elapsed;
        _hideIn = 0;
        _fill.BgColor = fill;
        _name.Text = label;
        _shownTenth = -1;
        Visible = true;
        SetProcess(true);
        QueueRedraw();
    }

    /// <summary>Completed — a brief full bar, then gone.</summary>
    public void Finish()
    {
        // Without a running cast this does nothing, so a late Finish after Fail keeps the red
        // failure text.
        if (!_casting) return;
        _casting = false;
        _progress = 1f;
        _time.Text = "";
        _hideIn = 0.25;
        QueueRedraw();
    }

    /// <summary>Failed — briefly red with the given text, then gone.</summary>
    public void Fail(string text)
    {
        _casting = false;
        _progress = 1f;
        _fill.BgColor = FailFill;
        _name.Text = text;
        _time.Text = "";
        _hideIn = 1.2;
        // Shows the bar itself, so it works even when no cast was showing.
        Visible = true;
        SetProcess(true);
        QueueRedraw();
    }

    /// <summary>Cancelled — gone at once, no comment.</summary>
    public void Cancel()
    {
        _casting = false;
        _hideIn = 0;
        Visible = false;
        SetProcess(false);
    }

    public override void _Process(double delta)
    {
        if (_casting)
        {
            _elapsed += delta;
            _progress = (float)System.Math.Min(1, _elapsed / _total);
            float left = (float)System.Math.Max(0, _total - _elapsed);
            // With 2.34 s left, this gives ceil(23.4) = 24, so the text changes about ten times a
            // second.
            int tenth = (int)System.MathF.Ceiling(left * 10);
            if (tenth != _shownTenth)
            {
                _shownTenth = tenth;
                _time.Text = NumText.Tenth(left);
            }
            QueueRedraw();
        }
        else if (_hideIn > 0 && (_hideIn -= delta) <= 0)
        {
            // The condition above counts _hideIn down; Finish's 0.25 hides the bar after about a
            // quarter second of frames.
            Visible = false;
            SetProcess(false);
        }
    }

    public override void _Draw()
    {
        var full = new Rect2(Vector2.Zero, Size);
        DrawStyleBox(_bg, full);
        // The fill sits 1 px inside the border.
        var inner = full.Grow(-1f);
        if (_progress > 0.001f)
        {
            // A width of at least 3 px keeps a small nonzero progress visible.
            var fillRect = new Rect2(inner.Position, new Vector2(Mathf.Max(3f, inner.Size.X * _progress), inner.Size.Y));
            DrawStyleBox(_fill, fillRect);
            // A fine-grain sheen over the fill.
            var sheen = HudStyle.BarSheen;
            if (sheen != null)
                DrawTextureRect(sheen, fillRect, false);
            // A top gloss — a thin bright band just under the top edge.
            DrawRect(new Rect2(fillRect.Position + new Vector2(1, 1),
                new Vector2(fillRect.Size.X - 2, Mathf.Max(1f, fillRect.Size.Y * 0.3f))),
                new Color(1f, 1f, 1f, 0.18f));
            // The leading edge — a bright tick, so the fill reads as motion.
            if (_casting)
                DrawLine(new Vector2(fillRect.End.X, fillRect.Position.Y),
                    new Vector2(fillRect.End.X, fillRect.End.Y), HudStyle.GoldBright, 2f);
        }
        // The border is drawn last, so it sits over the fill.
        DrawRect(full, HudStyle.Bronze, filled: false, width: 1f);
    }
}
