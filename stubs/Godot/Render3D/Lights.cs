// Stand-in for the Godot engine API (Godot 4 C#): Light3D, OmniLight3D, SpotLight3D and
// DirectionalLight3D. They store their settings; nothing is lit.
namespace Godot;

public partial class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = Colors.White;
    public float LightEnergy { get; set; } = 1;
    public float LightVolumetricFogEnergy { get; set; } = 1;
    public float LightSpecular { get; set; } = 0.5f;
    public bool ShadowEnabled { get; set; }
    public float ShadowBias { get; set; } = 0.1f;
    public float ShadowNormalBias { get; set; } = 2;
    public float ShadowOpacity { get; set; } = 1;
}

public partial class OmniLight3D : Light3D
{
    public OmniLight3D()
    {
        ShadowNormalBias = 1;
    }

    public float OmniRange { get; set; } = 5;
    public float OmniAttenuation { get; set; } = 1;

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
    public float SpotAngle { get; set; } = 45;

    public override Aabb GetAabb()
    {
        float r = SpotRange * MathF.Tan(Mathf.DegToRad(Math.Min(SpotAngle, 89.99f)));
        return new Aabb(new Vector3(-r, -r, -SpotRange), new Vector3(r * 2, r * 2, SpotRange));
    }
}

public partial class DirectionalLight3D : Light3D
{
    public enum ShadowMode : long { Orthogonal = 0, Parallel2Splits = 1, Parallel4Splits = 2 }

    public DirectionalLight3D() { }

    public ShadowMode DirectionalShadowMode { get; set; } = ShadowMode.Parallel4Splits;
    public float DirectionalShadowMaxDistance { get; set; } = 100;
}
