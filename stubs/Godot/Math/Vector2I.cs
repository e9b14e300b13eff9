// Stand-in for the Godot engine API (Godot 4 C#): Vector2I, a 2D vector of ints.
using System.Globalization;

namespace Godot;

/// <summary>
/// Imitates Godot's Vector2I as two public ints, with component-wise operators, integer division
/// and remainder, lexicographic ordering, and conversions to and from Vector2.
/// </summary>
public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y)
    {
        X = x;
        Y = y;
    }

    public static Vector2I Zero => new(0, 0);
    public static Vector2I One => new(1, 1);
    public static Vector2I Up => new(0, -1);
    public static Vector2I Down => new(0, 1);
    public static Vector2I Right => new(1, 0);
    public static Vector2I Left => new(-1, 0);

    public static Vector2I operator +(Vector2I left, Vector2I right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2I operator -(Vector2I left, Vector2I right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2I operator -(Vector2I vec) => new(-vec.X, -vec.Y);
    public static Vector2I operator *(Vector2I vec, int scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2I operator *(int scale, Vector2I vec) => new(vec.X * scale, vec.Y * scale);
    public static Vector2I operator *(Vector2I left, Vector2I right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2I operator /(Vector2I vec, int divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2I operator /(Vector2I vec, Vector2I divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public static Vector2I operator %(Vector2I vec, int divisor) => new(vec.X % divisor, vec.Y % divisor);
    public static Vector2I operator %(Vector2I vec, Vector2I divisorv) => new(vec.X % divisorv.X, vec.Y % divisorv.Y);

    public static bool operator ==(Vector2I left, Vector2I right) => left.Equals(right);
    public static bool operator !=(Vector2I left, Vector2I right) => !left.Equals(right);
    public static bool operator <(Vector2I left, Vector2I right) => left.X == right.X ? left.Y < right.Y : left.X < right.X;
    public static bool operator >(Vector2I left, Vector2I right) => left.X == right.X ? left.Y > right.Y : left.X > right.X;
    public static bool operator <=(Vector2I left, Vector2I right) => left.X == right.X ? left.Y <= right.Y : left.X < right.X;
    public static bool operator >=(Vector2I left, Vector2I right) => left.X == right.X ? left.Y >= right.Y : left.X > right.X;

    public static implicit operator Vector2(Vector2I value) => new(value.X, value.Y);

    /// <summary>Truncates the components towards zero, as Godot does.</summary>
    public static explicit operator Vector2I(Vector2 value) => new((int)value.X, (int)value.Y);

    public override readonly bool Equals(object? obj) => obj is Vector2I other && Equals(other);
    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);

    public override readonly string ToString() => ToString(null);
    public readonly string ToString(string? format)
        => $"({X.ToString(format, CultureInfo.InvariantCulture)}, {Y.ToString(format, CultureInfo.InvariantCulture)})";
}
