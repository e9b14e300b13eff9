/*
 * A roadside fire node in Godot that switches between an unlit look (a few embers and a dim red
 * light) and a lit look (flame particles, a looping fire sound, a brighter light and a pulsing
 * ground ring). _Ready builds the model, light and ring, then calls ApplyState; SetLit changes the
 * state later and rebuilds the particles. _Process animates the light and ring every frame from a
 * running clock and two countdowns that ArrivalBurst and ChannelPulse set. Static helpers create
 * one-shot effects that remove themselves, and they share one cached glow texture.
 */
using Godot;

namespace Evvelia.Client;

/// <summary>Yol üzerindeki yakılabilir ateş. Yakılmamışken sönük kor ve zayıf bir ışıktır; sunucu yandığını bildirince
/// <see cref="SetLit"/> çağrılır ve alev, ateş sesi (<see cref="Audio.FireLoop"/>) ve nabız halkası gelir.
/// Görsel assets/custom/ulak.glb içindeki yol_atesi modelinden gelir, yoksa basit bir silindire düşülür.
/// <para><see cref="ArrivalBurst"/> kahraman ulaşınca 1.2 sn'lik bir parlama verir; <see cref="ChannelPulse"/> ışığı
/// verilen süre boyunca güçlendirir.</para></summary>
public partial class FireBeacon : Node3D
{
    /// <summary>
    /// Read only in _Ready for the phase seed and model rotation, so it has to be set when the node
    /// is constructed.
    /// </summary>
    public string FireId { get; init; } = "";
    public bool Lit { get; private set; }

    private Node3D _model;
    private CpuParticles3D _flames, _embers;
    private OmniLight3D _light;
    private MeshInstance3D _pulse;
    private AudioStreamPlayer3D _loop;
    /// <summary>
    /// _t is the running clock in seconds, _seed a per-fire phase offset, and _arrive and _channel
    /// are countdowns in seconds that add extra brightness while they are above zero.
    /// </summary>
    private float _t, _seed, _arrive, _channel;
    /// <summary>
    /// A static cache shared by every glow material that Soft creates.
    /// </summary>
    private static GradientTexture2D _soft;

    public override void _Ready()
    {
        // Mathf.Abs is applied after % 1000, so the result is 0 to 999 and the seed is 0 to about
        // 12.99. Example: a remainder of -417 gives 417 × 0.013 = 5.421.
        _seed = Mathf.Abs(FireId.GetHashCode() % 1000) * 0.013f;
        _model = Models.Prop("res://assets/custom/ulak.glb", "yol_atesi", 1f, true);
        if (_model is not null)
        {
            // The remainder can be negative, so the yaw is one of -250, -160, -70, 20, 110, 200 or
            // 290 degrees.
            _model.RotationDegrees = new Vector3(0f, FireId.GetHashCode() % 4 * 90 + 20, 0f);
            AddChild(_model);
        }
        else
        {
            AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.9f, BottomRadius = 1f, Height = 0.3f },
                Position = new Vector3(0f, 0.15f, 0f)
            });
        }
        // Starts at zero energy because ApplyState and _Process set the real values straight
        // after.
        _light = new OmniLight3D
        {
            LightColor = new Color("ff8040"), LightEnergy = 0f, OmniRange = 3f,
            Position = new Vector3(0f, 0.7f, 0f), ShadowEnabled = false
        };
        AddChild(_light);
        // A thin, additive, unshaded torus drawn with no depth test, so it shows through the
        // ground. Its alpha starts at 0 and _Process drives it while the fire is lit.
        _pulse = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 1.55f, OuterRadius = 1.68f, Rings = 48, RingSegments = 4 },
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                AlbedoColor = new Color(1.5f, 1.0f, 0.45f, 0f),
                NoDepthTest = true
            },
            Position = new Vector3(0f, 0.1f, 0f),
            Scale = new Vector3(1f, 0.04f, 1f), Visible = false, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(_pulse);
        // Uses whatever Lit already holds, including a value that SetLit stored before the node
        // entered the tree, but never plays the ignition burst.
        ApplyState(false);
    }

    /// <summary>Sunucudan gelen durumu uygular. Düğüm henüz ağaçta değilse yalnızca durumu saklar; <c>animate</c>
    /// verilmişse sönükten yanığa geçişte bir tutuşma patlaması çıkar.</summary>
    public void SetLit(bool lit, bool animate = false)
    {
        // Before _Ready the light and ring do not exist yet, so only the flag is stored and _Ready
        // applies it.
        if (!IsInsideTree()) { Lit = lit; return; }
        bool was = Lit;
        Lit = lit;
        // The ignition effect plays only on an unlit-to-lit change with animate set; setting lit
        // twice rebuilds the look silently.
        ApplyState(animate && lit && !was);
    }

    private void ApplyState(bool ignite)
    {
        // Every call first drops the previous particles and sound, so repeated calls replace them
        // instead of stacking.
        _flames?.QueueFree(); _embers?.QueueFree();
        _flames = _embers = null;
        _loop?.QueueFree(); _loop = null;
        if (Lit)
        {
            _flames = BeaconFlame();
            AddChild(_flames);
            _loop = Audio.FireLoop(_flames, -7f, "sfx/rec_campfire", 4f, 26f);
            _light.LightColor = new Color("ffa050");
            // These energies are starting values; _Process overwrites LightEnergy on the next
            // frame.
            _light.LightEnergy = 2.4f; _light.OmniRange = 11f;
            _light.Position = new Vector3(0f, 1.1f, 0f);
            _pulse.Visible = true;
        }
        else
        {
            _embers = new CpuParticles3D
            {
                Amount = 5, Lifetime = 2.2, Position = new Vector3(0f, 0.2f, 0f),
                Mesh = new QuadMesh { Size = new Vector2(0.05f, 0.05f), Material = GlowMat(new Color(1.8f, 0.45f, 0.18f, 1f)) },
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = 0.45f,
                Direction = Vector3.Up, Spread = 30f,
                Gravity = new Vector3(0f, 0.15f, 0f), InitialVelocityMin = 0.05f, InitialVelocityMax = 0.2f
            };
            AddChild(_embers);
            _light.LightColor = new Color("ff4a20");
            _light.LightEnergy = 0.18f; _light.OmniRange = 3f;
            _light.Position = new Vector3(0f, 0.3f, 0f);
            _pulse.Visible = false;
        }
        // The burst and sparks are parented to this node, so they move with it and are freed with
        // it.
        if (ignite)
        {
            Burst(this, new Vector3(0f, 0.4f, 0f), new Color(2.4f, 1.5f, 0.6f, 1f), 42, 1.6f, 3.2f, 0.12f);
            Sparks(this, new Vector3(0f, 0.4f, 0f));
        }
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        if (_arrive > 0f) _arrive = Mathf.Max(0f, _arrive - (float)delta);
        if (_channel > 0f) _channel = Mathf.Max(0f, _channel - (float)delta);
        // Each sine lies in [-1, 1], so their product does too and flick stays within [0, 1]. The
        // two frequencies, 11 and 7.3, keep the flicker from looking regular.
        float flick = 0.5f + 0.5f * Mathf.Sin(_t * 11f + _seed) * Mathf.Sin(_t * 7.3f + _seed * 2f);
        if (Lit)
        {
            // At rest the energy is 2.1 to 2.8. Right after ArrivalBurst the extra is 1.2 × 3.5 =
            // 4.2, falling linearly to 0 over 1.2 s.
            _light.LightEnergy = 2.1f + 0.7f * flick + _arrive * 3.5f + _channel * 0.8f;
            // A slow beat of about 0.25 Hz that drives the ring's alpha (0.10 to 0.20) and scale
            // (1.00 to 1.04). The arrival countdown adds up to 0.6 alpha and 0.42 scale.
            float beat = 0.5f + 0.5f * Mathf.Sin(_t * 1.6f + _seed);
            ((StandardMaterial3D)_pulse.MaterialOverride).AlbedoColor =
                new Color(1.5f, 1.0f, 0.45f, 0.10f + 0.10f * beat + _arrive * 0.5f);
            float s = 1f + 0.04f * beat + _arrive * 0.35f;
            _pulse.Scale = new Vector3(s, 0.04f, s);
        }
        else
        {
            // Gives an unlit energy of 0.12 to 0.24. The arrival and channel countdowns still run
            // down but add nothing here.
            _light.LightEnergy = 0.12f + 0.12f * flick;
        }
    }

    /// <summary>Işığı <c>seconds</c> değerinden başlayıp her karede azalan bir ek güçle parlatır.</summary>
    public void ChannelPulse(float seconds) => _channel = seconds;

    /// <summary>Kahraman bu ateşe ulaştı: ışık 1.2 sn boyunca parlar ve varış efekti oynar.</summary>
    public void ArrivalBurst()
    {
        _arrive = 1.2f;
        ArrivalFx(this, new Vector3(0f, 0.1f, 0f));
    }

    // ---------------------------------------------------------------- görsel yardımcılar

    private static GradientTexture2D Soft()
    {
        if (_soft is not null) return _soft;
        // Radial falloff: opaque at the centre, 0.35 alpha at 45% of the radius and transparent at
        // the edge. It gives each particle quad a soft round shape.
        var gr = new Gradient { Offsets = new[] { 0f, 0.45f, 1f }, Colors = new[] { new Color(1, 1, 1, 1), new Color(1, 1, 1, 0.35f), new Color(1, 1, 1, 0) } };
        _soft = new GradientTexture2D { Gradient = gr, Width = 64, Height = 64, Fill = GradientTexture2D.FillEnum.Radial, FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f) };
        return _soft;
    }

    /// <summary>
    /// Colour components above 1 make the quads glow. VertexColorUseAsAlbedo lets each particle
    /// system's ColorRamp tint the material over a particle's life, and Particles billboard mode
    /// turns the quads to face the camera.
    /// </summary>
    private static StandardMaterial3D GlowMat(Color hdr) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha, BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
        VertexColorUseAsAlbedo = true, AlbedoColor = hdr, AlbedoTexture = Soft()
    };

    /// <summary>Yukarı doğru yükselip küçülerek sönen alev parçacıkları.</summary>
    private static CpuParticles3D BeaconFlame()
    {
        // Colour over life: pale yellow, then orange at 35%, then dark red fading to full
        // transparency.
        var ramp = new Gradient { Offsets = new[] { 0f, 0.35f, 1f }, Colors = new[] { new Color(1f, 0.95f, 0.65f, 0.95f), new Color(1f, 0.55f, 0.15f, 0.7f), new Color(0.6f, 0.08f, 0.02f, 0f) } };
        // The scale curve shrinks each flame linearly from full size to a quarter of it by the end
        // of its one-second life.
        var curve = new Curve();
        curve.AddPoint(new Vector2(0f, 1f), 0f, 0f);
        curve.AddPoint(new Vector2(1f, 0.25f), 0f, 0f);
        return new CpuParticles3D
        {
            Amount = 44, Lifetime = 1f, Position = new Vector3(0f, 0.3f, 0f),
            Mesh = new QuadMesh { Size = new Vector2(0.55f, 0.55f), Material = GlowMat(new Color(2f, 1.2f, 0.5f, 1f)) },
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = 0.3f,
            Direction = Vector3.Up, Spread = 10f, Gravity = new Vector3(0f, 1.6f, 0f),
            InitialVelocityMin = 0.5f, InitialVelocityMax = 1.0f,
            ScaleAmountMin = 0.8f, ScaleAmountMax = 1.4f,
            ScaleAmountCurve = curve,
            ColorRamp = ramp
        };
    }

    private static Gradient FadeRamp(Color from)
    {
        var gr = new Gradient();
        // A fresh Gradient has a start point and an end point, so indices 0 and 1 set the start
        // colour (0.9 alpha) and the end colour (transparent) using the same RGB.
        gr.SetColor(0, new Color(from, 0.9f));
        gr.SetColor(1, new Color(from, 0f));
        return gr;
    }

    /// <summary>Tek seferlik parçacık patlaması; süresi dolunca kendini siler.</summary>
    public static void Burst(Node parent, Vector3 at, Color hdr, int amount, float life, float speed, float size)
    {
        // OneShot with Explosiveness 0.95 releases almost all particles at once. Particles spread
        // up to 85° from vertical and fall back under gravity of -0.8.
        var p = new CpuParticles3D
        {
            Amount = amount, Lifetime = life, OneShot = true, Explosiveness = 0.95f, Emitting = true, Position = at,
            Mesh = new QuadMesh { Size = new Vector2(size, size), Material = GlowMat(hdr) },
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = 0.2f,
            Direction = Vector3.Up, Spread = 85f, Gravity = new Vector3(0f, -0.8f, 0f),
            InitialVelocityMin = speed * 0.4f, InitialVelocityMax = speed,
            ColorRamp = FadeRamp(new Color(1f, 0.85f, 0.5f, 1f))
        };
        parent.AddChild(p);
        // The timer waits 0.4 s longer than the particle lifetime, so the last particles finish
        // before the node is freed. GetTree needs parent to be inside the tree, and
        // IsInstanceValid skips the free if the parent has already freed p.
        p.GetTree().CreateTimer(life + 0.4, true, false, false).Timeout += () => { if (GodotObject.IsInstanceValid(p)) p.QueueFree(); };
    }

    /// <summary>
    /// Many small, fast particles (16 quads of 0.05 size at speeds up to 5.5) for the bright sparks
    /// of ignition.
    /// </summary>
    private static void Sparks(Node parent, Vector3 at) => Burst(parent, at, new Color(2.6f, 0.9f, 0.3f, 1f), 16, 2.2f, 5.5f, 0.05f);

    /// <summary>Varış efekti: parçacık patlaması, genişleyerek sönen bir yer halkası ve daralarak sönen bir ışık sütunu;
    /// tween bitince halka ve sütun silinir.</summary>
    public static void ArrivalFx(Node parent, Vector3 at)
    {
        Burst(parent, at + new Vector3(0f, 0.3f, 0f), new Color(2.2f, 1.7f, 0.8f, 1f), 30, 1.5f, 3.4f, 0.09f);
        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = new Color(1.7f, 1.3f, 0.6f, 0.4f), NoDepthTest = true
        };
        // The Y scale of 0.04 flattens the torus into a flat ring. Its tween later grows it from
        // 0.3 to 2.4 times its size while the alpha falls from 0.4 to 0 over 1.1 s.
        var ring = new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 0.9f, OuterRadius = 1f, Rings = 40, RingSegments = 4 },
            MaterialOverride = mat, Position = at + new Vector3(0f, 0.08f, 0f), Scale = new Vector3(0.3f, 0.04f, 0.3f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        // The 4-unit cylinder is raised by 2 so that its base sits at the given point. It gets a
        // copy of the material, so its alpha tween does not affect the ring.
        var column = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.32f, BottomRadius = 0.32f, Height = 4f, RadialSegments = 16, Rings = 1, CapTop = false, CapBottom = false },
            MaterialOverride = mat.Duplicate() as Material, Position = at + new Vector3(0f, 2f, 0f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        parent.AddChild(ring);
        parent.AddChild(column);
        var tw = ring.CreateTween().SetParallel(true);
        tw.TweenProperty(ring, "scale", new Vector3(2.4f, 0.04f, 2.4f), 1.1).SetEase(Tween.EaseType.Out);
        tw.TweenProperty(mat, "albedo_color:a", 0f, 1.1);
        var tw2 = column.CreateTween().SetParallel(true);
        // The column starts at alpha 0.16 and width 1.4 and fades to 0 while narrowing to 0.4 over
        // 0.9 s.
        tw2.TweenProperty(column.MaterialOverride, "albedo_color:a", 0f, 0.9).From(0.16f);
        tw2.TweenProperty(column, "scale", new Vector3(0.4f, 1f, 0.4f), 0.9).From(new Vector3(1.4f, 1f, 1.4f));
        // Chain runs the callback only after the column's parallel tweens end at 0.9 s. The
        // callback then frees both the ring and the column, each guarded with IsInstanceValid.
        tw2.Chain().TweenCallback(Callable.From(() => { if (GodotObject.IsInstanceValid(ring)) ring.QueueFree(); if (GodotObject.IsInstanceValid(column)) column.QueueFree(); }));
    }

    /// <summary>Yolculuk sırasında dönerek yükselen ışık zerreleri.</summary>
    public static CpuParticles3D TravelMotes() => new()
    {
        Name = "YolcuFx", Amount = 30, Lifetime = 1.6f, Position = new Vector3(0f, 0.1f, 0f),
        Mesh = new QuadMesh { Size = new Vector2(0.1f, 0.1f), Material = GlowMat(new Color(1.7f, 1.35f, 0.7f, 1)) },
        EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = 0.9f,
        Direction = Vector3.Up, Spread = 8f, Gravity = new Vector3(0f, 0.9f, 0f),
        InitialVelocityMin = 0.3f, InitialVelocityMax = 0.8f,
        TangentialAccelMin = 1.6f, TangentialAccelMax = 2.4f,
        ScaleAmountMin = 0.6f, ScaleAmountMax = 1.4f,
        ColorRamp = FadeRamp(new Color(1f, 0.9f, 0.55f, 1f))
    };
}
