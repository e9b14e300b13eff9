// Stand-in for the Godot engine API (Godot 4 C#): Vector3, a 3D vector of floats.
using System.Globalization;

namespace Godot;

/// <summary>
/// Imitates Godot's Vector3 as three public float fields, with component-wise operators, an index
/// from 0 to 2, and helpers for length, angles and interpolation. Slerp rotates around the
/// normalized cross product through Rotated, which hands the work to Basis. Godot's debug builds
/// make Rotated throw ArgumentException for an axis that is not normalized, while this stub runs no
/// check of its own.
/// </summary>
public struct Vector3 : IEquatable<Vector3>
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public float this[int index]
    {
        readonly get => index switch
        {
            0 => X,
            1 => Y,
            2 => Z,
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };
        set
        {
            switch (index)
            {
                case 0: X = value; return;
                case 1: Y = value; return;
                case 2: Z = value; return;
                default: throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }

    public static Vector3 Zero => new(0f, 0f, 0f);
    public static Vector3 One => new(1f, 1f, 1f);
    public static Vector3 Up => new(0f, 1f, 0f);
    public static Vector3 Down => new(0f, -1f, 0f);
    public static Vector3 Right => new(1f, 0f, 0f);
    public static Vector3 Left => new(-1f, 0f, 0f);
    public static Vector3 Forward => new(0f, 0f, -1f);
    public static Vector3 Back => new(0f, 0f, 1f);

    /// <summary>Unsigned angle to <paramref name="to"/>, in radians (0..Pi).</summary>
    public readonly float AngleTo(Vector3 to) => MathF.Atan2(Cross(to).Length(), Dot(to));

    public readonly Vector3 Cross(Vector3 with)
        => new(Y * with.Z - Z * with.Y, Z * with.X - X * with.Z, X * with.Y - Y * with.X);

    public readonly float DistanceSquaredTo(Vector3 to) => (to - this).LengthSquared();

    public readonly float DistanceTo(Vector3 to) => (to - this).Length();

    public readonly float Dot(Vector3 with) => X * with.X + Y * with.Y + Z * with.Z;

    public readonly bool IsEqualApprox(Vector3 other)
        => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y) && Mathf.IsEqualApprox(Z, other.Z);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);

    public readonly float LengthSquared() => X * X + Y * Y + Z * Z;

    public readonly Vector3 Lerp(Vector3 to, float weight)
        => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight), Mathf.Lerp(Z, to.Z, weight));

    public readonly Vector3 MoveToward(Vector3 to, float delta)
    {
        Vector3 v = this;
        Vector3 vd = to - v;
        float len = vd.Length();
        if (len <= delta || len < Mathf.Epsilon) return to;
        return v + vd / len * delta;
    }

    public readonly Vector3 Normalized()
    {
        float lengthSq = LengthSquared();
        if (lengthSq == 0f) return Zero;
        return this / MathF.Sqrt(lengthSq);
    }

    /// <summary>Rotates around <paramref name="axis"/> (must be normalized) by <paramref name="angle"/> radians.</summary>
    public readonly Vector3 Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;

    /// <summary>Spherical interpolation: rotates towards <paramref name="to"/> and lerps the length.</summary>
    public readonly Vector3 Slerp(Vector3 to, float weight)
    {
        float startLengthSq = LengthSquared();
        float endLengthSq = to.LengthSquared();
        if (startLengthSq == 0f || endLengthSq == 0f) return Lerp(to, weight);
        Vector3 axis = Cross(to);
        float axisLengthSq = axis.LengthSquared();
        if (axisLengthSq == 0f) return Lerp(to, weight); // Collinear vectors have no rotation axis.
        axis /= MathF.Sqrt(axisLengthSq);
        float startLength = MathF.Sqrt(startLengthSq);
        float resultLength = Mathf.Lerp(startLength, MathF.Sqrt(endLengthSq), weight);
        float angle = AngleTo(to);
        return Rotated(axis, angle * weight) * (resultLength / startLength);
    }

    /// <summary>Some unit vector perpendicular to this one.</summary>
    internal readonly Vector3 AnyPerpendicular()
    {
        Vector3 other = Math.Abs(X) <= Math.Abs(Y) && Math.Abs(X) <= Math.Abs(Z) ? Right : Up;
        return Cross(other).Normalized();
    }

    public static Vector3 operator +(Vector3 left, Vector3 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
    public static Vector3 operator -(Vector3 left, Vector3 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    public static Vector3 operator -(Vector3 vec) => new(-vec.X, -vec.Y, -vec.Z);
    public static Vector3 operator *(Vector3 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(float scale, Vector3 vec) => new(vec.X * scale, vec.Y * scale, vec.Z * scale);
    public static Vector3 operator *(Vector3 left, Vector3 right) => new(left.X * right.X, left.Y * right.Y, left.Z * right.Z);
    public static Vector3 operator /(Vector3 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor);
    public static Vector3 operator /(Vector3 vec, Vector3 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y, vec.Z / divisorv.Z);
    public static Vector3 operator %(Vector3 vec, float divisor) => new(vec.X % divisor, vec.Y % divisor, vec.Z % divisor);
    public static Vector3 operator %(Vector3 vec, Vector3 divisorv) => new(vec.X % divisorv.X, vec.Y % divisorv.Y, vec.Z % divisorv.Z);

    public static bool operator ==(Vector3 left, Vector3 right) => left.Equals(right);
    public static bool operator !=(Vector3 left, Vector3 right) => !left.Equals(right);

    // Lexicographic comparisons, as in Godot.
    public static bool operator <(Vector3 left, Vector3 right)
        => left.X == right.X ? (left.Y == right.Y ? left.Z < right.Z : left.Y < right.Y) : left.X < right.X;
    public static bool operator >(Vector3 left, Vector3 right)
        => left.X == right.X ? (left.Y == right.Y ? left.Z > right.Z : left.Y > right.Y) : left.X > right.X;
    public static bool operator <=(Vector3 left, Vector3 right)
        => left.X == right.X ? (left.Y == right.Y ? left.Z <= right.Z : left.Y < right.Y) : left.X < right.X;
    public static bool operator >=(Vector3 left, Vector3 right)
        => left.X == right.X ? (left.Y == right.Y ? left.Z >= right.Z : left.Y > right.Y) : left.X > right.X;

    public override readonly bool Equals(object? obj) => obj is Vector3 other && Equals(other);
    public readonly bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override readonly string ToString() => ToString(null);

    public readonly string ToString(string? format)
        => $"({X.ToString(format, CultureInfo.InvariantCulture)}, {Y.ToString(format, CultureInfo.InvariantCulture)}, {Z.ToString(format, CultureInfo.InvariantCulture)})";
}
