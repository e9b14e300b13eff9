// Stand-in for the Godot engine API (Godot 4 C#): Gradient and Curve (points kept and sampled as
// in Godot), GradientTexture1D/2D, CurveTexture and NoiseTexture2D (their settings and size).
namespace Godot;

public partial class Gradient : Resource
{
    public enum InterpolationModeEnum : long { Linear = 0, Constant = 1, Cubic = 2 }

    struct Point
    {
        public float Offset;
        public Color Color;
    }

    List<Point> _points = new() { new Point { Offset = 0, Color = new Color(0, 0, 0, 1) }, new Point { Offset = 1, Color = new Color(1, 1, 1, 1) } };
    bool _sorted = true;

    public Gradient() { }

    /// <summary>
    /// Unlike Godot, where changing the mode emits Changed, this setter emits nothing.
    /// </summary>
    public InterpolationModeEnum InterpolationMode { get; set; }

    /// <summary>As in Godot, setting the offsets resizes the point list (new points are black at 0).</summary>
    public float[] Offsets
    {
        get => _points.Select(p => p.Offset).ToArray();
        set
        {
            Resize(value.Length);
            for (int i = 0; i < value.Length; i++) _points[i] = _points[i] with { Offset = value[i] };
            _sorted = false;
            EmitChanged();
        }
    }

    public Color[] Colors
    {
        get => _points.Select(p => p.Color).ToArray();
        set
        {
            if (_points.Count < value.Length) _sorted = false;
            Resize(value.Length);
            for (int i = 0; i < value.Length; i++) _points[i] = _points[i] with { Color = value[i] };
            EmitChanged();
        }
    }

    void Resize(int n)
    {
        if (_points.Count > n) _points.RemoveRange(n, _points.Count - n);
        while (_points.Count < n) _points.Add(new Point { Offset = 0, Color = new Color(0, 0, 0, 1) });
    }

    /// <summary>As in Godot, points are sorted by offset before an index is used or a color sampled,
    /// so an index counts from the lowest offset even right after AddPoint.</summary>
    void Sort()
    {
        if (_sorted) return;
        var sorted = _points.OrderBy(p => p.Offset).ToList();
        _points.Clear();
        _points.AddRange(sorted);
        _sorted = true;
    }

    bool Valid(int point, string what)
    {
        Sort();
        if (point >= 0 && point < _points.Count) return true;
        GD.PushError($"{what}: point index {point} out of range ({_points.Count} points).");
        return false;
    }

    public int GetPointCount() => _points.Count;

    public void AddPoint(float offset, Color color)
    {
        _points.Add(new Point { Offset = offset, Color = color });
        _sorted = false;
        EmitChanged();
    }

    public void SetOffset(int point, float offset)
    {
        if (!Valid(point, "set_offset")) return;
        _points[point] = _points[point] with { Offset = offset };
        _sorted = false;
        EmitChanged();
    }

    public float GetOffset(int point) => Valid(point, "get_offset") ? _points[point].Offset : 0;

    public void SetColor(int point, Color color)
    {
        if (!Valid(point, "set_color")) return;
        _points[point] = _points[point] with { Color = color };
        EmitChanged();
    }

    public Color GetColor(int point) => Valid(point, "get_color") ? _points[point].Color : new Color(0, 0, 0, 1);

    public void Reverse()
    {
        for (int i = 0; i < _points.Count; i++) _points[i] = _points[i] with { Offset = 1 - _points[i].Offset };
        _sorted = false;
        EmitChanged();
    }

    /// <summary>The color at <paramref name="offset"/>: Godot's lookup and linear, constant or cubic interpolation.</summary>
    public Color Sample(float offset)
    {
        if (_points.Count == 0) return new Color(0, 0, 0, 1);
        Sort();
        int low = 0, high = _points.Count - 1, middle = 0;
        while (low <= high)
        {
            middle = (low + high) / 2;
            if (_points[middle].Offset > offset) high = middle - 1;
            else if (_points[middle].Offset < offset) low = middle + 1;
            else return _points[middle].Color;
        }
        if (_points[middle].Offset > offset) middle--;
        int first = middle, second = middle + 1;
        if (second >= _points.Count) return _points[^1].Color;
        if (first < 0) return _points[0].Color;
        var a = _points[first];
        var b = _points[second];
        float w = (offset - a.Offset) / (b.Offset - a.Offset);
        switch (InterpolationMode)
        {
            case InterpolationModeEnum.Constant:
                return a.Color;
            case InterpolationModeEnum.Cubic:
                var pre = _points[Math.Max(first - 1, 0)].Color;
                var post = _points[Math.Min(second + 1, _points.Count - 1)].Color;
                static float Cubic(float from, float to, float pre, float post, float t) =>
                    0.5f * (from * 2 + (-pre + to) * t + (2 * pre - 5 * from + 4 * to - post) * t * t + (-pre + 3 * from - 3 * to + post) * t * t * t);
                return new Color(Cubic(a.Color.R, b.Color.R, pre.R, post.R, w), Cubic(a.Color.G, b.Color.G, pre.G, post.G, w),
                    Cubic(a.Color.B, b.Color.B, pre.B, post.B, w), Cubic(a.Color.A, b.Color.A, pre.A, post.A, w));
            default:
                return a.Color.Lerp(b.Color, w);
        }
    }

    public override Resource Duplicate(bool subresources = false)
    {
        var copy = (Gradient)base.Duplicate(subresources);
        copy._points = new List<Point>(_points);
        return copy;
    }
}

public partial class Curve : Resource
{
    public enum TangentMode : long { Free = 0, Linear = 1, ModeCount = 2 }

    sealed class Point
    {
        public Vector2 Position;
        public float LeftTangent, RightTangent;
        public TangentMode LeftMode, RightMode;
        public Point Clone() => (Point)MemberwiseClone();
    }

    List<Point> _points = new();

    public Curve() { }

    public float MinValue { get; set; }
    public float MaxValue { get; set; } = 1;
    public float MinDomain { get; set; }
    public float MaxDomain { get; set; } = 1;

    public int PointCount
    {
        get => _points.Count;
        set
        {
            // A negative count is silently ignored here, whereas Godot's set_point_count reports
            // an error; and no resize here emits Changed, while Godot emits it whether the list
            // shrinks or grows.
            if (value < 0) return;
            if (_points.Count > value) _points.RemoveRange(value, _points.Count - value);
            while (_points.Count < value) _points.Add(new Point());
        }
    }

    /// <summary>Inserts the point in x order (x kept in the domain) and returns its index.</summary>
    public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0, TangentMode leftMode = TangentMode.Free,
        TangentMode rightMode = TangentMode.Free)
    {
        position.X = Math.Clamp(position.X, MinDomain, Math.Max(MinDomain, MaxDomain));
        var p = new Point { Position = position, LeftTangent = leftTangent, RightTangent = rightTangent, LeftMode = leftMode, RightMode = rightMode };
        int ret;
        if (_points.Count == 0) { _points.Add(p); ret = 0; }
        else if (_points.Count == 1)
        {
            if (position.X - _points[0].Position.X > 0) { _points.Add(p); ret = 1; }
            else { _points.Insert(0, p); ret = 0; }
        }
        else
        {
            int i = GetIndex(position.X);
            if (i == 0 && position.X < _points[0].Position.X) { _points.Insert(0, p); ret = 0; }
            else { i++; _points.Insert(i, p); ret = i; }
        }
        UpdateAutoTangents(ret);
        EmitChanged();
        return ret;
    }

    void UpdateAutoTangents(int i)
    {
        var p = _points[i];
        static float Slope(Vector2 v) { v = v.Normalized(); return v.Y / v.X; }
        if (i > 0)
        {
            var prev = _points[i - 1];
            if (p.LeftMode == TangentMode.Linear) p.LeftTangent = Slope(prev.Position - p.Position);
            if (prev.RightMode == TangentMode.Linear) prev.RightTangent = Slope(prev.Position - p.Position);
        }
        if (i + 1 < _points.Count)
        {
            var next = _points[i + 1];
            if (p.RightMode == TangentMode.Linear) p.RightTangent = Slope(next.Position - p.Position);
            if (next.LeftMode == TangentMode.Linear) next.LeftTangent = Slope(next.Position - p.Position);
        }
    }

    int GetIndex(float offset)
    {
        int imin = 0, imax = _points.Count - 1;
        while (imax - imin > 1)
        {
            int m = (imin + imax) / 2;
            float a = _points[m].Position.X, b = _points[m + 1].Position.X;
            if (a < offset && b < offset) imin = m;
            else if (a > offset) imax = m;
            else return m;
        }
        return offset > _points[imax].Position.X ? imax : imin;
    }

    /// <summary>Godot's curve: between two points a cubic Bézier in y whose inner control points
    /// follow the points' tangents (so Linear tangents give straight segments).</summary>
    public float Sample(float offset)
    {
        if (_points.Count == 0) return 0;
        if (_points.Count == 1) return _points[0].Position.Y;
        int i = GetIndex(offset);
        if (i == _points.Count - 1) return _points[i].Position.Y;
        float local = offset - _points[i].Position.X;
        if (i == 0 && local <= 0) return _points[0].Position.Y;
        var a = _points[i];
        var b = _points[i + 1];
        float d = b.Position.X - a.Position.X;
        if (Math.Abs(d) < 1e-5f) return b.Position.Y;
        float t = local / d;
        d /= 3;
        float yac = a.Position.Y + d * a.RightTangent;
        float ybc = b.Position.Y - d * b.LeftTangent;
        float omt = 1 - t;
        return a.Position.Y * omt * omt * omt + yac * omt * omt * t * 3 + ybc * omt * t * t * 3 + b.Position.Y * t * t * t;
    }

    /// <summary>
    /// Does nothing in this stub; in Godot it fills the baked cache that sample_baked reads.
    /// </summary>
    public void Bake() { }

    public override Resource Duplicate(bool subresources = false)
    {
        var copy = (Curve)base.Duplicate(subresources);
        copy._points = _points.Select(p => p.Clone()).ToList();
        return copy;
    }
}

public partial class GradientTexture1D : Texture2D
{
    public GradientTexture1D() { }
    /// <summary>
    /// Setting the gradient here only stores it. Godot also renders the gradient into the texture's
    /// image and refreshes that image whenever the gradient changes.
    /// </summary>
    public Gradient? Gradient { get; set; }
    public int Width { get; set; } = 256;
    public override int GetWidth() => Width;
    public override int GetHeight() => 1;
}

public partial class GradientTexture2D : Texture2D
{
    public enum FillEnum : long { Linear = 0, Radial = 1, Square = 2 }
    public enum RepeatEnum : long { None = 0, Repeat = 1, Mirror = 2 }

    public GradientTexture2D() { }
    /// <summary>
    /// The gradient and fill settings are only stored here. Godot draws the gradient into a Width
    /// by Height image following Fill, FillFrom, FillTo and Repeat.
    /// </summary>
    public Gradient? Gradient { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 64;
    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new(1, 0);
    public RepeatEnum Repeat { get; set; }
    public override int GetWidth() => Width;
    public override int GetHeight() => Height;
}

public partial class CurveTexture : Texture2D
{
    public CurveTexture() { }
    public int Width { get; set; } = 256;
    /// <summary>
    /// The curve is only stored here, whereas Godot samples it into the texture's one-row image.
    /// </summary>
    public Curve? Curve { get; set; }
    public override int GetWidth() => Width;
    public override int GetHeight() => 1;
}

/// <summary>A texture filled from a Noise: its settings and size (no image is generated).</summary>
public partial class NoiseTexture2D : Texture2D
{
    public NoiseTexture2D() { }
    public int Width { get; set; } = 512;
    public int Height { get; set; } = 512;
    public bool GenerateMipmaps { get; set; } = true;
    public bool Seamless { get; set; }
    public Gradient? ColorRamp { get; set; }
    public Noise? Noise { get; set; }

    public override int GetWidth() => Width;
    public override int GetHeight() => Height;
}
