// Stand-in for the Godot engine API (Godot 4 C#): Light3D, OmniLight3D, SpotLight3D and
// DirectionalLight3D. They store their settings; nothing is lit.
namespace Godot;

public partial class Light3D : VisualInstance3D
{
    public enum BakeMode : long { Disabled = 0, Static = 1, Dynamic = 2 }

    public Color LightColor { get; set; } = Colors.White;
    public float LightEnergy { get; set; } = 1;
    public float LightIndirectEnergy { get; set; } = 1;
    public float LightVolumetricFogEnergy { get; set; } = 1;
    public Texture2D? LightProjector { get; set; }
    public float LightSize { get; set; }
    public float LightAngularDistance { get; set; }
    public bool LightNegative { get; set; }
    public float LightSpecular { get; set; } = 0.5f;
    public BakeMode LightBakeMode { get; set; } = BakeMode.Dynamic;
    public uint LightCullMask { get; set; } = 4294967295;
    public float LightIntensityLumens { get; set; } = 1000;
    public float LightIntensityLux { get; set; } = 100000;
    public float LightTemperature { get; set; } = 6500;
    public bool ShadowEnabled { get; set; }
    public float ShadowBias { get; set; } = 0.1f;
    public float ShadowNormalBias { get; set; } = 2;
    public bool ShadowReverseCullFace { get; set; }
    public float ShadowTransmittanceBias { get; set; } = 0.05f;
    public float ShadowOpacity { get; set; } = 1;
    public float ShadowBlur { get; set; } = 1;
    public bool DistanceFadeEnabled { get; set; }
    public float DistanceFadeBegin { get; set; } = 40;
    public float DistanceFadeShadow { get; set; } = 50;
    public float DistanceFadeLength { get; set; } = 10;
    public bool EditorOnly { get; set; }
}

public partial class OmniLight3D : Light3D
{
    public enum ShadowMode : long { DualParaboloid = 0, Cube = 1 }

    public OmniLight3D()
    {
        ShadowNormalBias = 1;
    }

    public float OmniRange { get; set; } = 5;
    public float OmniAttenuation { get; set; } = 1;
    public ShadowMode OmniShadowMode { get; set; } = ShadowMode.Cube;

    public override Aabb GetAabb() => new(new Vector3(-OmniRange, -OmniRange, -OmniRange), new Vector3(OmniRange, OmniRange, OmniRange) * 2);
}

public partial class SpotLight3D : Light3D
{
    public SpotLight3D()
    {
        ShadowBias = 0.03f;
        ShadowNormalBias = 1;
    }

    public float SpotRange { get; set; } = 5;
    public float SpotAttenuation { get; set; } = 1;
    public float SpotAngle { get; set; } = 45;
    public float SpotAngleAttenuation { get; set; } = 1;

    public override Aabb GetAabb()
    {
        float r = SpotRange * MathF.Tan(Mathf.DegToRad(Math.Min(SpotAngle, 89.99f)));
        return new Aabb(new Vector3(-r, -r, -SpotRange), new Vector3(r * 2, r * 2, SpotRange));
    }
}

public partial class DirectionalLight3D : Light3D
{
    public enum ShadowMode : long { Orthogonal = 0, Parallel2Splits = 1, Parallel4Splits = 2 }
    public enum SkyModeEnum : long { LightAndSky = 0, LightOnly = 1, SkyOnly = 2 }

    public DirectionalLight3D() { }

    public ShadowMode DirectionalShadowMode { get; set; } = ShadowMode.Parallel4Splits;
    public float DirectionalShadowSplit1 { get; set; } = 0.1f;
    public float DirectionalShadowSplit2 { get; set; } = 0.2f;
    public float DirectionalShadowSplit3 { get; set; } = 0.5f;
    public bool DirectionalShadowBlendSplits { get; set; }
    public float DirectionalShadowFadeStart { get; set; } = 0.8f;
    public float DirectionalShadowMaxDistance { get; set; } = 100;
    public float DirectionalShadowPancakeSize { get; set; } = 20;
    public SkyModeEnum SkyMode { get; set; }
}
