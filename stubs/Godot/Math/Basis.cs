// Stand-in for the Godot engine API (Godot 4 C#): Basis, a 3x3 matrix for 3D rotation and scale.
namespace Godot;

/// <summary>
/// A 3x3 matrix stored as three rows. The columns <see cref="X"/>, <see cref="Y"/> and <see cref="Z"/>
/// are the basis vectors, as in Godot: <c>basis * v == X * v.X + Y * v.Y + Z * v.Z</c>.
/// </summary>
public struct Basis : IEquatable<Basis>
{
    public Vector3 Row0;
    public Vector3 Row1;
    public Vector3 Row2;

    public Basis(Vector3 column0, Vector3 column1, Vector3 column2)
    {
        Row0 = new Vector3(column0.X, column1.X, column2.X);
        Row1 = new Vector3(column0.Y, column1.Y, column2.Y);
        Row2 = new Vector3(column0.Z, column1.Z, column2.Z);
    }

    /// <summary>Builds a basis row by row from its elements; <c>xy</c> is the Y component of the X column.</summary>
    public Basis(float xx, float yx, float zx, float xy, float yy, float zy, float xz, float yz, float zz)
    {
        Row0 = new Vector3(xx, yx, zx);
        Row1 = new Vector3(xy, yy, zy);
        Row2 = new Vector3(xz, yz, zz);
    }

    /// <summary>The rotation matrix of a quaternion (which need not be normalized).</summary>
    public Basis(Quaternion quaternion)
    {
        float s = 2f / quaternion.LengthSquared();
        float xs = quaternion.X * s, ys = quaternion.Y * s, zs = quaternion.Z * s;
        float wx = quaternion.W * xs, wy = quaternion.W * ys, wz = quaternion.W * zs;
        float xx = quaternion.X * xs, xy = quaternion.X * ys, xz = quaternion.X * zs;
        float yy = quaternion.Y * ys, yz = quaternion.Y * zs, zz = quaternion.Z * zs;
        Row0 = new Vector3(1f - (yy + zz), xy - wz, xz + wy);
        Row1 = new Vector3(xy + wz, 1f - (xx + zz), yz - wx);
        Row2 = new Vector3(xz - wy, yz + wx, 1f - (xx + yy));
    }

    /// <summary>A rotation of <paramref name="angle"/> radians around <paramref name="axis"/> (must be normalized).</summary>
    public Basis(Vector3 axis, float angle)
    {
        Vector3 axisSq = new(axis.X * axis.X, axis.Y * axis.Y, axis.Z * axis.Z);
        (float sin, float cos) = MathF.SinCos(angle);
        float t = 1f - cos;

        Row0.X = axisSq.X + cos * (1f - axisSq.X);
        Row1.Y = axisSq.Y + cos * (1f - axisSq.Y);
        Row2.Z = axisSq.Z + cos * (1f - axisSq.Z);

        float xyzt = axis.X * axis.Y * t;
        float zyxs = axis.Z * sin;
        Row0.Y = xyzt - zyxs;
        Row1.X = xyzt + zyxs;

        xyzt = axis.X * axis.Z * t;
        zyxs = axis.Y * sin;
        Row0.Z = xyzt + zyxs;
        Row2.X = xyzt - zyxs;

        xyzt = axis.Y * axis.Z * t;
        zyxs = axis.X * sin;
        Row1.Z = xyzt - zyxs;
        Row2.Y = xyzt + zyxs;
    }

    public Vector3 X
    {
        readonly get => new(Row0.X, Row1.X, Row2.X);
        set { Row0.X = value.X; Row1.X = value.Y; Row2.X = value.Z; }
    }

    public Vector3 Y
    {
        readonly get => new(Row0.Y, Row1.Y, Row2.Y);
        set { Row0.Y = value.X; Row1.Y = value.Y; Row2.Y = value.Z; }
    }

    public Vector3 Z
    {
        readonly get => new(Row0.Z, Row1.Z, Row2.Z);
        set { Row0.Z = value.X; Row1.Z = value.Y; Row2.Z = value.Z; }
    }

    public static Basis Identity => new(1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f);

    /// <summary>The scale of each column; negative on all axes if the basis is mirrored.</summary>
    public readonly Vector3 Scale
    {
        get
        {
            float detSign = Math.Sign(Determinant());
            return detSign * new Vector3(X.Length(), Y.Length(), Z.Length());
        }
    }

    public static Basis FromScale(Vector3 scale) => new(scale.X, 0f, 0f, 0f, scale.Y, 0f, 0f, 0f, scale.Z);

    /// <summary>
    /// Builds a rotation from Euler angles in radians. With the default order YXZ the result is
    /// <c>Ry * Rx * Rz</c>: Z is applied first, then X, then Y.
    /// </summary>
    public static Basis FromEuler(Vector3 euler, EulerOrder order = EulerOrder.Yxz)
    {
        (float sx, float cx) = MathF.SinCos(euler.X);
        (float sy, float cy) = MathF.SinCos(euler.Y);
        (float sz, float cz) = MathF.SinCos(euler.Z);
        // The nine-float constructor takes the elements row by row.
        var xmat = new Basis(1f, 0f, 0f, 0f, cx, -sx, 0f, sx, cx);
        var ymat = new Basis(cy, 0f, sy, 0f, 1f, 0f, -sy, 0f, cy);
        var zmat = new Basis(cz, -sz, 0f, sz, cz, 0f, 0f, 0f, 1f);
        return order switch
        {
            EulerOrder.Xyz => xmat * ymat * zmat,
            EulerOrder.Xzy => xmat * zmat * ymat,
            EulerOrder.Yxz => ymat * xmat * zmat,
            EulerOrder.Yzx => ymat * zmat * xmat,
            EulerOrder.Zxy => zmat * xmat * ymat,
            EulerOrder.Zyx => zmat * ymat * xmat,
            _ => throw new ArgumentOutOfRangeException(nameof(order)),
        };
    }

    /// <summary>
    /// A rotation whose -Z axis (or +Z with <paramref name="useModelFront"/>) points at
    /// <paramref name="target"/>, with the Y axis as close to <paramref name="up"/> as possible.
    /// </summary>
    public static Basis LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        Vector3 upDir = up ?? Vector3.Up;
        Vector3 column2 = target.Normalized();
        if (!useModelFront) column2 = -column2;
        Vector3 column0 = upDir.Cross(column2).Normalized();
        Vector3 column1 = column2.Cross(column0);
        return new Basis(column0, column1, column2);
    }

    public static Basis LookingAt(Vector3 target, Vector3 up) => LookingAt(target, up, false);

    public readonly float Determinant()
    {
        float cofac00 = Row1.Y * Row2.Z - Row1.Z * Row2.Y;
        float cofac10 = Row1.Z * Row2.X - Row1.X * Row2.Z;
        float cofac20 = Row1.X * Row2.Y - Row1.Y * Row2.X;
        return Row0.X * cofac00 + Row0.Y * cofac10 + Row0.Z * cofac20;
    }

    /// <summary>
    /// The Euler angles (radians) of the rotation, for the given order. The basis should be
    /// orthonormal. At gimbal lock the last angle of the order is 0.
    /// </summary>
    public readonly Vector3 GetEuler(EulerOrder order = EulerOrder.Yxz)
    {
        // The rotation is Ra(first) * Rb(second) * Rc(third) for axes a, b, c taken from the order.
        (int a, int b, int c) = order switch
        {
            EulerOrder.Xyz => (0, 1, 2),
            EulerOrder.Xzy => (0, 2, 1),
            EulerOrder.Yxz => (1, 0, 2),
            EulerOrder.Yzx => (1, 2, 0),
            EulerOrder.Zxy => (2, 0, 1),
            EulerOrder.Zyx => (2, 1, 0),
            _ => throw new ArgumentOutOfRangeException(nameof(order)),
        };
        // The sign of the permutation (a, b, c): +1 for XYZ, YZX and ZXY; -1 for the others.
        float s = (b - a + 3) % 3 == 1 ? 1f : -1f;

        Basis basis = this;
        float M(int row, int column) => basis.Row(row)[column];

        var euler = new Vector3();
        float sinSecond = s * M(a, c);
        const float almostOne = 1f - 1e-6f;
        if (order == EulerOrder.Yxz && M(1, 0) == 0f && M(0, 1) == 0f && M(0, 2) == 0f && M(2, 0) == 0f && M(0, 0) == 1f)
        {
            // A pure rotation around X: return it in its simplest form, as Godot does.
            euler.X = MathF.Atan2(-M(1, 2), M(1, 1));
        }
        else if (sinSecond < almostOne && sinSecond > -almostOne)
        {
            euler[b] = MathF.Asin(sinSecond);
            euler[a] = MathF.Atan2(-s * M(b, c), M(c, c));
            euler[c] = MathF.Atan2(-s * M(a, b), M(a, a));
        }
        else
        {
            // Gimbal lock: the first and third rotations share an axis; put it all in the first.
            euler[b] = sinSecond > 0 ? Mathf.Pi / 2f : -Mathf.Pi / 2f;
            euler[a] = MathF.Atan2(s * M(c, b), M(b, b));
            euler[c] = 0f;
        }
        return euler;
    }

    /// <summary>The rotation as a quaternion, after removing scale (and mirroring).</summary>
    public readonly Quaternion GetRotationQuaternion()
    {
        Basis orthonormalized = Orthonormalized();
        if (orthonormalized.Determinant() < 0f) orthonormalized = orthonormalized.Scaled(-Vector3.One);
        return orthonormalized.GetQuaternion();
    }

    /// <summary>The quaternion of a pure rotation basis.</summary>
    internal readonly Quaternion GetQuaternion()
    {
        float trace = Row0.X + Row1.Y + Row2.Z;
        if (trace > 0f)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            float inv = 1f / s;
            return new Quaternion((Row2.Y - Row1.Z) * inv, (Row0.Z - Row2.X) * inv, (Row1.X - Row0.Y) * inv, s * 0.25f);
        }
        if (Row0.X > Row1.Y && Row0.X > Row2.Z)
        {
            float s = MathF.Sqrt(Row0.X - Row1.Y - Row2.Z + 1f) * 2f;
            float inv = 1f / s;
            return new Quaternion(s * 0.25f, (Row0.Y + Row1.X) * inv, (Row0.Z + Row2.X) * inv, (Row2.Y - Row1.Z) * inv);
        }
        if (Row1.Y > Row2.Z)
        {
            float s = MathF.Sqrt(-Row0.X + Row1.Y - Row2.Z + 1f) * 2f;
            float inv = 1f / s;
            return new Quaternion((Row0.Y + Row1.X) * inv, s * 0.25f, (Row1.Z + Row2.Y) * inv, (Row0.Z - Row2.X) * inv);
        }
        else
        {
            float s = MathF.Sqrt(-Row0.X - Row1.Y + Row2.Z + 1f) * 2f;
            float inv = 1f / s;
            return new Quaternion((Row0.Z + Row2.X) * inv, (Row1.Z + Row2.Y) * inv, s * 0.25f, (Row1.X - Row0.Y) * inv);
        }
    }

    /// <summary>The inverse matrix. Throws if the determinant is zero, as Godot's C# API does.</summary>
    public readonly Basis Inverse()
    {
        float cofac00 = Row1.Y * Row2.Z - Row1.Z * Row2.Y;
        float cofac10 = Row1.Z * Row2.X - Row1.X * Row2.Z;
        float cofac20 = Row1.X * Row2.Y - Row1.Y * Row2.X;
        float det = Row0.X * cofac00 + Row0.Y * cofac10 + Row0.Z * cofac20;
        if (det == 0f) throw new InvalidOperationException("Matrix determinant is zero and cannot be inverted.");
        float detInv = 1f / det;

        float cofac01 = Row0.Z * Row2.Y - Row0.Y * Row2.Z;
        float cofac02 = Row0.Y * Row1.Z - Row0.Z * Row1.Y;
        float cofac11 = Row0.X * Row2.Z - Row0.Z * Row2.X;
        float cofac12 = Row0.Z * Row1.X - Row0.X * Row1.Z;
        float cofac21 = Row0.Y * Row2.X - Row0.X * Row2.Y;
        float cofac22 = Row0.X * Row1.Y - Row0.Y * Row1.X;

        return new Basis(
            cofac00 * detInv, cofac01 * detInv, cofac02 * detInv,
            cofac10 * detInv, cofac11 * detInv, cofac12 * detInv,
            cofac20 * detInv, cofac21 * detInv, cofac22 * detInv);
    }

    public readonly bool IsEqualApprox(Basis other)
        => Row0.IsEqualApprox(other.Row0) && Row1.IsEqualApprox(other.Row1) && Row2.IsEqualApprox(other.Row2);

    /// <summary>Gram-Schmidt orthonormalization of the columns, starting from X.</summary>
    public readonly Basis Orthonormalized()
    {
        Vector3 column0 = X.Normalized();
        Vector3 column1 = Y;
        Vector3 column2 = Z;
        column1 = (column1 - column0 * column0.Dot(column1)).Normalized();
        column2 = (column2 - column0 * column0.Dot(column2) - column1 * column1.Dot(column2)).Normalized();
        return new Basis(column0, column1, column2);
    }

    /// <summary>Rotates in the parent (global) frame: <c>new Basis(axis, angle) * this</c>.</summary>
    public readonly Basis Rotated(Vector3 axis, float angle) => new Basis(axis, angle) * this;

    /// <summary>Scales in the parent (global) frame: <c>Basis.FromScale(scale) * this</c>.</summary>
    public readonly Basis Scaled(Vector3 scale)
    {
        Basis b = this;
        b.Row0 *= scale.X;
        b.Row1 *= scale.Y;
        b.Row2 *= scale.Z;
        return b;
    }

    /// <summary>Dot product of the X column with <paramref name="with"/>.</summary>
    internal readonly float Tdotx(Vector3 with) => Row0.X * with.X + Row1.X * with.Y + Row2.X * with.Z;
    internal readonly float Tdoty(Vector3 with) => Row0.Y * with.X + Row1.Y * with.Y + Row2.Y * with.Z;
    internal readonly float Tdotz(Vector3 with) => Row0.Z * with.X + Row1.Z * with.Y + Row2.Z * with.Z;

    public readonly Basis Transposed() => new(Row0, Row1, Row2);

    private readonly Vector3 Row(int index) => index switch
    {
        0 => Row0,
        1 => Row1,
        2 => Row2,
        _ => throw new ArgumentOutOfRangeException(nameof(index)),
    };

    public static Basis operator *(Basis left, Basis right)
        => new(
            right.Tdotx(left.Row0), right.Tdoty(left.Row0), right.Tdotz(left.Row0),
            right.Tdotx(left.Row1), right.Tdoty(left.Row1), right.Tdotz(left.Row1),
            right.Tdotx(left.Row2), right.Tdoty(left.Row2), right.Tdotz(left.Row2));

    public static Vector3 operator *(Basis basis, Vector3 vector)
        => new(basis.Row0.Dot(vector), basis.Row1.Dot(vector), basis.Row2.Dot(vector));

    /// <summary>Multiplies by the transposed basis (the inverse, for a pure rotation).</summary>
    public static Vector3 operator *(Vector3 vector, Basis basis)
        => new(basis.Tdotx(vector), basis.Tdoty(vector), basis.Tdotz(vector));

    public static bool operator ==(Basis left, Basis right) => left.Equals(right);
    public static bool operator !=(Basis left, Basis right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Basis other && Equals(other);
    public readonly bool Equals(Basis other) => Row0.Equals(other.Row0) && Row1.Equals(other.Row1) && Row2.Equals(other.Row2);
    public override readonly int GetHashCode() => HashCode.Combine(Row0, Row1, Row2);

    public override readonly string ToString() => ToString(null);
    public readonly string ToString(string? format) => $"[X: {X.ToString(format)}, Y: {Y.ToString(format)}, Z: {Z.ToString(format)}]";
}
