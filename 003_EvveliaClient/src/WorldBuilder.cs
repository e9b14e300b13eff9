using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Zone;

namespace Evvelia.Client;

/// <summary>
/// Builds the zone-1 world procedurally.
/// Map coordinates (x right, y down) map onto the 3D ground plane (x, z).
/// </summary>
public static partial class WorldBuilder
{
    private static void ScatterNature(Scatter s, RandomNumberGenerator rng, float size)
    {
        // Wild bushes scattered over open ground.
        string[] grp =
        {
            "Bush_Common", "Bush_Common_Flowers", "Plant_1", "Bush_Common",
        };
        for (int i = 0; i < 420; i++)
        {
            Vector2 at = new(rng.RandfRange(6, size - 6), rng.RandfRange(6, size - 6));
            if (!IsOpenGround(at, 0f)) continue;
            string kind = grp[rng.RandiRange(0, grp.Length - 1)];
            s.Add("res://assets/nature/nature.glb", kind, PlacePlant(rng, at, kind, 0.45f, 0.95f),
                Scatter.Bush);
        }

        // Meadow grass tufts from the nature pack, with a scattered few flower groups.
        var rng2 = new RandomNumberGenerator { Seed = 21 };
        // A fixed seed keeps the grass pattern the same on every load. The scrub loop reuses this
        // same field at 1.7× scale to carve clear patches.
        var grass = new FastNoiseLite { Seed = 5, Frequency = 0.045f, FractalOctaves = 2 };
        float gScale = GameSettings.GrassValues.Cover;
        string[] wild =
        {
            "Grass_Common_Short", "Grass_Wispy_Tall", "Grass_Common_Short",
            "Grass_Common_Tall",
        };
        Vector2 akPt = new(AkStart.X, AkStart.Z);
        Vector2 boPt = new(BozkurtStart.X, BozkurtStart.Z);
        // The count scales with the grass quality setting. At a scale of 0.5 this tries 8500
        // placements, and many are rejected.
        for (int i = 0; i < (int)(17000f * gScale); i++)
        {
            Vector2 at = new(rng2.RandfRange(2, size - 2), rng2.RandfRange(2, size - 2));
            if (at.DistanceTo(akPt) < 15f || at.DistanceTo(boPt) < 15f
                || PathDistance(at) < 2.2f || at.DistanceTo(CaveCenter) < CaveRadius + 6f)
                continue;
            // Patchy, not carpeted: a 2D noise field decides where grass grows at
            // all — sparse on some ground, a real thicket on other.
            float density = 0.35f + 0.65f * Mathf.Clamp(grass.GetNoise2Dv(at) * 1.4f + 0.5f, 0, 1);
            // Steep ground thins the grass and wet ground adds to it; ground with
            // negative wetness gets none.
            float slopeOk = 1f - Mathf.SmoothStep(0.14f, 0.42f, Gradient(at.X, at.Y));
            float wet = Wetness(at);
            // Negative wetness means no grass at all here, checked before any density roll.
            if (wet < 0f) continue;
            // Wetness is added after the slope factor, so a wet slope can still reach full
            // density.
            density = Mathf.Min(1f, density * slopeOk + wet * 0.5f);
            // Within 6 m of the path the density roll is skipped, so the verge is always tufted.
            // The rejection at 2.2 m still keeps the path itself bare.
            if (PathDistance(at) > 6f && rng2.Randf() > density) continue;
            bool clover = rng2.Randf() < 0.07f + wet * 0.1f;
            string kind = clover ? (rng2.Randf() < 0.5f ? "Flower_3_Group" : "Flower_4_Group")
                : wild[rng2.RandiRange(0, wild.Length - 1)];
            // Flower groups get their own size range.
            s.Add("res://assets/nature/nature.glb", kind,
                clover ? PlacePlant(rng2, at, kind, 0.26f, 0.42f)
                       : PlacePlant(rng2, at, kind, 0.20f, PathDistance(at) < 6f ? 0.56f : 0.45f),
                Scatter.Grass);
        }

        // SWAMP REEDS: dense clumps of tall grass on wet ground, where the meadow's
        // slope test would leave it bare.
        if (Layout.Water is { } swamp)
        {
            for (int i = 0; i < (int)(9000f * gScale); i++)
            {
                Vector2 at = new(rng2.RandfRange(2, size - 2), rng2.RandfRange(2, size - 2));
                float wet = Wetness(at);
                // Wetness doubles as the keep chance, so reeds only start at 0.25 and thicken
                // toward wetness 1.
                if (wet < 0.25f || rng2.Randf() > wet) continue;
                if (PathDistance(at) < 2.2f || Gradient(at.X, at.Y) > 0.4f) continue;
                bool clover = rng2.Randf() < 0.14f;
                string kind = clover ? (rng2.Randf() < 0.5f ? "Flower_3_Group" : "Flower_4_Group")
                    : rng2.Randf() < 0.55f ? "Grass_Wispy_Tall" : "Grass_Common_Tall";
                s.Add("res://assets/nature/nature.glb", kind,
                    clover ? PlacePlant(rng2, at, kind, 0.26f, 0.42f)
                           : PlacePlant(rng2, at, kind, 0.25f, 0.45f),
                    Scatter.Grass);
            }
        }

        // PATH DRESSING: grass tufts along both sides of the path, never inside
        // either camp, so the road reads as a trampled strip cut through green.
        for (int i = 0; i < (int)(2600f * gScale); i++)
        {
            // The path needs at least two points. The segment index runs 0..Length−2 so that seg +
            // 1 stays in range.
            int seg = rng2.RandiRange(0, PathPoints.Length - 2);
            Vector2 along = PathPoints[seg].Lerp(PathPoints[seg + 1], rng2.Randf());
            Vector2 dir = (PathPoints[seg + 1] - PathPoints[seg]).Normalized();
            // Points are pushed to a random side of the segment by 2.4–5 m along its
            // perpendicular.
            Vector2 side = new Vector2(-dir.Y, dir.X) * (rng2.Randf() < 0.5 ? -1 : 1)
                         * rng2.RandfRange(2.4f, 5f);
            Vector2 at = along + side;
            // A 21 m exclusion keeps path grass out of camps, just past the 20.5 m fence ring.
            if (at.DistanceTo(akPt) < 21f || at.DistanceTo(boPt) < 21f
                || PathDistance(at) < 2.2f) continue;
            // Mostly short tufts, some wispy grass among them.
            string kind = rng2.Randf() < 0.75f ? "Grass_Common_Short" : "Grass_Wispy_Tall";
            s.Add("res://assets/nature/nature.glb", kind, PlacePlant(rng2, at, kind, 0.30f, 0.60f), Scatter.Grass);
        }

        // low scrub along the path, in small clumps, with the odd flower group
        var rng3 = new RandomNumberGenerator { Seed = 25 };
        // Scrub has its own quality scale: 18%, 60% or 100% of 1100 clumps.
        float rScale = GameSettings.Quality == 0 ? 0.18f : GameSettings.Quality == 1 ? 0.6f : 1f;
        string[] scrub =
        {
            "Bush_Common", "Fern_1", "Plant_1", "Bush_Common_Flowers", "Fern_1", "Bush_Common",
        };
        for (int i = 0; i < (int)(1100f * rScale); i++)
        {
            int seg = rng3.RandiRange(0, PathPoints.Length - 2);
            Vector2 along = PathPoints[seg].Lerp(PathPoints[seg + 1], rng3.Randf());
            Vector2 dir = (PathPoints[seg + 1] - PathPoints[seg]).Normalized();
            Vector2 side = new Vector2(-dir.Y, dir.X) * (rng3.Randf() < 0.5 ? -1 : 1)
                         * rng3.RandfRange(3.4f, 22f);
            Vector2 at = along + side;
            // Side offsets reach 22 m, so points can land past the map. Anything within 4 m of the
            // edge is dropped.
            if (at.X < 4 || at.Y < 4 || at.X > size - 4 || at.Y > size - 4) continue;
            if (at.DistanceTo(akPt) < 21.5f || at.DistanceTo(boPt) < 21.5f
                || PathDistance(at) < 3.2f || at.DistanceTo(CaveCenter) < CaveRadius + 4) continue;
            if (Wetness(at) < 0f) continue;
            // Where the noise is low, 70% of clumps are skipped, which leaves open glades.
            if (grass.GetNoise2Dv(at * 1.7f) < -0.05f && rng3.Randf() < 0.7f) continue; // clear patch
            // scrub gathers in little clumps
            int bunch = rng3.RandiRange(2, 5);
            for (int b = 0; b < bunch; b++)
            {
                Vector2 at2 = at + new Vector2(rng3.RandfRange(-1.8f, 1.8f), rng3.RandfRange(-1.8f, 1.8f));
                if (InClearing(at2) || PathDistance(at2) < 3f || Gradient(at2.X, at2.Y) > 0.35f) continue;
                string kind = scrub[rng3.RandiRange(0, scrub.Length - 1)];
                s.Add("res://assets/nature/nature.glb", kind, PlacePlant(rng3, at2, kind, 0.45f, 1.0f), Scatter.Bush);

                if (rng3.Randf() < 0.4f)
                {
                    string flower = rng3.Randf() < 0.5f ? "Flower_3_Group" : "Flower_4_Group";
                    s.Add("res://assets/nature/nature.glb", flower,
                        PlacePlant(rng3, at2 + new Vector2(rng3.RandfRange(-0.9f, 0.9f),
                        rng3.RandfRange(-0.9f, 0.9f)), flower, 0.28f, 0.44f), Scatter.Grass);
                }
            }
        }
    }

    /// <summary>Fence pieces along the four world edges, one every 2.4 m.
    /// Static, so the whole border merges into multimeshes.</summary>
    private static void BuildBorder(Scatter s, float size)
    {
        const string pack = "res://assets/custom/m25.glb";
        // The count truncates. A size of 100 gives 41 pieces per edge at centres 1.2, 3.6 … 97.2,
        // and any remainder near the far corner is left unfenced.
        int per = (int)(size / 2.4f);
        for (int i = 0; i < per; i++)
        {
            float t = (i + 0.5f) * 2.4f;
            s.Add(pack, "cit_sade", FencePiece(new Vector3(t, 0, 0), 0), Scatter.Border);
            s.Add(pack, "cit_sade", FencePiece(new Vector3(t, 0, size), 0), Scatter.Border);
            // The x and z edges turn the piece a quarter turn so it runs along z.
            s.Add(pack, "cit_sade", FencePiece(new Vector3(0, 0, t), Mathf.Pi / 2), Scatter.Border);
            s.Add(pack, "cit_sade", FencePiece(new Vector3(size, 0, t), Mathf.Pi / 2), Scatter.Border);
        }
    }

    private static Transform3D FencePiece(Vector3 at, float yaw)
        => new(Basis.FromEuler(new Vector3(0, yaw, 0)), at);

    private static void BuildCamp(Node3D root, Vector3 at, string title,
        Side side, Vector2 merchantOffset, RandomNumberGenerator rng)
    {
        var n = new Node3D { Position = at, Name = title };
        root.AddChild(n);
        var (bright, main, deep) = Models.SidePalette(side);

        // Each camp gathers around its own two banners.
        var wood = Mat("5a4130", 0.9f);
        foreach (var (bx, main0) in new[] { (-3f, true), (3f, false) })
        {
            // one kit banner each, a touch leaning; a procedural pole with cloth
            // when the pack isn't there.
            var banner = Models.Prop(SancakKit,
                side == Side.AkBoylar ? "sancak_ak" : "sancak_boz", 1.0f, wind: true);
            if (banner != null)
            {
                // These angles match the Ak and non-Ak main gates passed to BuildGateMarks.
                // Atan2(cos, sin) turns a map angle into a yaw, so both banners face that camp's
                // main gate. The ±0.12 rad sets them leaning slightly apart.
                float angle = side == Side.AkBoylar ? 0.785f : 3.927f;
                banner.Position = new Vector3(bx, 0, 0);
                banner.Rotation = new Vector3(0,
                    Mathf.Atan2(Mathf.Cos(angle), Mathf.Sin(angle)) + (main0 ? 0.12f : -0.12f), 0);
                n.AddChild(banner);
                continue;
            }
            var pole = new Node3D { Position = new Vector3(bx, 0, 0) };
            pole.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.08f, BottomRadius = 0.11f, Height = 7.2f, RadialSegments = 8 },
                MaterialOverride = wood, Position = new Vector3(0, 3.6f, 0)
            });
            pole.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.04f, BottomRadius = 0.04f, Height = 1.2f, RadialSegments = 6 },
                MaterialOverride = wood, Position = new Vector3(0, 6.9f, 0), RotationDegrees = new Vector3(0, 0, 90)
            });
            pole.AddChild(new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = 0.16f, Height = 0.32f },
                MaterialOverride = Mat(side == Side.AkBoylar ? "d9b24a" : "7a1e18", 0.4f),
                Position = new Vector3(0, 7.3f, 0)
            });
            var cloth = Models.Prop("res://assets/props/fantasy_props.glb", "Banner_1_Cloth", 1.2f, wind: true);
            if (cloth != null)
            {
                cloth.Position = new Vector3(0, 6.85f, 0.05f);
                // The main banner uses the bright tones. The second uses a darker set, so the pair
                // reads as two.
                TintCloth(cloth, main0
                    ? (bright, main, main.Lightened(0.35f))
                    : (main.Darkened(0.4f), deep, deep.Lightened(0.2f)));
                pole.AddChild(cloth);
            }
            n.AddChild(pole);
        }
        n.AddChild(Sign(title, new Vector3(0, 8.6f, 0), main.Lightened(0.35f)));

        // Tents from the zone's yurt obstacles near this camp: the kit's yurt where the
        // pack is there, the procedural yurt otherwise.
        foreach (var o in Zone1.Obstacles)
        {
            if (o.Visual != "yurt" || o.Kind != "circle") continue;
            var center = o.Center;
            if (center == null || center.Count != 2) continue;
            var rel = new Vector3(center[0] - at.X, 0, center[1] - at.Z);
            // A yurt obstacle counts for this camp only within 30 m. Camps must stay more than 30
            // m apart, or tents would be built twice.
            if (rel.Length() > 30f) continue;   // another camp's set
            // A kit yurt faces the camp centre with no extra turn. The procedural yurt below adds
            // π because its door is modelled on +z.
            if (CustomYurt(side, o.Radius) is { } own)
            {
                own.Position = rel;
                own.Rotation = new Vector3(0,
                    Mathf.Atan2(-rel.X, -rel.Z), 0);
                // Smoke height follows the 2.7 m base radius. A radius of 2.7 gives smoke at 3.15,
                // and a radius of 5.4 gives 6.3.
                own.AddChild(Ortam.ChimneySmoke(3.15f * o.Radius / 2.7f));
                n.AddChild(own);
                // A yurt at or very near the camp centre has no direction to face, so its lamp
                // falls back to Vector3.Back and is not normalised from a zero vector.
                var spot = rel.Length() > 0.5f ? -rel.Normalized() : Vector3.Back;
                n.AddChild(new NightLamp
                {
                    Position = rel + spot * (o.Radius + 1.1f) + Vector3.Up * 0,
                    Range = 6.2f, NightEnergy = 1.5f, Height = 1.3f,
                    Tint = new Color("ffa458"),
                });
                continue;                        // the pack owns this tent size
            }
            var y = Yurt(side, o.Radius / 2.7f);
            y.Position = rel;
            y.Rotation = new Vector3(0, Mathf.Atan2(-rel.X, -rel.Z) + Mathf.Pi, 0);
            y.AddChild(Ortam.ChimneySmoke(3.15f * o.Radius / 2.7f));
            n.AddChild(y);
            // The doorway lantern.
            var fwd = rel.Length() > 0.5f ? -rel.Normalized() : Vector3.Back;
            n.AddChild(new NightLamp
            {
                Position = rel + fwd * (o.Radius + 1.1f) + Vector3.Up * 0,
                Range = 6.2f, NightEnergy = 1.5f, Height = 1.3f,
                Tint = new Color("ffa458"),
            });
        }

        // Fence ring around the camp, left open at the four gates.
        const int fencePosts = 53;
        var wool = new Scatter();
        for (int i = 0; i < fencePosts; i++)
        {
            // Posts sit at the middle of each arc slot, so 53 posts start half a step past angle
            // 0. A post is skipped when its angle is within 0.16 rad of a gate, so each gate
            // leaves a gap of about 0.32 rad, roughly 6.5 m of open ring at radius 20.5.
            float ang = Mathf.Tau * (i + 0.5f) / fencePosts;
            bool gap = false;
            foreach (float gate in new[] { 0.785f, 2.356f, 3.927f, 5.498f })
                if (Mathf.Abs(Mathf.AngleDifference(ang, gate)) < 0.16f) gap = true;
            if (gap) continue;                  // the four gates keep walking lanes
            var p = new Vector3(at.X + Mathf.Cos(ang) * 20.5f, 0, at.Z + Mathf.Sin(ang) * 20.5f);
            // Fence pieces run along their local x axis, so the yaw turns that axis onto the
            // ring's tangent at this angle.
            float face2 = -ang + Mathf.Pi / 2;    // tangent to the ring
            // rare broken panel (cit | cit_kirik)
            wool.Add("res://assets/custom/m25.glb", rng.Randf() < 0.12f ? "cit_kirik" : "cit",
                FencePiece(p, face2), Scatter.Prop);
        }
        // The ring goes into its own Scatter, built onto the root. Its positions are world
        // coordinates (they add at.X and at.Z), so it must not be parented to the camp node, or
        // the camp offset would be added twice.
        wool.Build(root);

        // Each of the four openings carries its gate marks.
        BuildGateMarks(n, side, 20.5f, new[] { 0.785f, 2.356f, 3.927f, 5.498f },
            side == Side.AkBoylar ? 0.785f : 3.927f);
        // camp fire — stones, logs, flames, sparks, sound and light.
        var cookfire = new Node3D { Position = new Vector3(0, 0, -6) };
        // A fire pit — 8 stones encircling the embers.
        for (int i = 0; i < 8; i++)
        {
            float ang2 = Mathf.Tau * i / 8;
            // A fixed per-index pattern picks the stone model, so each fire looks the same on
            // every load without using rng.
            int kind = (i * 5 + 1) % 3;
            string sKit = "res://assets/custom/m25.glb";
            string sStone = kind == 1 ? "kamp_tasi_b" : kind == 0 ? "kamp_tasi_a" : "kamp_tasi_c";
            // The scale steps through 0.9, 0.94, 0.98 and 1.02 by index.
            var stone = Models.Prop(sKit, sStone, 0.9f + 0.12f * ((i * 7 % 4) / 3f), wind: true);
            // A missing stone model just leaves a gap in the ring.
            if (stone == null) continue;
            stone.Position = new Vector3(Mathf.Cos(ang2) * 0.8f, 0, Mathf.Sin(ang2) * 0.8f);
            stone.Rotation = new Vector3(0, -ang2 + 1.2f * kind + i, 0);
            cookfire.AddChild(stone);
        }
        // crossed logs under the flames
        var dark = Mat("4a3322", 0.9f);
        // Three logs 60° apart, each tilted 82°, cross under the flames.
        foreach (var rot in new[] { 0f, 60f, 120f })
            cookfire.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0.07f, BottomRadius = 0.08f, Height = 1.1f, RadialSegments = 6 },
                MaterialOverride = dark, Position = new Vector3(0, 0.1f, 0),
                RotationDegrees = new Vector3(0, rot, 82),
            });
        // Flames sit 0.2 m up, above the logs at 0.1.
        cookfire.AddChild(Flames());
        cookfire.AddChild(Ortam.HearthSparks());
        var shimmer = Ortam.HeatShimmer();
        // HeatShimmer may return null, so it is only added when present.
        if (shimmer != null) cookfire.AddChild(shimmer);
        cookfire.AddChild(new OcakSesi());
        cookfire.AddChild(new NightLamp
        {
            Tint = new Color("ffa050"), Range = 9f, DayEnergy = 2.0f, NightEnergy = 3.6f,
            Height = 1.2f, AlwaysLight = true, Flicker = 0.08f,
        });
        n.AddChild(cookfire);
    }

    /// <summary>The hearth's flame — an additive cluster of particles rising upward.</summary>
    internal static CpuParticles3D Flames()
    {
        var grad = new Godot.Gradient();
        grad.SetColor(0, new Color(1.0f, 0.85f, 0.4f, 0.9f));
        grad.SetColor(1, new Color(0.9f, 0.2f, 0.05f, 0.0f));
        // Negative gravity makes the particles accelerate upward. The colour ramp fades them to
        // zero alpha over the 0.9 s lifetime.
        return new CpuParticles3D
        {
            Amount = 28, Lifetime = 0.9,
            Mesh = new QuadMesh
            {
                Size = new Vector2(0.32f, 0.32f),
                Material = new StandardMaterial3D   // additive — stacked particles glow hot and fade to air
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                    VertexColorUseAsAlbedo = true,
                    AlbedoTexture = FlameFx.Soft(),
                    AlbedoColor = new Color(2.2f, 1.25f, 0.5f),
                },
            },
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.22f, Direction = Vector3.Up, Spread = 12,
            Gravity = new Vector3(0, 1.2f, 0),
            InitialVelocityMin = 0.4f, InitialVelocityMax = 0.9f,
            ScaleAmountMin = 0.6f, ScaleAmountMax = 1.3f,
            ColorRamp = grad,
            Position = new Vector3(0, 0.2f, 0),
        };
    }

    /// <summary>Dress a banner cloth: its albedo painted into the camp's three tones —
    /// shadow / mid / light — with the cloth_tint shader.</summary>
    private static void TintCloth(Node3D cloth, (Color, Color, Color) pal)
    {
        var shader = GD.Load<Shader>("res://shaders/cloth_tint.gdshader");
        foreach (var mi in cloth.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
        {
            // Only StandardMaterial3D surfaces are retinted, because their albedo texture feeds
            // the shader. Other surfaces keep their material.
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                if (mi.Mesh.SurfaceGetMaterial(s) is not StandardMaterial3D src) continue;
                var mat = new ShaderMaterial { Shader = shader };
                mat.SetShaderParameter("albedo_tex", src.AlbedoTexture);
                mat.SetShaderParameter("shadow_color", pal.Item1);
                mat.SetShaderParameter("mid_color", pal.Item2);
                mat.SetShaderParameter("light_color", pal.Item3);
                mat.SetShaderParameter("amount", 0.95f);
                mat.SetShaderParameter("cloth_ref", 0.75f);
                mi.SetSurfaceOverrideMaterial(s, mat);
            }
        }
    }

    /// <summary>
    /// The kit's yurt or otag for this side, scaled to the obstacle radius.
    /// Returns null when the pack isn't there.
    /// </summary>
    private static Node3D? CustomYurt(Side side, float radius)
    {
        // A radius of at least 3.3 picks the otag model, scaled by radius over
        // CustomOtagRadius. Smaller radii use the yurt model, scaled by radius over 2.7.
        bool otag = radius >= 3.3f;
        string kit = otag ? "otag_" : "yurt_";
        string name = kit + (side == Side.AkBoylar ? "ak" : "boz");
        var y = Models.Prop(YurtKit, name, radius / (otag ? CustomOtagRadius : 2.7f),
            wind: true);
        if (y != null) FeltValue(y);
        return y;
    }

    /// <summary>The .glb's canvas renders too bright, so it gets toned down to a
    /// felt value. Shared per source material.</summary>
    private static void FeltValue(Node3D yurt)
    {
        var meshes = yurt.FindChildren("*", "MeshInstance3D", true, false)
            .Cast<MeshInstance3D>().ToList();
        // When the kit tags its felt material, only those surfaces are toned;
        // otherwise every surface is.
        bool kitTagged = meshes.Any(mi => Enumerable.Range(0, mi.Mesh.GetSurfaceCount())
            .Any(s => mi.Mesh.SurfaceGetMaterial(s)?.ResourceName == "Kece_evvelia"));
        foreach (var mi in meshes)
        {
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                var m = mi.GetActiveMaterial(s) as StandardMaterial3D;
                if (m == null) continue;
                if (kitTagged && mi.Mesh.SurfaceGetMaterial(s)?.ResourceName != "Kece_evvelia")
                    continue;
                // The toned copy is cached by the source material's instance id. All yurts sharing
                // a source then share one duplicate instead of each making its own.
                if (!FeltMats.TryGetValue(m.GetInstanceId(), out var fm))
                {
                    fm = (StandardMaterial3D)m.Duplicate();
                    // The multiply darkens the RGB by about 36–39% and leaves alpha at 1.
                    fm.AlbedoColor = m.AlbedoColor * new Color(0.64f, 0.63f, 0.61f, 1f);
                    FeltMats[m.GetInstanceId()] = fm;
                }
                mi.SetSurfaceOverrideMaterial(s, fm);
            }
        }
    }

    /// <summary>
    /// A placement facing along dir, with optional scale and sink.
    /// </summary>
    private static Transform3D Facing(Vector2 at, Vector2 dir, float scale = 1f, float sink = 0f)
        => new(Basis.FromEuler(new Vector3(0, Mathf.Atan2(dir.X, dir.Y), 0), EulerOrder.Yxz)
            .Scaled(Vector3.One * scale), new Vector3(at.X, -sink, at.Y));

    /// <summary>
    /// Gate marks on both sides of each opening of the fence ring: the camp's own tug
    /// or totem at its main gate, boundary stones at the others.
    /// </summary>
    private static void BuildGateMarks(Node3D camp, Side side,
        float ringR, float[] gates, float mainGate)
    {
        bool ak = side == Side.AkBoylar;
        foreach (float g in gates)
        {
            var dir = new Vector2(Mathf.Cos(g), Mathf.Sin(g));
            var across = new Vector2(-dir.Y, dir.X);
            // The main gate is found by a 0.1 rad angle test, so mainGate must equal one of the
            // entries in gates within that tolerance, or no gate gets the camp's own piece.
            bool own = Mathf.Abs(Mathf.AngleDifference(g, mainGate)) < 0.1f;
            foreach (float slot in new[] { -1f, 1f })
            {
                var at = dir * (ringR + 0.4f) + across * slot * 3.6f;
                // the main gate keeps the camp's own piece; the others get boundary stones.
                string kitB = own ? SancakKit : BalbalKit;
                string name = own ? (ak ? "tug_ak" : "kurt_totemi")
                    : ak ? "sinir_tasi_ak" : "sinir_tasi_boz";
                var piece = Models.Prop(kitB, name, 1.0f, wind: true);
                // A missing pack ends the whole method rather than just this slot. No gate gets a
                // mark, and none is left half-dressed.
                if (piece == null) return;   // the pack isn't there
                piece.Transform = Facing(at, dir, own ? 1f : 1.15f);
                if (own && ak) DimTug(piece);         // the Ak tug dims at night
                camp.AddChild(piece);
            }
        }
    }

    /// <summary>Dims a tug at night.</summary>
    private static Node3D DimTug(Node3D tug)
    {
        NightDim.Apply(tug, 0.75f);
        return tug;
    }

    /// <summary>
    /// Procedural fallback yurt in side colour: felt wall, coloured band, conical roof,
    /// smoke-hole ring, door and lintel; scaled by s.
    /// </summary>
    private static Node3D Yurt(Side side, float s)
    {
        // The parts are sized for a 2.65 m wall radius, with the door on +z. A scale of radius
        // over 2.7 fits the obstacle.
        var node = new Node3D { Scale = Vector3.One * s };
        var wall = Mat("cdc2a6", 1.0f);       // wall felt
        var top = Mat("bfae8c", 1.0f);        // roof felt
        var band = Mat(side == Side.AkBoylar ? "4f86b8" : "8e2a24", 0.9f);
        var wood = Mat("6b4a2e", 0.9f);
        node.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 2.6f, BottomRadius = 2.65f, Height = 1.7f, RadialSegments = 20 },
            MaterialOverride = wall, Position = new Vector3(0, 0.85f, 0)
        });
        node.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 2.62f, BottomRadius = 2.62f, Height = 0.22f, RadialSegments = 20 },
            MaterialOverride = band, Position = new Vector3(0, 1.45f, 0)
        });
        node.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.55f, BottomRadius = 2.85f, Height = 1.25f, RadialSegments = 20 },
            MaterialOverride = top, Position = new Vector3(0, 2.3f, 0)
        });
        node.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.58f, Height = 0.18f, RadialSegments = 12 },
            MaterialOverride = wood, Position = new Vector3(0, 2.98f, 0)
        });
        node.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.95f, 1.35f, 0.25f) },
            MaterialOverride = band, Position = new Vector3(0, 0.68f, 2.57f)
        });
        node.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(1.15f, 0.12f, 0.3f) },
            MaterialOverride = wood, Position = new Vector3(0, 1.4f, 2.6f)
        });
        return node;
    }

    public static StandardMaterial3D Mat(string hex, float roughness = 0.9f)
        => new() { AlbedoColor = new Color(hex), Roughness = roughness };

    public static Label3D Sign(string text, Vector3 pos, Color color)
        => new()
        {
            // Camera-distance culling: tags read while farming, then get out of the way up close.
            VisibilityRangeBegin = SignNearHide, VisibilityRangeBeginMargin = 8f,
            VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self,
            Text = text, Position = pos, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 64, PixelSize = 0.01f, Modulate = color, OutlineSize = 12, Font = Ui.TitleFont,
        };
}
