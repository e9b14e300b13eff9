// Stand-in for the Godot engine API (Godot 4 C#): Vector4, a 4D vector of floats.
using System.Globalization;

namespace Godot;

public struct Vector4 : IEquatable<Vector4>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Vector4(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    public static Vector4 operator +(Vector4 left, Vector4 right) => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z, left.W + right.W);
    public static Vector4 operator -(Vector4 left, Vector4 right) => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z, left.W - right.W);
    public static Vector4 operator -(Vector4 vec) => new(-vec.X, -vec.Y, -vec.Z, -vec.W);
    public static Vector4 operator *(Vector4 vec, float scale) => new(vec.X * scale, vec.Y * scale, vec.Z * scale, vec.W * scale);
    public static Vector4 operator *(float scale, Vector4 vec) => vec * scale;
    public static Vector4 operator *(Vector4 left, Vector4 right) => new(left.X * right.X, left.Y * right.Y, left.Z * right.Z, left.W * right.W);
    public static Vector4 operator /(Vector4 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor, vec.Z / divisor, vec.W / divisor);

    public static bool operator ==(Vector4 left, Vector4 right) => left.Equals(right);
    public static bool operator !=(Vector4 left, Vector4 right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Vector4 other && Equals(other);
    public readonly bool Equals(Vector4 other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);

    public override readonly string ToString() => ToString(null);

    public readonly string ToString(string? format)
        => $"({X.ToString(format, CultureInfo.InvariantCulture)}, {Y.ToString(format, CultureInfo.InvariantCulture)}, {Z.ToString(format, CultureInfo.InvariantCulture)}, {W.ToString(format, CultureInfo.InvariantCulture)})";
}
