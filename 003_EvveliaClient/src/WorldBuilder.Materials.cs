using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared.Zone;

namespace Evvelia.Client;

/// <summary>
/// Sky, sun and clock; the ground surfaces; and the shared materials the builders dress the zone
/// with. Every shader here is an art file: without it the code keeps to standard materials or
/// returns null for the caller's fallback.
/// </summary>
public static partial class WorldBuilder
{
    private const string TerrainShader = "res://shaders/terrain.gdshader";
    private const string CarpetShader = "res://shaders/grass_carpet.gdshader";
    private const string StoneShaderPath = "res://shaders/stone.gdshader";
    private const string PillarShader = "res://shaders/light_pillar.gdshader";
    private const string SkyShader = "res://shaders/sky.gdshader";

    private static ShaderMaterial? _lavaCrackMat;
    private static ShaderMaterial? _pileStone;
    private static Material? _korMat, _tamgaMat, _puddleMat;
    private static ImageTexture? _heightTex;
    private static ZoneTerrain? _heightFor;
    // Tinted copies, one per source material (and amount), shared by every user of that source.
    private static readonly Dictionary<(ulong, int), ShaderMaterial> SnowRocks = new();
    private static readonly Dictionary<ulong, ShaderMaterial> RibbonMats = new();
    private static readonly Dictionary<ulong, StandardMaterial3D> FeltMats = new();
    private static readonly Dictionary<(ulong, int), Material> AshRocks = new();
    private static readonly Dictionary<(ulong, bool), Material> TreeTints = new();

    /// <summary>
    /// Sky, sun and the zone clock. <paramref name="night"/>: the zone follows the day and night;
    /// without it the light stays fixed (the underworld and the dungeon). The plateau ("gok")
    /// gets its own mountain light.
    /// </summary>
    private static DayNight BuildEnvironment(Node3D root, bool night)
    {
        string theme = Layout.Theme;
        ShaderMaterial? sky = ResourceLoader.Exists(SkyShader) ? new ShaderMaterial { Shader = GD.Load<Shader>(SkyShader) } : null;
        var env = new Godot.Environment
        {
            BackgroundMode = sky != null ? Godot.Environment.BGMode.Sky : Godot.Environment.BGMode.Color,
            BackgroundColor = theme switch
            {
                "erlik" => new Color("1a1020"),
                "zindan" => new Color("0a080c"),
                _ => new Color("8fa9c4"),
            },
            Sky = sky != null ? new Sky { SkyMaterial = sky } : null,
            AmbientLightSource = sky != null ? Godot.Environment.AmbientSource.Sky : Godot.Environment.AmbientSource.Color,
            AmbientLightColor = theme switch
            {
                "erlik" => new Color(0.5f, 0.38f, 0.62f),
                "zindan" => new Color(0.36f, 0.32f, 0.42f),
                _ => new Color(0.56f, 0.68f, 0.9f),
            },
            AmbientLightEnergy = theme == "zindan" ? 0.45f : 0.62f,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
            GlowEnabled = true,
            FogEnabled = true,
            FogLightColor = theme switch
            {
                "erlik" => new Color("3a2436"),
                "zindan" => new Color("120e14"),
                _ => new Color("a8bccf"),
            },
            FogDensity = theme switch { "erlik" => 0.006f, "zindan" => 0.012f, _ => 0.00105f },
            VolumetricFogEnabled = GameSettings.Quality >= 2 && theme != "zindan",
        };
        // DayNight scales the volumetric fog from this base value.
        env.SetMeta("vol_density", theme == "erlik" ? 0.02f : 0.01f);
        root.AddChild(new WorldEnvironment { Name = "Gokyuzu", Environment = env });
        var sun = new DirectionalLight3D
        {
            Name = "Gunes",
            RotationDegrees = new Vector3(-50f, -35f, 0f),
            LightColor = theme switch
            {
                "erlik" => new Color(1f, 0.6f, 0.5f),
                "zindan" => new Color(0.6f, 0.55f, 0.7f),
                _ => new Color(1f, 0.95f, 0.86f),
            },
            LightEnergy = theme switch { "erlik" => 0.7f, "zindan" => 0.12f, _ => 1.6f },
            ShadowEnabled = GameSettings.Shadows > 0,
        };
        root.AddChild(sun);
        var clock = new DayNight
        {
            Name = "GunDongusu", Env = env, Sun = sun, SkyMaterial = sky,
            Plateau = theme == "gok", Fixed = !night,
        };
        root.AddChild(clock);
        return clock;
    }

    /// <summary>The terrain shader, already bound to the zone's heights; null when it is missing.</summary>
    private static ShaderMaterial? TerrainMaterial()
    {
        if (!ResourceLoader.Exists(TerrainShader)) return null;
        var m = new ShaderMaterial { Shader = GD.Load<Shader>(TerrainShader) };
        BindTerrain(m);
        return m;
    }

    /// <summary>Gives a terrain-draped shader (ground, decals, carpet) the zone's size and heights.</summary>
    public static void BindTerrain(ShaderMaterial m)
    {
        m.SetShaderParameter("zone_size", Size);
        m.SetShaderParameter("terrain_flat", Terrain.IsFlat);
        m.SetShaderParameter("terrain_extent", Terrain.Extent);
        m.SetShaderParameter("terrain_height", HeightTexture());
    }

    /// <summary>The terrain samples as a one-channel float texture, made once per terrain.</summary>
    private static ImageTexture HeightTexture()
    {
        if (_heightTex != null && _heightFor == Terrain) return _heightTex;
        var img = Image.CreateEmpty(Terrain.Width, Terrain.Depth, false, Image.Format.Rf);
        for (int j = 0; j < Terrain.Depth; j++)
            for (int i = 0; i < Terrain.Width; i++)
                img.SetPixel(i, j, new Color(Terrain.Sample(i, j), 0f, 0f));
        _heightFor = Terrain;
        return _heightTex = ImageTexture.CreateFromImage(img);
    }

    /// <summary>The ground: one plane over a flat zone, the terrain mesh otherwise (sloped zones
    /// never get the plane). Both overshoot the range so the edge is never visible.</summary>
    private static void AddGroundPlane(Node3D root, float size, Material mat)
    {
        if (!Terrain.IsFlat)
        {
            BuildTerrainMesh(root, mat, ForestRadius);
            return;
        }
        root.AddChild(new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(size + 160f, size + 160f) },
            MaterialOverride = mat,
            Position = new Vector3(size / 2f, 0f, size / 2f),
            Name = "Zemin",
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
    }

    /// <summary>A grid mesh of the terrain heights over the zone and <paramref name="overshoot"/>
    /// metres past each edge (the terrain holds its edge height out there).</summary>
    private static void BuildTerrainMesh(Node3D root, Material mat, float overshoot)
    {
        float step = Mathf.Max(2f, Terrain.Spacing);
        int n = Mathf.CeilToInt((Size + 2f * overshoot) / step);
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int j = 0; j <= n; j++)
            for (int i = 0; i <= n; i++)
            {
                float x = -overshoot + i * step, z = -overshoot + j * step;
                st.SetNormal(GroundNormal(x, z));
                st.SetUV(new Vector2(x, z) / Size);
                st.AddVertex(new Vector3(x, HeightAt(x, z), z));
            }
        for (int j = 0; j < n; j++)
            for (int i = 0; i < n; i++)
            {
                int k = j * (n + 1) + i;
                foreach (int v in new[] { k, k + 1, k + n + 1, k + 1, k + n + 2, k + n + 1 })
                    st.AddIndex(v);
            }
        root.AddChild(new MeshInstance3D
        {
            Name = "Zemin", Mesh = st.Commit(), MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
    }

    /// <summary>The shader grass carpet that follows the camera, bare in the given clearings; it takes
    /// the terrain material's tints and road. Null when the carpet shader is missing.</summary>
    private static GrassCarpet? BuildCarpet(Node3D root, ShaderMaterial terrain, (Vector2, float)[] clearings,
        float size, float density)
    {
        if (!ResourceLoader.Exists(CarpetShader)) return null;
        var m = new ShaderMaterial { Shader = GD.Load<Shader>(CarpetShader) };
        BindTerrain(m);
        foreach (string key in new[] { "grass_tint", "path0", "path1", "path2", "path3", "path_width" })
            m.SetShaderParameter(key, terrain.GetShaderParameter(key));
        var carpet = new GrassCarpet { Name = "CimenHalisi", Material = m, Clearings = clearings, ZoneSize = size, Density = density };
        root.AddChild(carpet);
        return carpet;
    }

    /// <summary>The stone shader for walls, ridges and piles: tint, tiling, grime, roughness, a
    /// strata colour and height, contrast, fine detail and snow/ash/moss cover. Null when missing.</summary>
    private static ShaderMaterial? StoneShader(Color tint, float tileMeters, float grime, float roughness = 0.95f,
        Color? strata = null, float strataMeters = 4f, float contrast = 1f, float detail = 0.5f,
        float snow = 0f, float ash = 0f, float moss = 0f)
    {
        if (!ResourceLoader.Exists(StoneShaderPath)) return null;
        var m = new ShaderMaterial { Shader = GD.Load<Shader>(StoneShaderPath) };
        m.SetShaderParameter("tint", tint);
        m.SetShaderParameter("tile_meters", tileMeters);
        m.SetShaderParameter("grime", grime);
        m.SetShaderParameter("roughness", roughness);
        m.SetShaderParameter("strata_tint", strata ?? tint.Darkened(0.2f));
        m.SetShaderParameter("strata_meters", strataMeters);
        m.SetShaderParameter("contrast", contrast);
        m.SetShaderParameter("detail", detail);
        m.SetShaderParameter("snow", snow);
        m.SetShaderParameter("ash", ash);
        m.SetShaderParameter("moss", moss);
        if (ResourceLoader.Exists(RockyTex))
        {
            m.SetShaderParameter("rock_albedo", GD.Load<Texture2D>(RockyTex));
            m.SetShaderParameter("rock_normal", GD.Load<Texture2D>(RockyNor));
        }
        return m;
    }

    /// <summary>Snow-dusted stone for rock piles on the plateau; null without the stone shader.</summary>
    public static ShaderMaterial? PileStone()
        => _pileStone ??= StoneShader(new Color(0.86f, 0.9f, 0.96f), 3f, 0.1f, 0.9f,
            new Color(0.7f, 0.74f, 0.8f), 4f, 1.4f, 0.8f, 0.6f);

    /// <summary>An ashen copy of a rock's material, <paramref name="amount"/> of the way to soot
    /// grey; null when the source is not a standard material.</summary>
    public static Material AshRock(Material source, float amount)
    {
        if (source is not StandardMaterial3D std) return null;
        var key = (std.GetInstanceId(), (int)(amount * 100));
        if (AshRocks.TryGetValue(key, out var m)) return m;
        var ash = (StandardMaterial3D)std.Duplicate();
        ash.AlbedoColor = std.AlbedoColor.Lerp(new Color(0.3f, 0.28f, 0.3f), amount);
        ash.Roughness = Mathf.Lerp(std.Roughness, 1f, amount);
        return AshRocks[key] = ash;
    }

    /// <summary>Ashes every surface of a model (see <see cref="AshRock"/>).</summary>
    private static void Ashy(Node3D node, float amount)
    {
        foreach (MeshInstance3D mi in node.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                if (AshRock(mi.Mesh.SurfaceGetMaterial(s), amount) is { } m)
                    mi.SetSurfaceOverrideMaterial(s, m);
    }

    /// <summary>A tree's material in the zone's weather: charred grey when <paramref name="dead"/>
    /// (ash zones), rimed pale otherwise (frost). Null when the mesh has no standard material.</summary>
    public static Material ZoneTreeTint(Mesh mesh, bool dead)
    {
        if (mesh?.SurfaceGetMaterial(0) is not StandardMaterial3D std) return null;
        var key = (mesh.GetInstanceId(), dead);
        if (TreeTints.TryGetValue(key, out var m)) return m;
        var tint = (StandardMaterial3D)std.Duplicate();
        tint.AlbedoColor = dead
            ? std.AlbedoColor.Lerp(new Color(0.22f, 0.2f, 0.22f), 0.7f)
            : std.AlbedoColor.Lerp(new Color(0.82f, 0.88f, 0.92f), 0.45f);
        tint.Roughness = 1f;
        return TreeTints[key] = tint;
    }

    /// <summary>The glowing ember stone of a wall niche.</summary>
    private static Material KorMaterial() => _korMat ??= new StandardMaterial3D
    {
        AlbedoColor = new Color("2a0a04"), EmissionEnabled = true, Emission = Ember,
        EmissionEnergyMultiplier = 2.6f, Roughness = 0.7f,
    };

    /// <summary>The tamga relief, lit from within in Erlik's purple.</summary>
    private static Material TamgaMaterial() => _tamgaMat ??= new StandardMaterial3D
    {
        AlbedoColor = new Color("1c1024"), EmissionEnabled = true, Emission = ErlikPurple,
        EmissionEnergyMultiplier = 1.8f, Roughness = 0.6f,
    };

    /// <summary>Dark, glossy standing water on the dungeon floor.</summary>
    private static Material PuddleZindanMaterial() => _puddleMat ??= new StandardMaterial3D
    {
        AlbedoColor = new Color(0.06f, 0.05f, 0.08f, 0.85f),
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        Roughness = 0.05f, Metallic = 0.3f,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
    };

    /// <summary>A flat, ragged puddle about <paramref name="radius"/> across its long side.</summary>
    private static Mesh PuddleMesh(RandomNumberGenerator rng, float radius)
    {
        const int n = 14;
        var rim = new Vector3[n];
        for (int i = 0; i < n; i++)
        {
            float a = Mathf.Tau * i / n;
            float r = radius * rng.RandfRange(0.7f, 1.15f);
            rim[i] = new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r * 0.75f);
        }
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int i = 0; i < n; i++)
            foreach (Vector3 v in new[] { Vector3.Zero, rim[(i + 1) % n], rim[i] })
            {
                st.SetNormal(Vector3.Up);
                st.AddVertex(v);
            }
        return st.Commit();
    }

    /// <summary>Erlik's cold purple light.</summary>
    private static Node3D ErlikLight(Vector3 at, float energy, float range)
        => new OmniLight3D
        {
            Name = "ErlikIsigi", LightColor = ErlikPurple, LightEnergy = energy, OmniRange = range,
            Position = at, ShadowEnabled = false,
        };

    /// <summary>A soft, fading column of light <paramref name="height"/> metres tall; null when
    /// the pillar shader is missing (LightPillar then builds a plain one).</summary>
    private static MeshInstance3D? SoftPillar(Color color, float radius, int height)
    {
        if (!ResourceLoader.Exists(PillarShader)) return null;
        var m = new ShaderMaterial { Shader = GD.Load<Shader>(PillarShader) };
        m.SetShaderParameter("color", color);
        m.SetShaderParameter("height", (float)height);
        return new MeshInstance3D
        {
            Name = "YumusakSutun",
            Mesh = new CylinderMesh { TopRadius = radius * 0.6f, BottomRadius = radius, Height = height,
                RadialSegments = 24, CapTop = false, CapBottom = false },
            MaterialOverride = m, Position = new Vector3(0f, height / 2f, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    /// <summary>One multimesh per kit mesh of the model, holding every transform in the list.</summary>
    private static void AddMulti(Node3D root, string kit, string model, List<Transform3D> list, Material mat, bool shadows)
    {
        foreach (var probe in Models.KitMeshes(kit, model))
        {
            var mm = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = probe.Mesh, InstanceCount = list.Count,
            };
            for (int i = 0; i < list.Count; i++) mm.SetInstanceTransform(i, list[i] * probe.Local);
            root.AddChild(new MultiMeshInstance3D
            {
                Name = model, Multimesh = mm, MaterialOverride = mat,
                CastShadow = shadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }
    }

    /// <summary>A plain great tree for the Bay Terek obstacle when the plateau kit is missing: a
    /// trunk as wide as the obstacle and a broad crown high above it.</summary>
    /// <summary>The noise the plateau's snow and the footstep surfaces are both read from.</summary>
    private static FastNoiseLite TerrainNoise() => new() { Seed = 11, Frequency = 0.012f, FractalOctaves = 4 };
}
