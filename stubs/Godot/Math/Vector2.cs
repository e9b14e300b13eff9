// Stand-in for the Godot engine API (Godot 4 C#): Vector2, a 2D vector of floats.
using System.Globalization;

namespace Godot;

/// <summary>
/// Imitates Godot's Vector2 as two public float fields, with y growing downward as Up and Down
/// show. The length, distance, interpolation and rotation helpers build on Dot, Cross and
/// LengthSquared, and the operators work component by component.
/// </summary>
public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0f, 0f);
    public static Vector2 One => new(1f, 1f);
    public static Vector2 Up => new(0f, -1f);
    public static Vector2 Down => new(0f, 1f);
    public static Vector2 Right => new(1f, 0f);
    public static Vector2 Left => new(-1f, 0f);

    public readonly Vector2 Abs() => new(Math.Abs(X), Math.Abs(Y));

    public readonly float AngleTo(Vector2 to) => MathF.Atan2(Cross(to), Dot(to));

    public readonly float Cross(Vector2 with) => X * with.Y - Y * with.X;

    public readonly float DistanceSquaredTo(Vector2 to) => (X - to.X) * (X - to.X) + (Y - to.Y) * (Y - to.Y);

    public readonly float DistanceTo(Vector2 to) => MathF.Sqrt(DistanceSquaredTo(to));

    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;

    public readonly bool IsEqualApprox(Vector2 other) => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);

    public readonly float LengthSquared() => X * X + Y * Y;

    public readonly Vector2 Lerp(Vector2 to, float weight) => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));

    public readonly Vector2 MoveToward(Vector2 to, float delta)
    {
        Vector2 v = this;
        Vector2 vd = to - v;
        float len = vd.Length();
        if (len <= delta || len < Mathf.Epsilon) return to;
        return v + vd / len * delta;
    }

    public readonly Vector2 Normalized()
    {
        float lengthSq = LengthSquared();
        if (lengthSq == 0f) return Zero;
        return this / MathF.Sqrt(lengthSq);
    }

    public readonly Vector2 Rotated(float angle)
    {
        (float sin, float cos) = MathF.SinCos(angle);
        return new Vector2(X * cos - Y * sin, X * sin + Y * cos);
    }

    /// <summary>Spherical interpolation: rotates towards <paramref name="to"/> and lerps the length.</summary>
    public readonly Vector2 Slerp(Vector2 to, float weight)
    {
        float startLengthSq = LengthSquared();
        float endLengthSq = to.LengthSquared();
        if (startLengthSq == 0f || endLengthSq == 0f) return Lerp(to, weight);
        float startLength = MathF.Sqrt(startLengthSq);
        float resultLength = Mathf.Lerp(startLength, MathF.Sqrt(endLengthSq), weight);
        float angle = AngleTo(to);
        return Rotated(angle * weight) * (resultLength / startLength);
    }

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);
    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(float scale, Vector2 vec) => new(vec.X * scale, vec.Y * scale);
    public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);
    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);
    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);
    public static Vector2 operator %(Vector2 vec, float divisor) => new(vec.X % divisor, vec.Y % divisor);
    public static Vector2 operator %(Vector2 vec, Vector2 divisorv) => new(vec.X % divisorv.X, vec.Y % divisorv.Y);

    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);
    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    // Lexicographic comparisons, as in Godot.
    public static bool operator <(Vector2 left, Vector2 right) => left.X == right.X ? left.Y < right.Y : left.X < right.X;
    public static bool operator >(Vector2 left, Vector2 right) => left.X == right.X ? left.Y > right.Y : left.X > right.X;
    public static bool operator <=(Vector2 left, Vector2 right) => left.X == right.X ? left.Y <= right.Y : left.X < right.X;
    public static bool operator >=(Vector2 left, Vector2 right) => left.X == right.X ? left.Y >= right.Y : left.X > right.X;

    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);
    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);

    public override readonly string ToString() => ToString(null);

    public readonly string ToString(string? format)
        => $"({X.ToString(format, CultureInfo.InvariantCulture)}, {Y.ToString(format, CultureInfo.InvariantCulture)})";
}
