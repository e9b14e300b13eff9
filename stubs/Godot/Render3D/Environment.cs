// Stand-in for the Godot engine API (Godot 4 C#): Environment, WorldEnvironment and Sky.
// They store their settings; nothing is rendered.
namespace Godot;

public partial class Environment : Resource
{
    public enum BGMode : long { ClearColor = 0, Color = 1, Sky = 2, Canvas = 3, Keep = 4, CameraFeed = 5, Max = 6 }
    public enum AmbientSource : long { Bg = 0, Disabled = 1, Color = 2, Sky = 3 }
    public enum ReflectionSource : long { Bg = 0, Disabled = 1, Sky = 2 }
    public enum ToneMapper : long { Linear = 0, Reinhardt = 1, Filmic = 2, Aces = 3, Agx = 4 }
    public enum GlowBlendModeEnum : long { Additive = 0, Screen = 1, Softlight = 2, Replace = 3, Mix = 4 }
    public enum FogModeEnum : long { Exponential = 0, Depth = 1 }
    public enum SdfgiYScaleEnum : long { Scale50Percent = 0, Scale75Percent = 1, Scale100Percent = 2 }

    readonly float[] _glowLevels = { 0, 0, 1, 0, 1, 0, 0 };

    public Environment() { }

    // Background and sky.
    public BGMode BackgroundMode { get; set; } = BGMode.ClearColor;
    public Color BackgroundColor { get; set; } = new(0, 0, 0, 1);
    public float BackgroundEnergyMultiplier { get; set; } = 1;
    public float BackgroundIntensity { get; set; } = 30000;
    public int BackgroundCanvasMaxLayer { get; set; }
    public int BackgroundCameraFeedId { get; set; } = 1;
    public Sky? Sky { get; set; }
    public float SkyCustomFov { get; set; }
    public Vector3 SkyRotation { get; set; }

    // Ambient light and reflections.
    public AmbientSource AmbientLightSource { get; set; } = AmbientSource.Bg;
    public Color AmbientLightColor { get; set; } = new(0, 0, 0, 1);
    public float AmbientLightSkyContribution { get; set; } = 1;
    public float AmbientLightEnergy { get; set; } = 1;
    public ReflectionSource ReflectedLightSource { get; set; } = ReflectionSource.Bg;

    // Tonemap.
    public ToneMapper TonemapMode { get; set; } = ToneMapper.Linear;
    public float TonemapExposure { get; set; } = 1;
    public float TonemapWhite { get; set; } = 1;

    // Screen-space reflections, ambient occlusion, indirect light.
    public bool SsrEnabled { get; set; }
    public int SsrMaxSteps { get; set; } = 64;
    public float SsrFadeIn { get; set; } = 0.15f;
    public float SsrFadeOut { get; set; } = 2;
    public float SsrDepthTolerance { get; set; } = 0.2f;
    public bool SsaoEnabled { get; set; }
    public float SsaoRadius { get; set; } = 1;
    public float SsaoIntensity { get; set; } = 2;
    public float SsaoPower { get; set; } = 1.5f;
    public float SsaoDetail { get; set; } = 0.5f;
    public float SsaoHorizon { get; set; } = 0.06f;
    public float SsaoSharpness { get; set; } = 0.98f;
    public float SsaoLightAffect { get; set; }
    public float SsaoAOChannelAffect { get; set; }
    public bool SsilEnabled { get; set; }
    public float SsilRadius { get; set; } = 5;
    public float SsilIntensity { get; set; } = 1;
    public float SsilSharpness { get; set; } = 0.98f;
    public float SsilNormalRejection { get; set; } = 1;

    // SDFGI.
    public bool SdfgiEnabled { get; set; }
    public bool SdfgiUseOcclusion { get; set; }
    public bool SdfgiReadSkyLight { get; set; } = true;
    public float SdfgiBounceFeedback { get; set; } = 0.5f;
    public int SdfgiCascades { get; set; } = 4;
    public float SdfgiMinCellSize { get; set; } = 0.2f;
    public float SdfgiCascade0Distance { get; set; } = 12.8f;
    public float SdfgiMaxDistance { get; set; } = 204.8f;
    public SdfgiYScaleEnum SdfgiYScale { get; set; } = SdfgiYScaleEnum.Scale75Percent;
    public float SdfgiEnergy { get; set; } = 1;
    public float SdfgiNormalBias { get; set; } = 1.1f;
    public float SdfgiProbeBias { get; set; } = 1.1f;

    // Glow.
    public bool GlowEnabled { get; set; }
    public bool GlowNormalized { get; set; }
    public float GlowIntensity { get; set; } = 0.8f;
    public float GlowStrength { get; set; } = 1;
    public float GlowMix { get; set; } = 0.05f;
    public float GlowBloom { get; set; }
    public GlowBlendModeEnum GlowBlendMode { get; set; } = GlowBlendModeEnum.Softlight;
    public float GlowHdrThreshold { get; set; } = 1;
    public float GlowHdrScale { get; set; } = 2;
    public float GlowHdrLuminanceCap { get; set; } = 12;
    public float GlowMapStrength { get; set; } = 0.8f;
    public Texture? GlowMap { get; set; }

    public void SetGlowLevel(int idx, float intensity)
    {
        if (idx >= 0 && idx < _glowLevels.Length) _glowLevels[idx] = intensity;
    }

    public float GetGlowLevel(int idx) => idx >= 0 && idx < _glowLevels.Length ? _glowLevels[idx] : 0;

    // Fog.
    public bool FogEnabled { get; set; }
    public FogModeEnum FogMode { get; set; }
    public Color FogLightColor { get; set; } = new(0.518f, 0.553f, 0.608f);
    public float FogLightEnergy { get; set; } = 1;
    public float FogSunScatter { get; set; }
    public float FogDensity { get; set; } = 0.01f;
    public float FogAerialPerspective { get; set; }
    public float FogSkyAffect { get; set; } = 1;
    public float FogHeight { get; set; }
    public float FogHeightDensity { get; set; }
    public float FogDepthCurve { get; set; } = 1;
    public float FogDepthBegin { get; set; } = 10;
    public float FogDepthEnd { get; set; } = 100;
    public bool VolumetricFogEnabled { get; set; }
    public float VolumetricFogDensity { get; set; } = 0.05f;
    public Color VolumetricFogAlbedo { get; set; } = Colors.White;
    public Color VolumetricFogEmission { get; set; } = new(0, 0, 0, 1);
    public float VolumetricFogEmissionEnergy { get; set; } = 1;
    public float VolumetricFogGIInject { get; set; } = 1;
    public float VolumetricFogAnisotropy { get; set; } = 0.2f;
    public float VolumetricFogLength { get; set; } = 64;
    public float VolumetricFogDetailSpread { get; set; } = 2;
    public float VolumetricFogAmbientInject { get; set; }
    public float VolumetricFogSkyAffect { get; set; } = 1;
    public bool VolumetricFogTemporalReprojectionEnabled { get; set; } = true;
    public float VolumetricFogTemporalReprojectionAmount { get; set; } = 0.9f;

    // Adjustments.
    public bool AdjustmentEnabled { get; set; }
    public float AdjustmentBrightness { get; set; } = 1;
    public float AdjustmentContrast { get; set; } = 1;
    public float AdjustmentSaturation { get; set; } = 1;
    public Texture? AdjustmentColorCorrection { get; set; }
}

public partial class WorldEnvironment : Node
{
    public WorldEnvironment() { }
    public Environment? Environment { get; set; }
}

public partial class Sky : Resource
{
    public enum RadianceSizeEnum : long { Size32 = 0, Size64 = 1, Size128 = 2, Size256 = 3, Size512 = 4, Size1024 = 5, Size2048 = 6, Max = 7 }
    public enum ProcessModeEnum : long { Automatic = 0, Quality = 1, Incremental = 2, Realtime = 3 }

    public Sky() { }
    public Material? SkyMaterial { get; set; }
    public ProcessModeEnum ProcessMode { get; set; }
    public RadianceSizeEnum RadianceSize { get; set; } = RadianceSizeEnum.Size256;
}
