using System.Collections.Generic;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// The minimap picture of the current map, baked once per map from its terrain classes: ground,
/// forest, water, road, camp and rock (walls and boulders). Each class has a colour of its own
/// grey value, at least 0.10 apart, so the map still reads in grey (World checks this).
/// </summary>
public static class MapBake
{
    /// <summary>Side of the baked picture in pixels (1 px a metre on the 512 m steppe).</summary>
    public const int SidePx = 512;

    public const byte Ground = 0, Forest = 1, Water = 2, Road = 3, Camp = 4, Rock = 5;

    /// <summary>Colours of classes 1–5; the ground colour comes from the zone theme.</summary>
    private static readonly Color[] ClassColors =
    {
        new("6f7d4a"), new("142c10"), new("246394"), new("b8ac90"), new("f1e8d2"), new("8a8492"),
    };

    private const float RoadWidth = 2.6f;

    public sealed class Baked
    {
        public int MapId { get; init; }
        public Image Image { get; init; } = null!;
        public Texture2D Texture { get; init; } = null!;
        public int Side { get; init; }
        /// <summary>The class of each pixel, row by row.</summary>
        public byte[] Classes { get; init; } = [];
    }

    private static Baked? _last;

    /// <summary>The picture of the map <see cref="WorldBuilder.Use"/> selected, baked on first ask.</summary>
    public static Baked Get()
    {
        if (_last is { } b && b.MapId == WorldBuilder.MapId) return b;
        return _last = Bake();
    }

    /// <summary>The mean grey value (Godot's Color.Luminance) of each class present in the picture.</summary>
    public static Dictionary<byte, float> ClassLuma(Baked baked)
    {
        var sums = new Dictionary<byte, (double Sum, int Count)>();
        for (int i = 0; i < baked.Classes.Length; i++)
        {
            float l = baked.Image.GetPixel(i % baked.Side, i / baked.Side).Luminance;
            sums.TryGetValue(baked.Classes[i], out var s);
            sums[baked.Classes[i]] = (s.Sum + l, s.Count + 1);
        }
        var luma = new Dictionary<byte, float>();
        foreach (var (c, s) in sums) luma[c] = (float)(s.Sum / s.Count);
        return luma;
    }

    private static Baked Bake()
    {
        int side = SidePx;
        float metres = WorldBuilder.Size / side;
        Color ground = WorldBuilder.Layout.Theme switch
        {
            "erlik" => new Color("4a4048"),
            "zindan" => new Color("3c3640"),
            "gok" => new Color("7f8c86"),
            _ => ClassColors[Ground],
        };
        // A faint mottle (±5 %) so large areas are not flat paint.
        var noise = new FastNoiseLite { Seed = 4, Frequency = 0.03f, FractalOctaves = 1 };
        var image = Image.CreateEmpty(side, side, false, Image.Format.Rgb8);
        var classes = new byte[side * side];
        for (int y = 0; y < side; y++)
            for (int x = 0; x < side; x++)
            {
                var p = new Vector2((x + 0.5f) * metres, (y + 0.5f) * metres);
                byte c = ClassAt(p);
                classes[y * side + x] = c;
                Color col = c == Ground ? ground : ClassColors[c];
                float shade = 1f + 0.05f * noise.GetNoise2D(p.X, p.Y);
                image.SetPixel(x, y, new Color(col.R * shade, col.G * shade, col.B * shade));
            }
        return new Baked
        {
            MapId = WorldBuilder.MapId, Image = image, Texture = ImageTexture.CreateFromImage(image),
            Side = side, Classes = classes,
        };
    }

    private static byte ClassAt(Vector2 p)
    {
        var layout = WorldBuilder.Layout;
        foreach (var area in layout.SafeAreas)
            if (area.Center is { Count: 2 } c && p.DistanceTo(new Vector2(c[0], c[1])) < area.Radius) return Camp;
        if (WorldBuilder.Geometry.IsBlocked(p.X, p.Y, 0f)) return Rock;
        if (WorldBuilder.PathDistance(p) < RoadWidth) return Road;
        if (layout.Water is { } level && WorldBuilder.HeightAt(p.X, p.Y) < level) return Water;
        if (WorldBuilder.MapId == 1 && p.DistanceTo(WorldBuilder.ForestCenter) < WorldBuilder.ForestRadius) return Forest;
        return Ground;
    }
}
