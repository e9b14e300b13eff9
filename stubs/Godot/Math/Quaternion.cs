// Stand-in for the Godot engine API (Godot 4 C#): Quaternion, a 3D rotation.
using System.Globalization;

namespace Godot;

/// <summary>
/// Imitates Godot's Quaternion as a plain struct of four floats. The constructors build a rotation
/// from a basis, from an axis and angle, or from two directions. The operators compose rotations
/// and turn vectors, and lean on Vector3 for cross and dot products.
/// </summary>
public struct Quaternion : IEquatable<Quaternion>
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    public Quaternion(float x, float y, float z, float w)
    {
        X = x;
        Y = y;
        Z = z;
        W = w;
    }

    /// <summary>The rotation part of <paramref name="basis"/>.</summary>
    public Quaternion(Basis basis)
    {
        this = basis.GetQuaternion();
    }

    /// <summary>A rotation of <paramref name="angle"/> radians around <paramref name="axis"/> (must be normalized).</summary>
    public Quaternion(Vector3 axis, float angle)
    {
        // Godot's debug builds throw ArgumentException when the axis is not normalized. This stub
        // has no such check, so any nonzero axis is scaled by its length and a zero axis gives all
        // zeros.
        float d = axis.Length();
        if (d == 0f)
        {
            X = 0f;
            Y = 0f;
            Z = 0f;
            W = 0f;
        }
        else
        {
            (float sin, float cos) = MathF.SinCos(angle * 0.5f);
            float s = sin / d;
            X = axis.X * s;
            Y = axis.Y * s;
            Z = axis.Z * s;
            W = cos;
        }
    }

    /// <summary>The shortest rotation that turns direction <paramref name="arcFrom"/> into <paramref name="arcTo"/>.</summary>
    public Quaternion(Vector3 arcFrom, Vector3 arcTo)
    {
        const float almostOne = 1f - 1e-6f;
        Vector3 n0 = arcFrom.Normalized();
        Vector3 n1 = arcTo.Normalized();
        float d = n0.Dot(n1);
        if (Math.Abs(d) > almostOne)
        {
            if (d >= 0f)
            {
                // Same direction: no rotation.
                this = Identity;
                return;
            }
            // Opposite directions: half a turn around any perpendicular axis.
            Vector3 axis = n0.AnyPerpendicular();
            this = new Quaternion(axis.X, axis.Y, axis.Z, 0f);
            return;
        }
        Vector3 c = n0.Cross(n1);
        float s = MathF.Sqrt((1f + d) * 2f);
        float rs = 1f / s;
        this = new Quaternion(c.X * rs, c.Y * rs, c.Z * rs, s * 0.5f).Normalized();
    }

    public static Quaternion Identity => new(0f, 0f, 0f, 1f);

    public readonly float Dot(Quaternion b) => X * b.X + Y * b.Y + Z * b.Z + W * b.W;

    /// <summary>The inverse rotation (the conjugate; the quaternion should be normalized).</summary>
    public readonly Quaternion Inverse() => new(-X, -Y, -Z, W);

    public readonly bool IsEqualApprox(Quaternion other)
        => Mathf.IsEqualApprox(X, other.X) && Mathf.IsEqualApprox(Y, other.Y)
           && Mathf.IsEqualApprox(Z, other.Z) && Mathf.IsEqualApprox(W, other.W);

    public readonly float Length() => MathF.Sqrt(LengthSquared());

    public readonly float LengthSquared() => Dot(this);

    public readonly Quaternion Normalized() => this / Length();

    /// <summary>Spherical linear interpolation along the shortest path. Both quaternions should be normalized.</summary>
    public readonly Quaternion Slerp(Quaternion to, float weight)
    {
        // Godot's debug builds throw when either quaternion is not normalized. This stub has no
        // such check and interpolates whatever it is given.
        float cosom = Dot(to);
        Quaternion to1 = to;
        if (cosom < 0f)
        {
            cosom = -cosom;
            to1 = -to;
        }

        float scale0, scale1;
        if (1f - cosom > Mathf.Epsilon)
        {
            float omega = MathF.Acos(cosom);
            float sinom = MathF.Sin(omega);
            scale0 = MathF.Sin((1f - weight) * omega) / sinom;
            scale1 = MathF.Sin(weight * omega) / sinom;
        }
        else
        {
            // Very close: linear interpolation is accurate enough.
            scale0 = 1f - weight;
            scale1 = weight;
        }

        return new Quaternion(
            scale0 * X + scale1 * to1.X,
            scale0 * Y + scale1 * to1.Y,
            scale0 * Z + scale1 * to1.Z,
            scale0 * W + scale1 * to1.W);
    }

    /// <summary>Composition: <c>left * right</c> applies <paramref name="right"/> first.</summary>
    public static Quaternion operator *(Quaternion left, Quaternion right)
        => new(
            left.W * right.X + left.X * right.W + left.Y * right.Z - left.Z * right.Y,
            left.W * right.Y + left.Y * right.W + left.Z * right.X - left.X * right.Z,
            left.W * right.Z + left.Z * right.W + left.X * right.Y - left.Y * right.X,
            left.W * right.W - left.X * right.X - left.Y * right.Y - left.Z * right.Z);

    /// <summary>Rotates <paramref name="vector"/> by the quaternion.</summary>
    public static Vector3 operator *(Quaternion quaternion, Vector3 vector)
    {
        var u = new Vector3(quaternion.X, quaternion.Y, quaternion.Z);
        Vector3 uv = u.Cross(vector);
        return vector + ((uv * quaternion.W) + u.Cross(uv)) * 2f;
    }

    /// <summary>Rotates <paramref name="vector"/> by the inverse of the quaternion.</summary>
    public static Vector3 operator *(Vector3 vector, Quaternion quaternion) => quaternion.Inverse() * vector;

    public static Quaternion operator +(Quaternion left, Quaternion right)
        => new(left.X + right.X, left.Y + right.Y, left.Z + right.Z, left.W + right.W);
    public static Quaternion operator -(Quaternion left, Quaternion right)
        => new(left.X - right.X, left.Y - right.Y, left.Z - right.Z, left.W - right.W);
    public static Quaternion operator -(Quaternion quat) => new(-quat.X, -quat.Y, -quat.Z, -quat.W);
    public static Quaternion operator *(Quaternion left, float right) => new(left.X * right, left.Y * right, left.Z * right, left.W * right);
    public static Quaternion operator *(float left, Quaternion right) => right * left;
    public static Quaternion operator /(Quaternion left, float right) => left * (1f / right);

    public static bool operator ==(Quaternion left, Quaternion right) => left.Equals(right);
    public static bool operator !=(Quaternion left, Quaternion right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Quaternion other && Equals(other);
    public readonly bool Equals(Quaternion other) => X == other.X && Y == other.Y && Z == other.Z && W == other.W;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z, W);

    public override readonly string ToString() => ToString(null);

    public readonly string ToString(string? format)
        => $"({X.ToString(format, CultureInfo.InvariantCulture)}, {Y.ToString(format, CultureInfo.InvariantCulture)}, {Z.ToString(format, CultureInfo.InvariantCulture)}, {W.ToString(format, CultureInfo.InvariantCulture)})";
}
