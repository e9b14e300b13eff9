// Stand-in for the Godot engine API (Godot 4 C#): Rect2I, an axis-aligned 2D rectangle of ints.
namespace Godot;

/// <summary>
/// Integer counterpart of the Rect2 stub: a Vector2I position and size with End derived from both,
/// where overlap, intersection, merge and grow return new rectangles.
/// </summary>
public struct Rect2I : IEquatable<Rect2I>
{
    private Vector2I _position;
    private Vector2I _size;

    public Rect2I(Vector2I position, Vector2I size)
    {
        _position = position;
        _size = size;
    }

    public Rect2I(int x, int y, int width, int height)
        : this(new Vector2I(x, y), new Vector2I(width, height))
    {
    }

    public Vector2I Position
    {
        readonly get => _position;
        set => _position = value;
    }

    public Vector2I Size
    {
        readonly get => _size;
        set => _size = value;
    }

    /// <summary>The far corner, <c>Position + Size</c>. Setting it changes <see cref="Size"/>.</summary>
    public Vector2I End
    {
        readonly get => _position + _size;
        set => _size = value - _position;
    }

    public readonly Rect2I Grow(int by) => GrowIndividual(by, by, by, by);

    public readonly Rect2I GrowIndividual(int left, int top, int right, int bottom)
    {
        Rect2I g = this;
        g._position.X -= left;
        g._position.Y -= top;
        g._size.X += left + right;
        g._size.Y += top + bottom;
        return g;
    }

    /// <summary>The overlapping area, or an empty rectangle if they do not intersect.</summary>
    public readonly Rect2I Intersection(Rect2I b)
    {
        if (!Intersects(b)) return new Rect2I();
        Rect2I newRect = b;
        newRect._position.X = Math.Max(b._position.X, _position.X);
        newRect._position.Y = Math.Max(b._position.Y, _position.Y);
        Vector2I bEnd = b._position + b._size;
        Vector2I end = _position + _size;
        newRect._size.X = Math.Min(bEnd.X, end.X) - newRect._position.X;
        newRect._size.Y = Math.Min(bEnd.Y, end.Y) - newRect._position.Y;
        return newRect;
    }

    /// <summary>True if the rectangles overlap; touching edges do not count.</summary>
    public readonly bool Intersects(Rect2I b)
    {
        if (_position.X >= b._position.X + b._size.X) return false;
        if (_position.X + _size.X <= b._position.X) return false;
        if (_position.Y >= b._position.Y + b._size.Y) return false;
        if (_position.Y + _size.Y <= b._position.Y) return false;
        return true;
    }

    /// <summary>The smallest rectangle that contains both.</summary>
    public readonly Rect2I Merge(Rect2I b)
    {
        var begin = new Vector2I(Math.Min(b._position.X, _position.X), Math.Min(b._position.Y, _position.Y));
        var end = new Vector2I(Math.Max(b._position.X + b._size.X, _position.X + _size.X),
                               Math.Max(b._position.Y + b._size.Y, _position.Y + _size.Y));
        return new Rect2I(begin, end - begin);
    }

    public static bool operator ==(Rect2I left, Rect2I right) => left.Equals(right);
    public static bool operator !=(Rect2I left, Rect2I right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Rect2I other && Equals(other);
    public readonly bool Equals(Rect2I other) => _position.Equals(other._position) && _size.Equals(other._size);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);

    public override readonly string ToString() => ToString(null);
    public readonly string ToString(string? format) => $"[P: {_position.ToString(format)}, S: {_size.ToString(format)}]";
}
