// Stand-in for the Godot engine API (Godot 4 C#): Node3D and its transform hierarchy.
namespace Godot;

public partial class Node3D : Node
{
    public const long NotificationVisibilityChanged = 43;

    public event Action? VisibilityChanged;

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName VisibilityChanged = "VisibilityChanged";
    }

    public new class MethodName : Node.MethodName { }

    Transform3D _xform = Transform3D.Identity;
    Vector3 _euler, _scale = Vector3.One;
    bool _partsValid = true, _visible = true;

    public Node3D() { }

    /// <summary>
    /// TopLevel is a plain flag in this stub, so switching it inside the tree moves the node in
    /// world space; Godot instead rewrites the local transform so that the global transform stays
    /// the same.
    /// </summary>
    public bool TopLevel { get; set; }

    void EnsureParts()
    {
        if (_partsValid) return;
        _scale = _xform.Basis.Scale;
        _euler = _xform.Basis.GetEuler();
        _partsValid = true;
    }

    void Rebuild() => _xform.Basis = Basis.FromEuler(_euler) * Basis.FromScale(_scale);

    public Transform3D Transform
    {
        get => _xform;
        set { _xform = value; _partsValid = false; }
    }

    public Vector3 Position
    {
        get => _xform.Origin;
        set => _xform.Origin = value;
    }

    public Vector3 Rotation
    {
        get { EnsureParts(); return _euler; }
        set { EnsureParts(); _euler = value; Rebuild(); }
    }

    public Vector3 RotationDegrees
    {
        get { var r = Rotation; return new Vector3(Mathf.RadToDeg(r.X), Mathf.RadToDeg(r.Y), Mathf.RadToDeg(r.Z)); }
        set => Rotation = new Vector3(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
    }

    public Vector3 Scale
    {
        get { EnsureParts(); return _scale; }
        set { EnsureParts(); _scale = value; Rebuild(); }
    }

    public Basis Basis
    {
        get => _xform.Basis;
        set { _xform.Basis = value; _partsValid = false; }
    }

    public Quaternion Quaternion
    {
        get => _xform.Basis.GetRotationQuaternion();
        set { EnsureParts(); _xform.Basis = new Basis(value) * Basis.FromScale(_scale); _partsValid = false; }
    }

    public Node3D? GetParentNode3D() => TopLevel ? null : GetParentOrNull<Node3D>();

    public Transform3D GlobalTransform
    {
        get => GetParentNode3D() is { } p ? p.GlobalTransform * _xform : _xform;
        set => Transform = GetParentNode3D() is { } p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set { var g = GlobalTransform; g.Origin = value; GlobalTransform = g; }
    }

    public Basis GlobalBasis
    {
        get => GlobalTransform.Basis;
        set { var g = GlobalTransform; g.Basis = value; GlobalTransform = g; }
    }

    public Vector3 GlobalRotation
    {
        get => GlobalTransform.Basis.GetEuler();
        set
        {
            var g = GlobalTransform;
            g.Basis = Basis.FromEuler(value) * Basis.FromScale(g.Basis.Scale);
            GlobalTransform = g;
        }
    }

    public Vector3 GlobalRotationDegrees
    {
        get { var r = GlobalRotation; return new Vector3(Mathf.RadToDeg(r.X), Mathf.RadToDeg(r.Y), Mathf.RadToDeg(r.Z)); }
        set => GlobalRotation = new Vector3(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            _Notification((int)NotificationVisibilityChanged);
            EmitSignal(nameof(VisibilityChanged));
        }
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    public bool IsVisibleInTree()
    {
        for (Node3D? n = this; n != null; n = n.GetParentOrNull<Node3D>())
            if (!n._visible) return false;
        return IsInsideTree();
    }

    public Vector3 ToGlobal(Vector3 localPoint) => GlobalTransform * localPoint;
    public Vector3 ToLocal(Vector3 globalPoint) => GlobalTransform.AffineInverse() * globalPoint;

    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var g = GlobalTransform;
        var scale = g.Basis.Scale;
        g.Basis = Basis.LookingAt(target - g.Origin, up ?? Vector3.Up, useModelFront) * Basis.FromScale(scale);
        GlobalTransform = g;
    }

    public void Rotate(Vector3 axis, float angle) => Transform = new Transform3D(new Basis(axis, angle) * _xform.Basis, _xform.Origin);
    public void RotateObjectLocal(Vector3 axis, float angle) => Transform = new Transform3D(_xform.Basis * new Basis(axis, angle), _xform.Origin);

    private protected override object? SaveGlobalTransform() => GlobalTransform;
    private protected override void RestoreGlobalTransform(object saved) => GlobalTransform = (Transform3D)saved;
}
