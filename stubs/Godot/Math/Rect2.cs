// Stand-in for the Godot engine API (Godot 4 C#): Rect2, an axis-aligned 2D rectangle of floats.
namespace Godot;

/// <summary>
/// Imitates Godot's float rectangle as a position and size pair, with End derived from both. Every
/// query (containment, overlap, intersection, merge, grow) works on those two vectors and returns a
/// new value instead of changing this one.
/// </summary>
public struct Rect2 : IEquatable<Rect2>
{
    private Vector2 _position;
    private Vector2 _size;

    public Rect2(Vector2 position, Vector2 size)
    {
        _position = position;
        _size = size;
    }

    public Rect2(Vector2 position, float width, float height)
        : this(position, new Vector2(width, height))
    {
    }

    public Rect2(float x, float y, Vector2 size)
        : this(new Vector2(x, y), size)
    {
    }

    public Rect2(float x, float y, float width, float height)
        : this(new Vector2(x, y), new Vector2(width, height))
    {
    }

    public Vector2 Position
    {
        readonly get => _position;
        set => _position = value;
    }

    public Vector2 Size
    {
        readonly get => _size;
        set => _size = value;
    }

    /// <summary>The far corner, <c>Position + Size</c>. Setting it changes <see cref="Size"/>.</summary>
    public Vector2 End
    {
        readonly get => _position + _size;
        set => _size = value - _position;
    }

    public readonly float Area => _size.X * _size.Y;

    /// <summary>The same rectangle with a non-negative size.</summary>
    public readonly Rect2 Abs()
    {
        Vector2 end = End;
        var topLeft = new Vector2(Math.Min(_position.X, end.X), Math.Min(_position.Y, end.Y));
        return new Rect2(topLeft, _size.Abs());
    }

    public readonly Vector2 GetCenter() => _position + _size * 0.5f;

    /// <summary>Grows every side outwards by <paramref name="by"/> (shrinks if negative).</summary>
    public readonly Rect2 Grow(float by) => GrowIndividual(by, by, by, by);

    public readonly Rect2 GrowIndividual(float left, float top, float right, float bottom)
    {
        Rect2 g = this;
        g._position.X -= left;
        g._position.Y -= top;
        g._size.X += left + right;
        g._size.Y += top + bottom;
        return g;
    }

    /// <summary>True if <paramref name="point"/> is inside; the right and bottom edges are excluded.</summary>
    public readonly bool HasPoint(Vector2 point)
    {
        if (point.X < _position.X) return false;
        if (point.Y < _position.Y) return false;
        if (point.X >= _position.X + _size.X) return false;
        if (point.Y >= _position.Y + _size.Y) return false;
        return true;
    }

    /// <summary>The overlapping area, or an empty rectangle if they do not intersect.</summary>
    public readonly Rect2 Intersection(Rect2 b)
    {
        if (!Intersects(b)) return new Rect2();
        Rect2 newRect = b;
        newRect._position.X = Math.Max(b._position.X, _position.X);
        newRect._position.Y = Math.Max(b._position.Y, _position.Y);
        Vector2 bEnd = b._position + b._size;
        Vector2 end = _position + _size;
        newRect._size.X = Math.Min(bEnd.X, end.X) - newRect._position.X;
        newRect._size.Y = Math.Min(bEnd.Y, end.Y) - newRect._position.Y;
        return newRect;
    }

    /// <summary>True if the rectangles overlap; touching edges count only with <paramref name="includeBorders"/>.</summary>
    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        if (includeBorders)
        {
            if (_position.X > b._position.X + b._size.X) return false;
            if (_position.X + _size.X < b._position.X) return false;
            if (_position.Y > b._position.Y + b._size.Y) return false;
            if (_position.Y + _size.Y < b._position.Y) return false;
        }
        else
        {
            if (_position.X >= b._position.X + b._size.X) return false;
            if (_position.X + _size.X <= b._position.X) return false;
            if (_position.Y >= b._position.Y + b._size.Y) return false;
            if (_position.Y + _size.Y <= b._position.Y) return false;
        }
        return true;
    }

    /// <summary>The smallest rectangle that contains both.</summary>
    public readonly Rect2 Merge(Rect2 b)
    {
        var begin = new Vector2(Math.Min(b._position.X, _position.X), Math.Min(b._position.Y, _position.Y));
        var end = new Vector2(Math.Max(b._position.X + b._size.X, _position.X + _size.X),
                              Math.Max(b._position.Y + b._size.Y, _position.Y + _size.Y));
        return new Rect2(begin, end - begin);
    }

    public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);
    public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Rect2 other && Equals(other);
    public readonly bool Equals(Rect2 other) => _position.Equals(other._position) && _size.Equals(other._size);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);

    public override readonly string ToString() => ToString(null);
    public readonly string ToString(string? format) => $"[P: {_position.ToString(format)}, S: {_size.ToString(format)}]";
}
