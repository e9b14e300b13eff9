using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Collision;
using Evvelia.Shared.Zone;

namespace Evvelia.Client;

/// <summary>
/// The current map: <see cref="Use"/> selects it (layout, terrain, collision), <see cref="Build"/>
/// puts it into a scene, and the ground queries (HeightAt, GroundAt, Gradient…) answer for it.
/// </summary>
public static partial class WorldBuilder
{
    /// <summary>Camp centres on map 1: Ak Boylar in the north-west, Bozkurt Boyları in the south-east.</summary>
    public static readonly Vector3 AkStart = new(64, 0, 64);
    public static readonly Vector3 BozkurtStart = new(448, 0, 448);

    /// <summary>Tepegöz Mağarası on map 1: inside CaveRadius the weather and light fade out; the
    /// rock wall (the "magara_*" obstacles) stands at CaveWallRadius, open to the north-east.</summary>
    public static readonly Vector2 CaveCenter = new(150, 400);
    public const float CaveRadius = 16f;
    public const float CaveWallRadius = 22f;

    /// <summary>The wood in the middle of map 1 (Footstep counts its floor as dirt).</summary>
    internal static readonly Vector2 ForestCenter = new(256, 256);
    public const float ForestRadius = 120f;

    /// <summary>Model sizes at scale 1, used to scale a model to its obstacle's radius.</summary>
    public const float OvaaBaseRadius = 1.2f;
    public const float BayTerekBaseRadius = 3.3f;
    public const float CustomOtagRadius = 3.6f;
    /// <summary>Reach of the open ground kept round a camp hub (and of the dungeon's entry light).</summary>
    public const float DomeReachExtra = 16f;
    /// <summary>Side of a terrain chunk; the dungeon's halls line up on the middle of the first one.</summary>
    public const float ChunkMeters = 128f;
    /// <summary>Closer than this a 3D sign hides, so it does not cover the fight in front of it.</summary>
    public const float SignNearHide = 14f;

    public static readonly Color Ember = new("ff6a1e");
    public static readonly Color ErlikPurple = new("8a3ab0");

    // Art that the repository does not ship: every user checks ResourceLoader.Exists first, and
    // Models.Prop returns null for a missing kit.
    public const string Nature = "res://assets/nature/nature.glb";
    public const string RockyTex = "res://assets/textures/rocky_terrain_02_diff_1k.jpg";
    public const string RockyNor = "res://assets/textures/rocky_terrain_02_nor_gl_1k.jpg";
    public const string SnowcapShader = "res://shaders/snowcap.gdshader";
    public const string RibbonShader = "res://shaders/ribbon.gdshader";
    public const string MistShader = "res://shaders/mist.gdshader";
    public const string LavaCrackShader = "res://shaders/lava_crack.gdshader";
    public const string KaraSutunKit = "res://assets/custom/m35.glb";
    public const string ErlikHeykeliKit = "res://assets/custom/m42.glb";
    public const string KemikTotemKit = "res://assets/custom/kemik_totem.glb";
    public const string MagaraKit = "res://assets/custom/magara.glb";
    public const string ZincirKit = "res://assets/custom/zincir.glb";
    public const string KemikKapiKit = "res://assets/custom/kemik_kapi.glb";
    public const string SancakKit = "res://assets/custom/sancak.glb";
    public const string YurtKit = "res://assets/custom/yurt.glb";
    public const string BalbalKit = "res://assets/custom/balbal.glb";
    public const string ZindanKit = "res://assets/custom/zindan.glb";

    /// <summary>The map picked by the last <see cref="Use"/>; 0 before.</summary>
    public static int MapId { get; private set; }
    /// <summary>Side of the square map in metres (x and z run 0..Size); 0 before <see cref="Use"/>.</summary>
    public static float Size { get; private set; }
    public static ZoneLayout Layout { get; private set; } = new();
    /// <summary>No map ships a height file, so every map stands on the flat ground.</summary>
    public static ZoneTerrain Terrain { get; private set; } = ZoneTerrain.Flat;
    /// <summary>The collision the server simulates, from the layout's obstacles.</summary>
    public static ZoneGeometry Geometry { get; private set; } = new(new ZoneLayout());
    /// <summary>The zone's main road as a polyline (map 1: camp to camp; map 4: up the valley).</summary>
    public static Vector2[] PathPoints { get; private set; } = [];
    /// <summary>The layout of map 1, where the camps are.</summary>
    public static ZoneLayout Zone1 => LayoutOf(1);

    private static readonly Dictionary<int, ZoneLayout> Layouts = new();
    private static readonly Dictionary<int, ZoneGeometry> Geometries = new();

    private static ZoneLayout LayoutOf(int mapId)
    {
        if (!Layouts.TryGetValue(mapId, out var layout))
            Layouts[mapId] = layout = ZoneLayout.ForMap(mapId);
        return layout;
    }

    /// <summary>Selects the map that later queries and <see cref="Build"/> work on.</summary>
    public static void Use(int mapId)
    {
        MapId = mapId;
        Layout = LayoutOf(mapId);
        // Map 1 is the 512 m steppe; the threshold, the dungeon and the plateau are 256 m.
        Size = mapId == 1 ? 512f : 256f;
        Terrain = ZoneTerrain.Flat;
        if (!Geometries.TryGetValue(mapId, out var geometry))
            Geometries[mapId] = geometry = new ZoneGeometry(Layout);
        Geometry = geometry;
        if (mapId == 1)
            PathPoints = [new(64, 64), new(150, 150), new(362, 362), new(448, 448)];
        else if (Layout.Theme == "gok")
        {
            // The same road BuildYayla draws: from the far edge up the middle of the camp.
            float x = Layout.SafeAreas.FirstOrDefault() is { Center.Count: 2 } hub ? hub.Center[0] : Size / 2f;
            PathPoints = [new(x, Size - 6), new(x, 190), new(x, 130), new(x, 76)];
        }
        else
            PathPoints = [];
    }

    /// <summary>
    /// Builds the current map under <paramref name="root"/>: the world itself in a "Dunya" node
    /// (sky and sun, ground, obstacles, decor, portals, scattered nature) and the zone's
    /// atmosphere as a direct child, where World looks for it. Returns the zone's clock.
    /// </summary>
    public static DayNight Build(Node3D root)
    {
        var world = new Node3D { Name = "Dunya" };
        root.AddChild(world);
        Scatter.Ash = Layout.Theme == "erlik" ? 1f : 0f;
        Scatter.Frost = Layout.Theme == "gok" ? 1f : 0f;
        DayNight clock = Layout.Theme switch
        {
            "gok" => BuildYayla(world),
            "erlik" => BuildErlik(world),
            "zindan" => BuildZindan(world),
            _ => BuildSteppe(world),
        };
        root.AddChild(new Ortam { Theme = Layout.Theme, Clock = clock });
        return clock;
    }

    private static DayNight BuildSteppe(Node3D root)
    {
        float size = Size;
        var env = BuildEnvironment(root, night: true);
        BuildSteppeGround(root, size);
        var rng = new RandomNumberGenerator { Seed = 7 };
        var s = new Scatter();
        ScatterNature(s, rng, size);
        BuildBorder(s, size);
        AddProps(s, rng, 0.2f);
        AddZoneDecor(s, size);
        s.Build(root);
        BuildCamp(root, AkStart, "Ak Yurdu", Side.AkBoylar, new Vector2(8, -6), rng);
        BuildCamp(root, BozkurtStart, "Bozkurt Yurdu", Side.BozkurtBoylari, new Vector2(-8, 6), rng);
        BuildObstacleVisuals(root, rng, 5f);
        BuildDecor(root, rng);
        BuildPortals(root);
        return env;
    }

    private static DayNight BuildErlik(Node3D root)
    {
        float size = Size;
        var env = BuildEnvironment(root, night: false);
        UnderGround(root, size, new Color("4a4048"), 12f, ash: 0.7f, variety: 0.4f);
        var rng = new RandomNumberGenerator { Seed = 66 };
        var s = new Scatter();
        AddProps(s, rng, 0.2f);
        AddZoneDecor(s, size);
        s.Build(root);
        BuildObstacleVisuals(root, rng, 6f);
        BuildDecor(root, rng);
        BuildPortals(root);
        root.AddChild(Embers(size));
        return env;
    }

    private static DayNight BuildZindan(Node3D root)
    {
        float size = Size;
        var env = BuildEnvironment(root, night: false);
        UnderGround(root, size, new Color("3c3640"), 24f, flagstone: true);
        var rng = new RandomNumberGenerator { Seed = 303 };
        BuildObstacleVisuals(root, rng, 6f);
        BuildDungeonDressing(root, rng);
        BuildDecor(root, rng);
        BuildPortals(root);
        return env;
    }

    /// <summary>The steppe floor: the terrain shader with both camps, the cave, the wood and the
    /// road marked on it, and the grass carpet; a plain green plane when the shader is missing.</summary>
    private static void BuildSteppeGround(Node3D root, float size)
    {
        var terrainMat = TerrainMaterial();
        if (terrainMat is null)
        {
            AddGroundPlane(root, size, Mat("6f7d4a"));
            return;
        }
        terrainMat.SetShaderParameter("snow", 0.0f);
        terrainMat.SetShaderParameter("hearth_ash", 1.0f);
        terrainMat.SetShaderParameter("zone_size", size);
        terrainMat.SetShaderParameter("camp_a", new Vector3(AkStart.X, AkStart.Z, 20.5f));
        terrainMat.SetShaderParameter("camp_b", new Vector3(BozkurtStart.X, BozkurtStart.Z, 20.5f));
        terrainMat.SetShaderParameter("cave", new Vector3(CaveCenter.X, CaveCenter.Y, CaveWallRadius));
        terrainMat.SetShaderParameter("forest", new Vector4(ForestCenter.X, ForestCenter.Y, ForestRadius, 0f));
        for (int i = 0; i < PathPoints.Length; i++) terrainMat.SetShaderParameter($"path{i}", PathPoints[i]);
        terrainMat.SetShaderParameter("path_width", 2.6f);
        AddGroundPlane(root, size, terrainMat);
        BuildCarpet(root, terrainMat, new[]
        {
            (new Vector2(AkStart.X, AkStart.Z), 21f), (new Vector2(BozkurtStart.X, BozkurtStart.Z), 21f),
        }, size, 1f);
    }

    // ---------------------------------------------------------------- ground queries

    /// <summary>Terrain height at (x, z).</summary>
    public static float HeightAt(float x, float z) => Terrain.HeightAt(x, z);

    /// <summary>Height of what the feet stand on at (x, z). Nothing walkable is built over the
    /// terrain, so this is the terrain height.</summary>
    public static float GroundAt(float x, float z) => HeightAt(x, z);

    /// <summary>Underside of a roof over (x, z), +∞ under the open sky. No map builds a roof.</summary>
    public static float CeilingAt(float x, float z) => float.PositiveInfinity;

    /// <summary>The point lifted by the terrain height under it: p.Y becomes a height above ground.</summary>
    public static Vector3 OnGround(Vector3 p) => new(p.X, p.Y + HeightAt(p.X, p.Z), p.Z);

    /// <summary>Steepness at (x, z) as rise over run (0 flat, 1 = 45°), by central differences.</summary>
    public static float Gradient(float x, float z)
    {
        var (dx, dz) = Slope(x, z);
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Unit normal of the terrain at (x, z).</summary>
    public static Vector3 GroundNormal(float x, float z)
    {
        var (dx, dz) = Slope(x, z);
        return new Vector3(-dx, 1f, -dz).Normalized();
    }

    private static (float Dx, float Dz) Slope(float x, float z)
    {
        const float e = 1f;
        return ((HeightAt(x + e, z) - HeightAt(x - e, z)) / (2f * e),
                (HeightAt(x, z + e) - HeightAt(x, z - e)) / (2f * e));
    }

    /// <summary>Lowest and highest terrain along the segment a–b, sampled every metre.</summary>
    private static (float low, float high) GroundRange(Vector3 a, Vector3 b)
    {
        int steps = Mathf.Max(1, Mathf.CeilToInt(a.DistanceTo(b)));
        float low = float.MaxValue, high = float.MinValue;
        for (int i = 0; i <= steps; i++)
        {
            Vector3 p = a.Lerp(b, (float)i / steps);
            float h = HeightAt(p.X, p.Z);
            low = Mathf.Min(low, h);
            high = Mathf.Max(high, h);
        }
        return (low, high);
    }

    /// <summary>Where a ray first meets the terrain within <paramref name="maxDistance"/>, or null.
    /// It is marched in half-metre steps and the crossing then bisected.</summary>
    public static Vector3? RaycastGround(Vector3 from, Vector3 dir, float maxDistance)
    {
        const float step = 0.5f;
        dir = dir.Normalized();
        for (float t = step; t <= maxDistance; t += step)
        {
            Vector3 p = from + dir * t;
            if (p.Y > HeightAt(p.X, p.Z)) continue;
            float lo = t - step, hi = t;
            for (int i = 0; i < 12; i++)
            {
                float mid = (lo + hi) / 2f;
                Vector3 q = from + dir * mid;
                if (q.Y > HeightAt(q.X, q.Z)) lo = mid;
                else hi = mid;
            }
            Vector3 hit = from + dir * hi;
            return new Vector3(hit.X, HeightAt(hit.X, hit.Z), hit.Z);
        }
        return null;
    }

    /// <summary>Distance from a point to the zone's road (<see cref="PathPoints"/>); float.MaxValue without one.</summary>
    internal static float PathDistance(Vector2 p) => PathDistance(p, PathPoints);

    /// <summary>Inside a camp or a portal's clearing, where nothing is scattered.</summary>
    private static bool InClearing(Vector2 p)
    {
        foreach (var area in Layout.SafeAreas)
            if (area.Center is { Count: 2 } c && p.DistanceTo(new Vector2(c[0], c[1])) < area.Radius + 1.5f) return true;
        foreach (var portal in Layout.Portals)
            if (portal.Position is { Count: 2 } c && p.DistanceTo(new Vector2(c[0], c[1])) < Mathf.Max(portal.Radius, 3f) + 3f) return true;
        return false;
    }

    /// <summary>Open ground for a bush: off the road, out of the clearings, the cave and the obstacles,
    /// each by <paramref name="margin"/> more.</summary>
    private static bool IsOpenGround(Vector2 at, float margin)
        => !InClearing(at) && PathDistance(at) > 3f + margin
           && (MapId != 1 || at.DistanceTo(CaveCenter) > CaveWallRadius + 4f + margin)
           && !Geometry.IsBlocked(at.X, at.Y, 1f + margin);

    /// <summary>How wet the ground is: 0 dry, up to 1 on the shore within 2 m above the water, −1 in
    /// open water (where nothing grows). Zones without water are dry.</summary>
    private static float Wetness(Vector2 p)
    {
        if (Layout.Water is not { } level) return 0f;
        float above = HeightAt(p.X, p.Y) - level;
        if (above < -0.3f) return -1f;
        return Mathf.Clamp(1f - above / 2f, 0f, 1f);
    }

    /// <summary>A scatter placement at <paramref name="at"/>: random yaw, the given size, sunk by
    /// <paramref name="sink"/> (Scatter adds the ground height).</summary>
    private static Transform3D Place(RandomNumberGenerator rng, Vector2 at, float scale, float sink)
        => new(Basis.FromEuler(new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f)).Scaled(Vector3.One * scale),
            new Vector3(at.X, -sink, at.Y));

    /// <summary>A plant placement: random yaw and a size between min and max; grass and flowers
    /// lean a little each way so a patch does not stand to attention.</summary>
    private static Transform3D PlacePlant(RandomNumberGenerator rng, Vector2 at, string kind, float min, float max)
    {
        float scale = rng.RandfRange(min, max);
        float lean = kind.StartsWith("Grass_") || kind.StartsWith("Flower_") ? 0.12f : 0.04f;
        var basis = Basis.FromEuler(new Vector3(rng.RandfRange(-lean, lean), rng.RandfRange(0f, Mathf.Tau),
            rng.RandfRange(-lean, lean)));
        return new Transform3D(basis.Scaled(Vector3.One * scale), new Vector3(at.X, 0f, at.Y));
    }

    /// <summary>The layout's placed props, each a little bigger or smaller (± jitter) and turned at random.</summary>
    private static void AddProps(Scatter s, RandomNumberGenerator rng, float jitter)
    {
        foreach (PropDef p in Layout.Props)
            s.Add(KitPath(p.Kit), p.Model, Place(rng, new Vector2(p.X, p.Z), 1f + rng.RandfRange(-jitter, jitter), 0f),
                Scatter.Prop);
    }

    /// <summary>A layout kit name ("props", "nature", or a custom kit such as "m25") as its .glb path.</summary>
    private static string KitPath(string kit) => kit switch
    {
        "props" => "res://assets/props/fantasy_props.glb",
        "nature" => Nature,
        _ => $"res://assets/custom/{kit}.glb",
    };

    /// <summary>The zone's trees: the wood in the middle of the steppe, pine stands on the
    /// plateau's slopes, charred trees and ash boulders on the threshold.</summary>
    private static void AddZoneDecor(Scatter s, float size)
    {
        var rng = new RandomNumberGenerator { Seed = 91 };
        switch (Layout.Theme)
        {
            case "zindan":
                return;
            case "gok":
                for (int i = 0; i < 260; i++)
                {
                    var p = new Vector2(rng.RandfRange(8f, size - 8f), rng.RandfRange(8f, size - 8f));
                    // The middle of the valley (the road and the Bay Terek meadow) stays open.
                    if (Mathf.Abs(p.X - size / 2f) < 40f || PathDistance(p) < 10f || InClearing(p)
                        || Geometry.IsBlocked(p.X, p.Y, 2f)) continue;
                    s.Add("res://assets/custom/yayla.glb", $"cam_{rng.RandiRange(1, 3)}",
                        Place(rng, p, rng.RandfRange(0.8f, 1.3f), 0.1f), Scatter.Tree);
                }
                return;
            case "erlik":
                for (int i = 0; i < 160; i++)
                {
                    var p = new Vector2(rng.RandfRange(8f, size - 8f), rng.RandfRange(8f, size - 8f));
                    if (InClearing(p) || Geometry.IsBlocked(p.X, p.Y, 2f)) continue;
                    bool tree = rng.Randf() < 0.5f;
                    s.Add("res://assets/custom/m25b.glb", tree ? $"kuru_{rng.RandiRange(1, 2)}" : $"kaya_{rng.RandiRange(1, 3)}",
                        Place(rng, p, tree ? rng.RandfRange(1.0f, 1.5f) : rng.RandfRange(1.2f, 2.6f), 0.15f),
                        tree ? Scatter.Tree : Scatter.Rock);
                }
                return;
            default:
                string[] trees =
                {
                    "CommonTree_1", "CommonTree_2", "CommonTree_3", "Pine_1", "Pine_2", "Birch_1", "Birch_2",
                };
                for (int i = 0; i < 2600; i++)
                {
                    // Uniform over the disc of the wood; the edge thins to a quarter of the middle.
                    float r = ForestRadius * Mathf.Sqrt(rng.Randf());
                    float a = rng.RandfRange(0f, Mathf.Tau);
                    var p = ForestCenter + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                    if (rng.Randf() > Mathf.Lerp(1f, 0.25f, r / ForestRadius)) continue;
                    if (PathDistance(p) < 5f || InClearing(p) || Geometry.IsBlocked(p.X, p.Y, 1.5f)) continue;
                    string tree = trees[rng.RandiRange(0, trees.Length - 1)];
                    var xf = Place(rng, p, rng.RandfRange(0.9f, 1.5f), 0.1f);
                    // The near model dithers out where the far card fades in.
                    s.Add(Nature, tree, xf, Scatter.TreeNear);
                    s.Add(Nature, tree, xf, Scatter.TreeFar);
                }
                return;
        }
    }
}
