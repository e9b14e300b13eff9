// Stand-in for the Godot engine API (Godot 4 C#): VisualInstance3D, GeometryInstance3D,
// MeshInstance3D, MultiMesh and MultiMeshInstance3D (stored state, bounding boxes, material
// lookup; nothing is drawn).
namespace Godot;

public partial class VisualInstance3D : Node3D
{
    public uint Layers { get; set; } = 1;

    /// <summary>The local bounding box of what this instance draws.</summary>
    public virtual Aabb GetAabb() => new();

}

public partial class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long { Off = 0, On = 1, DoubleSided = 2, ShadowsOnly = 3 }
    public enum VisibilityRangeFadeModeEnum : long { Disabled = 0, Self = 1, Dependencies = 2 }

    readonly Dictionary<string, Variant> _instanceParams = new();

    public Material? MaterialOverride { get; set; }
    public Material? MaterialOverlay { get; set; }
    public float Transparency { get; set; }
    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public float ExtraCullMargin { get; set; }
    public Aabb CustomAabb { get; set; }
    public float VisibilityRangeBegin { get; set; }
    public float VisibilityRangeBeginMargin { get; set; }
    public float VisibilityRangeEnd { get; set; }
    public float VisibilityRangeEndMargin { get; set; }
    public VisibilityRangeFadeModeEnum VisibilityRangeFadeMode { get; set; }

    /// <summary>Per-instance shader uniforms; a Nil value removes the override, as in Godot.</summary>
    public void SetInstanceShaderParameter(StringName name, Variant value)
    {
        if (value.VariantType == Variant.Type.Nil) _instanceParams.Remove(name);
        else _instanceParams[name] = value;
    }

    public Variant GetInstanceShaderParameter(StringName name) =>
        _instanceParams.TryGetValue(name, out var v) ? v : default;
}

public partial class MeshInstance3D : GeometryInstance3D
{
    readonly Dictionary<int, Material?> _surfaceOverrides = new();
    Mesh? _mesh;

    public MeshInstance3D() { }

    /// <summary>Setting a mesh drops surface overrides past its surface count, as Godot resizes
    /// the override list.</summary>
    public Mesh? Mesh
    {
        get => _mesh;
        set
        {
            _mesh = value;
            int n = value?.GetSurfaceCount() ?? 0;
            foreach (var k in _surfaceOverrides.Keys.Where(k => k >= n).ToList()) _surfaceOverrides.Remove(k);
        }
    }

    public Skin? Skin { get; set; }
    public NodePath Skeleton { get; set; } = new("..");

    public int GetSurfaceOverrideMaterialCount() => _mesh?.GetSurfaceCount() ?? 0;

    public void SetSurfaceOverrideMaterial(int surface, Material? material)
    {
        if (surface < 0 || surface >= GetSurfaceOverrideMaterialCount())
        {
            GD.PushError($"set_surface_override_material: surface index {surface} out of range.");
            return;
        }
        if (material == null) _surfaceOverrides.Remove(surface);
        else _surfaceOverrides[surface] = material;
    }

    public Material? GetSurfaceOverrideMaterial(int surface)
    {
        if (surface < 0 || surface >= GetSurfaceOverrideMaterialCount())
        {
            GD.PushError($"get_surface_override_material: surface index {surface} out of range.");
            return null;
        }
        return _surfaceOverrides.TryGetValue(surface, out var m) ? m : null;
    }

    /// <summary>Godot's order: the material override, then the surface override, then the mesh's
    /// surface material.</summary>
    public Material? GetActiveMaterial(int surface)
    {
        if (MaterialOverride != null) return MaterialOverride;
        if (_surfaceOverrides.TryGetValue(surface, out var m) && m != null) return m;
        if (_mesh == null || _mesh.GetSurfaceCount() == 0) return null;
        return _mesh.SurfaceGetMaterial(surface);
    }

    public override Aabb GetAabb() => _mesh?.GetAabb() ?? new Aabb();

    public int GetBlendShapeCount() => _mesh is ArrayMesh am ? am.GetBlendShapeCount() : 0;
}

/// <summary>Instance transforms (and colors and custom data) of one mesh drawn many times.</summary>
public partial class MultiMesh : Resource
{
    public enum TransformFormatEnum : long { Transform2D = 0, Transform3D = 1 }

    Transform3D[] _xforms = System.Array.Empty<Transform3D>();
    Color[] _colors = System.Array.Empty<Color>();
    Color[] _custom = System.Array.Empty<Color>();
    int _count;

    public MultiMesh() { }

    public TransformFormatEnum TransformFormat { get; set; } = TransformFormatEnum.Transform2D;
    public Mesh? Mesh { get; set; }
    public int VisibleInstanceCount { get; set; } = -1;
    public Aabb CustomAabb { get; set; }

    /// <summary>Setting the count reallocates the instance data (reset to identity), as in Godot.</summary>
    public int InstanceCount
    {
        get => _count;
        set
        {
            _count = Math.Max(0, value);
            _xforms = Enumerable.Repeat(Transform3D.Identity, _count).ToArray();
            _colors = Enumerable.Repeat(Colors.White, _count).ToArray();
            _custom = new Color[_count];
        }
    }

    bool Valid(int instance, string what)
    {
        if (instance >= 0 && instance < _count) return true;
        GD.PushError($"{what}: instance index {instance} out of range ({_count} instances).");
        return false;
    }

    public void SetInstanceTransform(int instance, Transform3D transform)
    {
        // Stores the transform whatever TransformFormat is. Godot's renderer rejects a Transform3D
        // on a multimesh in Transform2D format, which is the default.
        if (Valid(instance, "set_instance_transform")) _xforms[instance] = transform;
    }

    public Transform3D GetInstanceTransform(int instance) =>
        Valid(instance, "get_instance_transform") ? _xforms[instance] : Transform3D.Identity;

    /// <summary>The mesh's box placed at every instance.</summary>
    public Aabb GetAabb()
    {
        if (CustomAabb != default) return CustomAabb;
        if (Mesh == null || _count == 0) return new Aabb();
        var box = Mesh.GetAabb();
        var total = _xforms[0] * box;
        for (int i = 1; i < _count; i++) total = total.Merge(_xforms[i] * box);
        return total;
    }

    public override Resource Duplicate(bool subresources = false)
    {
        var copy = (MultiMesh)base.Duplicate(subresources);
        copy._xforms = (Transform3D[])_xforms.Clone();
        copy._colors = (Color[])_colors.Clone();
        copy._custom = (Color[])_custom.Clone();
        return copy;
    }
}

public partial class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMeshInstance3D() { }
    public MultiMesh? Multimesh { get; set; }
    public override Aabb GetAabb() => Multimesh?.GetAabb() ?? new Aabb();
}
