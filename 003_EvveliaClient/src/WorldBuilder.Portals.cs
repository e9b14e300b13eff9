/*
 * Builds the portal visuals and the snowy highland zone for the client world. BuildPortals turns
 * each layout portal into a placed node whose child visual depends on its Visual string: a gate, a
 * light pillar or a procedurally meshed rift with particles. BuildYayla sets up the environment,
 * ground shader, scattered grass, pebbles and mountain rocks, then builds the scatter into the
 * scene. One seeded generator is shared in a fixed call order, so placements repeat exactly
 * between runs. The material helpers at the end swap mesh surfaces to shader materials and cache
 * them by source material.
 */
using Godot;
using Evvelia.Shared.Zone;
using System;
using System.Linq;
using System.Collections.Generic;

namespace Evvelia.Client;

public static partial class WorldBuilder
{
    private static void BuildPortals(Node3D root)
    {
        // Each portal becomes a Node3D child of root; the visual is attached under it so the
        // position and Y rotation set here carry the whole effect.
        foreach (PortalDef p in Layout.Portals)
        {
            List<float>? c = p.Position;
            // Positions are layout X and Z only; a missing or wrongly sized list skips the portal
            // instead of throwing on the indexing below.
            if (c is null || c.Count != 2) continue;
            var n = new Node3D
            {
                Name = "Gecit_" + p.Id,
                Position = OnGround(new Vector3(c[0], 0, c[1])),
                Rotation = new Vector3(0, p.Rotation, 0),
            };
            // A null or unknown Visual falls to the default branch and gets a rift.
            switch (p.Visual)
            {
                case "gate":
                    // Gates leading to SkySpire get only the SkyGate visual and skip the model,
                    // veil and light below.
                    if (p.TargetZone == (int)ZoneKind.SkySpire) { n.AddChild(SkyGate()); break; }
                    var kapi = Models.Prop(KemikKapiKit, "kemik_kapi");
                    // The gate model may fail to load; the veil and light are still added, so the
                    // gate stays visible without it.
                    if (kapi != null) n.AddChild(kapi);
                    n.AddChild(PortalVeil(new Vector2(7.6f, 6.6f), new Color("3a0d2e"), ErlikPurple, 3.3f));
                    n.AddChild(new OmniLight3D { LightColor = ErlikPurple, LightEnergy = 3, OmniRange = 14, Position = new Vector3(0, 3.5f, 1.2f) });
                    break;
                case "exit":
                    n.AddChild(LightPillar(new Color("ffd98a"), 1.8f));
                    break;
                default:
                    n.AddChild(Rift());
                    break;
            }
            root.AddChild(n);
        }
    }

    /// <summary>
    /// Assembles the rift from two stacked irregular rings, an inner veil disc, a spark ring and a
    /// light, all centred about 2.3 units up and facing +Z.
    /// </summary>
    private static Node3D Rift()
    {
        var g = new Node3D { Name = "Yarik" };
        var rimMat = new StandardMaterial3D { AlbedoColor = new Color("26222c"), Roughness = 0.95f };
        var lipMat = new StandardMaterial3D { AlbedoColor = new Color("0c0402"), EmissionEnabled = true,
            Emission = new Color("ff5a14"), EmissionEnergyMultiplier = 1.7f, Roughness = 0.6f };
        // Erlik'in ateşi: TURUNCU çerçeve içinde MOR örtü.
        g.AddChild(new MeshInstance3D {
            Name = "Cerceve", Mesh = RiftRing(1.98f, 2.5f, 0.46f, 0.38f, 44, 7, 5),
            MaterialOverride = rimMat, Position = new Vector3(0, 2.32f, 0)
        });
        // The lip ring is smaller and pushed 0.14 forward in Z so it sits in front of the rim; it
        // casts no shadow.
        g.AddChild(new MeshInstance3D {
            Name = "Dudak", Mesh = RiftRing(1.66f, 2.18f, 0.07f, 0.45f, 40, 6, 11),
            MaterialOverride = lipMat, Position = new Vector3(0, 2.32f, 0.14f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
        g.AddChild(RiftVeil(1.7f, 2.22f));
        g.AddChild(Sparks(new Color("ff8a3a"), new Color("6a1aa0"), 1.7f, 2.3f));
        g.AddChild(new OmniLight3D { LightColor = new Color("8a3ab0"), LightEnergy = 2, OmniRange = 10,
            Position = new Vector3(0, 2.3f, 1.4f) });
        return g;
    }

    /// <summary>
    /// Builds a closed tube around an ellipse with semi-axes a (X) and b (Y) in the XY plane; segs
    /// steps go around the ellipse and sides points around each cross-section.
    /// </summary>
    private static ArrayMesh RiftRing(float a, float b, float thick, float wob, int segs, int sides, int seed)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // One extra row (segs + 1) is kept so the last quad strip can join back to the first
        // without wrap-around indexing.
        var grid = new Vector3[segs + 1, sides];
        for (int s = 0; s <= segs; s++)
        {
            // s % segs makes the final row repeat the angle of row 0, closing the ring with no
            // gap.
            float t = Mathf.Tau * (s % segs) / segs;
            var center = new Vector3(a * Mathf.Cos(t), b * Mathf.Sin(t), 0);
            var outN = new Vector3(-a * Mathf.Sin(t), b * Mathf.Cos(t), 0).Normalized();
            // outN is the ellipse tangent; rotating it a quarter turn in-plane gives the outward
            // direction, e.g. at t = 0 the tangent is (0,1,0) and dir is (1,0,0).
            var dir = new Vector3(outN.Y, -outN.X, 0);
            // The two sines sum to at most 1 in size, so thickness stays within thick·(1 ± wob);
            // for the rim (0.46, 0.38) that is about 0.285 to 0.635.
            float tw = thick * (1 + wob * (0.6f * Mathf.Sin(t * 5 + seed) + 0.4f * Mathf.Sin(t * 11 + seed * 1.7f)));
            for (int q = 0; q < sides; q++)
            {
                float ang = Mathf.Tau * q / sides;
                float tq = tw * (1 + 0.1f * Mathf.Sin(ang * 2 + t * 3 + seed));
                // The cross-section is an ellipse stretched 15% in the ring plane compared to the
                // Z depth, with a small per-vertex bulge from tq.
                grid[s, q] = center + (dir * Mathf.Cos(ang) * 1.15f + new Vector3(0, 0, Mathf.Sin(ang))) * tq;
            }
        }
        for (int s = 0; s < segs; s++)
        {
            for (int q = 0; q < sides; q++)
            {
                int q2 = (q + 1) % sides;
                var p00 = grid[s, q]; var p01 = grid[s, q2];
                var p10 = grid[s + 1, q]; var p11 = grid[s + 1, q2];
                // Each grid cell becomes two triangles, so the rim with 44 segs and 7 sides
                // produces 616 triangles.
                st.AddVertex(p00); st.AddVertex(p10); st.AddVertex(p11);
                st.AddVertex(p00); st.AddVertex(p11); st.AddVertex(p01);
            }
        }
        st.GenerateNormals();
        return st.Commit();
    }

    /// <summary>
    /// Builds a flat elliptical disc of four concentric bands with vertex colours that stay dark
    /// inside and shift to the rim colour near the edge.
    /// </summary>
    private static MeshInstance3D RiftVeil(float a, float b)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        var core = new Color("0e0210", 0.92f);
        var rim = new Color("55207a", 0.95f);
        // Colour is flat core up to 70% of the radius, then lerps to rim; e.g. t = 0.82 gives a
        // 0.4 blend.
        Color ColAt(float t) => t < 0.7f ? core : core.Lerp(rim, (t - 0.7f) / 0.3f);
        var rings = new[] { 0f, 0.55f, 0.82f, 1f };
        const int segs = 40;
        Vector3 P(float t, int s) => new Vector3(a * t * Mathf.Cos(Mathf.Tau * s / segs),
                                                 b * t * Mathf.Sin(Mathf.Tau * s / segs), 0);
        for (int ri = 0; ri < rings.Length - 1; ri++)
        {
            float r0 = rings[ri], r1 = rings[ri + 1];
            for (int s = 0; s < segs; s++)
            {
                // On the innermost band r0 is 0, so two corners coincide and each quad reduces to
                // one usable fan triangle.
                var p = new[] { P(r0, s), P(r1, s), P(r1, s + 1), P(r0, s + 1) };
                var c = new[] { ColAt(r0), ColAt(r1), ColAt(r1), ColAt(r0) };
                foreach (int i in new[] { 0, 1, 2, 0, 2, 3 })
                {
                    st.SetColor(c[i]);
                    st.AddVertex(p[i]);
                }
            }
        }
        // Colour and alpha come only from vertex colours; unshaded and double-sided so the veil
        // looks the same from behind.
        var mat = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true, Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        // Lifting by b plus a small offset puts the lowest point of the disc 0.02 above the node
        // origin.
        return new MeshInstance3D { Name = "Perde", Mesh = st.Commit(), MaterialOverride = mat,
            Position = new Vector3(0, b + 0.02f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
    }

    /// <summary>
    /// A single transparent quad centred at centerY; rim is used as the emission colour and core as
    /// the translucent base.
    /// </summary>
    private static MeshInstance3D PortalVeil(Vector2 size, Color core, Color rim, float centerY)
    {
        var mat = new StandardMaterial3D
        {
            AlbedoColor = new Color(core, 0.82f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            EmissionEnabled = true, Emission = rim, EmissionEnergyMultiplier = 1.4f,
            RimEnabled = true, Rim = 1.0f,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        return new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = size }, MaterialOverride = mat,
            Position = new Vector3(0, centerY, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Name = "Perde",
        };
    }

    /// <summary>
    /// SoftPillar is tried first; when it returns null a tapered open cylinder is built instead,
    /// with brighter light and a wider spark ring.
    /// </summary>
    private static Node3D LightPillar(Color color, float radius)
    {
        var g = new Node3D { Name = "IsikSutunu" };
        var pillar = SoftPillar(color, radius, 9);
        if (pillar is null)
        {
            var mat = new StandardMaterial3D { AlbedoColor = new Color(color, 0.22f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha, EmissionEnabled = true,
                Emission = color, EmissionEnergyMultiplier = 1.2f, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled };
            // The cylinder is 9 high and centred at 4.5, so its base rests on the ground and it
            // narrows to 60% radius at the top.
            g.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = radius * 0.6f, BottomRadius = radius,
                    Height = 9, RadialSegments = 24, CapTop = false, CapBottom = false },
                MaterialOverride = mat, Position = new Vector3(0, 4.5f, 0),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            });
            g.AddChild(Sparks(color, color.Darkened(0.4f), radius, 1.0f));
            g.AddChild(new OmniLight3D { LightColor = color, LightEnergy = 2, OmniRange = 10,
                Position = new Vector3(0, 2, 0) });
            return g;
        }
        g.AddChild(pillar);
        g.AddChild(Sparks(color, color.Darkened(0.4f), radius * 0.8f, 1.0f));
        g.AddChild(new OmniLight3D { LightColor = color, LightEnergy = 1.4f, OmniRange = 8,
            Position = new Vector3(0, 2, 0) });
        return g;
    }

    /// <summary>
    /// Sparks spawn in a thin ring between 85% and 100% of radius, drift upward and fade from
    /// colour a to fully transparent b over their lifetime.
    /// </summary>
    private static CpuParticles3D Sparks(Color a, Color b, float radius, float y)
    {
        // The ramp's alpha falls from 0.95 to 0, which makes each spark fade out rather than
        // vanish.
        var ramp = new Godot.Gradient();
        ramp.SetColor(0, new Color(a, 0.95f)); ramp.SetColor(1, new Color(b, 0));
        return new CpuParticles3D
        {
            Amount = 60, Lifetime = 1.8,
            Mesh = new QuadMesh { Size = new Vector2(0.12f, 0.12f),
                Material = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                    AlbedoTexture = FlameFx.Soft(), VertexColorUseAsAlbedo = true } },
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring,
            EmissionRingRadius = radius, EmissionRingInnerRadius = radius * 0.85f, EmissionRingHeight = 0.2f,
            EmissionRingAxis = Vector3.Back,
            Position = new Vector3(0, y, 0), Direction = Vector3.Up, Spread = 30,
            Gravity = new Vector3(0, 0.6f, 0), InitialVelocityMin = 0.2f, InitialVelocityMax = 0.8f,
            ColorRamp = ramp
        };
    }

    /// <summary>
    /// Returns the DayNight environment after building the highland; the camp and path drive where
    /// ground paint, grass and pebbles go.
    /// </summary>
    private static DayNight BuildYayla(Node3D root)
    {
        var size = Size;
        var env = BuildEnvironment(root, night: true);
        // The first safe area with a two-value centre defines the camp; otherwise it sits centred
        // near the south edge, e.g. size 256 gives (128, 226) with radius 20.
        var camp = Layout.SafeAreas.FirstOrDefault() is { Center.Count: 2 } hub
            ? (new Vector2(hub.Center[0], hub.Center[1]), hub.Radius)
            : (new Vector2(size / 2f, size - 30), 20f);
        // The path runs straight north along the camp's X from 6 units inside the south edge to Z
        // 76; its four points feed both the ground shader and grass exclusion.
        Vector2[] path = { new(camp.Item1.X, size - 6), new(camp.Item1.X, 190), new(camp.Item1.X, 130), new(camp.Item1.X, 76) };
        var carpet = new SnowField(size);

        BuildYaylaGround(root, size, camp, path);
        // Seed 44 is shared by the following calls in order, so inserting or reordering a call
        // shifts every later placement.
        var rng = new RandomNumberGenerator { Seed = 44 };
        var s = new Scatter();
        AddProps(s, rng, 0.2f);
        ScatterYayla(s, size, camp, path, carpet);
        AddZoneDecor(s, size);
        YaylaMountains(s, rng, size);
        // Scatter only collects transforms; nothing is added to root until Build runs here.
        s.Build(root);
        BuildYaylaObstacles(root, rng);
        BuildYaylaDecor(root, rng);
        // Mist is built only above the Low quality tier.
        if (GameSettings.Quality > (int)QualityTier.Low) env.Mist = BuildMist(root, size);
        return env;
    }

    private static void BuildYaylaGround(Node3D root, float size, (Vector2, float) camp, Vector2[] path)
    {
        var terrainMat = TerrainMaterial();
        if (terrainMat is null)
        {
            // shader does not compile (old driver): plain ground floor.
            AddGroundPlane(root, size, Mat("7d8a6a"));
            return;
        }
        // Features this zone lacks are parked at -5000 so the shared terrain shader finds no
        // second camp, cave or forest near the map.
        var away = new Vector3(-5000, -5000, 1);
        terrainMat.SetShaderParameter("snow", 1.0f);
        terrainMat.SetShaderParameter("hearth_ash", 0.0f);
        terrainMat.SetShaderParameter("zone_size", size);
        terrainMat.SetShaderParameter("camp_a", new Vector3(camp.Item1.X, camp.Item1.Y + 2, 15));
        terrainMat.SetShaderParameter("camp_b", away);
        terrainMat.SetShaderParameter("cave", away);
        terrainMat.SetShaderParameter("forest", new Vector4(-5000, -5000, 0, 0));
        // Sets path0 onward, one parameter per path point.
        for (int i = 0; i < path.Length; i++) terrainMat.SetShaderParameter($"path{i}", path[i]);
        terrainMat.SetShaderParameter("path_width", 2.2f);
        terrainMat.SetShaderParameter("grass_tint", new Color(0.64f, 0.82f, 0.62f));
        terrainMat.SetShaderParameter("dirt_tint", new Color(0.76f, 0.73f, 0.7f));
        terrainMat.SetShaderParameter("trodden_tint", new Color(0.56f, 0.5f, 0.46f));
        terrainMat.SetShaderParameter("rock_tint", new Color(0.8f, 0.82f, 0.86f));
        AddGroundPlane(root, size, terrainMat);

        // One carpet hub is placed 2 units south of the camp centre, matching the terrain's camp_a
        // point.
        var carpet = BuildCarpet(root, terrainMat, new[] { (new Vector2(camp.Item1.X, camp.Item1.Y + 2), 6f) }, size, 0.6f);
        if (carpet is not null)
        {
            var baseColor = new Color(0.11f, 0.15f, 0.09f);
            var green = new Color(0.3f, 0.4f, 0.22f);
            var dry = new Color(0.44f, 0.46f, 0.32f);
            var m = carpet.Material;
            m.SetShaderParameter("height", 0.62f);
            m.SetShaderParameter("frost", 0.38f);
            m.SetShaderParameter("base_color", baseColor);
            m.SetShaderParameter("green_tip", green);
            m.SetShaderParameter("dry_tip", dry);
            m.SetShaderParameter("path_width", 2.2f);
        }
    }

    /// <summary>Distance from a point to the path polyline.</summary>
    private static float PathDistance(Vector2 p, Vector2[] path)
    {
        // With fewer than two points no segment is tested and float.MaxValue is returned, so no
        // point is ever rejected as near the path.
        float best = float.MaxValue;
        for (int i = 0; i + 1 < path.Length; i++)
            best = Mathf.Min(best, Geometry2D.GetClosestPointToSegment(p, path[i], path[i + 1]).DistanceTo(p));
        return best;
    }

    private static void ScatterYayla(Scatter s, float size, (Vector2, float) camp, Vector2[] path, SnowField snow)
    {
        // A separate seed 47 keeps grass and pebble placement independent of the generator used in
        // BuildYayla.
        var rng = new RandomNumberGenerator { Seed = 47 };
        var big = new FastNoiseLite { Seed = 9, Frequency = .05f, FractalOctaves = 2 };
        float gf = GameSettings.GrassValues.Cover;
        var hub = new Vector2(camp.Item1.X, camp.Item1.Y + 2);
        // Attempts scale with the grass cover setting; rejected attempts are not retried, so the
        // final count is lower.
        for (int i = 0; i < (int)(5200 * gf); i++)
        {
            var p = new Vector2(rng.RandfRange(2, size - 2), rng.RandfRange(2, size - 2));
            // Grass is rejected near the camp dome, within 2.6 of the path, on snow, on blocked
            // cells, or by noise: keep chance is 0.25 to 0.85, e.g. noise 0 gives 0.55.
            if (p.DistanceTo(hub) < DomeReachExtra || PathDistance(p, path) < 2.6f || snow.Mask(p, .07f) > .05f
                || Geometry.IsBlocked(p.X, p.Y, .6f)
                || rng.Randf() > .25f + .6f * Mathf.Clamp(big.GetNoise2Dv(p) * 1.4f + .5f, 0, 1)) continue;
            // About 3.5% become flower groups; of the rest, 82% are short grass and 18% tall wispy
            // grass.
            bool flower = rng.Randf() < .035f;
            string kind = flower ? "Flower_4_Group" : (rng.Randf() < .82f ? "Grass_Common_Short" : "Grass_Wispy_Tall");
            s.Add(Nature, kind, flower ? PlacePlant(rng, p, kind, .24f, .38f) : PlacePlant(rng, p, kind, .18f, .4f),
                Scatter.Grass);
        }
        for (int i = 0; i < 1400; i++)
        {
            var p = new Vector2(rng.RandfRange(4, size - 4), rng.RandfRange(4, size - 4));
            float m = snow.Mask(p, .05f);
            // Pebbles only land where the snow mask is partial, between 0.08 and 0.85, placing
            // them along snow patch edges and off the path.
            if (m < .08f || m > .85f || PathDistance(p, path) < 3f || Geometry.IsBlocked(p.X, p.Y, .5f)) continue;
            s.Add(Nature, rng.Randf() < .5f ? "Pebble_Round_2" : "Pebble_Square_3",
                Place(rng, p, rng.RandfRange(.8f, 2.2f), .05f), Scatter.Small);
        }
    }

    private static void YaylaMountains(Scatter s, RandomNumberGenerator rng, float size)
    {
        // Both the border ring and the outer mountain ring are placed only when the terrain is
        // flat.
        bool extraMountains = !Terrain!.IsFlat;
        // Rocks go every 7 units along all four sides, 4 units outside the playable square.
        for (float x = 0; x < size && !extraMountains; x += 7)
            foreach (var (px, pz) in new[] { (x, -4f), (x, size + 4), (-4f, x), (size + 4, x) })
                s.Add(Nature, $"Rock_Medium_{rng.RandiRange(1, 3)}",
                    Place(rng, new Vector2(px, pz), rng.RandfRange(4.5f, 7.5f), .6f), Scatter.Landmark);

        if (extraMountains) return;
        var c = new Vector2(size / 2f, size / 2f);
        int placed = 0;
        // Up to 500 random tries place at most 120 distant rocks between 0.75 and 1.9 zone sizes
        // from the centre.
        for (int i = 0; i < 500 && placed < 120; i++)
        {
            float a = rng.RandfRange(0f, Mathf.Tau);
            float d = rng.RandfRange(size * .75f, size * 1.9f);
            var p = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d;
            // far is the square-metric distance beyond the zone edge, so rocks grow with distance:
            // r is 10 + 0.16·far plus up to 9, e.g. far 100 gives 26 to 35 before scaling.
            float far = Mathf.Max(Mathf.Abs(p.X - c.X), Mathf.Abs(p.Y - c.Y)) - size / 2f;
            if (far < (extraMountains ? 120 : 45)) continue;
            // Points north of centre (lower Y) get up to 1.3× size and those south down to 0.8×; a
            // point one full size north clamps to 1.
            float behind = Mathf.Clamp((c.Y - p.Y) / size + .5f, 0, 1);
            float r = (10f + far * .16f + rng.RandfRange(0, 9)) * Mathf.Lerp(.8f, 1.3f, behind);
            var mb = Basis.FromEuler(new Vector3(rng.RandfRange(-.18f, .18f), rng.RandfRange(0, Mathf.Tau),
                rng.RandfRange(-.18f, .18f))).Scaled(new Vector3(r, r * rng.RandfRange(1.15f, 1.75f), r));
            // Each rock is sunk by a fraction of its radius so its base hides below ground.
            s.Add(Nature, $"Rock_Medium_{rng.RandiRange(1, 3)}",
                new Transform3D(mb, new Vector3(p.X, -r * (extraMountains ? .6f : .35f), p.Y)), Scatter.Far);
            placed++;
        }
    }

    /// <summary>
    /// Returns null unless the source is a StandardMaterial3D and the snowcap shader exists, so
    /// callers keep the original surface in that case.
    /// </summary>
    public static ShaderMaterial? SnowRock(Material? source, float cover, float peak)
    {
        if (source is not StandardMaterial3D std || !ResourceLoader.Exists(SnowcapShader)) return null;
        // The cache key quantises cover to hundredths and truncates peak, e.g. cover 0.5 and peak
        // 8 give 50008.
        var key = (std.GetInstanceId(), (int)(cover * 100) * 1000 + (int)peak);
        if (SnowRocks.TryGetValue(key, out var m)) return m;
        m = new ShaderMaterial { Shader = GD.Load<Shader>(SnowcapShader) };
        m.SetShaderParameter("albedo_tex", std.AlbedoTexture);
        m.SetShaderParameter("albedo", std.AlbedoColor);
        // Cover below 0.38 gets the darker bluish tint.
        m.SetShaderParameter("tint", cover < .38f ? new Color(.62f, .66f, .74f) : new Color(.82f, .85f, .9f));
        m.SetShaderParameter("cover", cover);
        m.SetShaderParameter("peak_height", peak);
        SnowRocks[key] = m;
        return m;
    }
    /// <summary>Tüm yüzeyleri yığın taşı malzemesiyle değiştirir; o yoksa
    /// karlı kaya malzemesine düşer.</summary>
    private static void PileRock(Node node, float cover)
    {
        // The pile-stone material overrides every surface of every mesh; without it, Snowy is used
        // with peak 100.
        var m = PileStone();
        if (m is null) { Snowy(node, cover, 100); return; }
        foreach (var mi in node.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            for (int i = 0; i < mi.Mesh.GetSurfaceCount(); i++)
                mi.SetSurfaceOverrideMaterial(i, m);
    }

    /// <summary>
    /// Walks all descendant meshes; surfaces SnowRock cannot convert keep their current material.
    /// </summary>
    private static void Snowy(Node node, float cover, float peak = 8)
    {
        foreach (var mi in node.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            for (int i = 0; i < mi.Mesh.GetSurfaceCount(); i++)
            {
                var m = SnowRock(mi.Mesh.SurfaceGetMaterial(i), cover, peak);
                if (m != null) mi.SetSurfaceOverrideMaterial(i, m);
            }
    }

    // Gives the nature-kit plants the ribbon sway shader. Falls back silently if the shader is absent.
    internal static Node3D Ribbons(Node3D node)
    {
        // Returns the same node either way, so it can wrap a model inline; only StandardMaterial3D
        // surfaces are swapped.
        if (!ResourceLoader.Exists(RibbonShader)) return node;
        foreach (var mi in node.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            for (int i = 0; i < mi.Mesh.GetSurfaceCount(); i++)
                if (mi.Mesh.SurfaceGetMaterial(i) is StandardMaterial3D std)
                {
                    // One ribbon material is created per source material instance and reused for
                    // every plant sharing it.
                    if (!RibbonMats.TryGetValue(std.GetInstanceId(), out var m))
                    {
                        m = new ShaderMaterial { Shader = GD.Load<Shader>(RibbonShader) };
                        m.SetShaderParameter("albedo_tex", std.AlbedoTexture);
                        m.SetShaderParameter("albedo", std.AlbedoColor);
                        RibbonMats[std.GetInstanceId()] = m;
                    }
                    mi.SetSurfaceOverrideMaterial(i, m);
                }
        return node;
    }
}
