using Godot;

namespace Evvelia.Client;

/// <summary>
/// The shader grass carpet: a disc of blades that travels with the camera, as dense and as wide as
/// the quality's <see cref="GameSettings.CarpetValues"/>. The shader lifts each blade onto the
/// terrain and leaves the clearings (camp hubs) and the road bare.
/// </summary>
public partial class GrassCarpet : Node3D
{
    public ShaderMaterial Material { get; init; } = null!;
    /// <summary>Bare discs (centre, radius); the shader takes the first four.</summary>
    public (Vector2 Center, float Radius)[] Clearings { get; init; } = [];
    public float ZoneSize { get; init; }
    /// <summary>Blade density relative to the quality's cover.</summary>
    public float Density { get; init; } = 1f;

    private MultiMeshInstance3D? _blades;
    private static ArrayMesh? _blade;

    public override void _Ready() => Configure();

    /// <summary>(Re)builds the blades for the current quality: cover × density blades per square
    /// metre over a disc of the carpet range.</summary>
    public void Configure()
    {
        var (cover, range) = GameSettings.CarpetValues;
        int count = Mathf.Clamp((int)(Mathf.Pi * range * range * cover * Density), 0, 65536);
        // A fixed seed keeps the same tufts under the camera on every rebuild.
        var rng = new RandomNumberGenerator { Seed = 31 };
        var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = Blade(), InstanceCount = count };
        for (int i = 0; i < count; i++)
        {
            float r = range * Mathf.Sqrt(rng.Randf());
            float a = rng.RandfRange(0f, Mathf.Tau);
            var basis = Basis.FromEuler(new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f)).Scaled(Vector3.One * rng.RandfRange(0.7f, 1.3f));
            mm.SetInstanceTransform(i, new Transform3D(basis, new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r)));
        }
        if (_blades == null)
        {
            _blades = new MultiMeshInstance3D { Name = "Bicaklar", CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            AddChild(_blades);
        }
        _blades.Multimesh = mm;
        _blades.MaterialOverride = Material;
        Material.SetShaderParameter("carpet_range", range);
        Material.SetShaderParameter("zone_size", ZoneSize);
        for (int k = 0; k < 4; k++)
            Material.SetShaderParameter($"clearing{k}", k < Clearings.Length
                ? new Vector3(Clearings[k].Center.X, Clearings[k].Center.Y, Clearings[k].Radius)
                : new Vector3(-5000f, -5000f, 0f));
    }

    /// <summary>Follows the camera in whole metres, so the blades do not swim as it moves.</summary>
    public override void _Process(double delta)
    {
        if (GetViewport()?.GetCamera3D() is not { } cam) return;
        Vector3 c = cam.GlobalPosition;
        GlobalPosition = new Vector3(Mathf.Round(c.X), 0f, Mathf.Round(c.Z));
    }

    /// <summary>One blade: a thin triangle half a metre tall.</summary>
    private static ArrayMesh Blade()
    {
        if (_blade != null) return _blade;
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        foreach (var (v, uv) in new[] { (new Vector3(-0.025f, 0f, 0f), new Vector2(0f, 1f)), (new Vector3(0f, 0.5f, 0f), new Vector2(0.5f, 0f)), (new Vector3(0.025f, 0f, 0f), new Vector2(1f, 1f)) })
        {
            st.SetNormal(Vector3.Back);
            st.SetUV(uv);
            st.AddVertex(v);
        }
        return _blade = st.Commit();
    }
}
