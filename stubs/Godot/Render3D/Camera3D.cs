// Stand-in for the Godot engine API (Godot 4 C#): Camera3D, the current camera per viewport and
// Godot's projection math (unproject, rays, frustum) from the camera transform and viewport size.
namespace Godot;

public partial class Camera3D : Node3D
{
    public const long NotificationBecameCurrent = 50;
    public const long NotificationLostCurrent = 51;

    public enum ProjectionType : long { Perspective = 0, Orthogonal = 1, Frustum = 2 }
    public enum KeepAspectEnum : long { Width = 0, Height = 1 }
    public enum DopplerTrackingEnum : long { Disabled = 0, IdleStep = 1, PhysicsStep = 2 }

    bool _current;
    Viewport? _viewport;

    public Camera3D() { }

    public float Fov { get; set; } = 75;
    public float Size { get; set; } = 1;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000;
    public ProjectionType Projection { get; set; }
    public KeepAspectEnum KeepAspect { get; set; } = KeepAspectEnum.Height;
    public uint CullMask { get; set; } = 0xFFFFF;
    public Environment? Environment { get; set; }
    public float HOffset { get; set; }
    public float VOffset { get; set; }
    public DopplerTrackingEnum DopplerTracking { get; set; }

    // ---- current camera ----

    /// <summary>Whether this is its viewport's camera (in the tree), or will become it on entering.</summary>
    public bool Current
    {
        get => IsCurrent();
        set { if (value) MakeCurrent(); else ClearCurrent(); }
    }

    public void MakeCurrent()
    {
        _current = true;
        if (!IsInsideTree()) return;
        GetViewport()?.SetCamera3D(this);
    }

    public void ClearCurrent(bool enableNext = true)
    {
        _current = false;
        if (!IsInsideTree()) return;
        var vp = GetViewport();
        if (vp != null && vp.CurrentCamera == this)
        {
            vp.SetCamera3D(null);
            if (enableNext) vp.MakeNextCamera3DCurrent(this);
        }
    }

    public bool IsCurrent() => IsInsideTree() ? GetViewport()?.CurrentCamera == this : _current;

    private protected override void OnEnterTree()
    {
        base.OnEnterTree();
        _viewport = GetViewport();
        if (_viewport == null) return;
        bool first = _viewport.AddCamera3D(this);
        if (_current || first) _viewport.SetCamera3D(this);
    }

    private protected override void OnExitTree()
    {
        if (_viewport != null)
        {
            // As in Godot, a current camera that leaves stays "current" for when it comes back,
            // and another camera of the viewport takes over.
            if (_viewport.CurrentCamera == this)
            {
                _viewport.SetCamera3D(null);
                _viewport.MakeNextCamera3DCurrent(this);
                _current = true;
            }
            else _current = false;
            _viewport.RemoveCamera3D(this);
            _viewport = null;
        }
        base.OnExitTree();
    }

    // ---- projection ----

    /// <summary>The global transform, orthonormalized, shifted by HOffset/VOffset.</summary>
    public Transform3D GetCameraTransform()
    {
        var t = GlobalTransform.Orthonormalized();
        t.Origin += t.Basis.Y * VOffset + t.Basis.X * HOffset;
        return t;
    }

    Vector2 ViewportSize
    {
        get
        {
            var s = GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
            return new Vector2(Math.Max(s.X, 1), Math.Max(s.Y, 1));
        }
    }

    /// <summary>Half the view's width and height at distance 1 (perspective) or in units (orthogonal).</summary>
    Vector2 HalfExtents(Vector2 vp, float depth)
    {
        float aspect = vp.X / vp.Y;
        if (Projection == ProjectionType.Orthogonal)
            return KeepAspect == KeepAspectEnum.Width
                ? new Vector2(Size * 0.5f, Size * 0.5f / aspect)
                : new Vector2(Size * 0.5f * aspect, Size * 0.5f);
        float t = MathF.Tan(Mathf.DegToRad(Fov) * 0.5f) * depth;
        return KeepAspect == KeepAspectEnum.Width ? new Vector2(t, t / aspect) : new Vector2(t * aspect, t);
    }

    /// <summary>Normalized device coordinates of a camera-space point and its w (the depth for
    /// perspective, 1 for orthogonal).</summary>
    (Vector2 Ndc, float W) ToNdc(Vector3 local, Vector2 vp)
    {
        var he = HalfExtents(vp, 1);
        if (Projection == ProjectionType.Orthogonal) return (new Vector2(local.X / he.X, local.Y / he.Y), 1);
        float w = -local.Z;
        return (new Vector2(local.X / he.X / w, local.Y / he.Y / w), w);
    }

    /// <summary>The viewport pixel a world point projects to (as Godot, also for points behind
    /// the camera; check <see cref="IsPositionBehind"/>).</summary>
    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        var vp = ViewportSize;
        var local = GetCameraTransform().AffineInverse() * worldPoint;
        var (ndc, _) = ToNdc(local, vp);
        return new Vector2((ndc.X * 0.5f + 0.5f) * vp.X, (-ndc.Y * 0.5f + 0.5f) * vp.Y);
    }

    public bool IsPositionBehind(Vector3 worldPoint)
    {
        var t = GlobalTransform;
        var eyeDir = -t.Basis.Z.Normalized();
        return eyeDir.Dot(worldPoint - t.Origin) < Near;
    }

    /// <summary>Inside the six frustum planes (near, far and the four sides).</summary>
    public bool IsPositionInFrustum(Vector3 worldPoint)
    {
        var vp = ViewportSize;
        var local = GetCameraTransform().AffineInverse() * worldPoint;
        float depth = -local.Z;
        if (depth < Near || depth > Far) return false;
        var (ndc, _) = ToNdc(local, vp);
        return Math.Abs(ndc.X) <= 1 && Math.Abs(ndc.Y) <= 1;
    }

    public Vector3 ProjectRayOrigin(Vector2 screenPoint)
    {
        var ct = GetCameraTransform();
        if (Projection != ProjectionType.Orthogonal) return ct.Origin;
        var vp = ViewportSize;
        var he = HalfExtents(vp, 1);
        var p = screenPoint / vp;
        var ray = new Vector3(p.X * he.X * 2 - he.X, (1 - p.Y) * he.Y * 2 - he.Y, -Near);
        return ct * ray;
    }

    public Vector3 ProjectLocalRayNormal(Vector2 screenPoint)
    {
        if (Projection == ProjectionType.Orthogonal) return new Vector3(0, 0, -1);
        var vp = ViewportSize;
        var he = HalfExtents(vp, Near);
        return new Vector3((screenPoint.X / vp.X * 2 - 1) * he.X, ((1 - screenPoint.Y / vp.Y) * 2 - 1) * he.Y, -Near).Normalized();
    }

    public Vector3 ProjectRayNormal(Vector2 screenPoint) =>
        (GetCameraTransform().Basis * ProjectLocalRayNormal(screenPoint)).Normalized();
}
