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
        /// <summary>
        /// This stub names the signal "Finished"; Godot's generated SignalName constants hold the
        /// engine's snake_case name, "finished".
        /// </summary>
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
    public Aabb VisibilityAabb { get; set; }
    public bool LocalCoords { get; set; }
    public Mesh? Mesh { get; set; }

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
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float RadialAccelMin { get; set; }
    public float RadialAccelMax { get; set; }
    public float TangentialAccelMin { get; set; }
    public float TangentialAccelMax { get; set; }
    public float DampingMin { get; set; }
    public float DampingMax { get; set; }
    public float ScaleAmountMin { get; set; } = 1;
    public float ScaleAmountMax { get; set; } = 1;
    public Curve? ScaleAmountCurve { get; set; }
    public Color Color { get; set; } = Colors.White;
    public Gradient? ColorRamp { get; set; }

    /// <summary>Restarts emission (sets Emitting); nothing is simulated.</summary>
    public void Restart(bool keepSeed = false) => Emitting = true;

    public override Aabb GetAabb() => new();
}

public partial class GpuParticles3D : GeometryInstance3D
{
    public enum DrawOrderEnum : long { Index = 0, Lifetime = 1, ReverseLifetime = 2, ViewDepth = 3 }

    public event Action? Finished;

    public new class SignalName : GeometryInstance3D.SignalName
    {
        /// <summary>
        /// This stub names the signal "Finished"; Godot's generated SignalName constants hold the
        /// engine's snake_case name, "finished".
        /// </summary>
        public static readonly StringName Finished = "Finished";
    }

    public GpuParticles3D() { }

    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public float AmountRatio { get; set; } = 1;
    public double Lifetime { get; set; } = 1;
    public bool Interpolate { get; set; } = true;
    public bool OneShot { get; set; }
    public double Preprocess { get; set; }
    public double SpeedScale { get; set; } = 1;
    public float Explosiveness { get; set; }
    public uint Seed { get; set; }
    public Aabb VisibilityAabb { get; set; } = new(new Vector3(-4, -4, -4), new Vector3(8, 8, 8));
    public bool LocalCoords { get; set; }
    public Material? ProcessMaterial { get; set; }
    public Mesh? DrawPass1 { get; set; }

    /// <summary>Restarts emission (sets Emitting); nothing is simulated.</summary>
    public void Restart(bool keepSeed = false) => Emitting = true;

    public override Aabb GetAabb() => VisibilityAabb;
}
