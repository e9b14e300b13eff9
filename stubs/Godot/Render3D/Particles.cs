// Stand-in for the Godot engine API (Godot 4 C#): CpuParticles3D and GpuParticles3D. They store
// their settings; no particle is simulated or drawn.
namespace Godot;

public partial class CpuParticles3D : GeometryInstance3D
{
    public enum DrawOrderEnum : long { Index = 0, Lifetime = 1, ViewDepth = 2 }
    public enum EmissionShapeEnum : long { Point = 0, Sphere = 1, SphereSurface = 2, Box = 3, Points = 4, DirectedPoints = 5, Ring = 6, Max = 7 }

    public event Action? Finished;

    public new class SignalName : GeometryInstance3D.SignalName
    {
        public static readonly StringName Finished = "Finished";
    }

    public CpuParticles3D() { }

    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1;
    public bool OneShot { get; set; }
    public double Preprocess { get; set; }
    public double SpeedScale { get; set; } = 1;
    public float Explosiveness { get; set; }
    public float Randomness { get; set; }
    public float LifetimeRandomness { get; set; }
    public int FixedFps { get; set; }
    public bool FractDelta { get; set; } = true;
    public Aabb VisibilityAabb { get; set; }
    public bool LocalCoords { get; set; }
    public DrawOrderEnum DrawOrder { get; set; }
    public Mesh? Mesh { get; set; }

    public EmissionShapeEnum EmissionShape { get; set; }
    public float EmissionSphereRadius { get; set; } = 1;
    public Vector3 EmissionBoxExtents { get; set; } = Vector3.One;
    public Vector3[] EmissionPoints { get; set; } = System.Array.Empty<Vector3>();
    public Vector3[] EmissionNormals { get; set; } = System.Array.Empty<Vector3>();
    public Color[] EmissionColors { get; set; } = System.Array.Empty<Color>();
    public Vector3 EmissionRingAxis { get; set; } = new(0, 0, 1);
    public float EmissionRingHeight { get; set; } = 1;
    public float EmissionRingRadius { get; set; } = 1;
    public float EmissionRingInnerRadius { get; set; }
    public float EmissionRingConeAngle { get; set; } = 90;

    public bool ParticleFlagAlignY { get; set; }
    public bool ParticleFlagRotateY { get; set; }
    public bool ParticleFlagDisableZ { get; set; }

    public Vector3 Direction { get; set; } = new(1, 0, 0);
    public float Spread { get; set; } = 45;
    public float Flatness { get; set; }
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public Curve? AngularVelocityCurve { get; set; }
    public float OrbitVelocityMin { get; set; }
    public float OrbitVelocityMax { get; set; }
    public Curve? OrbitVelocityCurve { get; set; }
    public float LinearAccelMin { get; set; }
    public float LinearAccelMax { get; set; }
    public Curve? LinearAccelCurve { get; set; }
    public float RadialAccelMin { get; set; }
    public float RadialAccelMax { get; set; }
    public Curve? RadialAccelCurve { get; set; }
    public float TangentialAccelMin { get; set; }
    public float TangentialAccelMax { get; set; }
    public Curve? TangentialAccelCurve { get; set; }
    public float DampingMin { get; set; }
    public float DampingMax { get; set; }
    public Curve? DampingCurve { get; set; }
    public float AngleMin { get; set; }
    public float AngleMax { get; set; }
    public Curve? AngleCurve { get; set; }
    public float ScaleAmountMin { get; set; } = 1;
    public float ScaleAmountMax { get; set; } = 1;
    public Curve? ScaleAmountCurve { get; set; }
    public bool SplitScale { get; set; }
    public Curve? ScaleCurveX { get; set; }
    public Curve? ScaleCurveY { get; set; }
    public Curve? ScaleCurveZ { get; set; }
    public Color Color { get; set; } = Colors.White;
    public Gradient? ColorRamp { get; set; }
    public Gradient? ColorInitialRamp { get; set; }
    public float HueVariationMin { get; set; }
    public float HueVariationMax { get; set; }
    public Curve? HueVariationCurve { get; set; }
    public float AnimSpeedMin { get; set; }
    public float AnimSpeedMax { get; set; }
    public Curve? AnimSpeedCurve { get; set; }
    public float AnimOffsetMin { get; set; }
    public float AnimOffsetMax { get; set; }
    public Curve? AnimOffsetCurve { get; set; }

    /// <summary>Restarts emission (sets Emitting); nothing is simulated.</summary>
    public void Restart(bool keepSeed = false) => Emitting = true;

    public Aabb CaptureAabb() => VisibilityAabb;

    public override Aabb GetAabb() => new();
}

public partial class GpuParticles3D : GeometryInstance3D
{
    public enum DrawOrderEnum : long { Index = 0, Lifetime = 1, ReverseLifetime = 2, ViewDepth = 3 }
    public enum TransformAlignEnum : long { Disabled = 0, ZBillboard = 1, YToVelocity = 2, ZBillboardYToVelocity = 3 }

    public event Action? Finished;

    public new class SignalName : GeometryInstance3D.SignalName
    {
        public static readonly StringName Finished = "Finished";
    }

    public GpuParticles3D() { }

    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public float AmountRatio { get; set; } = 1;
    public NodePath SubEmitter { get; set; } = new();
    public double Lifetime { get; set; } = 1;
    public bool Interpolate { get; set; } = true;
    public int FixedFps { get; set; } = 30;
    public bool FractDelta { get; set; } = true;
    public bool OneShot { get; set; }
    public double Preprocess { get; set; }
    public double SpeedScale { get; set; } = 1;
    public float Explosiveness { get; set; }
    public float Randomness { get; set; }
    public bool UseFixedSeed { get; set; }
    public uint Seed { get; set; }
    public float CollisionBaseSize { get; set; } = 0.01f;
    public Aabb VisibilityAabb { get; set; } = new(new Vector3(-4, -4, -4), new Vector3(8, 8, 8));
    public bool LocalCoords { get; set; }
    public DrawOrderEnum DrawOrder { get; set; }
    public TransformAlignEnum TransformAlign { get; set; }
    public bool TrailEnabled { get; set; }
    public double TrailLifetime { get; set; } = 0.3;
    public Material? ProcessMaterial { get; set; }
    public int DrawPasses { get; set; } = 1;
    public Mesh? DrawPass1 { get; set; }
    public Mesh? DrawPass2 { get; set; }
    public Mesh? DrawPass3 { get; set; }
    public Mesh? DrawPass4 { get; set; }
    public Skin? DrawSkin { get; set; }

    /// <summary>Restarts emission (sets Emitting); nothing is simulated.</summary>
    public void Restart(bool keepSeed = false) => Emitting = true;

    public Aabb CaptureAabb() => VisibilityAabb;

    public override Aabb GetAabb() => VisibilityAabb;
}
