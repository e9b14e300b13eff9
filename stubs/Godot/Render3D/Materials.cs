// Stand-in for the Godot engine API (Godot 4 C#): Material, BaseMaterial3D/StandardMaterial3D/
// ORMMaterial3D, ShaderMaterial (parameters stored and read back), Shader and
// ParticleProcessMaterial. Properties only store values; nothing is rendered.
namespace Godot;

public partial class Material : Resource
{
    public Material? NextPass { get; set; }
    /// <summary>
    /// Any int is stored here, while Godot rejects render priorities outside -128 to 127 with an
    /// error.
    /// </summary>
    public int RenderPriority { get; set; }
}

public partial class Shader : Resource
{
    public enum Mode : long { Spatial = 0, CanvasItem = 1, Particles = 2, Sky = 3, Fog = 4 }

    public Shader() { }

    /// <summary>
    /// The text is only stored here. Godot parses the code when it is assigned, which gives the
    /// shader its mode and its list of uniforms.
    /// </summary>
    public string Code { get; set; } = "";
}

/// <summary>A material driven by a shader; its parameters are stored and read back.</summary>
public partial class ShaderMaterial : Material
{
    System.Collections.Generic.Dictionary<string, Variant> _params = new();

    public ShaderMaterial() { }

    public Shader? Shader { get; set; }

    public void SetShaderParameter(StringName param, Variant value)
    {
        if (value.VariantType == Variant.Type.Nil) _params.Remove(param);
        else _params[param] = value;
    }

    public Variant GetShaderParameter(StringName param) => _params.TryGetValue(param, out var v) ? v : default;

    public override Resource Duplicate(bool subresources = false)
    {
        var copy = (ShaderMaterial)base.Duplicate(subresources);
        copy._params = new(_params);
        if (subresources && NextPass != null) copy.NextPass = NextPass.Duplicate(true) as Material;
        return copy;
    }
}

public partial class BaseMaterial3D : Material
{
    public enum TextureFilterEnum : long
    {
        Nearest = 0, Linear = 1, NearestWithMipmaps = 2, LinearWithMipmaps = 3, NearestWithMipmapsAnisotropic = 4,
        LinearWithMipmapsAnisotropic = 5, Max = 6,
    }
    public enum TransparencyEnum : long { Disabled = 0, Alpha = 1, AlphaScissor = 2, AlphaHash = 3, AlphaDepthPrePass = 4, Max = 5 }
    public enum ShadingModeEnum : long { Unshaded = 0, PerPixel = 1, PerVertex = 2, Max = 3 }
    public enum BlendModeEnum : long { Mix = 0, Add = 1, Sub = 2, Mul = 3, PremultAlpha = 4 }
    public enum CullModeEnum : long { Back = 0, Front = 1, Disabled = 2 }
    public enum BillboardModeEnum : long { Disabled = 0, Enabled = 1, FixedY = 2, Particles = 3 }
    public enum DistanceFadeModeEnum : long { Disabled = 0, PixelAlpha = 1, PixelDither = 2, ObjectDither = 3 }

    // Transparency, blending, culling and shading.
    public TransparencyEnum Transparency { get; set; }
    public float AlphaScissorThreshold { get; set; } = 0.5f;
    public BlendModeEnum BlendMode { get; set; }
    public CullModeEnum CullMode { get; set; }
    public bool NoDepthTest { get; set; }
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public bool DisableReceiveShadows { get; set; }

    // Vertex color and albedo.
    public bool VertexColorUseAsAlbedo { get; set; }
    public Color AlbedoColor { get; set; } = Colors.White;
    public Texture2D? AlbedoTexture { get; set; }

    // Metallic, roughness, emission, normal, rim.
    public float Metallic { get; set; }
    public float MetallicSpecular { get; set; } = 0.5f;
    public float Roughness { get; set; } = 1;
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = new(0, 0, 0, 1);
    public float EmissionEnergyMultiplier { get; set; } = 1;
    public bool NormalEnabled { get; set; }
    public Texture2D? NormalTexture { get; set; }
    public bool RimEnabled { get; set; }
    public float Rim { get; set; } = 1;

    // UVs, sampling, billboards, growth and distance fade.
    public Vector3 Uv1Scale { get; set; } = Vector3.One;
    public bool Uv1Triplanar { get; set; }
    public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.LinearWithMipmaps;
    public BillboardModeEnum BillboardMode { get; set; }
    public bool Grow { get; set; }
    public DistanceFadeModeEnum DistanceFadeMode { get; set; }
    public float DistanceFadeMinDistance { get; set; }
    public float DistanceFadeMaxDistance { get; set; } = 10;
}

public partial class StandardMaterial3D : BaseMaterial3D
{
    public StandardMaterial3D() { }
}

public partial class ORMMaterial3D : BaseMaterial3D
{
    public ORMMaterial3D() { }
}

/// <summary>The GPU particles' process material; it only stores its settings.</summary>
public partial class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum : long { Point = 0, Sphere = 1, SphereSurface = 2, Box = 3, Points = 4, DirectedPoints = 5, Ring = 6, Max = 7 }

    public ParticleProcessMaterial() { }

    public EmissionShapeEnum EmissionShape { get; set; }
    public float EmissionSphereRadius { get; set; } = 1;
    public Vector3 EmissionBoxExtents { get; set; } = Vector3.One;
    public Vector3 EmissionRingAxis { get; set; } = new(0, 0, 1);
    public float EmissionRingHeight { get; set; } = 1;
    public float EmissionRingRadius { get; set; } = 1;
    public float EmissionRingInnerRadius { get; set; }
    public bool ParticleFlagAlignY { get; set; }
    public Vector3 Direction { get; set; } = new(1, 0, 0);
    public float Spread { get; set; } = 45;
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float RadialAccelMin { get; set; }
    public float RadialAccelMax { get; set; }
    public float TangentialAccelMin { get; set; }
    public float TangentialAccelMax { get; set; }
    public float DampingMin { get; set; }
    public float DampingMax { get; set; }
    public float ScaleMin { get; set; } = 1;
    public float ScaleMax { get; set; } = 1;
    public Texture2D? ScaleCurve { get; set; }
    public Color Color { get; set; } = Colors.White;
    public Texture2D? ColorRamp { get; set; }
    public bool TurbulenceEnabled { get; set; }
    public float TurbulenceNoiseStrength { get; set; } = 1;
    public float TurbulenceNoiseScale { get; set; } = 9;
    public Vector3 TurbulenceNoiseSpeed { get; set; }
    public float TurbulenceInfluenceMin { get; set; } = 0.1f;
    public float TurbulenceInfluenceMax { get; set; } = 0.1f;
}
