using Godot;

namespace Evvelia.Client;

/// <summary>Bölgenin havası: yüzen toz ya da düşen parçacıklar, kameranın konumunu izleyen
/// bir CpuParticles3D ile kurulur. Kalite 0'da hiç kurulmaz, kalite 1'de parçacık sayısı
/// onda altıya iner.</summary>
public partial class DustFollower : Node3D
{
    /// <summary>Verilirse toz yalnız bu merkezin Radius yarıçapı içinde üretilir.</summary>
    public Vector2? Center { get; init; }
    public float Radius { get; init; }

    private CpuParticles3D _dust;

    public static DustFollower Create(
        Vector3 extents, int amount, Color color, float size,
        bool falling, bool additive, Vector2? center = null, float radius = 0)
    {
        // Callers must handle null, since at quality 0 no node is created at all.
        if (GameSettings.Quality == 0) return null;
        // At quality 1 the count drops to six tenths with integer division, so 25 particles become
        // 15 and 7 become 4.
        int n = GameSettings.Quality == 1 ? amount * 6 / 10 : amount;
        // The ramp fades each particle in over its first fifth of life and out over its last
        // fifth, so particles never pop in or out.
        var grad = new Gradient();
        grad.SetColor(0, new Color(1, 1, 1, 0));
        grad.AddPoint(0.2f, new Color(1, 1, 1, 1));
        grad.AddPoint(0.8f, new Color(1, 1, 1, 1));
        grad.SetColor(grad.GetPointCount() - 1, new Color(1, 1, 1, 0));
        // Center and Radius are init-only, so the emission area is fixed when the node is built.
        var node = new DustFollower { Name = "Toz", Center = center, Radius = radius };
        node._dust = new CpuParticles3D
        {
            Amount = n,
            Lifetime = 9, Preprocess = 9,
            LocalCoords = false,
            Mesh = new QuadMesh
            {
                Size = new Vector2(size, size),
                Material = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    BlendMode = additive ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                    VertexColorUseAsAlbedo = true,
                    AlbedoColor = color,
                    NoDepthTest = false,
                },
            },
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = extents,
            Direction = falling ? Vector3.Down : Vector3.Up,
            Spread = 180,
            Gravity = falling ? new Vector3(0.12f, -0.22f, 0.05f)
                              : new Vector3(0.03f, 0.01f, 0.02f),
            InitialVelocityMin = 0.02f,
            InitialVelocityMax = 0.16f,
            ScaleAmountMin = 0.6f, ScaleAmountMax = 1.4f,
            ColorRamp = grad,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        node.AddChild(node._dust);
        return node;
    }

    public override void _Process(double delta)
    {
        var cam = GetViewport()?.GetCamera3D();
        if (cam == null) return; // ilk kareler: kamera henüz yok
        Vector3 p = cam.GlobalPosition;
        // Moving the node with the camera keeps the emission box around the viewer; with world
        // coordinates, particles already emitted stay where they spawned.
        GlobalPosition = p;
        // Yalnız merkezi olan tozlar kapsam içinde üretir; merkezsizler (Center=null)
        // her yerde akıtır.
        if (Center is Vector2 c) _dust.Emitting = new Vector2(p.X, p.Z).DistanceTo(c) < Radius;
    }
}

/// <summary>Üst düğümü yalnız gündüz (Night01 &lt; 0.6) görünür tutar; 0.5 sn'de bir denetler.</summary>
public partial class DayBeams : Node
{
    private double _t;
    public override void _Process(double delta)
    {
        _t += delta;
        // Visibility is checked at most twice a second, so it can change up to half a second after
        // the day-night threshold is crossed.
        if (_t < 0.5) return;
        _t = 0;
        if (GetParent() is Node3D n) n.Visible = DayNight.Night01 < 0.6f;
    }
}
