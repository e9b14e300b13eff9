using Godot;

namespace Evvelia.Client;

/// <summary>
/// <para>Meşale ve lamba ateşi: gruptaki alev kartları (mesale_alevi) ile
/// bunların üstünden yükselen kıvılcımlar (mesale_kivilcim).</para>
///
/// <para>Tasarım notları:</para>
/// <list type="bullet">
///   <item>
///     <description>Tüm kartlar TEK bir ShaderMaterial'ı paylaşır.</description>
///   </item>
///   <item>
///     <description>Kıvılcımlar CPU parçacığıdır (CpuParticles3D).</description>
///   </item>
///   <item>
///     <description>Görünürlük aralığı sabittir: kartlar 120, kıvılcımlar 38
///     birimden sonra çizilmez.</description>
///   </item>
///   <item>
///     <description>Düşük kalitede (Quality == 0) ikincil katman gizlenir,
///     kıvılcımlar kapatılır.</description>
///   </item>
///   <item>
///     <description>Malzemeler ilk kullanışta oluşturulur.</description>
///   </item>
/// </list>
/// </summary>
public static class FlameFx
{
    const string Group = "mesale_alevi";
    const string Back = "mesale_alevi_arka";   // ikincil yansı katmanı
    const string Sparks = "mesale_kivilcim";
    static ShaderMaterial? _mat;
    static StandardMaterial3D? _sparkMat;
    static GradientTexture2D? _soft;

    static bool Low => GameSettings.Quality == 0;

    static ShaderMaterial Material()
    {
        // Cached for the whole process, so every card shares this one instance and flame_low_mix
        // changes apply to all flames together.
        if (_mat != null) return _mat;
        var m = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/flame.gdshader") };
        m.SetShaderParameter("flame_low_mix", Low ? 1.0f : 0.0f);
        return _mat = m;
    }

    /// <summary>Kıvılcım malzemesi için ortak yumuşak beyaz nokta (merkezden
    /// kenara saydamlaşan radyal doku).</summary>
    internal static GradientTexture2D Soft()
    {
        // One 64x64 radial texture is shared; white at the centre fading to alpha 0 at the edge,
        // since FillTo is half the width from the centre.
        if (_soft != null) return _soft;
        var g = new Gradient { };
        g.SetColor(0, new Color(1, 1, 1, 1));
        g.SetColor(1, new Color(1, 1, 1, 0));
        return _soft = new GradientTexture2D
        {
            Gradient = g,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1, 0.5f),
            Width = 64, Height = 64,
        };
    }

    static StandardMaterial3D SparkMaterial()
    {
        if (_sparkMat != null) return _sparkMat;
        // Additive, unshaded billboards; the albedo colour goes above 1 so sparks read bright, and
        // the vertex colour carries the ramp.
        var m = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            VertexColorUseAsAlbedo = true,
            AlbedoTexture = Soft(),
            AlbedoColor = new Color(2.6f, 1.5f, 0.6f),
        };
        return _sparkMat = m;
    }

    /// <summary>
    /// speed and strength are taken but never applied to the card; only seed reaches the shader, as
    /// a per-instance parameter.
    /// </summary>
    static MeshInstance3D Card(float w, float h, float seed, float speed,
                               float strength, string group)
    {
        var inst = new MeshInstance3D
        {
            Name = group == Group ? "Alev" : "AlevArka",
            // Taban y=0'da kalsın: alev kökün üstünde durur.
            Mesh = new QuadMesh
            {
                Size = new Vector2(w, h),
                CenterOffset = new Vector3(0, h / 2.0f, 0),
            },
            MaterialOverride = Material(),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 0.5f,
            VisibilityRangeEnd = 120f,
        };
        // Set per instance because all cards share one ShaderMaterial; a material parameter here
        // would change every flame at once.
        inst.SetInstanceShaderParameter("seed", seed);
        inst.AddToGroup(group);
        return inst;
    }

    /// <summary>Meşale/lamba tabanına oturtulacak ateş kökü. <paramref name="size"/>
    /// ölçeği verir; <paramref name="seed"/> 0 ise rastgele atanır.</summary>
    public static Node3D Create(float size = 1.0f, float seed = 0)
    {
        // seed==0: komşu ateşler aynı seed ile senkron titremesin diye rastgele seçilir.
        if (seed == 0) seed = (float)GD.RandRange(0.1, 9.9);
        var root = new Node3D { Name = "MesaleAlevi" };
        root.AddToGroup("vfx");

        // Ana alev kartı.
        root.AddChild(Card(0.70f * size, 0.95f * size, seed, 1.0f, 1.0f, Group), false, Node.InternalMode.Disabled);
        // İkincil katman (düşük kalitede gizli).
        var back = Card(0.50f * size, 0.68f * size, seed + 3.3f, 1.35f, 0.8f, Back);
        // Lifts the secondary card slightly, 0.02 units at size 1, so it does not sit exactly on
        // the base of the main card.
        back.Position = new Vector3(0, 0.02f * size, 0);
        // Visibility is read once at creation; later quality changes only reach this card through
        // ApplyQuality.
        back.Visible = !Low;
        root.AddChild(back, false, Node.InternalMode.Disabled);

        // Kıvılcımlar: alevin üstünden yukarı yükselir, düşük kalitede kapalıdır.
        var spark = new CpuParticles3D
        {
            Name = "Kivilcim",
            Amount = 7,
            Lifetime = 1.7f,
            Preprocess = 1.7f,
            Emitting = !Low,
            Mesh = new QuadMesh { Size = new Vector2(0.045f, 0.045f) * size, Material = SparkMaterial() },
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.07f * size,
            Direction = Vector3.Up,
            Spread = 28f,
            Gravity = new Vector3(0.04f, 0.35f, 0f),
            InitialVelocityMin = 0.35f * size,
            InitialVelocityMax = 0.95f * size,
            ScaleAmountMin = 0.35f,
            ScaleAmountMax = 1.1f,
            DampingMin = 0.15f,
            DampingMax = 0.4f,
            Position = new Vector3(0, 0.45f * size, 0),
            VisibilityAabb = new Aabb(new Vector3(-1.5f, -0.5f, -1.5f), new Vector3(3.0f, 4.0f, 3.0f)),
            VisibilityRangeEnd = 38f,
        };
        // Alpha runs 0, 1 at 12 %, 0.8 at 60 %, then 0 at the end, so each spark fades in and out
        // instead of popping.
        var grad = new Gradient();
        grad.SetColor(0, new Color(1, 0.85f, 0.45f, 0));
        grad.AddPoint(0.12f, new Color(1, 0.8f, 0.4f, 1));
        grad.AddPoint(0.6f, new Color(1, 0.4f, 0.12f, 0.8f));
        // Recolours the last point, which is the default end point still there after the two
        // AddPoint calls.
        grad.SetColor(grad.GetPointCount() - 1, new Color(0.7f, 0.12f, 0.05f, 0));
        spark.ColorRamp = grad;
        spark.AddToGroup(Sparks);
        root.AddChild(spark, false, Node.InternalMode.Disabled);
        return root;
    }

    /// <summary>Kalite değişince çağrılır: paylaşılan malzeme, ikincil katmanın
    /// görünürlüğü ve kıvılcımların Emitting'i çalışan sahnede Low'a göre
    /// yeniden ayarlanır.</summary>
    public static void ApplyQuality(Node scene)
    {
        bool low = Low;
        // Only updates the material once it exists; if no flame was created yet, the flag is left
        // for Material() to set from Low on first use, so both paths give the same value.
        _mat?.SetShaderParameter("flame_low_mix", low ? 1.0f : 0.0f);
        // The lookup is by group over the whole tree, not under scene alone, so every flame card
        // added by Create is reached wherever it sits; the type check skips other nodes that share
        // the group name.
        foreach (var n in scene.GetTree().GetNodesInGroup(Back))
            if (n is MeshInstance3D m) m.Visible = !low;
        foreach (var n in scene.GetTree().GetNodesInGroup(Sparks))
            if (n is CpuParticles3D p) p.Emitting = !low;
    }
}
