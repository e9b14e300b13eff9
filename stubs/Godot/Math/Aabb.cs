// Stand-in for the Godot engine API (Godot 4 C#): Aabb, an axis-aligned 3D bounding box.
namespace Godot;

/// <summary>
/// An axis-aligned box stored as a corner and a size, with End derived from both; this stub offers
/// only those, the centre, growing to a point, merging and exact equality, a small part of Godot's
/// Aabb, which also has tests such as HasPoint and Intersects.
/// </summary>
public struct Aabb : IEquatable<Aabb>
{
    private Vector3 _position;
    private Vector3 _size;

    public Aabb(Vector3 position, Vector3 size)
    {
        _position = position;
        _size = size;
    }

    public Vector3 Position
    {
        readonly get => _position;
        set => _position = value;
    }

    public Vector3 Size
    {
        readonly get => _size;
        set => _size = value;
    }

    /// <summary>The far corner, <c>Position + Size</c>. Setting it changes <see cref="Size"/>.</summary>
    public Vector3 End
    {
        readonly get => _position + _size;
        set => _size = value - _position;
    }

    /// <summary>The smallest box that contains this one and <paramref name="point"/>.</summary>
    public readonly Aabb Expand(Vector3 point)
    {
        Vector3 begin = _position;
        Vector3 end = _position + _size;
        if (point.X < begin.X) begin.X = point.X;
        if (point.Y < begin.Y) begin.Y = point.Y;
        if (point.Z < begin.Z) begin.Z = point.Z;
        if (point.X > end.X) end.X = point.X;
        if (point.Y > end.Y) end.Y = point.Y;
        if (point.Z > end.Z) end.Z = point.Z;
        return new Aabb(begin, end - begin);
    }

    public readonly Vector3 GetCenter() => _position + _size * 0.5f;

    /// <summary>The smallest box that contains both.</summary>
    public readonly Aabb Merge(Aabb with)
    {
        Vector3 end = End, withEnd = with.End;
        var begin = new Vector3(Math.Min(_position.X, with._position.X), Math.Min(_position.Y, with._position.Y), Math.Min(_position.Z, with._position.Z));
        var last = new Vector3(Math.Max(end.X, withEnd.X), Math.Max(end.Y, withEnd.Y), Math.Max(end.Z, withEnd.Z));
        return new Aabb(begin, last - begin);
    }

    public static bool operator ==(Aabb left, Aabb right) => left.Equals(right);
    public static bool operator !=(Aabb left, Aabb right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Aabb other && Equals(other);
    public readonly bool Equals(Aabb other) => _position.Equals(other._position) && _size.Equals(other._size);
    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);

    public override readonly string ToString() => ToString(null);
    public readonly string ToString(string? format) => $"[P: {_position.ToString(format)}, S: {_size.ToString(format)}]";
}
