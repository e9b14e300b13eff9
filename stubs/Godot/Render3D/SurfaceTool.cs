// Stand-in for the Godot engine API (Godot 4 C#): SurfaceTool, which builds mesh arrays vertex
// by vertex (normals, indexing and commit to an ArrayMesh work as in Godot).
using Array = Godot.Collections.Array;

namespace Godot;

public partial class SurfaceTool : RefCounted
{
    public enum CustomFormat : long
    {
        Rgba8Unorm = 0, Rgba8Snorm = 1, RgHalf = 2, RgbaHalf = 3, RFloat = 4, RgFloat = 5, RgbFloat = 6, RgbaFloat = 7, Max = 8,
    }

    public enum SkinWeightCount : long { Skin4Weights = 0, Skin8Weights = 1 }

    struct Vertex : IEquatable<Vertex>
    {
        public Vector3 Position, Normal, Binormal, Tangent;
        public Vector2 UV, UV2;
        public Color Color;
        public Color[] Custom;
        public int[] Bones;
        public float[] Weights;
        public uint SmoothGroup;

        public bool Equals(Vertex o) =>
            Position == o.Position && Normal == o.Normal && Binormal == o.Binormal && Tangent == o.Tangent
            && UV == o.UV && UV2 == o.UV2 && Color == o.Color && SmoothGroup == o.SmoothGroup
            && Custom.AsSpan().SequenceEqual(o.Custom) && Bones.AsSpan().SequenceEqual(o.Bones) && Weights.AsSpan().SequenceEqual(o.Weights);
        public override bool Equals(object? obj) => obj is Vertex v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(Position, Normal, UV, Color, SmoothGroup);
    }

    readonly List<Vertex> _vertices = new();
    readonly List<int> _indices = new();
    Mesh.PrimitiveType _primitive = Mesh.PrimitiveType.Triangles;
    Mesh.ArrayFormat _format;
    bool _begun, _first;
    Material? _material;
    SkinWeightCount _skinWeights = SkinWeightCount.Skin4Weights;
    readonly CustomFormat[] _customFormat = { CustomFormat.Max, CustomFormat.Max, CustomFormat.Max, CustomFormat.Max };

    // The attributes the next vertex gets.
    Vector3 _lastNormal, _lastTangent, _lastBinormal;
    Vector2 _lastUV, _lastUV2;
    Color _lastColor;
    readonly Color[] _lastCustom = new Color[4];
    int[] _lastBones = System.Array.Empty<int>();
    float[] _lastWeights = System.Array.Empty<float>();
    uint _lastSmoothGroup;

    public SurfaceTool() { }

    int WeightsPerVertex => _skinWeights == SkinWeightCount.Skin8Weights ? 8 : 4;

    public void Begin(Mesh.PrimitiveType primitive)
    {
        Clear();
        _primitive = primitive;
        _begun = true;
        _first = true;
    }

    public void Clear()
    {
        _begun = false;
        _first = false;
        _vertices.Clear();
        _indices.Clear();
        _format = 0;
        _lastNormal = _lastTangent = _lastBinormal = Vector3.Zero;
        _lastUV = _lastUV2 = Vector2.Zero;
        _lastColor = new Color(0, 0, 0, 1);
        System.Array.Clear(_lastCustom);
        _lastBones = System.Array.Empty<int>();
        _lastWeights = System.Array.Empty<float>();
        _lastSmoothGroup = 0;
        for (int i = 0; i < 4; i++) _customFormat[i] = CustomFormat.Max;
    }

    /// <summary>Godot's rule: an attribute may start only before the first vertex.</summary>
    bool Attribute(Mesh.ArrayFormat flag, string what)
    {
        if (!_begun) { GD.PushError($"{what}: call Begin first."); return false; }
        if (!_first && (_format & flag) == 0)
        {
            GD.PushError($"{what}: the vertex format has no such attribute (it must be set before the first vertex).");
            return false;
        }
        _format |= flag;
        return true;
    }

    public void SetColor(Color color) { if (Attribute(Mesh.ArrayFormat.FormatColor, "set_color")) _lastColor = color; }
    public void SetNormal(Vector3 normal) { if (Attribute(Mesh.ArrayFormat.FormatNormal, "set_normal")) _lastNormal = normal; }
    public void SetUV(Vector2 uV) { if (Attribute(Mesh.ArrayFormat.FormatTexUV, "set_uv")) _lastUV = uV; }

    public void AddVertex(Vector3 vertex)
    {
        if (!_begun) { GD.PushError("add_vertex: call Begin first."); return; }
        var v = new Vertex
        {
            Position = vertex, Normal = _lastNormal, Tangent = _lastTangent, Binormal = _lastBinormal,
            UV = _lastUV, UV2 = _lastUV2, Color = _lastColor, Custom = (Color[])_lastCustom.Clone(),
            SmoothGroup = _lastSmoothGroup, Bones = System.Array.Empty<int>(), Weights = System.Array.Empty<float>(),
        };
        if ((_format & (Mesh.ArrayFormat.FormatBones | Mesh.ArrayFormat.FormatWeights)) != 0)
        {
            // As in Godot, the strongest weights are kept, sorted, and normalized.
            int n = WeightsPerVertex;
            var pairs = new List<(int Bone, float Weight)>();
            for (int i = 0; i < _lastBones.Length || i < _lastWeights.Length; i++)
                pairs.Add((i < _lastBones.Length ? _lastBones[i] : 0, i < _lastWeights.Length ? _lastWeights[i] : 0));
            pairs.Sort((a, b) => b.Weight.CompareTo(a.Weight));
            while (pairs.Count < n) pairs.Add((0, 0));
            if (pairs.Count > n) pairs.RemoveRange(n, pairs.Count - n);
            float total = pairs.Sum(p => p.Weight);
            v.Bones = pairs.Select(p => p.Bone).ToArray();
            v.Weights = pairs.Select(p => total > 0 ? p.Weight / total : 0).ToArray();
        }
        _vertices.Add(v);
        _first = false;
        _format |= Mesh.ArrayFormat.FormatVertex;
    }

    public void AddIndex(int index)
    {
        if (!_begun) { GD.PushError("add_index: call Begin first."); return; }
        if (index < 0) { GD.PushError("add_index: negative index."); return; }
        _format |= Mesh.ArrayFormat.FormatIndex;
        _indices.Add(index);
    }

    /// <summary>Shares identical vertices and builds the index array.</summary>
    public void Index()
    {
        if (_indices.Count > 0) return;
        var map = new System.Collections.Generic.Dictionary<Vertex, int>();
        var unique = new List<Vertex>();
        foreach (var v in _vertices)
        {
            if (!map.TryGetValue(v, out int idx))
            {
                idx = unique.Count;
                map[v] = idx;
                unique.Add(v);
            }
            _indices.Add(idx);
        }
        _vertices.Clear();
        _vertices.AddRange(unique);
        _format |= Mesh.ArrayFormat.FormatIndex;
    }

    public void Deindex()
    {
        if (_indices.Count == 0) return;
        var old = _vertices.ToArray();
        _vertices.Clear();
        foreach (int i in _indices)
            if (i >= 0 && i < old.Length) _vertices.Add(old[i]);
        _indices.Clear();
        _format &= ~Mesh.ArrayFormat.FormatIndex;
    }

    /// <summary>Godot's algorithm: face normals (clockwise front faces), averaged over vertices
    /// that share a position and a smooth group (uint.MaxValue means flat).</summary>
    public void GenerateNormals(bool flip = false)
    {
        if (_primitive != Mesh.PrimitiveType.Triangles) { GD.PushError("generate_normals: the primitive must be triangles."); return; }
        bool wasIndexed = _indices.Count > 0;
        Deindex();
        var smooth = new System.Collections.Generic.Dictionary<(Vector3, uint), Vector3>();
        var verts = _vertices.ToArray();
        for (int vi = 0; vi + 2 < verts.Length; vi += 3)
        {
            Vector3 a = verts[vi].Position, b = verts[vi + 1].Position, c = verts[vi + 2].Position;
            Vector3 normal = flip ? PlaneNormal(c, b, a) : PlaneNormal(a, b, c);
            for (int i = 0; i < 3; i++)
            {
                ref var v = ref verts[vi + i];
                if (v.SmoothGroup != uint.MaxValue)
                {
                    var key = (v.Position, v.SmoothGroup);
                    smooth[key] = smooth.TryGetValue(key, out var acc) ? acc + normal : normal;
                }
                else v.Normal = normal;
            }
        }
        for (int i = 0; i < verts.Length; i++)
            if (verts[i].SmoothGroup != uint.MaxValue)
                verts[i].Normal = smooth.TryGetValue((verts[i].Position, verts[i].SmoothGroup), out var n) ? n.Normalized() : Vector3.Zero;
        _vertices.Clear();
        _vertices.AddRange(verts);
        _format |= Mesh.ArrayFormat.FormatNormal;
        if (wasIndexed) Index();
    }

    /// <summary>Godot's Plane(p1, p2, p3) normal for a clockwise triangle.</summary>
    static Vector3 PlaneNormal(Vector3 p1, Vector3 p2, Vector3 p3) => (p1 - p3).Cross(p1 - p2).Normalized();

    public Aabb GetAabb() => Mesh.AabbOf(_vertices.Select(v => v.Position).ToArray());

    public void CreateFrom(Mesh existing, int surface)
    {
        Clear();
        CreateFromArrays(existing.SurfaceGetArrays(surface),
            existing is ArrayMesh am ? am.SurfaceGetPrimitiveType(surface) : Mesh.PrimitiveType.Triangles);
        _material = existing.SurfaceGetMaterial(surface);
    }

    public void CreateFromArrays(Array arrays, Mesh.PrimitiveType primitiveType = Mesh.PrimitiveType.Triangles)
    {
        Clear();
        _primitive = primitiveType;
        _begun = true;
        ReadArrays(arrays, _vertices, _indices);
        _format = Mesh.FormatOf(arrays);
        _first = _vertices.Count == 0;
    }

    void ReadArrays(Array arrays, List<Vertex> verts, List<int> indices)
    {
        Variant A(Mesh.ArrayType t) => arrays[(int)t];
        var pos = A(Mesh.ArrayType.Vertex).AsVector3Array();
        var nrm = A(Mesh.ArrayType.Normal).AsVector3Array();
        var tng = A(Mesh.ArrayType.Tangent).AsFloat32Array();
        var col = A(Mesh.ArrayType.Color).AsColorArray();
        var uv = A(Mesh.ArrayType.TexUV).AsVector2Array();
        var uv2 = A(Mesh.ArrayType.TexUV2).AsVector2Array();
        var bones = A(Mesh.ArrayType.Bones).AsInt32Array();
        var weights = A(Mesh.ArrayType.Weights).AsFloat32Array();
        int wpv = pos.Length > 0 && bones.Length == pos.Length * 8 ? 8 : 4;
        if (wpv == 8) _skinWeights = SkinWeightCount.Skin8Weights;
        for (int i = 0; i < pos.Length; i++)
        {
            // Custom channels of the source arrays are not read here, so every vertex gets four
            // zero colors. Godot's CreateFromArrays copies the Custom0 to Custom3 arrays into the
            // vertices.
            var v = new Vertex
            {
                Position = pos[i],
                Normal = i < nrm.Length ? nrm[i] : Vector3.Zero,
                Color = i < col.Length ? col[i] : new Color(0, 0, 0, 1),
                UV = i < uv.Length ? uv[i] : Vector2.Zero,
                UV2 = i < uv2.Length ? uv2[i] : Vector2.Zero,
                Custom = new Color[4],
                Bones = bones.Length >= (i + 1) * wpv ? bones[(i * wpv)..((i + 1) * wpv)] : System.Array.Empty<int>(),
                Weights = weights.Length >= (i + 1) * wpv ? weights[(i * wpv)..((i + 1) * wpv)] : System.Array.Empty<float>(),
            };
            if (tng.Length >= (i + 1) * 4)
            {
                v.Tangent = new Vector3(tng[i * 4], tng[i * 4 + 1], tng[i * 4 + 2]);
                v.Binormal = v.Normal.Cross(v.Tangent) * (tng[i * 4 + 3] < 0 ? -1 : 1);
            }
            verts.Add(v);
        }
        indices.AddRange(A(Mesh.ArrayType.Index).AsInt32Array());
    }

    /// <summary>The arrays of the surface built so far, indexed by <see cref="Mesh.ArrayType"/>.</summary>
    public Array CommitToArrays()
    {
        var a = new Array();
        a.Resize((int)Mesh.ArrayType.Max);
        bool Has(Mesh.ArrayFormat f) => (_format & f) != 0;
        a[(int)Mesh.ArrayType.Vertex] = _vertices.Select(v => v.Position).ToArray();
        if (Has(Mesh.ArrayFormat.FormatNormal)) a[(int)Mesh.ArrayType.Normal] = _vertices.Select(v => v.Normal).ToArray();
        if (Has(Mesh.ArrayFormat.FormatTangent))
            a[(int)Mesh.ArrayType.Tangent] = _vertices.SelectMany(v => new[]
            {
                v.Tangent.X, v.Tangent.Y, v.Tangent.Z, v.Normal.Cross(v.Tangent).Dot(v.Binormal) < 0 ? -1f : 1f,
            }).ToArray();
        if (Has(Mesh.ArrayFormat.FormatColor)) a[(int)Mesh.ArrayType.Color] = _vertices.Select(v => v.Color).ToArray();
        if (Has(Mesh.ArrayFormat.FormatTexUV)) a[(int)Mesh.ArrayType.TexUV] = _vertices.Select(v => v.UV).ToArray();
        if (Has(Mesh.ArrayFormat.FormatTexUV2)) a[(int)Mesh.ArrayType.TexUV2] = _vertices.Select(v => v.UV2).ToArray();
        // Each custom channel is always written as four floats per vertex, whatever _customFormat
        // says. Godot encodes each channel by its CustomFormat, for example bytes for Rgba8Unorm
        // or one to four floats for RFloat through RgbaFloat.
        for (int c = 0; c < 4; c++)
            if (Has((Mesh.ArrayFormat)(64L << c)))
                a[(int)Mesh.ArrayType.Custom0 + c] = _vertices.SelectMany(v => new[] { v.Custom[c].R, v.Custom[c].G, v.Custom[c].B, v.Custom[c].A }).ToArray();
        int n = WeightsPerVertex;
        if (Has(Mesh.ArrayFormat.FormatBones))
            a[(int)Mesh.ArrayType.Bones] = _vertices.SelectMany(v => v.Bones.Length == n ? v.Bones : new int[n]).ToArray();
        if (Has(Mesh.ArrayFormat.FormatWeights))
            a[(int)Mesh.ArrayType.Weights] = _vertices.SelectMany(v => v.Weights.Length == n ? v.Weights : new float[n]).ToArray();
        if (_indices.Count > 0) a[(int)Mesh.ArrayType.Index] = _indices.ToArray();
        return a;
    }

    /// <summary>Adds the surface to <paramref name="existing"/> (or a new ArrayMesh) and returns
    /// it; with no vertices the mesh is returned unchanged, as in Godot.</summary>
    public ArrayMesh Commit(ArrayMesh? existing = null, ulong flags = 0)
    {
        var mesh = existing ?? new ArrayMesh();
        if (_vertices.Count == 0) return mesh;
        int surface = mesh.GetSurfaceCount();
        var flagBits = (Mesh.ArrayFormat)(long)flags;
        if (_skinWeights == SkinWeightCount.Skin8Weights && (_format & Mesh.ArrayFormat.FormatBones) != 0)
            flagBits |= Mesh.ArrayFormat.FlagUse8BoneWeights;
        mesh.AddSurfaceFromArrays(_primitive, CommitToArrays(), null, null, flagBits);
        if (_material != null && mesh.GetSurfaceCount() > surface) mesh.SurfaceSetMaterial(surface, _material);
        return mesh;
    }
}
