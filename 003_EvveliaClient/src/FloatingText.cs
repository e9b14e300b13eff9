using System;
using System.Collections.Generic;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// A "+12" style number that floats up off something, carries its own colour, and fades.
/// The combat reads whose work is whose at a glance.
/// </summary>
public partial class FloatingText : Label3D
{
    public static int ActiveCount => Active.Count;

    /// <summary>
    ///     How much the worst-overlapping pair of on-screen numbers intersect, as the
    ///     intersection's share of the smaller one's area. 0 when they're apart. Each one's
    ///     world position is projected and its box sized from its text, pixel size and scale.
    /// </summary>
    public static float WorstOverlap(Viewport vp)
    {
        var cam = vp.GetCamera3D();
        if (cam is null) return 0;
        var rects = new List<Rect2>();
        foreach (var t in Active)
        {
            // Numbers younger than 0.1 s are skipped because they are still popping in from their
            // spawn size.
            if (!GodotObject.IsInstanceValid(t) || t._age < 0.1) continue;
            if (cam.IsPositionBehind(t.GlobalPosition)) continue;
            var center = cam.UnprojectPosition(t.GlobalPosition);
            var ppm = WorldText.PixelsPerMeter(vp, t.GlobalPosition, out _);
            var size = t._textSize * t.PixelSize * ppm * t.Scale.X;
            rects.Add(new Rect2(center - size / 2, size));
        }
        // Worst pair overall: that's what reads as illegible.
        var worst = 0f;
        for (var i = 0; i < rects.Count; i++)
            for (var j = i + 1; j < rects.Count; j++)
            {
                var inter = rects[i].Intersection(rects[j]);
                var smaller = Mathf.Min(rects[i].Area, rects[j].Area);
                // A zero-area box, for example empty text, is left out instead of dividing by
                // zero.
                if (smaller > 0) worst = Mathf.Max(worst, inter.Area / smaller);
            }
        return worst;
    }
    /// <summary>
    /// Default lifetime in seconds, for the colour overload and any kind without its own style.
    /// </summary>
    public const double Life = 1.3;

    static readonly List<FloatingText> Active = new();
    // Scratch for Resolve, kept between calls so it doesn't allocate every frame.
    static Rect2[] _rects = new Rect2[16];
    static float[] _ppms = new float[16];
    static float[] _xs = new float[16];
    static int[] _order = new int[16];
    double _age;
    double _life = Life;
    Vector3 _start;
    Vector3 _side;
    float _rise;
    float _arc;
    float _pop;
    float _baseHeight;
    float _minPx;
    float _maxPx;
    Color _ink;

    /// <summary>
    /// Alternates left and right across numbers, so a burst of them fans out instead
    /// of stacking into one smear of gold.
    /// </summary>
    static int _flip;

    /// <summary>
    ///     How far this number has been shoved up from where it started, following
    ///     <see cref="_pushWant"/>. World units.
    /// </summary>
    float _push;

    /// <summary>
    ///     How far to get out of the way of a number it overlaps. World units.
    ///     Raised by <see cref="Resolve"/> while it overlaps another, up to 3.
    /// </summary>
    float _pushWant;

    /// <summary>The frame <see cref="Resolve"/> last ran on, so it runs once per frame.</summary>
    static ulong _resolvedFrame;
    Vector2 _textSize;

    /// <summary>
    /// Floats up and fades, then frees itself.
    /// </summary>
    public static FloatingText Spawn(Node parent, Vector3 worldPos, string text, FloatKind kind, float scale = 1f)
    {
        var styleOf = StyleOf(kind);
        return Make(parent, worldPos, text,
            styleOf.Color, styleOf.Ink,
            (int)(styleOf.Size * scale),
            styleOf.Rise,
            styleOf.Arc,
            styleOf.Pop,
            styleOf.Life,
            styleOf.MinPx * scale,
            styleOf.MaxPx * scale);
    }

    static Style StyleOf(FloatKind k) => k switch
    {
        FloatKind.Damage => new Style(new Color("fff6e4"), new Color(0.10f, 0.07f, 0.04f, 0.92f), 44, 1.25f, 0.55f, 1.35f, 1.15, 17, 30),
        FloatKind.DamageTaken => new Style(new Color("ff7a4a"), new Color(0.18f, 0.03f, 0.00f, 0.92f), 44, 1.10f, 0.45f, 1.30f, 1.20, 17, 30),
        FloatKind.Crit => new Style(new Color("ffc23a"), new Color(0.32f, 0.08f, 0.00f, 0.95f), 66, 1.55f, 0.70f, 1.90f, 1.45, 26, 44),
        FloatKind.Heal => new Style(new Color("7be86a"), new Color(0.02f, 0.14f, 0.04f, 0.92f), 46, 1.50f, 0.0f, 1.15f, 1.35, 17, 30),
        FloatKind.Xp => new Style(new Color("c9a0ff"), new Color(0.12f, 0.04f, 0.20f, 0.92f), 36, 1.90f, 0.0f, 1.10f, 1.70, 15, 24),
        FloatKind.Gold => new Style(HudStyle.GoldText, new Color(0.24f, 0.14f, 0.00f, 0.92f), 36, 1.70f, 0.0f, 1.15f, 1.60, 15, 24),
        FloatKind.Miss => new Style(new Color("cfcac0"), new Color(0.06f, 0.06f, 0.06f, 0.85f), 34, 0.90f, 0.35f, 1.0f, 1.0, 13, 22),
        _ => new Style(Colors.White, HudStyle.WorldInk, 40, 1.4f, 0.0f, 1.1f, Life, 15, 28),
    };

    public static FloatingText Spawn(Node parent, Vector3 worldPos, string text, Color color, int fontSize = 44, float rise = 1.4f)
    {
        // No style for an arbitrary colour, so its ink is a darkened copy of it.
        var legacyScale = fontSize / 44.0f;
        return Make(parent, worldPos, text, color, new Color(color.Darkened(0.85f), 0.92f),
            fontSize, rise, 0.0f, 1.15f, Life, 16 * legacyScale, 30 * legacyScale);
    }

    static FloatingText Make(Node parent, Vector3 worldPos, string text, Color color, Color ink, int fontSize, float rise, float arc, float pop, double life, float minPx, float maxPx)
    {
        // Freed numbers are dropped here before counting neighbours.
        Active.RemoveAll(a => !GodotObject.IsInstanceValid(a));
        var beside = 0;

        foreach (var other in Active)
        {
            var d = other._start - worldPos;
            // Only numbers within 1.6 horizontal units that are still in the first 55% of their
            // life count as neighbours; from 55% on they are fading and no longer crowd the spot.
            if (new Vector2(d.X, d.Z).Length() < 1.6f && other._age < other._life * 0.55) beside++;
        }

        // At most five, so stacking tops out at 5 * 0.34 = 1.7 units above the spawn point.
        beside = Math.Min(beside, 5);

        // Screen-right from the camera, so the fan reads the same whatever the camera's
        // rotation is, instead of always being world-X.
        var cam = parent.GetViewport()?.GetCamera3D();
        // The camera's right axis is flattened to the ground plane; looking straight down can
        // leave it near zero, hence the fallback just below.
        var camRight = cam is null ? Vector3.Right : cam.GlobalBasis.X with { Y = 0 };
        var side = camRight.LengthSquared() > 0.0001f ? camRight.Normalized() : Vector3.Right;
        // _flip is shared across all numbers, so consecutive spawns alternate sides wherever they
        // appear.
        var sign = (_flip++ & 1) == 0 ? 1f : -1f;

        var t = new FloatingText
        {
            Text = text,
            Modulate = color,
            FontSize = fontSize,
            PixelSize = 0.008f,
            OutlineSize = fontSize >= 60 ? 16 : 12,
            OutlineModulate = ink,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            // Drawn above the tiles and everything else on the set.
            RenderPriority = 10,
            OutlineRenderPriority = 9,
            Font = Ui.BoldFont,
            _rise = rise,
            _arc = arc,
            _pop = pop,
            _life = life,
            _ink = ink,
            _minPx = minPx,
            _maxPx = maxPx,
            _side = side * sign,
        };

        parent.AddChild(t);
        // Measured at the unscaled font size; both overlap checks multiply it by pixel size,
        // pixels per metre and scale to get screen pixels.
        t._textSize = (t.Font ?? ThemeDB.FallbackFont).GetStringSize(
            text, HorizontalAlignment.Left, -1, fontSize);

        // A small random jitter of up to ±0.12 along screen-right, plus a fixed 0.18 toward this
        // number's side only when it has neighbours.
        var apart = side * (float)GD.RandRange(-0.12, 0.12) + side * sign * 0.18f * (beside > 0 ? 1 : 0);

        // Stagger upward instead of sideways, so a second number on the same spot
        // stacks above the first rather than crossing it.
        t._baseHeight = 0.34f * beside;
        t._start = worldPos + apart;
        t.GlobalPosition = t._start + Vector3.Up * t._baseHeight;

        Active.Add(t);
        // Lays out the first frame before the number is drawn, so it never shows at its unscaled
        // spawn state.
        t.Apply(0);
        return t;
    }

    /// <summary>
    /// Removal on leaving the tree keeps the list to live numbers in the common case; the validity
    /// checks cover any that were freed without it.
    /// </summary>
    public override void _ExitTree() => Active.Remove(this);

    /// <summary>
    ///     One pass per frame, done by whichever number is stepped first; the rest return
    ///     at once. For every pair whose screen boxes intersect, the one higher on screen
    ///     asks for a push up until its bottom clears the other's top.
    /// </summary>
    static void Resolve(Viewport vp)
    {
        var frame = Engine.GetProcessFrames();
        // Every live number calls this each frame; the frame stamp makes only the first call do
        // the work.
        if (frame == _resolvedFrame) return;
        _resolvedFrame = frame;

        if (vp.GetCamera3D() is not { } cam || Active.Count < 2) return;

        var n = Active.Count;

        // Grows to at least double, so a steadily rising count reallocates only a few times
        // instead of on every new number.
        if (_rects.Length < n)
        {
            var size = Math.Max(n, _rects.Length * 2);
            _rects = new Rect2[size];
            _ppms = new float[size];
            _xs = new float[size];
            _order = new int[size];
        }

        for (var i = 0; i < n; i++)
        {
            var t = Active[i];
            _order[i] = i;
            if (!GodotObject.IsInstanceValid(t) || cam.IsPositionBehind(t.GlobalPosition))
            {
                _ppms[i] = 0;
                _xs[i] = float.MaxValue;
                continue;
            }
            var center = cam.UnprojectPosition(t.GlobalPosition);
            _ppms[i] = WorldText.PixelsPerMeter(vp, t.GlobalPosition, out _);

            // Pixel size, not world size, padded so two that merely touch still separate.
            var size = t._textSize * t.PixelSize * _ppms[i] * t.Scale.X + new Vector2(4, 2);
            _rects[i] = new Rect2(center - size / 2, size);
            _xs[i] = _rects[i].Position.X;
        }

        // Sweep by screen x, not by index. Sorted by x, a box that starts past the current
        // one's right edge can't intersect it, and nothing after it can either.
        Array.Sort(_xs, _order, 0, n);

        for (var a = 0; a < n; a++)
        {
            var i = _order[a];
            // Boxes behind the camera carry float.MaxValue as their x key, so they sort to the
            // end; reaching the first one means every box after it is also off-screen.
            if (_ppms[i] <= 0) break;
            for (var b = a + 1; b < n; b++)
            {
                var j = _order[b];
                // Sorted by left edge, a box starting past i's right edge cannot reach i, and
                // neither can any box after it, so the inner sweep stops there.
                if (_ppms[j] <= 0 || _rects[j].Position.X > _rects[i].End.X) break;
                // Ordering the pair by index makes the lower index win a tie on top edge, so the
                // same pair picks the same box whichever order the sweep meets it in.
                var lo = i < j ? i : j;
                var hi = i < j ? j : i;
                if (!_rects[lo].Intersects(_rects[hi], includeBorders: false)) continue;

                var hero = _rects[lo].Position.Y <= _rects[hi].Position.Y ? lo : hi;
                var other = hero == lo ? hi : lo;

                // Screen y grows downward, so this is how far the higher box's bottom reaches
                // below the lower box's top.
                var overlap = _rects[hero].End.Y - _rects[other].Position.Y;
                if (overlap <= 0) continue;

                var heroText = Active[hero];
                // The pixel overlap is turned into world units with that number's own
                // pixels-per-metre, and the total ask is capped at 3 so a dense pile cannot launch
                // one number off screen.
                heroText._pushWant = Mathf.Min(heroText._pushWant + overlap / _ppms[hero], 3.0f);

                // Move its box with the push, so the next pair involving it uses where it
                // now is rather than where it started.
                _rects[hero].Position -= new Vector2(0, overlap);
            }
        }
    }

    public override void _Process(double delta)
    {
        Resolve(GetViewport());
        // _pushWant only grows, so the push is held for the rest of the number's life rather than
        // easing back once the overlap clears.
        _push = _pushWant;

        _age += delta;
        var k = (float)(_age / _life);

        // A number lives exactly its style's life and is freed the first frame its age reaches it.
        if (k >= 1)
        {
            QueueFree();
            return;
        }

        Apply(k);
    }

    void Apply(float k)
    {
        // Ease-out: at k = 0.5 it is already 0.75 of the way up.
        var eased = 1f - (1f - k) * (1f - k);
        // A fast rise that slows as it goes. Numbers with an arc drift sideways and
        // sag a little as they go.
        var arcAt = _side * (_arc * eased);
        // The sag only applies to arcing kinds; at the end of life it takes 0.35 off the height.
        var height = _rise * eased - (_arc > 0 ? 0.35f * k * k : 0);
        GlobalPosition = _start + arcAt + Vector3.Up * (_baseHeight + height + _push);

        // Starts at the pop size and settles to full size over the first 12% of its life.
        var grow = k < 0.12f ? Mathf.Lerp(_pop, 1f, k / 0.12f) : 1f;
        var want = WorldText.ClampScale(GetViewport(), GlobalPosition,
            FontSize * PixelSize, _minPx, _maxPx, out var atSource) * grow;

        Scale = new Vector3(want, want, want);

        // Quantised to 24 steps, so the outline isn't re-rasterised on every frame of
        // the fade, only when the alpha actually changes.
        var alpha = k < 0.55f ? 1f : 1f - (k - 0.55f) / 0.45f;
        alpha = Mathf.Round(alpha * 24) / 24;

        // Properties are only set when the quantised alpha steps, so most frames of the fade write
        // nothing.
        if (!Mathf.IsEqualApprox(Modulate.A, alpha))
        {
            var c = Modulate;
            c.A = alpha;
            Modulate = c;

            var ink = _ink;
            // The outline fades in step with the text, scaled from the style's own ink alpha
            // rather than replacing it.
            ink.A = _ink.A * alpha;
            OutlineModulate = ink;
        }
    }

    readonly record struct Style(Color Color, Color Ink, int Size, float Rise, float Arc, float Pop, double Life, float MinPx, float MaxPx);
}
