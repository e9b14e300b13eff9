// Stand-in for the Godot engine API (Godot 4 C#): Transform2D, a 2D affine transform (2x3 matrix).
namespace Godot;

public struct Transform2D : IEquatable<Transform2D>
{
    /// <summary>The basis X column.</summary>
    public Vector2 X;
    /// <summary>The basis Y column.</summary>
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos)
    {
        X = xAxis;
        Y = yAxis;
        Origin = originPos;
    }

    /// <summary>Builds a transform from its elements; <c>xy</c> is the Y component of the X column.</summary>
    public Transform2D(float xx, float xy, float yx, float yy, float ox, float oy)
    {
        X = new Vector2(xx, xy);
        Y = new Vector2(yx, yy);
        Origin = new Vector2(ox, oy);
    }

    public static Transform2D Identity => new(1f, 0f, 0f, 1f, 0f, 0f);

    /// <summary>Applies only the basis (no translation) to <paramref name="v"/>.</summary>
    public readonly Vector2 BasisXform(Vector2 v) => X * v.X + Y * v.Y;

    public static Transform2D operator *(Transform2D left, Transform2D right)
        => new(left.BasisXform(right.X), left.BasisXform(right.Y), left * right.Origin);

    public static Vector2 operator *(Transform2D transform, Vector2 vector) => transform.BasisXform(vector) + transform.Origin;

    public static bool operator ==(Transform2D left, Transform2D right) => left.Equals(right);
    public static bool operator !=(Transform2D left, Transform2D right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Transform2D other && Equals(other);
    public readonly bool Equals(Transform2D other) => X.Equals(other.X) && Y.Equals(other.Y) && Origin.Equals(other.Origin);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);

    public override readonly string ToString() => ToString(null);
    public readonly string ToString(string? format) => $"[X: {X.ToString(format)}, Y: {Y.ToString(format)}, O: {Origin.ToString(format)}]";
}
