using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.ClientCore;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>Zone atmosphere: theme motes + a slow high flock, day-night
/// driven. Built in code rather than in the scene.</summary>
public partial class Ortam : Node3D
{
    public string Theme { get; init; } = "";
    public DayNight Clock { get; init; }

    GpuParticles3D _motes;

    /// <summary>Second pass: sparser, glowing embers rising from the
    /// underworld ground.</summary>
    GpuParticles3D _motes2;
    GpuParticles3D _rain;
    GpuParticles3D _splash;

    /// <summary>Emission scalar that keeps the particle load down on the
    /// lowest quality: half the spawn there.</summary>
    static float Oran => GameSettings.Quality == 0 ? 0.5f : 1f;
    Node3D _flock;
    Node3D _kor;
    float _flockAngle;
    float _cloud;
    static NoiseTexture2D _shimmerNoise;
    StandardMaterial3D _korIsikA, _korIsikB;
    float _korT;

    /// <summary>Atmosphere visibility by node name, for the settings
    /// panel — derived from what was actually built rather than kept as a
    /// parallel list to forget.</summary>
    public IEnumerable<string> ActiveNow()
    {
        float rain = Clock?.Rain ?? 0;
        foreach (string n in Active)
            if (rain < 0.5f || !(n is "bulut_golgesi" or "kus_suru" or "polen"))
                yield return n;
        if (_rain is { Emitting: true })
        {
            yield return "yagmur";
            yield return "yagmur_sicrama";
        }
        if ((Clock?.WeatherFog ?? 0) > 0.5f) yield return "sabah_sisi";
    }

    public override void _Ready()
    {
        Name = "Ortam";
        switch (Theme)
        {
            case "erlik":   // underworld: ash and live coals
                _motes  = Motes("kul", 160, 9, new Vector3(16, 7, 16),
                    new Color(0.74f, 0.7f, 0.76f, 0.8f), 0.08f, new Vector3(0.15f, -0.35f, 0.05f), 0.25f, false);
                _motes2 = Motes("koz", 44, 3.5f, new Vector3(16, 2, 16),
                    new Color(2.6f, 1.0f, 0.3f, 0.95f), 0.06f, new Vector3(0.1f, 0.9f, 0), 0.5f, true);
                _kor = KorKumeleri();
                _cloud = 0f;
                break;
            case "gok":     // sky: snow and a gliding stream
                _motes = Motes("kar_tozu", 140, 3, new Vector3(18, 0.8f, 18),
                    new Color(0.84f, 0.87f, 0.92f, 0.55f), 0.045f, new Vector3(3.2f, 0.25f, 1.4f), 0.6f, false, true);
                _flock = Flock(5);
                _cloud = 0.32f;
                break;
            case "zindan":  // dungeon rooms: no atmosphere
                // The dungeon returns before anything is added. Active stays empty, and _Process
                // still sends a single 0 for the shadow global.
                return;
            default:        // pollen
                _motes = Motes("polen", 70, 8, new Vector3(16, 4, 16),
                    new Color(0.86f, 0.8f, 0.6f, 0.55f), 0.03f, new Vector3(0.55f, 0.05f, 0.35f), 0.35f, false);
                _flock = Flock(7);
                _cloud = 0.38f;
                // no rain under a fixed sky or on the plateau
                if (Clock is { Fixed: false, Plateau: false }) { _rain = RainStreaks(); _splash = RainSplash(); }
                break;
        }
        foreach (var rn in new GpuParticles3D[] { _rain, _splash })
            if (rn != null) { rn.Emitting = false; AddChild(rn); }
        foreach (var n in new Node3D[] { _motes, _motes2, _kor, _flock })
            if (n != null) { AddChild(n); Active.Add((string)n.Name); }
        if (_cloud > 0) Active.Add("bulut_golgesi");
    }

    /// <summary>List of sustained atmosphere visuals as built — the
    /// settings panel phrases this in player words instead of node names.</summary>
    public List<string> Active { get; } = new();
    float _cloudSent = -1;   // last value pushed to the shader global

    public override void _ExitTree()
    {
        // The global belongs to this zone; with it at zero there are no
        // cloud shadows, which is the dungeon state.
        RenderingServer.GlobalShaderParameterSet("bulut_golge", 0f);
    }

    public override void _Process(double delta)
    {
        var cam = GetViewport().GetCamera3D(); if (cam == null) return;
        var c = cam.GlobalPosition;
        float h = Clock?.Hour ?? 12f;
        // daylight factor: ramps down at dusk and back up at dawn
        float day = Mathf.Clamp(Mathf.Min(h - 6f, 19f - h) / 1.5f, 0, 1);
        // rain thins the motes in proportion to its strength
        float rain = Clock?.Rain ?? 0;
        UpdateRain(c, rain, day);
        // Motes thin only in zones that have rain. At full rain AmountRatio reaches 0, so no motes
        // are emitted.
        if (_rain != null && _motes != null) _motes.AmountRatio = 1f - rain;
        // lowest quality: no cloud shadows
        float cloud = _cloud * day * (1f - rain) * (GameSettings.Quality == 0 ? 0 : 1);
        // Resend only when the value has moved by more than 0.002, which saves a global write
        // every frame. The second test forces an exact zero out whenever the last value sent was
        // not zero, so a faint shadow never lingers. _cloudSent starts at -1, so the first frame
        // always sends.
        if (Mathf.Abs(cloud - _cloudSent) > 0.002f || (cloud == 0 && _cloudSent != 0))
            RenderingServer.GlobalShaderParameterSet("bulut_golge", _cloudSent = cloud);
        if (_motes != null)
        {
            // Sky snow hugs the ground at 0.3 m. The other themes float 2.5 m up, centred where
            // the camera is.
            var p = c; p.Y = WorldBuilder.GroundAt(c.X, c.Z) + (Theme == "gok" ? 0.3f : 2.5f);
            _motes.GlobalPosition = p;
        }
        if (_motes2 != null)
        {
            var p = c; p.Y = WorldBuilder.GroundAt(c.X, c.Z) + 1.2f;
            _motes2.GlobalPosition = p;
        }
        KorSoluma((float)delta);
        if (_flock != null)
        {
            _flock.Visible = day > 0.2f && (Clock?.Rain ?? 0) < 0.5f;
            _flockAngle += (float)delta * 0.045f;
            // The orbit radius breathes between 54 and 70 m around the camera.
            float r = 62 + 8 * Mathf.Sin(_flockAngle * 2.3f);
            var p = c + new Vector3(Mathf.Cos(_flockAngle) * r, 0, Mathf.Sin(_flockAngle) * r);
            // Height is taken from the ground under the camera, not under the flock, and sits
            // 26–34 m above it.
            p.Y = WorldBuilder.GroundAt(c.X, c.Z) + 30f + 4f * Mathf.Sin(_flockAngle * 3.1f);
            _flock.GlobalPosition = p;
            // (-sin, cos) is the tangent of the (cos, sin) orbit, so the V always points along its
            // direction of travel.
            _flock.Rotation = new Vector3(0, Formulas.YawFromDirection(-Mathf.Sin(_flockAngle), Mathf.Cos(_flockAngle)), 0);
            // wingbeat: each bird squashes on its own phase and bobs slightly
            float t = Time.GetTicksMsec() / 1000f;
            int idx = 0;
            foreach (var bird in _flock.GetChildren(false).OfType<Node3D>())
            {
                float ph = Mathf.Sin(t * 7.5f + idx * 1.3f);
                // Vertical squash ranges from 0.35 to 1. The 1.3 rad phase step per bird keeps the
                // wingbeats out of sync.
                bird.Scale = new Vector3(1f, 0.35f + 0.65f * Mathf.Abs(ph), 1f);
                var bp = bird.Position; bp.Y = 0.4f * Mathf.Sin(t * 0.9f + idx);
                bird.Position = bp;
                idx++;
            }
        }
    }

    // ── precipitation ────────────────────────────────────────────────

    /// <summary>Particles recentre every frame above the camera; splashes
    /// sit on the ground below it.</summary>
    void UpdateRain(Vector3 cam, float rain, float day)
    {
        if (_rain == null || _splash == null) return;
        bool on = rain > 0.01f;
        // Emitting is written only when it changes, because setting it every frame would restart
        // or stall the emitters.
        if (_rain.Emitting != on) { _rain.Emitting = on; _splash.Emitting = on; }
        if (!on) return;
        float g = WorldBuilder.GroundAt(cam.X, cam.Z);
        // Spawning 9 m above the higher of camera and ground keeps the streaks falling onto the
        // player even when the camera dips below the terrain height.
        _rain.GlobalPosition = cam with { Y = Mathf.Max(cam.Y, g) + 9 };
        _splash.GlobalPosition = cam with { Y = g + 0.03f };
        _rain.AmountRatio = rain;
        _splash.AmountRatio = rain;
        float bri = Mathf.Lerp(0.32f, 0.82f, day);
        if (_rain.DrawPass1 is PrimitiveMesh rm && rm.Material is StandardMaterial3D rs)
            rs.AlbedoColor = new Color(bri * 0.95f, bri, bri * 1.06f, 0.30f * Mathf.Sqrt(rain));
        if (_splash.DrawPass1 is PrimitiveMesh sm && sm.Material is StandardMaterial3D ss)
            ss.AlbedoColor = new Color(bri, bri, bri * 1.04f, 0.32f * rain);
    }

    static GpuParticles3D RainStreaks()
    {
        var pm = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            // 28 m square around the camera
            EmissionBoxExtents = new Vector3(14, 1.5f, 14),
            Direction = new Vector3(0.1f, -1, 0.06f).Normalized(),   // wind with the pollen
            Spread = 2,
            InitialVelocityMin = 13, InitialVelocityMax = 16,
            Gravity = Vector3.Zero
        };
        var m = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            // upright and turning to the camera, so the long streak always
            // reads as falling water
            BillboardMode = BaseMaterial3D.BillboardModeEnum.FixedY,
            DistanceFadeMode = BaseMaterial3D.DistanceFadeModeEnum.PixelAlpha,
            DistanceFadeMinDistance = 1.2f, DistanceFadeMaxDistance = 4f,
            AlbedoTexture = FlameFx.Soft(),
            AlbedoColor = new Color(0.78f, 0.82f, 0.88f, 0.30f),
            DisableReceiveShadows = true
        };
        return new GpuParticles3D
        {
            Name = "yagmur",
            Amount = Math.Max(4, (int)(1400 * Oran)),
            Lifetime = 0.90,
            LocalCoords = false,
            ProcessMaterial = pm,
            // 1.6 cm × 60 cm streaks
            DrawPass1 = new QuadMesh { Size = new Vector2(0.016f, 0.6f), Material = m },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = new Aabb(new Vector3(-20, -16, -20), new Vector3(40, 20, 40))
        };
    }

    static GpuParticles3D RainSplash()
    {
        var curve = new Curve();
        // Splashes grow from 0.3 to full size over their 0.3 s life.
        curve.AddPoint(new Vector2(0, 0.3f));
        curve.AddPoint(new Vector2(1, 1));
        var pm = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(10, 0.02f, 10),
            Direction = Vector3.Up, Spread = 30,
            InitialVelocityMin = 0.3f, InitialVelocityMax = 0.8f,
            Gravity = new Vector3(0, -4, 0),          // falls straight back
            ScaleCurve = new CurveTexture { Curve = curve },
            ColorRamp = new GradientTexture1D { Gradient = FadeInOut(1f) }
        };
        return new GpuParticles3D
        {
            Name = "yagmur_sicrama",
            Amount = Math.Max(4, (int)(240 * Oran)), Lifetime = 0.30f,
            LocalCoords = false, ProcessMaterial = pm,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.07f, 0.07f), Material = DotMaterial(new Color(0.8f, 0.82f, 0.86f, 0.30f), false) },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = new Aabb(new Vector3(-12, -2, -12), new Vector3(24, 4, 24))
        };
    }

    static StandardMaterial3D DotMaterial(Color c, bool add) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        BlendMode = add ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
        VertexColorUseAsAlbedo = true, AlbedoTexture = FlameFx.Soft(), AlbedoColor = c,
        DisableReceiveShadows = true
    };

    static Gradient FadeInOut(float a)
    {
        var g = new Gradient();
        g.SetColor(0, new Color(1, 1, 1, 0));
        g.SetColor(1, new Color(1, 1, 1, 0));
        // Alpha is 0 at birth and death and holds at a from 20% to 75% of life, so particles never
        // pop in or out.
        g.AddPoint(0.2f, new Color(1, 1, 1, a));
        g.AddPoint(0.75f, new Color(1, 1, 1, a));
        return g;
    }

    static GpuParticles3D Motes(string name, int amount, float life, Vector3 box,
        Color color, float size, Vector3 drift, float turb, bool add, bool low = false)
    {
        var pm = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = box,
            Direction = drift.Normalized(), Spread = 25,
            InitialVelocityMin = drift.Length() * 0.6f,
            InitialVelocityMax = drift.Length() * 1.2f,
            Gravity = Vector3.Zero,
            DampingMin = 0, DampingMax = 0.1f,
            ScaleMin = 0.6f, ScaleMax = 1.3f,
            ColorRamp = new GradientTexture1D { Gradient = FadeInOut(1f) },
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = turb * 3,
            TurbulenceNoiseScale = 6,
            TurbulenceNoiseSpeed = new Vector3(0.1f, 0.05f, 0.1f),
            TurbulenceInfluenceMin = 0.05f, TurbulenceInfluenceMax = 0.15f
        };
        // low-lying flakes swell and then shrink over their life
        if (low)
        {
            // The scale runs 0.4 → 1 by 30% of life, then settles to 0.6.
            pm.ScaleCurve = new CurveTexture { Curve = Stretch() };
        }
        return new GpuParticles3D
        {
            Name = name,
            Amount = Math.Max(4, (int)(amount * Oran)), Lifetime = life, Preprocess = life,
            LocalCoords = false,
            ProcessMaterial = pm,
            DrawPass1 = new QuadMesh { Size = new Vector2(size, size), Material = DotMaterial(color, add) },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = new Aabb(-box - Vector3.One * 30, box * 2 + Vector3.One * 60)
        };
    }

    static Curve Stretch()
    {
        var c = new Curve();
        c.AddPoint(new Vector2(0, 0.4f));
        c.AddPoint(new Vector2(0.3f, 1f));
        c.AddPoint(new Vector2(1f, 0.6f));
        return c;
    }

    /// <summary>A distant V of birds: flat meshes, never dive, circle far
    /// around the camera.</summary>
    static Node3D Flock(int n)
    {
        var flock = new Node3D { Name = "kus_suru" };
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        foreach (float sx in new[] { -1f, 1f })
        {
            st.AddVertex(new Vector3(0, 0, -0.14f));
            st.AddVertex(new Vector3(0.62f * sx, 0.18f, 0.12f));
            st.AddVertex(new Vector3(0, 0, 0.18f));
        }
        var mesh = st.Commit();
        var mat = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = new Color("3a3330"), CullMode = BaseMaterial3D.CullModeEnum.Disabled };
        for (int i = 0; i < n; i++)
        {
            // V along the flight direction: leader forward, each pair back
            int pair = (i + 1) / 2; float side = i % 2 == 0 ? 1f : -1f;
            flock.AddChild(new MeshInstance3D
            {
                Mesh = mesh, MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(side * pair * 1.6f, 0, pair * 1.9f + (i % 3) * 0.3f),
                Scale = Vector3.One
            });
        }
        return flock;
    }

    /// <summary>Chimney of a home: pale rising puffs that grow and thin as they
    /// ride the draft, starting at the given height.</summary>
    public static GpuParticles3D ChimneySmoke(float top)
    {
        var curve = new Curve();
        curve.AddPoint(new Vector2(0, 0.35f));
        curve.AddPoint(new Vector2(1, 1.6f));
        var pm = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.12f,
            Direction = Vector3.Up, Spread = 8,
            InitialVelocityMin = 0.45f, InitialVelocityMax = 0.7f,
            Gravity = new Vector3(0.22f, 0.05f, 0.12f),   // prevailing draft
            DampingMin = 0.05f, DampingMax = 0.12f,
            ScaleCurve = new CurveTexture { Curve = curve },
            // faint, so it reads as smoke rather than a solid cloud
            ColorRamp = new GradientTexture1D { Gradient = FadeInOut(0.42f) },
            TurbulenceEnabled = true, TurbulenceNoiseStrength = 0.6f,
            TurbulenceNoiseScale = 3, TurbulenceInfluenceMin = 0.02f, TurbulenceInfluenceMax = 0.06f
        };
        return new GpuParticles3D
        {
            Name = "BacaDumani",
            Amount = Math.Max(4, (int)(12 * Oran)), Lifetime = 6, Preprocess = 6,
            ProcessMaterial = pm,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.9f, 0.9f), Material = new StandardMaterial3D
            {
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                VertexColorUseAsAlbedo = true, AlbedoTexture = FlameFx.Soft(),
                AlbedoColor = new Color(0.62f, 0.60f, 0.57f, 1f),
                // fully rough and not receiving shadows, so the puffs don't
                // catch highlights and turn into bright discs
                Roughness = 1f, DisableReceiveShadows = true
            } },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0, top, 0),
            VisibilityRangeEnd = 120,
            VisibilityAabb = new Aabb(new Vector3(-3, -1, -3), new Vector3(8, 9, 8))
        };
    }

    /// <summary>One hearth's rising cinders: a single small emitter, so a view
    /// across a village full of forges is a dozen instances, never hundreds of
    /// lit meshes. Hides at 60 m.</summary>
    public static GpuParticles3D HearthSparks()
    {
        var pm = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.25f,
            Direction = Vector3.Up, Spread = 18,
            InitialVelocityMin = 1.2f, InitialVelocityMax = 2.4f,
            Gravity = new Vector3(0, -0.4f, 0),
            DampingMin = 0.4f, DampingMax = 0.8f,
            ScaleMin = 0.5f, ScaleMax = 1f,
            ColorRamp = new GradientTexture1D { Gradient = FadeInOut(1f) },
            TurbulenceEnabled = true, TurbulenceNoiseStrength = 2,
            TurbulenceNoiseScale = 1.5f, TurbulenceInfluenceMin = 0.1f, TurbulenceInfluenceMax = 0.25f
        };
        return new GpuParticles3D
        {
            Name = "OcakKivilcim", Amount = Math.Max(3, (int)(14 * Oran)), Lifetime = 1.6,
            ProcessMaterial = pm,
            DrawPass1 = new QuadMesh { Size = new Vector2(0.045f, 0.045f),
                Material = DotMaterial(new Color(2.8f, 1.4f, 0.45f, 1f), true) },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0, 0.35f, 0),
            VisibilityRangeEnd = 60,
            VisibilityAabb = new Aabb(new Vector3(-2, -1, -2), new Vector3(4, 6, 4))
        };
    }

    /// <summary>Heat ripple over a hearth. Skipped on the lowest quality or
    /// when the shader is missing, and hidden beyond 30 m where the
    /// distortion stops paying for its pass.</summary>
    public static MeshInstance3D HeatShimmer()
    {
        // Returns null on the lowest quality or without the shader, so callers must check before
        // adding it.
        if (GameSettings.Quality == 0 || !ResourceLoader.Exists("res://shaders/isi_titremesi.gdshader"))
            return null;
        // One noise texture is shared by every shimmer instance, and the static field keeps it
        // alive between zones.
        _shimmerNoise ??= new NoiseTexture2D
        {
            Width = 128, Height = 128, Seamless = true,
            Noise = new FastNoiseLite { Frequency = 0.04f }
        };
        var m = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/isi_titremesi.gdshader") };
        m.SetShaderParameter("noise_tex", _shimmerNoise);
        return new MeshInstance3D
        {
            Name = "IsiTitremesi",
            // heat rises: the quad is offset up so it grows from its base
            Mesh = new QuadMesh { Size = new Vector2(1.3f, 1.9f), CenterOffset = new Vector3(0, 0.95f, 0) },
            MaterialOverride = m, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0, 0.55f, 0), VisibilityRangeEnd = 30
        };
    }

    // ── the coal field: distant red blooms pulsing on the dark ground ────

    /// <summary>How many glowing coals this zone scattered.</summary>
    public int KorSayisi { get; private set; }

    Node3D KorKumeleri()
    {
        var root = new Node3D { Name = "uzak_koz" };
        // A fixed seed gives the same coals only while the decor list keeps the same order and
        // count. Each coal draws four values in sequence, so any change upstream shifts every
        // later coal.
        var rnd = new RandomNumberGenerator { Seed = 2908 };   // same kor every boot
        // coals scattered on both sides of each lava strip
        var spots = new List<(Vector3 Pos, float S, float Rot)>();
        foreach (var d in WorldBuilder.Layout.Decor)
        {
            if (d.Kind != "lava") continue;   // only lava strips get coals
            // Position is read as (x, z) and needs exactly two entries. Other decor is skipped
            // rather than placed at the origin.
            if (d.Position is not { Count: 2 }) continue;
            float span = Mathf.Max(4f, d.Length);
            var fwdDir = new Vector3(Mathf.Sin(d.Rotation), 0, Mathf.Cos(d.Rotation));
            // Perpendicular to the strip in the XZ plane, so side offsets push coals off either
            // bank.
            var right = new Vector3(fwdDir.Z, 0, -fwdDir.X);
            // roughly one coal per 2.4 m of strip, halved on the lowest quality
            int n = Mathf.Max(3, (int)(span / 2.4f) * (GameSettings.Quality == 0 ? 1 : 2) / 2 + 2);
            for (int i = 0; i < n; i++)
            {
                // This is stratified jitter. Coal i falls in the i-th slice of the strip, shifted
                // by up to 0.7 of a slice. The result lies in roughly -0.5..0.5, so it is
                // multiplied by span and centred on the strip.
                float along = (i + rnd.Randf() * 0.7f) / n - 0.5f;
                float side = rnd.RandfRange(1.1f, 3.4f) * (rnd.Randf() < 0.5f ? -1 : 1);
                var p = new Vector3(
                    d.Position[0] + fwdDir.X * along * span + right.X * side,
                    0, d.Position[1] + fwdDir.Z * along * span + right.Z * side);
                p.Y = WorldBuilder.GroundAt(p.X, p.Z);
                spots.Add((p, rnd.RandfRange(0.55f, 1.15f), rnd.RandfRange(0, Mathf.Pi * 2)));
            }
        }
        KorSayisi = spots.Count;
        // With no lava strips the root is returned empty. _korIsikA and _korIsikB stay null and
        // KorSoluma does nothing.
        if (spots.Count == 0) return root;

        // char first, so the bloom paints over it like live paint over a bed
        var charMat = new StandardMaterial3D { AlbedoColor = new Color("2e2a33"), Roughness = 0.95f };
        root.AddChild(Scatter("kor_tumsek", new SphereMesh { Radius = 0.5f, Height = 1, RadialSegments = 9, Rings = 5 },
            charMat, s => new Transform3D(
                Basis.FromEuler(new Vector3(0, s.Rot, 0), EulerOrder.Yxz)
                    .Scaled(new Vector3(s.S * 1.15f, s.S * 0.5f, s.S * 0.9f)),
                s.Pos + new Vector3(0, s.S * 0.12f, 0))));
        // the live core — the one extra mesh each coal spends to look lit
        var coreMat = new StandardMaterial3D
        {
            AlbedoColor = new Color("3a0c04"), EmissionEnabled = true,
            Emission = new Color("ff6a1e"), EmissionEnergyMultiplier = 3.2f, Roughness = 0.7f
        };
        root.AddChild(Scatter("kor_cekirdek", new SphereMesh { Radius = 0.5f, Height = 1, RadialSegments = 8, Rings = 4 },
            coreMat, s => new Transform3D(
                Basis.FromEuler(new Vector3(0, s.Rot + 0.7f, 0), EulerOrder.Yxz)
                    .Scaled(new Vector3(s.S * 0.62f, s.S * 0.26f, s.S * 0.5f)),
                s.Pos + new Vector3(0, s.S * 0.3f, 0))));
        // two alpha passes that only exist so they can pulse out of phase —
        // per-instance alpha the MultiMesh path can't carry
        _korIsikA = KorParilti();
        _korIsikB = KorParilti();
        for (int k = 0; k < 2; k++)
        {
            int keep = k;
            var m = Scatter(k == 0 ? "kor_parilti_a" : "kor_parilti_b", new QuadMesh { Size = new Vector2(1, 1) },
                k == 0 ? _korIsikA : _korIsikB, s => new Transform3D(
                Basis.Identity.Scaled(Vector3.One * s.S * 2.2f), s.Pos + new Vector3(0, s.S * 0.4f, 0)));
            // each pass keeps every other coal; the rest shrink to nothing
            var mm = m.Multimesh; mm.VisibleInstanceCount = spots.Count;
            for (int i = 0; i < spots.Count; i++)
                if (i % 2 != keep)
                    mm.SetInstanceTransform(i, new Transform3D(
                        Basis.Identity.Scaled(Vector3.One * 0.0001f), spots[i].Pos));
            root.AddChild(m);
        }
        return root;

        // Generic fanner: place turns one spot into its instance transform,
        // which is how the same code produces the three coal pieces without
        // a MultiMesh type each.
        MultiMeshInstance3D Scatter(string name, Mesh mesh, Material mat,
            Func<(Vector3 Pos, float S, float Rot), Transform3D> place)
        {
            // Transforms are written once here. Only the two glow passes are touched afterwards,
            // to shrink their skipped instances.
            var multi = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = mesh, InstanceCount = spots.Count };
            for (int i = 0; i < spots.Count; i++)
                multi.SetInstanceTransform(i, place(spots[i]));
            // the coals are auto-culled small meshes; without the margin they pop
            // at the edge of the view instead of fading out ahead of it
            return new MultiMeshInstance3D { Name = name, Multimesh = multi, MaterialOverride = mat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, ExtraCullMargin = 200 };
        }
    }

    /// <summary>One coal's bloom. Unshaded and camera-facing because a coal is
    /// a light source, not a patch of ground — lit from above it would read as
    /// an orange disc pasted on the grass and lose the one thing worth
    /// keeping the extra meshes for.</summary>
    static StandardMaterial3D KorParilti() => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
        AlbedoTexture = FlameFx.Soft(),
        AlbedoColor = new Color(2.0f, 0.62f, 0.18f, 0.55f),
        DisableReceiveShadows = true, NoDepthTest = false
    };

    /// <summary>Two blooms breathing on opposite phases, so no instance ever
    /// holds a fixed alpha.</summary>
    void KorSoluma(float delta)
    {
        if (_korIsikA == null || _korIsikB == null) return;
        _korT += delta;
        // Alpha swings between 0.24 and 0.60. Pass B lags by 2.4 rad, so neighbouring coals never
        // peak together.
        var ca = _korIsikA.AlbedoColor; ca.A = 0.42f + 0.18f * Mathf.Sin(_korT * 0.9f);
        _korIsikA.AlbedoColor = ca;
        var cb = _korIsikB.AlbedoColor; cb.A = 0.42f + 0.18f * Mathf.Sin(_korT * 0.9f + 2.4f);
        _korIsikB.AlbedoColor = cb;
    }
}
