// Stand-in for the Godot engine API (Godot 4 C#): Transform3D, a 3D affine transform (basis + origin).
namespace Godot;

public struct Transform3D : IEquatable<Transform3D>
{
    public Basis Basis;
    public Vector3 Origin;

    public Transform3D(Basis basis, Vector3 origin)
    {
        Basis = basis;
        Origin = origin;
    }

    public Transform3D(Vector3 column0, Vector3 column1, Vector3 column2, Vector3 origin)
    {
        Basis = new Basis(column0, column1, column2);
        Origin = origin;
    }

    /// <summary>Builds a transform from its elements; the first nine are the basis, row by row.</summary>
    public Transform3D(float xx, float yx, float zx, float xy, float yy, float zy, float xz, float yz, float zz, float ox, float oy, float oz)
    {
        Basis = new Basis(xx, yx, zx, xy, yy, zy, xz, yz, zz);
        Origin = new Vector3(ox, oy, oz);
    }

    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);

    /// <summary>The inverse of any invertible transform (scale and shear included).</summary>
    public readonly Transform3D AffineInverse()
    {
        Basis basisInv = Basis.Inverse();
        return new Transform3D(basisInv, basisInv * -Origin);
    }

    /// <summary>Interpolates scale and origin linearly and the rotation by quaternion slerp.</summary>
    public readonly Transform3D InterpolateWith(Transform3D transform, float weight)
    {
        Vector3 sourceScale = Basis.Scale;
        Quaternion sourceRotation = Basis.GetRotationQuaternion();
        Vector3 destinationScale = transform.Basis.Scale;
        Quaternion destinationRotation = transform.Basis.GetRotationQuaternion();

        Quaternion rotation = sourceRotation.Slerp(destinationRotation, weight).Normalized();
        Vector3 scale = sourceScale.Lerp(destinationScale, weight);
        var basis = new Basis(rotation) * Basis.FromScale(scale);
        return new Transform3D(basis, Origin.Lerp(transform.Origin, weight));
    }

    public readonly bool IsEqualApprox(Transform3D other) => Basis.IsEqualApprox(other.Basis) && Origin.IsEqualApprox(other.Origin);

    /// <summary>Keeps the origin and turns the -Z axis (or +Z with <paramref name="useModelFront"/>) towards <paramref name="target"/>.</summary>
    public readonly Transform3D LookingAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
        => new(Basis.LookingAt(target - Origin, up ?? Vector3.Up, useModelFront), Origin);

    public readonly Transform3D LookingAt(Vector3 target, Vector3 up) => LookingAt(target, up, false);

    public readonly Transform3D Orthonormalized() => new(Basis.Orthonormalized(), Origin);

    public static Transform3D operator *(Transform3D left, Transform3D right)
        => new(left.Basis * right.Basis, left * right.Origin);

    public static Vector3 operator *(Transform3D transform, Vector3 vector) => transform.Basis * vector + transform.Origin;

    /// <summary>Inverse-transforms <paramref name="vector"/>, assuming the basis is orthonormal.</summary>
    public static Vector3 operator *(Vector3 vector, Transform3D transform) => (vector - transform.Origin) * transform.Basis;

    /// <summary>The axis-aligned box that encloses the transformed box.</summary>
    public static Aabb operator *(Transform3D transform, Aabb aabb)
    {
        Vector3 start = aabb.Position;
        Vector3 end = aabb.End;
        var result = new Aabb(transform * start, Vector3.Zero);
        for (int i = 1; i < 8; i++)
        {
            var corner = new Vector3((i & 1) != 0 ? end.X : start.X, (i & 2) != 0 ? end.Y : start.Y, (i & 4) != 0 ? end.Z : start.Z);
            result = result.Expand(transform * corner);
        }
        return result;
    }

    public static bool operator ==(Transform3D left, Transform3D right) => left.Equals(right);
    public static bool operator !=(Transform3D left, Transform3D right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Transform3D other && Equals(other);
    public readonly bool Equals(Transform3D other) => Basis.Equals(other.Basis) && Origin.Equals(other.Origin);
    public override readonly int GetHashCode() => HashCode.Combine(Basis, Origin);

    public override readonly string ToString() => ToString(null);

    public readonly string ToString(string? format)
        => $"[X: {Basis.X.ToString(format)}, Y: {Basis.Y.ToString(format)}, Z: {Basis.Z.ToString(format)}, O: {Origin.ToString(format)}]";
}
