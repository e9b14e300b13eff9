using Godot;

namespace Evvelia.Client;

/// <summary>
/// XZ düzleminde mesafe: yükseklik (Y) hesaba katılmaz.
/// </summary>
public static class FlatDistance
{
    public static float FlatDistanceTo(this Vector3 a, Vector3 b)
    {
        // Y is dropped: (0,5,0) to (3,-2,4) gives 5, not the full 3D length.
        return new Vector2(a.X - b.X, a.Z - b.Z).Length();
    }
}
