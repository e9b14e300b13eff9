// Stand-in for the Godot engine API (Godot 4 C#): Mesh, ArrayMesh (surface bookkeeping),
// ImporterMesh and the primitive meshes (properties and bounding boxes only; nothing is drawn).
using Godot.Collections;
using Array = Godot.Collections.Array;

namespace Godot;

public partial class Mesh : Resource
{
    public enum PrimitiveType : long { Points = 0, Lines = 1, LineStrip = 2, Triangles = 3, TriangleStrip = 4 }

    public enum ArrayType : long
    {
        Vertex = 0, Normal = 1, Tangent = 2, Color = 3, TexUV = 4, TexUV2 = 5, Custom0 = 6, Custom1 = 7,
        Custom2 = 8, Custom3 = 9, Bones = 10, Weights = 11, Index = 12, Max = 13,
    }

    [Flags]
    public enum ArrayFormat : long
    {
        FormatVertex = 1, FormatNormal = 2, FormatTangent = 4, FormatColor = 8, FormatTexUV = 16, FormatTexUV2 = 32,
        FormatCustom0 = 64, FormatCustom1 = 128, FormatCustom2 = 256, FormatCustom3 = 512, FormatBones = 1024,
        FormatWeights = 2048, FormatIndex = 4096, FormatBlendShapeMask = 7, FormatCustomBase = 13, FormatCustomBits = 3,
        FormatCustom0Shift = 13, FormatCustom1Shift = 16, FormatCustom2Shift = 19, FormatCustom3Shift = 22,
        FormatCustomMask = 7, CompressFlagsBase = 25, FlagUse2DVertices = 33554432, FlagUseDynamicUpdate = 67108864,
        FlagUse8BoneWeights = 134217728, FlagUsesEmptyVertexArray = 268435456, FlagCompressAttributes = 536870912,
    }

    public enum BlendShapeMode : long { Normalized = 0, Relative = 1 }

    public virtual int GetSurfaceCount() => 0;

    /// <summary>The surface's arrays indexed by <see cref="ArrayType"/> (Nil where absent);
    /// an empty array for a bad index, as Godot logs and returns.</summary>
    public virtual Array SurfaceGetArrays(int surfIdx) => new();

    public virtual Material? SurfaceGetMaterial(int surfIdx) => null;

    public virtual void SurfaceSetMaterial(int surfIdx, Material? material) { }

    public virtual Aabb GetAabb() => new();

    internal static Aabb AabbOf(Vector3[] verts)
    {
        if (verts.Length == 0) return new Aabb();
        var box = new Aabb(verts[0], Vector3.Zero);
        for (int i = 1; i < verts.Length; i++) box = box.Expand(verts[i]);
        return box;
    }

    /// <summary>A copy of a mesh array whose packed arrays are copied too (Godot's packed arrays
    /// are values), with exactly <see cref="ArrayType.Max"/> entries.</summary>
    internal static Array CopyArrays(Array arrays)
    {
        var copy = new Array();
        copy.Resize((int)ArrayType.Max);
        for (int i = 0; i < (int)ArrayType.Max && i < arrays.Count; i++)
            copy[i] = arrays[i].Obj is System.Array a ? Variant.FromObject(a.Clone()) : arrays[i];
        return copy;
    }

    internal static ArrayFormat FormatOf(Array arrays)
    {
        ArrayFormat f = 0;
        for (int i = 0; i < (int)ArrayType.Max && i < arrays.Count; i++)
            if (arrays[i].VariantType != Variant.Type.Nil) f |= (ArrayFormat)(1L << i);
        return f;
    }
}

/// <summary>A mesh built from arrays. Surfaces are kept as given: their arrays, primitive,
/// format, material and name.</summary>
public partial class ArrayMesh : Mesh
{
    sealed class Surface
    {
        public PrimitiveType Primitive;
        public Array Arrays = new();
        public ArrayFormat Format;
        public Material? Material;
        public string Name = "";
        public Aabb Aabb;
    }

    readonly List<Surface> _surfaces = new();
    readonly List<StringName> _blendShapes = new();

    public ArrayMesh() { }

    public new BlendShapeMode BlendShapeMode { get; set; } = Mesh.BlendShapeMode.Relative;
    public Aabb CustomAabb { get; set; }
    public ArrayMesh? ShadowMesh { get; set; }

    bool ValidSurface(int idx, string what)
    {
        if (idx >= 0 && idx < _surfaces.Count) return true;
        GD.PushError($"{what}: surface index {idx} out of range ({_surfaces.Count} surfaces).");
        return false;
    }

    public void AddSurfaceFromArrays(PrimitiveType primitive, Array arrays, Array<Array>? blendShapes = null,
        Dictionary? lods = null, ArrayFormat flags = 0)
    {
        if (arrays == null || arrays.Count != (int)ArrayType.Max || arrays[(int)ArrayType.Vertex].VariantType == Variant.Type.Nil)
        {
            GD.PushError("add_surface_from_arrays: the arrays must have Mesh.ArrayType.Max entries and a vertex array.");
            return;
        }
        // The blendShapes and lods arguments are ignored here, so no blend-shape or LOD data is
        // kept. Godot stores both with the surface and rejects blend-shape arrays whose count
        // differs from the mesh's blend-shape count.
        var copy = CopyArrays(arrays);
        _surfaces.Add(new Surface
        {
            Primitive = primitive,
            Arrays = copy,
            Format = FormatOf(copy) | flags,
            Aabb = AabbOf(copy[(int)ArrayType.Vertex].AsVector3Array()),
        });
        EmitChanged();
    }

    public override int GetSurfaceCount() => _surfaces.Count;

    public override Array SurfaceGetArrays(int surfIdx) =>
        ValidSurface(surfIdx, "surface_get_arrays") ? CopyArrays(_surfaces[surfIdx].Arrays) : new Array();

    public override Material? SurfaceGetMaterial(int surfIdx) =>
        ValidSurface(surfIdx, "surface_get_material") ? _surfaces[surfIdx].Material : null;

    public override void SurfaceSetMaterial(int surfIdx, Material? material)
    {
        if (ValidSurface(surfIdx, "surface_set_material")) _surfaces[surfIdx].Material = material;
    }

    public ArrayFormat SurfaceGetFormat(int surfIdx) =>
        ValidSurface(surfIdx, "surface_get_format") ? _surfaces[surfIdx].Format : 0;

    public PrimitiveType SurfaceGetPrimitiveType(int surfIdx) =>
        ValidSurface(surfIdx, "surface_get_primitive_type") ? _surfaces[surfIdx].Primitive : PrimitiveType.Points;

    public void SurfaceSetName(int surfIdx, string name)
    {
        if (ValidSurface(surfIdx, "surface_set_name")) _surfaces[surfIdx].Name = name;
    }

    /// <summary>
    /// _blendShapes is only filled by Duplicate from another ArrayMesh's list, so a mesh built here
    /// always reports 0, unlike Godot, which counts the shapes added to the mesh.
    /// </summary>
    public int GetBlendShapeCount() => _blendShapes.Count;

    public override Aabb GetAabb()
    {
        if (CustomAabb != default) return CustomAabb;
        if (_surfaces.Count == 0) return new Aabb();
        var box = _surfaces[0].Aabb;
        for (int i = 1; i < _surfaces.Count; i++) box = box.Merge(_surfaces[i].Aabb);
        return box;
    }

    public override Resource Duplicate(bool subresources = false)
    {
        var copy = new ArrayMesh
        {
            ResourceName = ResourceName, BlendShapeMode = BlendShapeMode, CustomAabb = CustomAabb, ShadowMesh = ShadowMesh,
        };
        copy._blendShapes.AddRange(_blendShapes);
        foreach (var s in _surfaces)
            copy._surfaces.Add(new Surface
            {
                Primitive = s.Primitive, Arrays = CopyArrays(s.Arrays), Format = s.Format, Name = s.Name, Aabb = s.Aabb,
                Material = subresources ? s.Material?.Duplicate(true) as Material : s.Material,
            });
        return copy;
    }
}

/// <summary>The importer's mesh: surfaces kept as given; GetMesh turns them into an ArrayMesh.
/// LOD generation does nothing.</summary>
public partial class ImporterMesh : Resource
{
    sealed class Surface
    {
        public Mesh.PrimitiveType Primitive;
        public Array Arrays = new();
        public Material? Material;
        public string Name = "";
        public ulong Flags;
    }

    readonly List<Surface> _surfaces = new();
    readonly List<string> _blendShapes = new();

    public ImporterMesh() { }

    public void AddSurface(Mesh.PrimitiveType primitive, Array arrays, Array<Array>? blendShapes = null, Dictionary? lods = null,
        Material? material = null, string name = "", ulong flags = 0)
    {
        if (arrays == null || arrays.Count != (int)Mesh.ArrayType.Max)
        {
            GD.PushError("add_surface: the arrays must have Mesh.ArrayType.Max entries.");
            return;
        }
        // The blendShapes and lods arguments are dropped here. Unlike ArrayMesh, this does not
        // check for a vertex array, so a surface without one is accepted and then skipped by
        // GetMesh.
        _surfaces.Add(new Surface { Primitive = primitive, Arrays = Mesh.CopyArrays(arrays), Material = material, Name = name, Flags = flags });
    }

    public int GetSurfaceCount() => _surfaces.Count;
    public int GetBlendShapeCount() => _blendShapes.Count;
    public void Clear() { _surfaces.Clear(); _blendShapes.Clear(); }

    public void GenerateLods(float normalMergeAngle, float normalSplitAngle, Array boneTransformArray) { }

    public ArrayMesh GetMesh(ArrayMesh? baseMesh = null)
    {
        // Each call here appends every surface again, to baseMesh or to a new ArrayMesh. Godot
        // builds its mesh once and returns that same mesh on later calls until the importer mesh
        // is cleared.
        var mesh = baseMesh ?? new ArrayMesh();
        foreach (var s in _surfaces)
        {
            int idx = mesh.GetSurfaceCount();
            mesh.AddSurfaceFromArrays(s.Primitive, s.Arrays, null, null, (Mesh.ArrayFormat)(long)s.Flags);
            if (mesh.GetSurfaceCount() > idx)
            {
                if (s.Material != null) mesh.SurfaceSetMaterial(idx, s.Material);
                if (s.Name.Length > 0) mesh.SurfaceSetName(idx, s.Name);
            }
        }
        return mesh;
    }
}

/// <summary>Base of the primitive meshes: one surface, its material, and a bounding box from
/// the primitive's size. No vertices are generated.</summary>
public partial class PrimitiveMesh : Mesh
{
    public Material? Material { get; set; }
    public Aabb CustomAabb { get; set; }

    public override int GetSurfaceCount() => 1;

    public override Array SurfaceGetArrays(int surfIdx)
    {
        var arrays = new Array();
        arrays.Resize((int)ArrayType.Max);
        // An index other than 0 gives an empty array here with no message, whereas Godot logs an
        // index error before returning it.
        if (surfIdx != 0) return new Array();
        arrays[(int)ArrayType.Vertex] = System.Array.Empty<Vector3>();
        return arrays;
    }

    public override Material? SurfaceGetMaterial(int surfIdx) => surfIdx == 0 ? Material : null;

    public override void SurfaceSetMaterial(int surfIdx, Material? material)
    {
        if (surfIdx == 0) Material = material;
    }

    public override Aabb GetAabb() => CustomAabb != default ? CustomAabb : PrimitiveAabb();

    private protected virtual Aabb PrimitiveAabb() => new();

    private protected static Aabb Centered(Vector3 size) => new(-size * 0.5f, size);
}

public partial class BoxMesh : PrimitiveMesh
{
    public BoxMesh() { }
    public Vector3 Size { get; set; } = Vector3.One;
    public int SubdivideWidth { get; set; }
    public int SubdivideHeight { get; set; }
    public int SubdivideDepth { get; set; }
    private protected override Aabb PrimitiveAabb() => Centered(Size);
}

public partial class CapsuleMesh : PrimitiveMesh
{
    public CapsuleMesh() { }
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 8;
    private protected override Aabb PrimitiveAabb() => Centered(new Vector3(Radius * 2, Height, Radius * 2));
}

public partial class CylinderMesh : PrimitiveMesh
{
    public CylinderMesh() { }
    public float TopRadius { get; set; } = 0.5f;
    public float BottomRadius { get; set; } = 0.5f;
    public float Height { get; set; } = 2;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 4;
    public bool CapTop { get; set; } = true;
    public bool CapBottom { get; set; } = true;
    private protected override Aabb PrimitiveAabb()
    {
        float r = Math.Max(TopRadius, BottomRadius);
        return Centered(new Vector3(r * 2, Height, r * 2));
    }
}

public partial class SphereMesh : PrimitiveMesh
{
    public SphereMesh() { }
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;
    private protected override Aabb PrimitiveAabb() => Centered(new Vector3(Radius * 2, Height, Radius * 2));
}

public partial class PlaneMesh : PrimitiveMesh
{
    public enum OrientationEnum : long { FaceX = 0, FaceY = 1, FaceZ = 2 }

    public PlaneMesh() { }
    public Vector2 Size { get; set; } = new(2, 2);
    public int SubdivideWidth { get; set; }
    public int SubdivideDepth { get; set; }
    public Vector3 CenterOffset { get; set; }
    public OrientationEnum Orientation { get; set; } = OrientationEnum.FaceY;

    private protected override Aabb PrimitiveAabb()
    {
        var s = Orientation switch
        {
            OrientationEnum.FaceX => new Vector3(0, Size.Y, Size.X),
            OrientationEnum.FaceZ => new Vector3(Size.X, Size.Y, 0),
            _ => new Vector3(Size.X, 0, Size.Y),
        };
        var box = Centered(s);
        box.Position += CenterOffset;
        return box;
    }
}

/// <summary>In Godot 4 a QuadMesh is a PlaneMesh facing +Z, 1×1 by default.</summary>
public partial class QuadMesh : PlaneMesh
{
    public QuadMesh()
    {
        Size = Vector2.One;
        Orientation = OrientationEnum.FaceZ;
    }
}

public partial class TorusMesh : PrimitiveMesh
{
    public TorusMesh() { }
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1;
    public int Rings { get; set; } = 64;
    public int RingSegments { get; set; } = 32;
    private protected override Aabb PrimitiveAabb()
    {
        float tube = Math.Abs(OuterRadius - InnerRadius) * 0.5f;
        float r = Math.Max(OuterRadius, InnerRadius);
        return Centered(new Vector3(r * 2, tube * 2, r * 2));
    }
}

public partial class PrismMesh : PrimitiveMesh
{
    public PrismMesh() { }
    public Vector3 Size { get; set; } = Vector3.One;
    public int SubdivideWidth { get; set; }
    public int SubdivideHeight { get; set; }
    public int SubdivideDepth { get; set; }
    private protected override Aabb PrimitiveAabb() => Centered(Size);
}
