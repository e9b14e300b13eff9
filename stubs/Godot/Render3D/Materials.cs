// Stand-in for the Godot engine API (Godot 4 C#): Material, BaseMaterial3D/StandardMaterial3D/
// ORMMaterial3D, ShaderMaterial (parameters stored and read back), Shader and
// ParticleProcessMaterial. Properties only store values; nothing is rendered.
namespace Godot;

public partial class Material : Resource
{
    public const int RenderPriorityMax = 127;
    public const int RenderPriorityMin = -128;

    public Material? NextPass { get; set; }
    public int RenderPriority { get; set; }
}

public partial class Shader : Resource
{
    public enum Mode : long { Spatial = 0, CanvasItem = 1, Particles = 2, Sky = 3, Fog = 4 }

    public Shader() { }

    public string Code { get; set; } = "";

    /// <summary>The mode named by the code's <c>shader_type</c> line (spatial when absent).</summary>
    public Mode GetMode()
    {
        var m = System.Text.RegularExpressions.Regex.Match(Code, @"shader_type\s+(\w+)");
        return m.Success ? m.Groups[1].Value switch
        {
            "canvas_item" => Mode.CanvasItem,
            "particles" => Mode.Particles,
            "sky" => Mode.Sky,
            "fog" => Mode.Fog,
            _ => Mode.Spatial,
        } : Mode.Spatial;
    }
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
    public enum DetailUV : long { UV1 = 0, UV2 = 1 }
    public enum TransparencyEnum : long { Disabled = 0, Alpha = 1, AlphaScissor = 2, AlphaHash = 3, AlphaDepthPrePass = 4, Max = 5 }
    public enum ShadingModeEnum : long { Unshaded = 0, PerPixel = 1, PerVertex = 2, Max = 3 }
    public enum BlendModeEnum : long { Mix = 0, Add = 1, Sub = 2, Mul = 3, PremultAlpha = 4 }
    public enum AlphaAntiAliasing : long { Off = 0, AlphaToCoverage = 1, AlphaToCoverageAndToOne = 2 }
    public enum DepthDrawModeEnum : long { OpaqueOnly = 0, Always = 1, Disabled = 2 }
    public enum CullModeEnum : long { Back = 0, Front = 1, Disabled = 2 }
    public enum DiffuseModeEnum : long { Burley = 0, Lambert = 1, LambertWrap = 2, Toon = 3 }
    public enum SpecularModeEnum : long { SchlickGgx = 0, Toon = 1, Disabled = 2 }
    public enum BillboardModeEnum : long { Disabled = 0, Enabled = 1, FixedY = 2, Particles = 3 }
    public enum TextureChannel : long { Red = 0, Green = 1, Blue = 2, Alpha = 3, Grayscale = 4 }
    public enum EmissionOperatorEnum : long { Add = 0, Multiply = 1 }
    public enum DistanceFadeModeEnum : long { Disabled = 0, PixelAlpha = 1, PixelDither = 2, ObjectDither = 3 }

    // Transparency, blending, culling and shading.
    public TransparencyEnum Transparency { get; set; }
    public float AlphaScissorThreshold { get; set; } = 0.5f;
    public float AlphaHashScale { get; set; } = 1;
    public AlphaAntiAliasing AlphaAntialiasingMode { get; set; }
    public float AlphaAntialiasingEdge { get; set; } = 0.3f;
    public BlendModeEnum BlendMode { get; set; }
    public CullModeEnum CullMode { get; set; }
    public DepthDrawModeEnum DepthDrawMode { get; set; }
    public bool NoDepthTest { get; set; }
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public DiffuseModeEnum DiffuseMode { get; set; }
    public SpecularModeEnum SpecularMode { get; set; }
    public bool DisableAmbientLight { get; set; }
    public bool DisableFog { get; set; }
    public bool DisableSpecularOcclusion { get; set; }
    public bool DisableReceiveShadows { get; set; }
    public bool ShadowToOpacity { get; set; }

    // Vertex color and albedo.
    public bool VertexColorUseAsAlbedo { get; set; }
    public bool VertexColorIsSrgb { get; set; }
    public Color AlbedoColor { get; set; } = Colors.White;
    public Texture2D? AlbedoTexture { get; set; }
    public bool AlbedoTextureForceSrgb { get; set; }
    public bool AlbedoTextureMsdf { get; set; }

    // Metallic, roughness, emission, normal, rim, clearcoat, ambient occlusion, heightmap.
    public float Metallic { get; set; }
    public float MetallicSpecular { get; set; } = 0.5f;
    public Texture2D? MetallicTexture { get; set; }
    public TextureChannel MetallicTextureChannel { get; set; }
    public float Roughness { get; set; } = 1;
    public Texture2D? RoughnessTexture { get; set; }
    public TextureChannel RoughnessTextureChannel { get; set; }
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = new(0, 0, 0, 1);
    public float EmissionEnergyMultiplier { get; set; } = 1;
    public float EmissionIntensity { get; set; } = 1000;
    public EmissionOperatorEnum EmissionOperator { get; set; }
    public bool EmissionOnUV2 { get; set; }
    public Texture2D? EmissionTexture { get; set; }
    public bool NormalEnabled { get; set; }
    public float NormalScale { get; set; } = 1;
    public Texture2D? NormalTexture { get; set; }
    public bool RimEnabled { get; set; }
    public float Rim { get; set; } = 1;
    public float RimTint { get; set; } = 0.5f;
    public Texture2D? RimTexture { get; set; }
    public bool ClearcoatEnabled { get; set; }
    public float Clearcoat { get; set; } = 1;
    public float ClearcoatRoughness { get; set; } = 0.5f;
    public Texture2D? ClearcoatTexture { get; set; }
    public bool AnisotropyEnabled { get; set; }
    public float Anisotropy { get; set; }
    public Texture2D? AnisotropyFlowmap { get; set; }
    public bool AOEnabled { get; set; }
    public float AOLightAffect { get; set; }
    public Texture2D? AOTexture { get; set; }
    public bool AOOnUV2 { get; set; }
    public TextureChannel AOTextureChannel { get; set; }
    public bool HeightmapEnabled { get; set; }
    public float HeightmapScale { get; set; } = 5;
    public bool HeightmapDeepParallax { get; set; }
    public Texture2D? HeightmapTexture { get; set; }
    public bool HeightmapFlipTexture { get; set; }
    public bool SubsurfScatterEnabled { get; set; }
    public float SubsurfScatterStrength { get; set; }
    public bool BacklightEnabled { get; set; }
    public Color Backlight { get; set; } = new(0, 0, 0, 1);
    public bool RefractionEnabled { get; set; }
    public float RefractionScale { get; set; } = 0.05f;
    public bool DetailEnabled { get; set; }
    public Texture2D? DetailMask { get; set; }
    public Texture2D? DetailAlbedo { get; set; }
    public Texture2D? DetailNormal { get; set; }

    // UVs, sampling, billboards, growth and distance fade.
    public Vector3 Uv1Scale { get; set; } = Vector3.One;
    public Vector3 Uv1Offset { get; set; }
    public bool Uv1Triplanar { get; set; }
    public float Uv1TriplanarSharpness { get; set; } = 1;
    public bool Uv1WorldTriplanar { get; set; }
    public Vector3 Uv2Scale { get; set; } = Vector3.One;
    public Vector3 Uv2Offset { get; set; }
    public bool Uv2Triplanar { get; set; }
    public float Uv2TriplanarSharpness { get; set; } = 1;
    public bool Uv2WorldTriplanar { get; set; }
    public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.LinearWithMipmaps;
    public bool TextureRepeat { get; set; } = true;
    public BillboardModeEnum BillboardMode { get; set; }
    public bool BillboardKeepScale { get; set; }
    public int ParticlesAnimHFrames { get; set; } = 1;
    public int ParticlesAnimVFrames { get; set; } = 1;
    public bool ParticlesAnimLoop { get; set; }
    public bool Grow { get; set; }
    public float GrowAmount { get; set; }
    public bool FixedSize { get; set; }
    public bool UsePointSize { get; set; }
    public float PointSize { get; set; } = 1;
    public bool UseParticleTrails { get; set; }
    public bool UseZClipScale { get; set; }
    public float ZClipScale { get; set; } = 1;
    public bool UseFovOverride { get; set; }
    public float FovOverride { get; set; } = 75;
    public bool ProximityFadeEnabled { get; set; }
    public float ProximityFadeDistance { get; set; } = 1;
    public float MsdfPixelRange { get; set; } = 4;
    public float MsdfOutlineSize { get; set; }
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
    public Texture2D? OrmTexture { get; set; }
}

/// <summary>The GPU particles' process material; it only stores its settings.</summary>
public partial class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum : long { Point = 0, Sphere = 1, SphereSurface = 2, Box = 3, Points = 4, DirectedPoints = 5, Ring = 6, Max = 7 }

    public ParticleProcessMaterial() { }

    public float LifetimeRandomness { get; set; }
    public EmissionShapeEnum EmissionShape { get; set; }
    public Vector3 EmissionShapeOffset { get; set; }
    public Vector3 EmissionShapeScale { get; set; } = Vector3.One;
    public float EmissionSphereRadius { get; set; } = 1;
    public Vector3 EmissionBoxExtents { get; set; } = Vector3.One;
    public Texture2D? EmissionPointTexture { get; set; }
    public Texture2D? EmissionNormalTexture { get; set; }
    public Texture2D? EmissionColorTexture { get; set; }
    public int EmissionPointCount { get; set; }
    public Vector3 EmissionRingAxis { get; set; } = new(0, 0, 1);
    public float EmissionRingHeight { get; set; } = 1;
    public float EmissionRingRadius { get; set; } = 1;
    public float EmissionRingInnerRadius { get; set; }
    public float EmissionRingConeAngle { get; set; } = 90;
    public bool ParticleFlagAlignY { get; set; }
    public bool ParticleFlagRotateY { get; set; }
    public bool ParticleFlagDisableZ { get; set; }
    public bool ParticleFlagDampingAsFriction { get; set; }
    public Vector3 Direction { get; set; } = new(1, 0, 0);
    public float Spread { get; set; } = 45;
    public float Flatness { get; set; }
    public float InheritVelocityRatio { get; set; }
    public Vector3 VelocityPivot { get; set; }
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public Texture2D? AngularVelocityCurve { get; set; }
    public float OrbitVelocityMin { get; set; }
    public float OrbitVelocityMax { get; set; }
    public float RadialVelocityMin { get; set; }
    public float RadialVelocityMax { get; set; }
    public Texture2D? VelocityLimitCurve { get; set; }
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float LinearAccelMin { get; set; }
    public float LinearAccelMax { get; set; }
    public Texture2D? LinearAccelCurve { get; set; }
    public float RadialAccelMin { get; set; }
    public float RadialAccelMax { get; set; }
    public Texture2D? RadialAccelCurve { get; set; }
    public float TangentialAccelMin { get; set; }
    public float TangentialAccelMax { get; set; }
    public Texture2D? TangentialAccelCurve { get; set; }
    public float DampingMin { get; set; }
    public float DampingMax { get; set; }
    public Texture2D? DampingCurve { get; set; }
    public bool AttractorInteractionEnabled { get; set; } = true;
    public float AngleMin { get; set; }
    public float AngleMax { get; set; }
    public Texture2D? AngleCurve { get; set; }
    public float ScaleMin { get; set; } = 1;
    public float ScaleMax { get; set; } = 1;
    public Texture2D? ScaleCurve { get; set; }
    public float ScaleOverVelocityMin { get; set; }
    public float ScaleOverVelocityMax { get; set; }
    public Texture2D? ScaleOverVelocityCurve { get; set; }
    public Color Color { get; set; } = Colors.White;
    public Texture2D? ColorRamp { get; set; }
    public Texture2D? ColorInitialRamp { get; set; }
    public Texture2D? AlphaCurve { get; set; }
    public Texture2D? EmissionCurve { get; set; }
    public float HueVariationMin { get; set; }
    public float HueVariationMax { get; set; }
    public float AnimSpeedMin { get; set; }
    public float AnimSpeedMax { get; set; }
    public float AnimOffsetMin { get; set; }
    public float AnimOffsetMax { get; set; }
    public bool TurbulenceEnabled { get; set; }
    public float TurbulenceNoiseStrength { get; set; } = 1;
    public float TurbulenceNoiseScale { get; set; } = 9;
    public Vector3 TurbulenceNoiseSpeed { get; set; }
    public float TurbulenceNoiseSpeedRandom { get; set; } = 0.2f;
    public float TurbulenceInfluenceMin { get; set; } = 0.1f;
    public float TurbulenceInfluenceMax { get; set; } = 0.1f;
    public float TurbulenceInitialDisplacementMin { get; set; }
    public float TurbulenceInitialDisplacementMax { get; set; }
    public Texture2D? TurbulenceInfluenceOverLife { get; set; }
}
