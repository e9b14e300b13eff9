// Stand-in for the Godot engine API (Godot 4 C#): Environment, WorldEnvironment and Sky.
// They store their settings; nothing is rendered.
namespace Godot;

public partial class Environment : Resource
{
    public enum BGMode : long { ClearColor = 0, Color = 1, Sky = 2, Canvas = 3, Keep = 4, CameraFeed = 5, Max = 6 }
    public enum AmbientSource : long { Bg = 0, Disabled = 1, Color = 2, Sky = 3 }
    public enum ToneMapper : long { Linear = 0, Reinhardt = 1, Filmic = 2, Aces = 3, Agx = 4 }

    public Environment() { }

    // Background and sky.
    public BGMode BackgroundMode { get; set; } = BGMode.ClearColor;
    public Color BackgroundColor { get; set; } = new(0, 0, 0, 1);
    public Sky? Sky { get; set; }

    // Ambient light and reflections.
    public AmbientSource AmbientLightSource { get; set; } = AmbientSource.Bg;
    public Color AmbientLightColor { get; set; } = new(0, 0, 0, 1);
    public float AmbientLightSkyContribution { get; set; } = 1;
    public float AmbientLightEnergy { get; set; } = 1;

    // Tonemap.
    public ToneMapper TonemapMode { get; set; } = ToneMapper.Linear;
    public float TonemapExposure { get; set; } = 1;

    // Ambient occlusion.
    public bool SsaoEnabled { get; set; }

    // Glow.
    public bool GlowEnabled { get; set; }

    // Fog.
    public bool FogEnabled { get; set; }
    public Color FogLightColor { get; set; } = new(0.518f, 0.553f, 0.608f);
    public float FogLightEnergy { get; set; } = 1;
    public float FogSunScatter { get; set; }
    public float FogDensity { get; set; } = 0.01f;
    public float FogAerialPerspective { get; set; }
    public float FogSkyAffect { get; set; } = 1;
    public float FogHeight { get; set; }
    public float FogHeightDensity { get; set; }
    public bool VolumetricFogEnabled { get; set; }
    public float VolumetricFogDensity { get; set; } = 0.05f;
    public Color VolumetricFogAlbedo { get; set; } = Colors.White;
    public float VolumetricFogSkyAffect { get; set; } = 1;

    // Adjustments.
    public float AdjustmentBrightness { get; set; } = 1;
    public float AdjustmentContrast { get; set; } = 1;
    public float AdjustmentSaturation { get; set; } = 1;
}

public partial class WorldEnvironment : Node
{
    public WorldEnvironment() { }
    /// <summary>
    /// The value is only held here. Godot's WorldEnvironment also applies this resource to its
    /// world while the node is inside the tree.
    /// </summary>
    public Environment? Environment { get; set; }
}

public partial class Sky : Resource
{
    public enum ProcessModeEnum : long { Automatic = 0, Quality = 1, Incremental = 2, Realtime = 3 }

    public Sky() { }
    public Material? SkyMaterial { get; set; }
    public ProcessModeEnum ProcessMode { get; set; }
}
