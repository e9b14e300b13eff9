// Stand-in for the Godot engine API (Godot 4 C#): Geometry2D, 2D geometry helpers.
namespace Godot;

public static partial class Geometry2D
{
    /// <summary>The point on segment <paramref name="s1"/>–<paramref name="s2"/> closest to <paramref name="point"/>.</summary>
    public static Vector2 GetClosestPointToSegment(Vector2 point, Vector2 s1, Vector2 s2)
    {
        Vector2 p = point - s1;
        Vector2 n = s2 - s1;
        float l2 = n.LengthSquared();
        if (l2 < 1e-20f) return s1; // Both ends are the same point.
        float d = n.Dot(p) / l2;
        if (d <= 0f) return s1;
        if (d >= 1f) return s2;
        return s1 + n * d;
    }
}
