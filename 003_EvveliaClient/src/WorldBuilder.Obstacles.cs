using Godot;
using Godot.Collections;
using Evvelia.Shared.Zone;
using System.Linq;
using SC = System.Collections;
using SCG = System.Collections.Generic;

namespace Evvelia.Client;

public static partial class WorldBuilder
{
    /// <summary>AAA ground: a triplanar solid-noise shader that blends rocky and sandy strata by
    /// height and slope, with soft contact shadows and a high-frequency normal add.
    /// Without the shader it falls back to the plain albedo/normal path.</summary>
    private static void UnderGround(Node3D root, float size, Color tint, float tiles,
        float ash = 0f, bool flagstone = false, float variety = 0f)
    {
        // This plain tinted material is what remains when the rocky texture is absent.
        Material mat = new StandardMaterial3D { AlbedoColor = tint, Roughness = 1f };
        if (ResourceLoader.Exists(RockyTex) && ResourceLoader.Exists("res://shaders/underground.gdshader"))
        {
            Shader sh = GD.Load<Shader>("res://shaders/underground.gdshader");
            ShaderMaterial sm = new()
            {
                Shader = sh
            };
            sm.SetShaderParameter("rock_albedo", GD.Load<Texture2D>(RockyTex));
            sm.SetShaderParameter("rock_normal", GD.Load<Texture2D>(RockyNor));
            sm.SetShaderParameter("dirt_albedo", GD.Load<Texture2D>("res://assets/textures/dry_ground_01_diff_1k.jpg"));
            sm.SetShaderParameter("dirt_normal", GD.Load<Texture2D>("res://assets/textures/dry_ground_01_nor_gl_1k.jpg"));
            // A loaded noise texture samples far cheaper than the shader's hashed noise.
            sm.SetShaderParameter("noise_tex", new NoiseTexture2D
            {
                Width = 256, Height = 256, Seamless = true, GenerateMipmaps = true,
                Noise = new FastNoiseLite { Seed = 17, Frequency = 0.012f, FractalOctaves = 4 },
            });
            sm.SetShaderParameter("tint", new Color(tint.R, tint.G, tint.B, 1f));
            // Dirt is the tint shifted darker and warmer. A grey of 0.5 becomes (0.40, 0.34,
            // 0.35).
            sm.SetShaderParameter("dirt_tint", new Color(tint.R * 0.80f, tint.G * 0.68f, tint.B * 0.70f, 1f));
            // With size 200 and tiles 10, one texture repeat covers 20 m of ground.
            sm.SetShaderParameter("tile_meters", size / tiles);
            sm.SetShaderParameter("ash_amount", ash);
            sm.SetShaderParameter("variety", variety);
            // Fine normal detail is only enabled at quality levels above 0.
            sm.SetShaderParameter("detail", GameSettings.Quality > 0);
            sm.SetShaderParameter("flagstone", flagstone ? 1f : 0f);
            mat = sm;
        }
        else if (ResourceLoader.Exists(RockyTex))
        {
            // Plain albedo/normal path.
            if (mat is StandardMaterial3D sm)
            {
                sm.AlbedoTexture = GD.Load<Texture2D>(RockyTex);
                sm.NormalEnabled = true;
                sm.NormalTexture = GD.Load<Texture2D>(RockyNor);
                // Scale repeats by plane area so the texture does not tile too visibly.
                sm.Uv1Scale = new Vector3(tiles * (size + 160f) / size, tiles * (size + 160f) / size, 1f);
            }
        }
        // Terrain parameters are only bound for the shader path, and only sloped zones use them.
        if (!Terrain.IsFlat && mat is ShaderMaterial slopedsm) BindTerrain(slopedsm);
        AddGroundPlane(root, size, mat);
    }

    /// <summary>The surface for stonework: the stone shader when available, otherwise a TRIPLANAR
    /// standard material, so walls, rubble and ruins stop stretching one tiling up a vertical
    /// triangle.</summary>
    private static Material StoneMaterial(Color tint, float grime = 0.5f)
    {
        Material m = StoneShader(tint, 5.5f, grime);
        if (m != null) return m;
        StandardMaterial3D s = new()
        {
            AlbedoColor = tint,
            Roughness = 0.95f,
            Uv1Triplanar = true,
            Uv1Scale = new Vector3(0.18f, 0.18f, 0.18f),
        };
        // Legacy fallback keeps the rocky ground texture.
        if (ResourceLoader.Exists(RockyTex))
        {
            s.AlbedoTexture = GD.Load<Texture2D>(RockyTex);
            s.NormalEnabled = true;
            s.NormalTexture = GD.Load<Texture2D>(RockyNor);
        }
        return s;
    }

    private static void BuildObstacleVisuals(Node3D root, RandomNumberGenerator rng,
        float wallHeight)
    {
        // Wall and trim materials.
        Material wallMat = StoneMaterial(new Color(0.85f, 0.8f, 0.86f), 0.3f);
        Material trimMat = StoneMaterial(new Color(0.34f, 0.3f, 0.36f), 0.15f);
        // Layout.Obstacles, not Geometry.Obstacles: the FOOTPRINT and the VISUAL now share one source,
        // which is what keeps the walls flush against themselves and the terrain.
        Node3D obsHolder = new() { Name = "Engeller" };
        root.AddChild(obsHolder);
        // Hanging wall torches on ovaa walls (the dungeon == missing light).
        const float torchSpacing = 18f;
        foreach (ObstacleDef o in Layout.Obstacles)
        {
            Vector3 a;
            Vector3 b;
            float length;
            Vector3 at;
            float yaw;
            switch (o.Visual)
            {
                case "dungeon_wall" or "rock_wall":
                    // Malformed segments are skipped rather than drawn at the origin.
                    if (o.Kind != "segment" || o.From is not { Count: 2 } || o.To is not { Count: 2 }) continue;
                    a = new Vector3(o.From[0], 0f, o.From[1]);
                    b = new Vector3(o.To[0], 0f, o.To[1]);
                    length = a.DistanceTo(b);
                    at = (a + b) / 2f;
                    // Atan2(dx, dz) turns local +Z toward b. That is why the BoxMesh puts the wall
                    // length on its Z size.
                    yaw = Mathf.Atan2(b.X - a.X, b.Z - a.Z);
                    // rock_wall = natural cliff wall, a little taller at random.
                    bool rockWall = o.Visual == "rock_wall";
                    // Only rock_wall draws from rng here. Changing that order shifts every later
                    // random value in this build.
                    float h = rockWall ? wallHeight + rng.RandfRange(0f, 3f) : wallHeight; // top y (legacy: wallHeight)
                    // ovaa = BoxMesh along wall. Height spans base-bury to h (cliff is taller).
                    // Terrain-conform: the ground is NOT flat (ridges/valleys), so a wall at a
                    // constant height floats over a ridge and buries itself in a valley. Sample the
                    // terrain at both ends and span THAT with the box, so the wall always meets the
                    // terrain at its own spot. Flat zones sample 0 at every point, so this is a no-op
                    // there (wallHeight unchanged).
                    var (gMin, gMax) = GroundRange(a, b); // lowest = base bury; highest = cliff top
                    // The 0.5 m bury keeps the wall's foot below the ground even at its lowest
                    // end. For example, with gMin 1, gMax 3 and h 6, the base sits at 0.5 and the
                    // box is 8.5 m tall, so its top lands at 9, which is h + gMax.
                    float baseY = gMin - 0.5f;            // bury every wall BELOW the lowest end
                    obsHolder.AddChild(new MeshInstance3D
                    {
                        Mesh = new BoxMesh { Size = new Vector3(o.Thickness, (h + gMax) - gMin + 0.5f, length + o.Thickness) },
                        MaterialOverride = wallMat,
                        Position = at + new Vector3(0f, baseY + ((h + gMax) - gMin + 0.5f) / 2f, 0f),
                        Rotation = new Vector3(0f, yaw, 0f),
                    });
                    if (rockWall)
                    {
                        // Build the cliff from rock slabs so it stays readable from above and feels solid.
                        for (float s = 0f; s <= length; s += 5f)
                        {
                            // Hug the rolling ground at this point along the wall.
                            Vector3 cp = OnGround(a + (b - a) * (s / Mathf.Max(1f, length)));
                            Node3D slab = Models.Prop("res://assets/custom/m25b.glb", $"kaya_{rng.RandiRange(1, 3)}",
                                rng.RandfRange(2.2f, 3.6f));
                            if (slab == null) continue;
                            slab.Position = cp + new Vector3(
                                rng.RandfRange(-1f, 1f), rng.RandfRange(-0.5f, h * 0.6f), rng.RandfRange(-1f, 1f));
                            slab.Rotation = new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f);
                            Ashy(slab, 0.35f);
                            obsHolder.AddChild(slab);
                        }
                        // Cliffs skip the trim cap and the torches below; only dungeon walls get
                        // them.
                        continue;
                    }
                    // Dungeon wall gets a stone trim cap so the height reads.
                    obsHolder.AddChild(new MeshInstance3D
                    {
                        Mesh = new BoxMesh { Size = new Vector3(o.Thickness + 0.5f, 0.5f, length + o.Thickness + 0.5f) },
                        MaterialOverride = trimMat,
                        Position = at + new Vector3(0f, gMax + h + 0.2f, 0f),
                        Rotation = new Vector3(0f, yaw, 0f),
                    });
                    // Torches along both faces.
                    Vector3 dir = (b - a).Normalized();
                    // This is the horizontal perpendicular of dir, so s = 1 and s = -1 pick
                    // opposite faces.
                    Vector3 side = new(dir.Z, 0f, -dir.X);
                    // Torches start half a spacing in and never reach the far end. A 40 m wall
                    // gets torches at 9 m and 27 m on each face.
                    for (float d = torchSpacing / 2; d < length; d += torchSpacing)
                        foreach (float s in new float[] { 1f, -1f })
                        {
                            // Face of the wall at this distance along it.
                            Vector3 inner = a + dir * d + side * s * (o.Thickness / 2f + 0.25f);
                            // Not on a wall or another obstacle, whose face it would sink into.
                            if (!Geometry.IsBlocked(inner.X + side.X * s * 1.2f, inner.Z + side.Z * s * 1.2f, 0.3f))
                                // The torch is placed relative to the ground where it is.
                                obsHolder.AddChild(WallTorch(OnGround(inner), Mathf.Atan2(side.X * s, side.Z * s)));
                        }
                    break;
                case "column":
                    if (o.Center is not { Count: 2 }) continue;
                    // Kara sutun (m35) kit; ObstacleDef Radius around 0.8; ~6.7 m tall.
                    Node3D col = Models.Prop(KaraSutunKit, "kara_sutun", o.Radius / 0.8f * 1.05f);
                    // The fallback cylinder is 6 m tall, and its centre is lifted 3 m so the base
                    // rests on the ground.
                    if (col == null)
                    {
                        col = new Node3D();
                        col.AddChild(new MeshInstance3D
                        {
                            Mesh = new CylinderMesh { TopRadius = o.Radius * 0.85f, BottomRadius = o.Radius, Height = 6f, RadialSegments = 8 },
                            MaterialOverride = wallMat,
                            Position = new Vector3(0f, 3f, 0f),
                        });
                    }
                    col.Position = OnGround(new Vector3(o.Center[0], 0f, o.Center[1]));
                    col.Rotation = new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f);
                    obsHolder.AddChild(col);
                    break;
                case "idol":
                    if (o.Center is not { Count: 2 }) continue;
                    // Erlik idol (m42) props kit; ObstacleDef Radius 1.15 => idol diameter ~2.6 m. Faces respawn.
                    Node3D idol = Models.Prop(ErlikHeykeliKit, "erlik_heykeli", o.Radius / 1.15f * 1.3f);
                    if (idol == null) continue;
                    // Keep the whole base on the rolling ground, or the idol stands on one leg.
                    idol.Position = OnGround(new Vector3(o.Center[0], 0f, o.Center[1]));
                    // Without a respawn point, the target is 10 m along +Z, so the idol's yaw
                    // comes out as 0.
                    Vector2 rr = Layout.Respawn is { Count: 2 } rsp ? new Vector2(rsp[0], rsp[1]) : new Vector2(o.Center[0], o.Center[1] + 10f);
                    idol.Rotation = new Vector3(0f, Mathf.Atan2(rr.X - o.Center[0], rr.Y - o.Center[1]), 0f);
                    obsHolder.AddChild(idol);
                    // OnGround is given a y of 3.2, so the light floats about 3.2 m above the
                    // ground near the idol's front.
                    obsHolder.AddChild(new OmniLight3D { LightColor = Ember, LightEnergy = 1.4f, OmniRange = 9f, Position = OnGround(new Vector3(o.Center[0], 3.2f, o.Center[1] + 1.2f)) });
                    break;
                case "dead_tree":
                    if (o.Center is not { Count: 2 }) continue;
                    // m25b dead trees, ashed.
                    string kit25 = "res://assets/custom/m25b.glb";
                    // Each dead tree draws from rng twice, once for the variant and once for the
                    // scale, before its yaw draw.
                    string tree = rng.Randf() < 0.5f ? "kuru_1" : "kuru_2";
                    Node3D deadTree = Models.Prop(kit25, tree, rng.RandfRange(1.1f, 1.5f));
                    if (deadTree == null) continue;
                    // Sunk a hair into the slope so the trunk meets the ground on any slant.
                    deadTree.Position = OnGround(new Vector3(o.Center[0], -0.1f, o.Center[1]));
                    deadTree.Rotation = new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f);
                    AshWood(deadTree);
                    obsHolder.AddChild(deadTree);
                    break;
                case "rock":
                    if (o.Center is not { Count: 2 }) continue;
                    // Natural rock piece from the m25b kit, sunk into the ground a little by slope.
                    // kaya_1..3 variety.
                    Node3D rock = Models.Prop("res://assets/custom/m25b.glb",
                        $"kaya_{rng.RandiRange(1, 3)}", o.Radius * 0.95f);
                    if (rock != null)
                    {
                        // Rocks on steeper ground sink deeper. With Radius 2 and a gradient of
                        // 0.5, the offset is -0.2 - 0.4 = -0.6 m.
                        rock.Position = OnGround(new Vector3(o.Center[0],
                            -0.2f - Gradient(o.Center[0], o.Center[1]) * o.Radius * 0.4f, o.Center[1]));
                        rock.Rotation = new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f);
                        Ashy(rock, 0.4f);
                        obsHolder.AddChild(rock);
                    }
                    break;
            }
        }
    }

    /// <summary>A jagged lava crack rendered as one textured triangle ribbon with a side fork;
    /// one mesh surface = 1 draw. Falls back to a row of glowing boxes when the lava shader
    /// is missing.</summary>
    private static void LavaCrack(Node3D holder, RandomNumberGenerator rng, Vector3 at, float rotation,
        float len, Material fallback)
    {
        // Unit frame: path parameter f runs 0 (at) to 1 (at + dir*len); side is perpendicular.
        Vector3 dir = new(Mathf.Sin(rotation), 0f, Mathf.Cos(rotation));
        Vector3 side = new(dir.Z, 0f, -dir.X);
        // Textured lava shader missing: one box per fin, the pre-shader look.
        if (!ResourceLoader.Exists(LavaCrackShader))
        {
            // At least three boxes are made, about one per 3 m: a length of 10 gives 3 and a
            // length of 30 gives 10.
            int fallbackSegs = Mathf.Max(3, (int)(len / 3));
            for (int i = 0; i < fallbackSegs; i++)
            {
                // f runs from -0.5 to 0.5, so the boxes are centred on at. Each box is 15% longer
                // than its slot, so neighbours overlap.
                float f = (i + 0.5f) / fallbackSegs - 0.5f;
                holder.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(rng.RandfRange(0.25f, 0.7f), 0.06f, len / fallbackSegs * 1.15f) },
                    MaterialOverride = fallback,
                    Position = at + dir * (f * len) + side * rng.RandfRange(-0.4f, 0.4f) + new Vector3(0f, 0.02f, 0f),
                    Rotation = new Vector3(0f, rotation + rng.RandfRange(-0.25f, 0.25f), 0f),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });
            }
        }
        else
        {
            // One lava material is cached and shared by every crack in the zone.
            _lavaCrackMat ??= new ShaderMaterial { Shader = GD.Load<Shader>(LavaCrackShader) };
            SurfaceTool st = new();
            st.Begin(Mesh.PrimitiveType.Triangles);
            // Meander: the row bows gently.
            float amp = Mathf.Min(3f, len * 0.17f);
            // The random phases and rates make every crack meander differently from the same code.
            float p1 = rng.RandfRange(0f, Mathf.Tau), p2 = rng.RandfRange(0f, Mathf.Tau);
            float k1 = rng.RandfRange(1.3f, 1.9f);
            float k2 = rng.RandfRange(3.2f, 4.6f);
            // Centerline point at path fraction f.
            Vector3 EC(float f) => at + dir * (f * len) + side * (Mathf.Sin(p1 + k1 * f * Mathf.Tau) * amp + Mathf.Sin(p2 + k2 * f * Mathf.Tau) * amp * 0.35f);
            Ribbon(st, EC, len, rng.RandfRange(1.9f, 2.5f));
            // Fork: one side fin with its own centerline.
            float forkAt = rng.RandfRange(0.35f, 0.65f);
            Vector3 start = EC(forkAt);
            // The branch turns 0.45 to 0.75 rad to a random side.
            Vector3 bdir = dir.Rotated(Vector3.Up, rng.RandfRange(0.45f, 0.75f) * (rng.Randf() < 0.5f ? -1 : 1));
            Vector3 bside = new(bdir.Z, 0f, -bdir.X);
            float blen = len * rng.RandfRange(0.25f, 0.38f);
            float bp = rng.RandfRange(0f, Mathf.Tau);
            // Ribbon's path fn takes 0..1 of (start, len); rebroadcast the fin path into that shape.
            Vector3 EB(float f) => start + bside * (Mathf.Sin(bp + 2.4f * f * Mathf.Tau) * amp * 0.3f) + bdir * f * blen;
            // The fork shares the SurfaceTool, so the crack and its fork stay one mesh and one
            // draw.
            Ribbon(st, EB, blen, 1.2f);
            holder.AddChild(new MeshInstance3D
            {
                Name = "LavYarigi",
                Mesh = st.Commit(),
                MaterialOverride = _lavaCrackMat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }
        // The light reach follows crack length up to 14 m. A 10 m crack lights 8 m, and the cap
        // applies from 17.5 m.
        holder.AddChild(new OmniLight3D { LightColor = Ember, LightEnergy = 1.6f, OmniRange = Mathf.Min(14f, len * 0.8f), Position = at + new Vector3(0f, 0.8f, 0f) });
    }

    /// <summary>A strip along a centerline: every edge vertex hugs the zone's terrain (OnGround)
    /// with a small constant clearance, so the crack follows the rolling ground instead of
    /// floating over dips and clipping into peaks.
    /// UV.x = accumulated length, UV.y = across (the shader's u).</summary>
    private static void Ribbon(SurfaceTool st, System.Func<float, Vector3> path, float len, float width)
    {
        // Vertices are about 0.5 m apart with a floor of 8 steps. A 3 m crack gets 8 steps and a
        // 20 m crack gets 40.
        int steps = Mathf.Max(8, Mathf.CeilToInt(len / 0.5f));
        const float clearance = 0.04f;  // sits just above the ground

        Vector3? prevA = null, prevB = null;
        float prevLen = 0f;
        for (int i = 0; i <= steps; i++)
        {
            float t = (float)i / steps;
            Vector3 center = path(t);
            // Tangent by central difference; width tapers to the tips (sin) and breathes along it.
            Vector3 tangent = path(Mathf.Min(1f, t + 0.01f)) - path(Mathf.Max(0f, t - 0.01f));
            tangent.Y = 0f;
            Vector3 side = new(tangent.Z, 0f, -tangent.X);
            // Normalizing keeps the strip width independent of how fast the path moves.
            side = side.Normalized();
            // The clamp keeps the tips from collapsing to zero: sin(0.02π)^0.6 is about 0.19, so
            // the ends stay near 19% of full width. The second factor varies width between 0.8 and
            // 1.0 of that.
            float w = width * Mathf.Pow(Mathf.Sin(Mathf.Pi * Mathf.Clamp(t, 0.02f, 0.98f)), 0.6f)
                      * (0.8f + 0.2f * Mathf.Sin(t * 23f));
            // Terrain-hug each edge point, lifted by the clearance.
            Vector3 pa = OnGround(center - side * w * 0.5f) + new Vector3(0f, clearance, 0f);
            Vector3 pb = OnGround(center + side * w * 0.5f) + new Vector3(0f, clearance, 0f);
            // u is arc length (a world scale), not path fraction: side fins are short
            // and need characters at scene size to stay legible.
            float u = t * len;
            // Two triangles (six vertices) per step, Up normals for every vertex.
            // First iteration has no previous quad, so there is nothing to close.
            if (prevA is Vector3 a && prevB is Vector3 b)
                foreach (var (pos, uv) in new[] { (a, new Vector2(prevLen, 0f)), (pa, new Vector2(u, 0f)), (b, new Vector2(prevLen, 1f)),
                                            (b, new Vector2(prevLen, 1f)), (pa, new Vector2(u, 0f)), (pb, new Vector2(u, 1f)) })
                {
                    st.SetNormal(Vector3.Up);
                    st.SetUV(uv);
                    st.AddVertex(pos);
                }
            // The previous edge and its u must be stored after the quad is emitted, or each quad
            // would join a point to itself.
            prevLen = u;
            prevB = pb;
            prevA = pa;
        }
    }

    /// <summary>Decor props from the zone layout.</summary>
    private static void BuildDecor(Node3D root, RandomNumberGenerator rng)
    {
        Node3D susHolder = new() { Name = "Susler" };
        root.AddChild(susHolder);

        StandardMaterial3D horn = new()
        {
            AlbedoColor = new Color("2a0a04"),
            EmissionEnabled = true,
            Emission = Ember,
            EmissionEnergyMultiplier = 3.2f,
            Roughness = 0.6f,
        };
        // Every decor item is dropped onto the terrain height at its x, z.
        Vector3 g(float x, float z) => OnGround(new Vector3(x, 0f, z));
        foreach (DecorDef d in Layout.Decor)
        {
            if (d.Position is not { Count: 2 }) continue;
            Vector3 at = g(d.Position[0], d.Position[1]);
            switch (d.Kind)
            {
                case "lava":
                    // Lava cracks shorter than 4 m are lengthened to 4.
                    LavaCrack(susHolder, rng, at, d.Rotation, Mathf.Max(4f, d.Length), horn);
                    break;
                case "totem":
                    Place(susHolder, Models.Prop(KemikTotemKit, "kemik_totem", d.Scale), at, d.Rotation);
                    break;
                case "bones" or "skull_pile":
                    // Bones use 0.8 of the scale and skull piles use 1.1, from the same three
                    // variants.
                    Place(susHolder, Models.Prop(MagaraKit, $"kemik_yigini_{rng.RandiRange(1, 3)}",
                        d.Scale * (d.Kind == "bones" ? 0.8f : 1.1f)), at, rng.RandfRange(0f, Mathf.Tau));
                    break;
                case "brazier":
                    susHolder.AddChild(Brazier(at));
                    break;
                case "chain":
                    Place(susHolder, Models.Prop(ZincirKit, "zincir", d.Scale),
                        at + new Vector3(0f, 7f * Mathf.Max(1f, d.Scale * 0.9f), 0f), d.Rotation);
                    break;
                case "dead_tree":
                    Node3D deadTree = Models.Prop("res://assets/custom/m25b.glb",
                        "kuru_1", d.Scale * 1.2f);
                    if (deadTree == null) continue;
                    AshWood(deadTree);
                    Place(susHolder, deadTree, at, d.Rotation);
                    break;
                case "column":
                    Place(susHolder, Models.Prop(KaraSutunKit, "kara_sutun", d.Scale), at, d.Rotation);
                    break;
                case "idol":
                    Place(susHolder, Models.Prop(ErlikHeykeliKit, "erlik_heykeli", d.Scale), at, d.Rotation);
                    break;
            }
        }
    }

    /// <summary>Give a dead tree the zone's ashy tree material wherever one exists for its mesh.</summary>
    private static void AshWood(Node node)
    {
        // The search is recursive, so meshes nested anywhere inside the imported model are
        // covered.
        foreach (MeshInstance3D mi in node.FindChildren("*", "MeshInstance3D", true).Cast<MeshInstance3D>())
        {
            if (ZoneTreeTint(mi.Mesh, true) is Material mat)
                mi.MaterialOverride = mat;
        }
    }

    private static void Place(Node3D parent, Node3D node, Vector3 at, float yaw)
    {
        // A null is allowed, so a missing model from Models.Prop is simply skipped.
        if (node == null) return;
        node.Position = at;
        node.Rotation = new Vector3(0f, yaw, 0f);
        parent.AddChild(node);
    }

    /// <summary>Darken a model in place ("frame" props were too shiny, overpowering the ground).</summary>
    private static void Darken(Node node, Color tint)
    {
        // Duplicate shared materials before tinting; otherwise the original asset or sibling props
        // change too (wall panels in the same instance were inheriting the tint).
        foreach (MeshInstance3D mi in node.FindChildren("*", "MeshInstance3D", true).Cast<MeshInstance3D>())
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                if (mi.Mesh.SurfaceGetMaterial(s) is StandardMaterial3D mat)
                {
                    // The duplicate is set as a per-instance override, so the shared mesh material
                    // stays untouched.
                    StandardMaterial3D unique = (StandardMaterial3D)mat.Duplicate();
                    unique.AlbedoColor = tint;
                    mi.SetSurfaceOverrideMaterial(s, unique);
                }

        // MultiMesh bundles get the same treatment through their first surface's material.
        foreach (MultiMeshInstance3D mmi in node.FindChildren("*", "MultiMeshInstance3D", true).Cast<MultiMeshInstance3D>())
        {
            Mesh msh = mmi.Multimesh?.Mesh;
            // Only surface 0 is read, and it becomes an override for the whole MultiMesh instance.
            if (msh?.SurfaceGetMaterial(0) is not StandardMaterial3D mat) continue;
            StandardMaterial3D unique = (StandardMaterial3D)mat.Duplicate();
            unique.AlbedoColor = tint;
            mmi.MaterialOverride = unique;
        }
    }

    /// <summary>Metal brazier with fire particles and a flickering light (high contrast light source).</summary>
    private static Node3D Brazier(Vector3 at)
    {
        Node3D holder = new() { Position = at, Name = "Mangal" };
        // The bowl, 0.35 m tall and centred at 1.25, spans 1.075 to 1.425 m. That puts it just on
        // the 1.1 m post, with the flames at its rim.
        StandardMaterial3D iron = Mat("1e1a1c", 0.6f);
        holder.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.08f, BottomRadius = 0.16f, Height = 1.1f, RadialSegments = 8 },
            MaterialOverride = iron,
            Position = new Vector3(0f, 0.55f, 0f),
        });
        holder.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.55f, BottomRadius = 0.3f, Height = 0.35f, RadialSegments = 10 },
            MaterialOverride = iron,
            Position = new Vector3(0f, 1.25f, 0f),
        });
        CpuParticles3D flames = Flames();
        flames.Position = new Vector3(0f, 1.4f, 0f);
        // 36 particles per brazier keeps it denser than the default.
        flames.Amount = 36;
        holder.AddChild(flames);
        holder.AddChild(new FlickerLight
        {
            LightColor = new Color("ff8a48"),
            BaseEnergy = 2f,
            OmniRange = 9f,
            Position = new Vector3(0f, 1.9f, 0f),
        });
        return holder;
    }

    /// <summary>Wall torch from mausoleum asset when present; procedural pole fallback otherwise.</summary>
    private static Node3D WallTorch(Vector3 at, float yaw)
    {
        // Torches hang 3.2 m above the ground point they were given.
        Node3D holder = new() { Position = at + new Vector3(0f, 3.2f, 0f), Rotation = new Vector3(0f, yaw, 0f), Name = "Mesale" };
        // Custom torch first; the fantasy-pack torch is the fallback.
        Node3D asset = Models.Prop("res://assets/custom/m27.glb", "mesale", 1.2f)
            ?? Models.Prop("res://assets/props/fantasy_props.glb", "Torch_Metal", 1.2f);
        if (asset != null) holder.AddChild(asset);
        else holder.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.06f, BottomRadius = 0.04f, Height = 0.7f },
            MaterialOverride = Mat("2a2420", 0.9f),
            RotationDegrees = new Vector3(25f, 0f, 0f),
        });
        Node3D fire = FlameFx.Create(0.9f);
        // The flame sits slightly out from the wall, on local +Z, which faces away from the face.
        fire.Position = new Vector3(0f, 0.26f, 0.15f);
        holder.AddChild(fire);
        holder.AddChild(new FlickerLight
        {
            LightColor = new Color("ffb070"),
            BaseEnergy = 1.9f,
            OmniRange = 7.5f,
            Position = new Vector3(0f, 0.8f, 0.6f),
        });
        return holder;
    }

    /// <summary>Ember particles drifting up from the zone interior: the zone atmosphere.</summary>
    private static CpuParticles3D Embers(float size)
    {
        Godot.Gradient fade = new();
        fade.SetColor(0, new Color(1f, 0.45f, 0.2f, 0f));
        fade.AddPoint(0.2f, new Color(1f, 0.4f, 0.2f, 0.9f));
        fade.SetColor(2, new Color(0.6f, 0.15f, 0.5f, 0f));
        // Preprocess equals Lifetime, so the embers are already fully spread on the first frame.
        // That works out to 900 / 9 = 100 spawned per second.
        return new CpuParticles3D
        {
            Name = "Korlar",
            Amount = 900,
            Lifetime = 9,
            Preprocess = 9,
            Mesh = new QuadMesh
            {
                Size = new Vector2(0.08f, 0.08f),
                Material = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                    VertexColorUseAsAlbedo = true,
                },
            },
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(size / 2, 1.2f, size / 2),
            Position = new Vector3(size / 2, 1.2f, size / 2),
            Direction = Vector3.Up,
            Spread = 14f,
            Gravity = new Vector3(0.15f, 0.25f, 0f),
            InitialVelocityMin = 0.1f,
            InitialVelocityMax = 0.5f,
            ColorRamp = fade,
            VisibilityAabb = new Aabb(new Vector3(-size / 2, -2, -size / 2), new Vector3(size, 14, size)),
        };
    }
}
