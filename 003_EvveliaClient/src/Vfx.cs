using System;
using System.Collections.Generic;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Shared visual-effect language. Everything here is free of gameplay state so Main,
/// CharacterView, and future call sites use the same vocabulary and, on large
/// engagements, the same budgets. Effects are owned by the nodes they decorate, so
/// hiding a character or unspawning an enemy cancels them without bookkeeping.
/// </summary>
public static class Vfx
{
    private static Node3D _root;
    /// <summary>The live-effect cap on the balanced quality rung (see <see cref="Cap"/>).</summary>
    public const int MaxLive = 80;

    public const string Group = "vfx";
    private static ShaderMaterial _addBill, _addMesh, _smoke;
    private static QuadMesh _quad;
    private static PlaneMesh _plane;
    private static SphereMesh _sphere;
    private static ArrayMesh _arc, _streakZ, _rainArrow;
    private static CylinderMesh _pillar;
    private static ArrayMesh _spark;

    // -- Element palette --------------------------------------------------------
    public static readonly Color Blade = new(1f, 0.88f, 0.66f);
    public static readonly Color Claw = new(1f, 0.50f, 0.36f);
    public static readonly Color Arrow = new("#c8f0b0");
    public static readonly Color Light = new(1f, 0.80f, 0.40f);   // Shamanism
    public static readonly Color Spirit = new(0.35f, 0.95f, 1f);  // kam: cold cyan
    public static readonly Color Wind = new(0.70f, 0.90f, 1f);
    public static readonly Color Dark = new(0.62f, 0.30f, 1f);    // curse: deep violet
    public static readonly Color Earth = new(1f, 0.50f, 0.18f);
    public static readonly Color Poison = new("#a8d030");         // yellow-green
    public static readonly Color Heal = new("#9fffd0");
    public static readonly Color ShieldBlue = new(0.50f, 0.78f, 1f);
    public static readonly Color War = new(1f, 0.68f, 0.28f);     // Alp: battle bronze-gold
    public static readonly Color Taunt = new(1f, 0.34f, 0.24f);   // warcry: crimson
    public static readonly Color Drum = new(0.72f, 0.50f, 1f);    // Daughter of Kayi: violet-white
    public static readonly Color Dust = new(0.9f, 0.78f, 0.58f, 0.6f);
    public static readonly Color Stun = new(1f, 0.92f, 0.4f);
    public static readonly Color Ice = new(0.62f, 0.92f, 1f);
    public static readonly Color Blood = new(1f, 0.24f, 0.16f);
    // A smoke cloud is a smudge, not a light beam: it needs greater OPACITY and a darker
    // tone, not brightness.
    public static readonly Color DustSmoke = new(0.56f, 0.50f, 0.40f, 0.6f);   // trod and stomp
    public static readonly Color PoisonSmoke = new(0.20f, 0.24f, 0.07f, 0.82f);
    public static readonly Color DarkSmoke = new(0.30f, 0.14f, 0.42f, 0.75f);
    public static readonly Color RootSmoke = new(0.40f, 0.30f, 0.18f, 0.7f);
    public static readonly Color DebuffSmoke = new(0.34f, 0.28f, 0.42f, 0.65f); // Weaken, Hex, Slow
    public static readonly Color AlpTone = new(1f, 0.6f, 0.24f);
    public static readonly Color MergenTone = new(0.6f, 1f, 0.34f);
    public static readonly Color KamTone = Spirit;
    public static readonly string[] ElementNames = { "blade", "claw", "arrow", "light", "spirit", "wind", "dark", "earth", "poison", "ice", "war", "heal", "blood" };

    /// <summary>The slash color an effect-sound implies. One source for "what element is
    /// this": mystic strikes, the ice freeze, and frost arrows all key off a sound id.</summary>
    public static Color? ElementOf(string sound)
    {
        if (sound == null) return null;
        if (sound.Contains("light") || sound == "heal") return Light;
        if (sound.Contains("spirit") || sound.Contains("ghost")) return Spirit;
        if (sound.Contains("wind")) return Wind;
        if (sound.Contains("dark")) return Dark;
        if (sound.Contains("earth")) return Earth;
        if (sound.Contains("poison")) return Poison;
        if (sound.Contains("ice") || sound.Contains("frost")) return Ice;
        return null;
    }

    /// <summary>The same, by short element name; anything unknown is a blade.</summary>
    public static Color Element(string name) => name switch
    {
        "claw" => Claw,
        "arrow" => Arrow,
        "light" => Light,
        "spirit" => Spirit,
        "wind" => Wind,
        "dark" => Dark,
        "earth" => Earth,
        "poison" => Poison,
        "ice" => Ice,
        "war" => War,
        "heal" => Heal,
        "blood" => Blood,
        _ => Blade,
    };

    // -- Pooling by priority ----------------------------------------------------
    /// <summary>Live effect count, and how many were spawned in total. The first is the
    /// expiry queue's size; the second ticks on every tracked spawn.</summary>
    public static int Live => Expiry.Count;
    public static int Spawned { get; private set; }
    /// <summary>The hard ceiling, lowered on the quality ladder. Read on every admission so a
    /// changed rung applies from the next spawn.</summary>
    public static int Cap => GameSettings.Quality switch
    {
        0 => 40,
        1 => MaxLive,
        _ => 120,
    };

    /// <summary>Expiry times of live effects; only the priority matters, the element is unused.</summary>
    private static readonly PriorityQueue<byte, double> Expiry = new();

    public static void Init(Node3D root)
    {
        _root = root;
        // Clearing the expiry queue drops counts left from a previous root; any nodes from that
        // root keep their own free timers.
        Expiry.Clear();
    }

    /// <summary>Visual density: fewer sparks per burst on low-end devices. Read on every
    /// spawn so a changed setting takes effect immediately.</summary>
    private static float Count => GameSettings.VfxValues.Density;

    /// <summary>Whether a new effect fits under the cap, after dropping expired entries.</summary>
    private static bool Admit(Node parent)
    {
        // Every spawn routes through here, so an effect is never parented to a freed node or to
        // one outside the scene tree.
        if (parent == null || !GodotObject.IsInstanceValid(parent) || !parent.IsInsideTree()) return false;
        var now = Time.GetTicksMsec() / 1000.0;
        while (Expiry.TryPeek(out var id, out var due) && due <= now) Expiry.Dequeue();
        // Cap is read fresh each time, so after a drop in quality, live effects above the new cap
        // simply block admissions until enough of them expire.
        return Expiry.Count < Cap;
    }
    private static T Track<T>(Node parent, T node, float life) where T : Node
    {
        Spawned++;
        node.AddToGroup(Group);
        // Only the expiry time is queued; the byte is a dummy element. An entry counts against the
        // cap until its time passes, even if its node was freed early with a hidden parent.
        Expiry.Enqueue(0, Time.GetTicksMsec() / 1000.0 + life);
        // Nodes are added to the tree before callers set GlobalPosition, because setting a global
        // transform on a node outside the tree does not place it correctly.
        parent.AddChild(node);
        // The free call rides on a tween owned by the node, so if the parent is freed first, the
        // tween dies with it and nothing fires on a freed node.
        After(node, life, new Callable(node, Node.MethodName.QueueFree));
        return node;
    }
    /// <summary>Runs a call after a delay on a tween owned by the node itself, so it goes
    /// away with the node.</summary>
    private static void After(Node node, float seconds, Callable call)
    {
        var tw = node.CreateTween();
        tw.TweenInterval(seconds);
        tw.TweenCallback(call);
    }

    // -- Shared materials & meshes: one per kind, never per-billboard unique --
    /// <summary>Billboarded additive: flashes, sparks, motes, trails.</summary>
    private static ShaderMaterial AddBill => _addBill ??= Add(true);
    /// <summary>Additive, flat on the ground or wrapped around a body.</summary>
    private static ShaderMaterial AddMesh => _addMesh ??= Add(false);
    /// <summary>Alpha-blend smoke: the one material dust and clouds use, shared across all
    /// cloud emitters, like every other material here.</summary>
    private static ShaderMaterial Smoke => _smoke ??= new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/vfx_smoke.gdshader") };
    private static ShaderMaterial Add(bool billboard)
    {
        var m = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/vfx_add.gdshader") };
        m.SetShaderParameter("billboard", billboard);
        return m;
    }
    private static QuadMesh Quad => _quad ??= new QuadMesh { Size = Vector2.One };
    private static PlaneMesh Plane => _plane ??= new PlaneMesh { Size = new Vector2(2, 2) };
    private static CylinderMesh Pillar => _pillar ??= new CylinderMesh
    {
        TopRadius = 0.5f, BottomRadius = 0.5f, Height = 1, RadialSegments = 20, Rings = 1,
        CapTop = false, CapBottom = false
    };
    private static SphereMesh Sphere => _sphere ??= new SphereMesh { Radius = 0.5f, Height = 1, RadialSegments = 24, Rings = 12 };

    /// <summary>A flat crescent over 150 degrees between radii 0.55 and 1. UV.x runs across the
    /// sweep and UV.y runs across the band (0 inner, 1 outer), which is what the shader wipes along.</summary>
    private static ArrayMesh Arc => _arc ??= BuildArc();
    private static ArrayMesh BuildArc()
    {
        Vector3 P(float t, float r)
        {
            // The sweep runs from -75° to +75° about -Z, so the crescent bulges forward along the
            // node's forward axis.
            var a = Mathf.DegToRad(-75f + 150f * t);
            return new Vector3(Mathf.Sin(a) * r, 0f, -Mathf.Cos(a) * r);
        }
        var st = new SurfaceTool();
        void V(float t, float r, float v) { st.SetUV(new Vector2(t, v)); st.AddVertex(P(t, r)); }
        st.Begin(Mesh.PrimitiveType.Triangles);
        const int N = 20;
        for (var j = 0; j < N; j++)
        {
            var t0 = (float)j / N; var t1 = (float)(j + 1) / N;
            // Two triangles per segment join the inner band (UV.y 0) to the outer band (UV.y 1).
            V(t0, .55f, 0); V(t1, .55f, 0); V(t0, 1f, 1); V(t1, .55f, 0); V(t1, 1f, 1); V(t0, 1f, 1);
        }
        return st.Commit();
    }

    /// <summary>A streak along <paramref name="axis"/>: two crossed thin quads, for a wipe along the flight.</summary>
    private static ArrayMesh Streak(Vector3 axis, Vector3 s1, Vector3 s2, float length, float width)
    {
        var st = new SurfaceTool();
        void V(Vector3 p, float u, float v) { st.SetUV(new Vector2(u, v)); st.AddVertex(p); }
        st.Begin(Mesh.PrimitiveType.Triangles);
        foreach (var sv in new[] { s1, s2 })
        {
            // Each pass builds one quad from the origin along the axis, centred on its side
            // vector, with UV.x running along the length.
            var n = sv * width * 0.5f; var p = Vector3.Zero; var q = axis * length;
            V(p - n, 0, 0); V(q - n, 1, 0); V(q + n, 1, 1);
            V(p - n, 0, 0); V(q + n, 1, 1); V(p + n, 0, 1);
        }
        return st.Commit();
    }
    private static ArrayMesh StreakZ => _streakZ ??= Streak(Vector3.Forward, Vector3.Right, Vector3.Up, 1.1f, 0.09f);
    private static ArrayMesh Spark => _spark ??= Streak(Vector3.Up, Vector3.Right, Vector3.Back, 0.38f, 0.045f);

    /// <summary>A mesh effect instance: tint, shape and progress are per-instance, so all
    /// effects of a kind share one mesh and one material.</summary>
    private static MeshInstance3D MeshFx(Mesh mesh, Material mat, Color tint, int shape)
    {
        var m = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        m.SetInstanceShaderParameter("tint", tint);
        m.SetInstanceShaderParameter("shape", shape);
        m.SetInstanceShaderParameter("progress", 0f);
        return m;
    }

    private static void Animate(GeometryInstance3D g, float duration) =>
        g.CreateTween().TweenProperty(g, (NodePath)"instance_shader_parameters/progress", 1f, duration).From(0f);

    // -- Shared particle gradients and scale curves -----------------------------
    private static Gradient Fade(float peak = 0.15f)
    {
        var g = new Gradient();
        // Both end stops are transparent white and the peak is opaque, so colour comes from the
        // tint and the ramp only fades alpha in and out.
        g.SetColor(0, new Color(1, 1, 1, 0)); g.SetOffset(0, 0f);
        g.SetColor(1, new Color(1, 1, 1, 0)); g.SetOffset(1, 1f);
        g.AddPoint(peak, Colors.White);
        return g;
    }

    private static Curve Grow(float from, float to)
    {
        var c = new Curve();
        // Zero tangents with free mode give a straight line from `from` to `to` across the
        // particle's life.
        c.AddPoint(new Vector2(0f, from), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        c.AddPoint(new Vector2(1f, to), 0, 0, Curve.TangentMode.Free, Curve.TangentMode.Free);
        return c;
    }

    /// <summary>An emitter of quads, additive or smoke, with its count scaled by the
    /// density setting.</summary>
    private static CpuParticles3D Particles(int amount, float life, float size, Color tint, bool smoke = false)
    {
        var p = new CpuParticles3D
        {
            Amount = Math.Max(1, (int)(amount * Count)),
            Lifetime = life,
            Mesh = Quad,
            MaterialOverride = smoke ? Smoke : AddBill,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ScaleAmountMin = size * 0.6f, ScaleAmountMax = size,
            ColorRamp = Fade(),
            Gravity = Vector3.Zero,
            Emitting = true
        };
        // Per-instance tint/shape are set once on spawn; nothing animates them.
        p.SetInstanceShaderParameter("tint", tint);
        p.SetInstanceShaderParameter("shape", 0);
        p.SetInstanceShaderParameter("progress", 0f);
        return p;
    }

    // -- Effect builders --------------------------------------------------------

    /// <summary>The element slash: a crescent with a wiping additive fill, rolled by a random
    /// tilt either way. Heavy adds a lagging arc tilted the other way, so it reads as a
    /// cross-slash.</summary>
    public static void Slash(Vector3 at, Vector3 toward, Color c, float size, bool heavy = false)
    {
        if (!Admit(_root)) return;
        // Y is flattened so the crescent always lies level, facing the target only in the
        // horizontal plane.
        var dir = toward - at; dir.Y = 0;
        // A target straight above or at the same spot gives no horizontal direction, and LookAt
        // would fail on a zero vector, so a fixed forward is used.
        if (dir.LengthSquared() < .01f) dir = Vector3.Forward;
        // The tilt is 0.25 to 0.5 radians with a random sign; the heavy arc uses -1.3 times it, so
        // the two arcs cross.
        var tilt = (float)GD.RandRange(.25, .5) * (GD.Randf() < .5f ? -1f : 1f);
        SlashArc(_root, at, dir, c, size, tilt, .26f, 0f);
        if (heavy) SlashArc(_root, at + Vector3.Up * .1f, dir, c, size * 1.08f, -tilt * 1.3f, .24f, .08f);
    }

    private static MeshInstance3D SlashArc(Node parent, Vector3 at, Vector3 dir, Color c, float size, float tilt, float dur, float delay)
    {
        // Shape 2 selects the crescent wipe in the shared additive shader; the progress parameter
        // from 0 to 1 drives that wipe.
        var a = MeshFx(Arc, AddMesh, c, 2);
        // The lifetime covers the wipe delay plus a margin, so the lagging heavy arc (delay 0.08)
        // lives 0.48 s while the plain one lives 0.4 s.
        Track(parent, a, .4f + delay);
        a.GlobalPosition = at;
        a.LookAt(at + dir.Normalized(), Vector3.Up);
        // The roll goes about the local forward axis after LookAt, so the crescent tilts about the
        // slash direction rather than about world up.
        a.RotateObjectLocal(Vector3.Forward, tilt);
        a.Scale = new Vector3(size, size, size);
        var tw = a.CreateTween();
        if (delay > 0) tw.TweenInterval(delay);
        tw.TweenProperty(a, (NodePath)"instance_shader_parameters/progress", 1f, dur).From(0f);
        return a;
    }

    /// <summary>A hit spark at a target: a flash, and a spray of additive streak chips biased
    /// along <paramref name="away"/> so hits lean away from the blow. A crit adds a ring.</summary>
    /// <param name="scale">Sizes the whole spark to the weapon that struck, so impacts have weight
    /// instead of one universal pop.</param>
    public static void HitSpark(Vector3 at, Vector3 away, Color c, bool crit, float scale = 1f)
    {
        if (!Admit(_root)) return;
        var flash = MeshFx(Quad, AddBill, c.Lerp(Colors.White, .45f), 0);
        Track(_root, flash, .25f);
        flash.GlobalPosition = at;
        flash.Scale = Vector3.One * (crit ? 1.5f : .95f) * scale;
        Animate(flash, crit ? .2f : .14f);
        // At least 0.15 up keeps chips from spraying into the ground when the blow is level or
        // downward.
        away.Y = Mathf.Max(away.Y, .15f);
        var sparks = new CpuParticles3D
        {
            Amount = Math.Max(3, (int)((crit ? 16 : 9) * Count)),
            Lifetime = 0.3,
            OneShot = true,
            Explosiveness = 1f,
            Mesh = Spark,
            MaterialOverride = AddMesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Direction = away.LengthSquared() > 1e-4f ? away.Normalized() : Vector3.Up,
            Spread = 62f,
            InitialVelocityMin = 4.5f * scale, InitialVelocityMax = (crit ? 12f : 9f) * scale,
            Gravity = new(0f, -9f, 0f),
            DampingMin = 5f, DampingMax = 8f,
            ScaleAmountMin = .6f * scale, ScaleAmountMax = 1.1f * scale,
            ParticleFlagAlignY = true,
            ColorRamp = Fade(.04f),
            Emitting = true
        };
        sparks.SetInstanceShaderParameter("tint", c.Lerp(Colors.White, .25f));
        sparks.SetInstanceShaderParameter("shape", 3);
        sparks.SetInstanceShaderParameter("progress", 0f);
        Track(_root, sparks, .6f);
        sparks.GlobalPosition = at;
        if (!crit) return;
        var ring = MeshFx(Quad, AddBill, c, 1);
        Track(_root, ring, .35f);
        ring.GlobalPosition = at;
        ring.Scale = Vector3.One * 2.2f * scale;
        Animate(ring, .26f);
    }

    /// <summary>An additive streak that wipes from <paramref name="from"/> to <paramref name="to"/>,
    /// stretched over the whole distance.</summary>
    public static void SpeedLine(Vector3 from, Vector3 to, Color c)
    {
        if (!Admit(_root)) return;
        var dir = to - from;
        // Below half a metre (squared 0.25) a line is not drawn at all.
        if (dir.LengthSquared() < .25f) return;
        var line = MeshFx(StreakZ, AddMesh, c, 3);
        Track(_root, line, .35f);
        line.GlobalPosition = from;
        // The streak is elongated along its local axis: aim it at the target and stretch it
        // to the distance.
        line.LookAt(to, Math.Abs(dir.Normalized().Y) > .95f ? Vector3.Right : Vector3.Up);
        // StreakZ is built 1.1 long, so dividing the distance by 1.1 makes the streak span exactly
        // from `from` to `to`; for example, 5.5 m gives a Z scale of 5.
        line.Scale = new Vector3(6f, 6f, dir.Length() / 1.1f);
        Animate(line, .3f);
    }

    /// <summary>A radial burst of light and sparks at a point.</summary>
    public static void Burst(Vector3 at, Color c, float radius, int sparks, float flash = 1.6f)
    {
        if (!Admit(_root)) return;
        var f = MeshFx(Quad, AddBill, c, 0);
        Track(_root, f, .3f);
        f.GlobalPosition = at;
        f.Scale = Vector3.One * (radius * flash);
        Animate(f, .22f);
        var p = Particles(sparks, .45f, .14f + radius * .05f, c);
        p.OneShot = true; p.Explosiveness = .95f;
        p.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
        p.EmissionSphereRadius = radius * .3f;
        p.Direction = Vector3.Up; p.Spread = 180f;
        p.InitialVelocityMin = 1.5f + radius; p.InitialVelocityMax = 3.5f + radius * 2f;
        p.Gravity = new(0, -4, 0);
        p.DampingMin = p.DampingMax = 2f;
        p.ScaleAmountCurve = Grow(1f, .2f);
        Track(_root, p, .9f);
        p.GlobalPosition = at;
    }

    /// <summary>An expanding ground ring just above the floor. The plane mesh spans 2 units,
    /// and <paramref name="radius"/> scales it on X and Z.</summary>
    public static void GroundRing(Vector3 at, Color c, float radius, float duration, int style = 1)
    {
        if (!Admit(_root)) return;
        var r = MeshFx(Plane, AddMesh, c, style);
        Track(_root, r, duration + .1f);
        r.GlobalPosition = at + Vector3.Up * .08f;
        r.Scale = new Vector3(radius, 1f, radius);
        Animate(r, duration);
    }

    /// <summary>A ring of motes around a point, rising from the rim; style 5 rises as smoke,
    /// style 6 crawls as embers along the rim.</summary>
    public static void RingMotes(Vector3 at, Color c, float radius, int style)
    {
        if (!Admit(_root)) return;
        var n = (int)Mathf.Clamp(radius * 4, 10, 32);
        CpuParticles3D p;
        if (style == 5)
        {   // Unam: a spiral of SMOKE, so a granted prayer reads before the blessing lands
            p = Particles(n, .9f, .5f + radius * .04f, DustSmoke, smoke: true);
            p.InitialVelocityMin = .8f; p.InitialVelocityMax = 2.2f; p.Direction = Vector3.Up;
            p.Spread = 70f; p.Gravity = new(0, -1.2f, 0); p.DampingMin = p.DampingMax = 1.5f;
            p.ScaleAmountCurve = Grow(.5f, 1.4f);   // each puff widens as it rises: smoke, not a flicker
        }
        else if (style == 6)
        {   // Khoront: arcane embers crawling along the rim, not drifting away
            p = Particles(n, .7f, 1f, c);
            p.Mesh = Spark; p.MaterialOverride = AddMesh;
            p.SetInstanceShaderParameter("shape", 3);
            p.ParticleFlagAlignY = true;
            p.Direction = Vector3.Up; p.Spread = 10f;
            p.InitialVelocityMin = .4f; p.InitialVelocityMax = .9f;
            p.TangentialAccelMin = 6f; p.TangentialAccelMax = 9f;
        }
        else
        {
            p = Particles(n, 1.3f, .16f, c);
            p.Direction = Vector3.Up; p.Spread = 12f;
            p.InitialVelocityMin = .6f; p.InitialVelocityMax = 1.4f;
            p.Gravity = new(0, .3f, 0);
            p.TangentialAccelMin = .6f; p.TangentialAccelMax = 1.2f;
            p.ScaleAmountCurve = Grow(1f, .4f);
        }
        p.OneShot = true; p.Explosiveness = .7f;
        p.EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring;
        p.EmissionRingAxis = Vector3.Up;
        p.EmissionRingRadius = radius * .92f; p.EmissionRingInnerRadius = radius * .82f;
        p.EmissionRingHeight = .1f;
        Track(_root, p, 1.6f);
        p.GlobalPosition = at + Vector3.Up * .15f;
    }

    /// <summary>A projectile from a point to a body: an orb travels as a glowing billboard
    /// with a trail and light, anything else as an axial streak (heavy ones with a trail and
    /// light). The flight follows the target and arcs up on the way. <paramref name="delay"/>
    /// holds the head hidden until the cast telegraph is over.</summary>
    public static void Projectile(Vector3 from, Node3D target, float targetHeight, Color c,
        bool orb = false, bool heavy = false, float delay = 0f)
    {
        if (!Admit(_root)) return;
        // The target is re-read on every step, so the shot follows a moving body; the aim height
        // is 0.6 of its height, capped at 2.5 m.
        Vector3 Target() => target != null && GodotObject.IsInstanceValid(target)
            ? target.GlobalPosition + Vector3.Up * Mathf.Min(targetHeight * .6f, 2.5f) : from;
        var dist = from.DistanceTo(Target());
        // Flight time is distance over speed (orb 26, heavy 40, other 48 m/s), clamped to 0.06–1.2
        // s; for example, 24 m at 48 m/s takes 0.5 s.
        var time = Mathf.Clamp(dist / (orb ? 26f : heavy ? 40f : 48f), .06f, 1.2f);
        var holder = new Node3D();
        // The holder outlives the flight by 0.6 s so the end-of-flight callback still runs while
        // the holder is alive.
        Track(_root, holder, time + delay + .6f);
        holder.GlobalPosition = from;
        holder.Visible = delay <= 0f;   // the head waits through the wind-up
        MeshInstance3D head; CpuParticles3D trail = null; OmniLight3D light = null;
        if (orb)
        {
            head = MeshFx(Quad, AddBill, c.Lerp(Colors.White, .2f), 0);
            head.Scale = Vector3.One * .45f;
            holder.AddChild(head);
            var ring = MeshFx(Quad, AddBill, new Color(c, .45f), 0);
            ring.Scale = Vector3.One * 1.6f;
            head.AddChild(ring);
            trail = Particles(16, .4f, .2f, c);
            trail.ScaleAmountCurve = Grow(1f, 0f);
            trail.Direction = Vector3.Up; trail.Spread = 180f;
            trail.InitialVelocityMin = .2f; trail.InitialVelocityMax = .8f;
            holder.AddChild(trail);
            // PointLight returns null when the light budget is full, so light is null-checked
            // before it is added.
            light = PointLight(c, 3.5f, .8f);
        }
        else
        {
            head = MeshFx(StreakZ, AddMesh, heavy ? c.Lerp(Colors.White, .3f) : c, 3);
            head.Scale = heavy ? new Vector3(2.2f, 2.2f, 2.2f) : new Vector3(1.5f, 1.5f, 1.6f);
            holder.AddChild(head);
            if (heavy)
            {
                trail = Particles(16, .3f, .16f, c);
                trail.ScaleAmountCurve = Grow(1f, 0f);
                trail.Spread = 180f;
                trail.InitialVelocityMin = .1f; trail.InitialVelocityMax = .4f;
                holder.AddChild(trail);
                light = PointLight(c, 3f, 1f);
            }
        }
        if (trail != null) trail.Emitting = delay <= 0f;
        if (light != null) holder.AddChild(light);
        var start = from;
        void Step(float t)
        {
            var p = Target();
            // The lift is zero at both ends and peaks mid-flight through sin(πt); for example, an
            // orb over 10 m rises 0.4 m at the midpoint.
            var arc = Vector3.Up * (orb ? .4f : .25f) * dist / 10f * Mathf.Sin(Mathf.Pi * t);
            var next = start.Lerp(p, t) + arc;
            // The step delta, taken before moving, gives the heading for the streak.
            var d = next - holder.GlobalPosition;
            holder.GlobalPosition = next;
            if (orb) return;
            // The streak is elongated: orient it along the flight.
            if (d.LengthSquared() > 1e-5f)
                holder.LookAt(next + d, Mathf.Abs(d.Normalized().Y) > .95f ? Vector3.Right : Vector3.Up);
        }
        var tw = holder.CreateTween();
        if (delay > 0f)
        {
            tw.TweenInterval(delay);
            tw.TweenCallback(Callable.From(() => { holder.Visible = true; if (trail != null) trail.Emitting = true; }));
        }
        tw.TweenMethod(Callable.From<float>(Step), 0f, 1f, time);
        tw.TweenCallback(Callable.From(() =>
        {
            // The head is hidden rather than freed; the holder and its children go when the
            // tracked lifetime ends.
            head.Visible = false;
            if (trail != null) trail.Emitting = false;
            if (light != null) light.Visible = false;
            var p = holder.GlobalPosition;
            if (orb)
            {
                // Orbs end in a bright pop with a lingering light flash.
                Burst(p, c, .75f, 16, .8f);
                LightFlash(p + Vector3.Up * .8f, c, 5f, 1.2f, .3f);
            }
            else
            {
                // The spark leans along the flight, from start to impact, so chips fly on past the
                // target.
                HitSpark(p, p - start, c, false, heavy ? .85f : .65f);
            }
        }));
    }

    /// <summary>A caster's ongoing gesture: runes spiralling up from a glowing ring at the feet.
    /// <paramref name="duration"/> is how long the cast lasts; the caller may stop it early
    /// with <see cref="Stop"/> when the cast ends.</summary>
    public static Node3D CastSwirl(Node3D caster, float height, Color c, float duration)
    {
        if (!Admit(caster)) return null;
        var holder = new Node3D();
        // The tracked lifetime is the cast plus 1.2 s; Stop normally frees the holder earlier, at
        // the cast end plus 1 s.
        Track(caster, holder, duration + 1.2f);

        var runes = Particles(26, .9f, .2f, c);
        // Local coordinates keep the runes circling the caster as it moves.
        runes.LocalCoords = true;
        runes.EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring;
        runes.EmissionRingAxis = Vector3.Up;
        runes.EmissionRingRadius = .75f; runes.EmissionRingInnerRadius = .55f;
        runes.EmissionRingHeight = .1f;
        runes.Direction = Vector3.Up; runes.Spread = 10f;
        runes.InitialVelocityMin = .8f; runes.InitialVelocityMax = 1.6f + height * .2f;
        // Tangential shear over each particle's life traces a helix around the rim: the
        // billboard orbits as it climbs, instead of rising in a fixed ring.
        runes.TangentialAccelMin = 4f; runes.TangentialAccelMax = 6f;
        runes.RadialAccelMin = -1.2f; runes.RadialAccelMax = -.6f;
        runes.ScaleAmountCurve = Grow(1f, .3f);
        holder.AddChild(runes);
        runes.Position = Vector3.Up * .1f;

        var glow = MeshFx(Plane, AddMesh, new Color(c, .45f), 0);
        glow.Position = Vector3.Up * .06f;
        glow.Scale = new Vector3(.85f, 1f, .85f);
        holder.AddChild(glow);
        // The glow is stored as meta so Stop can find it without knowing the child order.
        holder.SetMeta("vfx_glow", glow);

        After(holder, duration, Callable.From(() => Stop(holder)));
        return holder;
    }

    /// <summary>End a cast gesture: stop the particles, fade the glow, free the holder a
    /// second later so the last particles settle.</summary>
    public static void Stop(Node3D holder)
    {
        // Stop may run twice (an early caller stop, then the timed one); a freed holder is
        // ignored.
        if (holder == null || !GodotObject.IsInstanceValid(holder)) return;
        foreach (var ch in holder.GetChildren())
            if (ch is CpuParticles3D p) p.Emitting = false;
        if (holder.HasMeta("vfx_glow") && holder.GetMeta("vfx_glow").AsGodotObject() is MeshInstance3D glow
            && GodotObject.IsInstanceValid(glow))
            Animate(glow, .3f);
        // A holder outside the tree would never run its tween, so it is freed at once instead.
        if (holder.IsInsideTree()) After(holder, 1f, new Callable(holder, Node.MethodName.QueueFree));
        else holder.QueueFree();
    }

    /// <summary>A short twinkle of motes around a body (heals, recoveries). It emits once
    /// and settles: a gesture, not an aura.</summary>
    public static void Motes(Node3D target, float height, Color c, int amount, float life = 1.1f)
    {
        if (!Admit(target)) return;
        var p = Particles(amount, life, .16f, c);
        p.OneShot = true; p.Explosiveness = .55f;
        p.LocalCoords = true;
        p.EmissionShape = CpuParticles3D.EmissionShapeEnum.Box;
        p.EmissionBoxExtents = new Vector3(.45f, height * .35f, .45f);
        p.Direction = Vector3.Up; p.Spread = 15f;
        p.InitialVelocityMin = .5f; p.InitialVelocityMax = 1.3f;
        p.Gravity = new(0, .6f, 0);
        p.ScaleAmountCurve = Grow(.6f, 1.1f);
        Track(target, p, life + .2f);
        p.Position = Vector3.Up * height * .45f;
    }

    /// <summary>A protective dome around a defender, held for <paramref name="duration"/>
    /// seconds; <paramref name="size"/> scales it, and without a colour it is shield blue.</summary>
    public static void Shield(Node3D target, float height, Color? c = null, float duration = 1.2f, float size = 1f)
    {
        if (!Admit(target)) return;
        var m = MeshFx(Sphere, AddMesh, c ?? ShieldBlue, 4);
        Track(target, m, duration + .1f);
        m.Position = Vector3.Up * height * .5f;
        // XZ is the larger of 1.3 and height * .7, so short bodies still get a full dome.
        m.Scale = new Vector3(Mathf.Max(1.3f, height * 0.7f), height * 1.15f, Mathf.Max(1.3f, height * .7f)) * size;
        Animate(m, duration);
    }

    /// <summary>A sustained smoke coat around a body, using the <see cref="Smoke"/> material.
    /// Held for <paramref name="duration"/>, then left to drift out.</summary>
    public static void SmokeOn(Node3D target, float height, Color c, float duration, bool low = false)
    {
        if (!Admit(target)) return;
        var holder = new Node3D();
        // The extra 1.6 s lets the last puffs (lifetime 1.4 s) drift out after Stop turns emitting
        // off.
        Track(target, holder, duration + 1.6f);
        var p = Particles(12, 1.4f, .9f, c, smoke: true);
        p.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
        p.EmissionSphereRadius = low ? .6f : .4f;
        p.Direction = Vector3.Up; p.Spread = 25f;
        p.InitialVelocityMin = .2f; p.InitialVelocityMax = .6f;
        p.ScaleAmountCurve = Grow(.5f, 1.3f);
        p.ColorRamp = Fade(.3f);
        holder.AddChild(p);
        p.Position = Vector3.Up * (low ? .25f : height * .55f);
        After(holder, duration, Callable.From(() => Stop(holder)));
    }

    /// <summary>Stun sparks orbiting over a head.</summary>
    public static void StunOn(Node3D target, float height, float duration)
    {
        if (!Admit(target)) return;
        var holder = new Node3D();
        Track(target, holder, duration + 1.2f);
        var p = Particles(10, .8f, .14f, Stun);
        p.LocalCoords = true;
        p.EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring;
        p.EmissionRingAxis = Vector3.Up;
        p.EmissionRingRadius = .45f; p.EmissionRingInnerRadius = .4f;
        p.EmissionRingHeight = .05f;
        // float above the head: zero output velocity keeps particles planar, then tangential
        // + radial-negative shear traces the orbit instead of letting particles drift away
        p.InitialVelocityMin = p.InitialVelocityMax = 0f;
        p.TangentialAccelMin = p.TangentialAccelMax = 7f;
        p.RadialAccelMin = p.RadialAccelMax = -3f;
        holder.AddChild(p);
        p.Position = Vector3.Up * (height + .25f);
        After(holder, duration, Callable.From(() => Stop(holder)));
    }

    /// <summary>Arrows falling on an area from above, plus a ring marking the footprint.
    /// <paramref name="radius"/> sizes both the ring and the shower; the shower stops
    /// emitting after 0.9 s.</summary>
    public static void ArrowRain(Vector3 at, float radius, Color? color = null)
    {
        // The colour is resolved before admission; Arrow is the default, and any colour is pulled
        // 35% toward Arrow below.
        var c = color ?? Arrow;
        if (!Admit(_root)) return;
        var n = Math.Max(4, (int)(18f * Count));
        var p = new CpuParticles3D
        {
            Amount = n,
            Lifetime = .44,
            Mesh = RainArrow,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(radius * .8f, .2f, radius * .8f),
            Direction = new Vector3(.12f, -1f, .05f), Spread = 5f,
            InitialVelocityMin = 19f, InitialVelocityMax = 23f,
            Gravity = Vector3.Zero,
            ParticleFlagAlignY = true,  // the arrow's long axis follows the fall
            ColorRamp = Fade(.08f),
            Emitting = true
        };
        // Only the streak-head surface uses the tinted shared additive material; the shaft surface
        // has its own vertex-coloured material.
        p.SetInstanceShaderParameter("tint", c.Lerp(Arrow, .35f));
        p.SetInstanceShaderParameter("shape", 3);
        p.SetInstanceShaderParameter("progress", 0f);
        Track(_root, p, 1.6f);
        // At 19–23 m/s over a 0.44 s life an arrow covers about 8.4–10 m, which is roughly the 9 m
        // drop to the ground.
        p.GlobalPosition = at + Vector3.Up * 9f;   // released 9 m above the ground
        var t = p.CreateTween();
        t.TweenInterval(.9);
        t.TweenProperty(p, (NodePath)"emitting", false, 0);
        // The ring goes through its own admission, so under a full cap the shower can appear
        // without its footprint.
        GroundRing(at, c, radius, .9f, style: 1);
    }

    /// <summary>One arrow mesh, built once: a vertex-colored unshaded surface with a wooden
    /// shaft, pale fletching and a steel point along +Y, and a second surface with an
    /// additive streak head above it.</summary>
    private static ArrayMesh RainArrow => _rainArrow ??= BuildRainArrow();
    private static ArrayMesh BuildRainArrow()
    {
        var wood = new Color("4a3320");        // shaft
        var steel = new Color("2c2c30");       // point
        var lite = new Color("e8dfc8");        // fletching
        var st = new SurfaceTool();
        void Tri(Vector3 a, Vector3 l, Vector3 m, Color col)
        { st.SetColor(col); st.AddVertex(a); st.SetColor(col); st.AddVertex(l); st.SetColor(col); st.AddVertex(m); }
        st.Begin(Mesh.PrimitiveType.Triangles);
        // Two crossed flat faces, each carrying the shaft, the fletching and the point.
        foreach (var side in new[] { Vector3.Right, Vector3.Back })
        {
            void Band(float y0, float y1, float w0, float w1, Color col)
            {
                var p = side * -w0 + Vector3.Up * y0; var q = side * w0 + Vector3.Up * y0;
                var r = side * w1 + Vector3.Up * y1; var s = side * -w1 + Vector3.Up * y1;
                Tri(p, q, r, col); Tri(p, r, s, col);
            }
            Band(0f, .8f, .024f, .024f, wood);
            Band(.03f, .24f, .075f, .03f, lite);
            Tri(side * -.065f + Vector3.Up * .78f, side * .065f + Vector3.Up * .78f, Vector3.Up * .98f, steel);
        }
        var shaft = st.Commit();
        shaft.SurfaceSetMaterial(0, new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        });
        var head = Streak(Vector3.Up, Vector3.Right, Vector3.Back, .5f, .1f);
        var hv = head.SurfaceGetArrays(0); var hp = (Vector3[])hv[(int)Mesh.ArrayType.Vertex];
        // The head streak is shifted up 0.5 so it sits above the 0.98 tip, from 0.5 to 1.0; vertex
        // positions are edited before the surface is added.
        for (var i = 0; i < hp.Length; i++) hp[i] += Vector3.Up * .5f;
        hv[(int)Mesh.ArrayType.Vertex] = hp;
        // The head surface is index 1, which is why the additive material is set on surface 1.
        shaft.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, hv);
        shaft.SurfaceSetMaterial(1, AddMesh);
        return shaft;
    }

    /// <summary>Point-light concurrency cap, scaled to the quality tier: zero on Low,
    /// 6 on Balanced, 10 on High. <see cref="PointLight"/> and <see cref="LightFlash"/>
    /// are the two places that allocate one, and both route through
    /// <see cref="AdmitLight"/>.</summary>
    public static int MaxLights => GameSettings.Quality switch
    {
        0 => 0,
        1 => 6,
        _ => 10,
    };

    /// <summary>Queued expiry times of live lights, reaped lazily on each admission.</summary>
    private static readonly Queue<double> LightExpiry = new();

    /// <summary>Light budget admission, reaping expired lights first.</summary>
    private static bool AdmitLight(float life)
    {
        var now = Time.GetTicksMsec() / 1000.0;
        while (LightExpiry.Count > 0 && LightExpiry.Peek() <= now) LightExpiry.Dequeue();
        // On the low rung MaxLights is 0, so every light is refused.
        if (LightExpiry.Count >= MaxLights) return false;
        // A slot is reserved at admission time; lights are never released early, they only expire
        // by time.
        LightExpiry.Enqueue(now + life);
        return true;
    }

    private static OmniLight3D PointLight(Color c, float range, float energy)
    {
        // Each projectile light reserves a 2.5 s slot, which covers the longest flight (1.2 s)
        // plus the 0.6 s linger; the reservation does not depend on the delay.
        if (!AdmitLight(2.5f)) return null;
        var l = new OmniLight3D { LightColor = c, OmniRange = range, LightEnergy = energy };
        l.ShadowEnabled = false;
        l.OmniAttenuation = 1.6f;
        return l;
    }

    /// <summary>A free-standing flash of light that fades out: lingering illumination after a
    /// burst or impact.</summary>
    public static void LightFlash(Vector3 at, Color c, float range, float energy, float duration)
    {
        // A flash is not counted against the effect cap, only against the light budget, so it
        // checks the root itself instead of calling Admit.
        if (_root == null || !GodotObject.IsInstanceValid(_root) || !_root.IsInsideTree()) return;
        if (!AdmitLight(duration + .05f)) return;
        var orb = new OmniLight3D { LightColor = c, OmniRange = range, LightEnergy = energy };
        orb.ShadowEnabled = false;
        orb.OmniAttenuation = 1.4f;
        orb.AddToGroup(Group);
        _root.AddChild(orb);
        orb.GlobalPosition = at;
        var tw = orb.CreateTween();
        tw.TweenProperty(orb, (NodePath)"light_energy", 0f, duration).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Quad);
        // The flash frees itself after its fade rather than through Track, so it is not counted in
        // Live or Spawned.
        tw.TweenCallback(new Callable(orb, Node.MethodName.QueueFree));
    }

    /// <summary>A full spin of the weapon with three wide slashing arcs and ground rings.</summary>
    public static void Whirl(Node3D caster, float height, Color c, float radius)
    {
        if (!Admit(caster)) return;
        var holder = new Node3D();
        Track(caster, holder, 0.7f);
        holder.Position = Vector3.Up * Mathf.Min(height * .5f, 1.6f);
        // For example, a radius of 2 gives 1.2, which is clamped up to 1.6; at most the arc scale
        // is 5.
        var s = Mathf.Clamp(radius * .6f, 1.6f, 5f);
        for (var i = 0; i < 3; i++)
        {
            var a = MeshFx(Arc, AddMesh, c, 2);
            holder.AddChild(a);
            // The three arcs sit 120° apart with pitches of -0.12, 0 and 0.12, so together they
            // cover a full turn.
            a.Rotation = new Vector3(.12f * (i - 1), i * Mathf.Tau / 3f, 0);
            a.Scale = Vector3.One * s;
            var t = a.CreateTween();
            t.TweenInterval(i * .05f);
            t.TweenProperty(a, (NodePath)"instance_shader_parameters/progress", 1f, .38).From(0f);
        }
        // The holder spins 1.2 turns in 0.5 s, inside the 0.7 s tracked life.
        holder.CreateTween().TweenProperty(holder, (NodePath)"rotation:y", -Mathf.Tau * 1.2f, 0.5).From(0f);
        // The rings are placed in world space at the caster's feet and stay there while the caster
        // moves on.
        GroundRing(caster.GlobalPosition, c, radius, .5f, 1);
        GroundRing(caster.GlobalPosition, Dust, radius * .6f, .45f, 1);
    }

    /// <summary>A heavy stamp: shockwave rings, flying debris, a dust cloud and a quick
    /// light flash.</summary>
    public static void Stomp(Vector3 at, Color c, float radius)
    {
        // Each sub-effect admits itself too, so under a full cap a stomp can be partly drawn.
        if (!Admit(_root)) return;
        GroundRing(at, Dust, radius * .55f, .45f, 1);
        GroundRing(at, c, radius, .7f, 1);
        var p = Particles(18, .8f, .2f, c.Lerp(Dust, .4f));
        p.OneShot = true; p.Explosiveness = .95f;
        p.EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring;
        p.EmissionRingAxis = Vector3.Up;
        p.EmissionRingRadius = radius * .5f; p.EmissionRingInnerRadius = .2f;
        p.EmissionRingHeight = .1f;
        p.Direction = Vector3.Up; p.Spread = 35f;
        p.InitialVelocityMin = 3f; p.InitialVelocityMax = 6f + radius * .3f;
        p.Gravity = new(0, -14, 0);
        p.ScaleAmountCurve = Grow(1f, .4f);
        Track(_root, p, 1.1f);
        p.GlobalPosition = at + Vector3.Up * .2f;
        Cloud(at, DustSmoke, radius * .7f, 10);
        LightFlash(at + Vector3.Up, c, radius * 1.4f + 2f, 2.4f, .35f);
    }

    /// <summary>A soft dust/smoke cloud lingering at a point, drifting upward and fading.</summary>
    public static void Cloud(Vector3 at, Color smoke, float radius, int amount)
    {
        if (!Admit(_root)) return;
        var p = Particles(amount, 1.3f, .9f + radius * .25f, smoke, smoke: true);
        p.OneShot = true; p.Explosiveness = .85f;
        p.EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring;
        p.EmissionRingAxis = Vector3.Up;
        // Small clouds keep at least a 0.4 m ring, so puffs don't stack on one point.
        p.EmissionRingRadius = Mathf.Max(.4f, radius * .6f); p.EmissionRingInnerRadius = 0f;
        p.EmissionRingHeight = .2f;
        p.Direction = Vector3.Up; p.Spread = 75f;
        p.InitialVelocityMin = .5f; p.InitialVelocityMax = 1.4f;
        p.DampingMin = p.DampingMax = 1.2f;
        p.ScaleAmountCurve = Grow(.6f, 1.6f);
        p.ColorRamp = Fade(.2f);
        Track(_root, p, 1.6f);
        p.GlobalPosition = at + Vector3.Up * .35f;
    }

    /// <summary>
    /// A trailing hoof-dust emitter for a model, fewer puffs on the lowest quality. It is
    /// not tracked or parented here: the caller attaches it and switches emitting on while
    /// the body moves. It emits in world space so the dust stays where it was kicked up.
    /// </summary>
    public static CpuParticles3D HoofDust()
    {
        // The density setting still scales this count, on top of the lower base on quality 0.
        var p = Particles(GameSettings.Quality == 0 ? 7 : 14, 1.1f, .75f, new Color(.62f, .55f, .42f, .42f), smoke: true);
        p.Name = "ToynakTozu";
        p.Emitting = false;
        // World coordinates leave the dust behind the moving body.
        p.LocalCoords = false;
        p.EmissionShape = CpuParticles3D.EmissionShapeEnum.Box;
        p.EmissionBoxExtents = new Vector3(.3f, .02f, .75f);
        p.Position = new Vector3(0, .12f, 0);
        p.Direction = Vector3.Up; p.Spread = 60f;
        p.InitialVelocityMin = .25f; p.InitialVelocityMax = .8f;
        p.DampingMin = p.DampingMax = 1.5f;
        p.ScaleAmountCurve = Grow(.5f, 1.7f);
        p.ColorRamp = Fade(.2f);
        return p;
    }

    /// <summary>The smoke color for a coat color: poison gets its own sickly smoke, any other
    /// color is halved in brightness at 0.6 opacity.</summary>
    public static Color SmokeOf(Color c) => c == Poison
        ? PoisonSmoke
        : new Color(c.R * 0.5f, c.G * 0.5f, c.B * 0.5f, 0.6f);

    /// <summary>Small droplets thrown up and falling back around a point.</summary>
    public static void Drops(Vector3 at, Color c, float radius, int amount)
    {
        if (!Admit(_root)) return;
        var p = new CpuParticles3D
        {
            Amount = Math.Max(3, (int)(amount * Count)),
            Lifetime = .7,
            OneShot = true,
            Explosiveness = .8f,
            Mesh = Spark,
            MaterialOverride = AddMesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = Mathf.Max(.3f, radius * .45f),
            Direction = Vector3.Up, Spread = 40f,
            InitialVelocityMin = 2f, InitialVelocityMax = 4f,
            Gravity = new Vector3(0, -12, 0),
            ScaleAmountMin = .5f, ScaleAmountMax = .8f,
            ParticleFlagAlignY = true,
            ColorRamp = Fade(.05f),
            Emitting = true
        };
        // Multiplying the colour by 0.6 also scales alpha, which dims the droplets.
        p.SetInstanceShaderParameter("tint", c * .6f);
        p.SetInstanceShaderParameter("shape", 3);
        p.SetInstanceShaderParameter("progress", 0f);
        Track(_root, p, 1f);
        p.GlobalPosition = at + Vector3.Up * .4f;
    }

    /// <summary>A final puff where a body stood: a dust cloud, plus rising light wisps for
    /// a soul.</summary>
    public static void DeathDust(Vector3 at, float height, float radius, bool soul)
    {
        if (!Admit(_root)) return;
        // Radius is floored at 0.5 so tiny bodies still leave a visible puff.
        var r = Mathf.Max(.5f, radius);
        Cloud(at, DustSmoke, r + .4f, 14);
        if (!soul) return;
        var p = Particles(14, 1.3f, .15f, new Color(.85f, .92f, 1f));
        p.OneShot = true; p.Explosiveness = .6f;
        p.EmissionShape = CpuParticles3D.EmissionShapeEnum.Box;
        p.EmissionBoxExtents = new Vector3(r * .6f, height * .25f, r * .6f);
        p.Direction = Vector3.Up; p.Spread = 12f;
        p.InitialVelocityMin = .9f; p.InitialVelocityMax = 2f;
        p.Gravity = new(0, .8f, 0);
        p.ScaleAmountCurve = Grow(1f, .3f);
        Track(_root, p, 1.6f);
        p.GlobalPosition = at + Vector3.Up * height * .4f;
    }

    /// <summary>A shaft of light rising from the ground.</summary>
    public static void LightPillar(Vector3 at, Color c, float height, float radius, float duration)
    {
        if (!Admit(_root)) return;
        var m = MeshFx(Pillar, AddMesh, c, 8);
        Track(_root, m, duration + .1f);
        m.GlobalPosition = at + Vector3.Up * (height * .5f);
        m.Scale = new Vector3(radius * 2f, height, radius * 2f);
        Animate(m, duration);
        GroundRing(at, c, radius * 2.1f, duration * .7f, 1);
        // Motes rise up the pillar so the channel reads from a distance.
        var p = Particles(12, 1.1f, .12f, c);
        p.OneShot = true; p.Explosiveness = .35f;
        p.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
        p.EmissionSphereRadius = radius * .9f;
        p.Direction = Vector3.Up; p.Spread = 8f;
        p.InitialVelocityMin = 1.2f; p.InitialVelocityMax = 2.6f;
        p.ScaleAmountCurve = Grow(1f, .2f);
        Track(_root, p, 1.4f);
        p.GlobalPosition = at + Vector3.Up * .1f;
    }

    /// <summary>A slow drift of pale wisps around a spirit, parented to it so it travels with
    /// the body. It is not tracked and lives until the parent node frees; returns null when
    /// the parent is not in the tree.</summary>
    public static CpuParticles3D SoulMotes(Node3D parent, float radius, float height)
    {
        // Unlike Admit, this never counts against the cap, so these motes are not limited by
        // quality; a null parent fails the validity check.
        if (!GodotObject.IsInstanceValid(parent) || !parent.IsInsideTree()) return null;
        var p = Particles(10, 2.6f, .2f, new Color(.78f, .90f, 1f));
        p.EmissionShape = CpuParticles3D.EmissionShapeEnum.Box;
        p.EmissionBoxExtents = new Vector3(radius, .05f, radius * .5f);
        p.Direction = Vector3.Up; p.Spread = 14f;
        p.InitialVelocityMin = .25f; p.InitialVelocityMax = .55f;
        p.Gravity = new(0, .08f, 0);
        p.ScaleAmountCurve = Grow(.5f, 1f);
        // The group lets these untracked emitters be found with every other effect.
        p.AddToGroup(Group);
        parent.AddChild(p);
        p.Position = new Vector3(0, height, 0);
        return p;
    }
}
