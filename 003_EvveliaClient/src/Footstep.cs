/*
 * Chooses a footstep surface for any x/z world point and plays matching step and stomp sounds.
 * SurfaceAt first calls Ensure, which rebuilds cached path, camp, stone and wood shapes whenever
 * WorldBuilder.Layout no longer equals the layout they were built for. It then classifies the
 * point by theme rules, slope, noise-jittered path and camp distance, snow, forest and water. Step
 * and Stomp turn that surface into a sound-map key, drop remote sounds beyond a hearing range from
 * the active camera, and play through Audio.I. Survey samples a 32 by 32 grid to report surface
 * shares and the average cost of a call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared.Zone;

namespace Evvelia.Client;

public static class Footstep
{
    public const float HearDistance = 26f;
    public const float StompHearDistance = 48f;
    private const float ForestRadius = 120f;
    private const float SnowLine = 22f;
    private const float SlopeStone = 0.62f;

    /// <summary>
    /// Indexed by the integer value of StepSurface in Key, Stomp and Survey, so its order decides
    /// which name each surface gets.
    /// </summary>
    private static readonly string[] SurfaceKeys = { "grass", "dirt", "stone", "snow", "ash", "wood" };

    /// <summary>
    /// Indexed by the integer value of StepSpecies in Key.
    /// </summary>
    private static readonly string[] SpeciesKeys = { "human", "wolf", "horse", "giant" };

    /// <summary>
    /// Matched case-insensitively as substrings of model names of props in the "props" kit; matches
    /// become wood discs of radius at least 2.
    /// </summary>
    private static readonly string[] WoodModels = { "Bridge", "Dock", "Pier", "Platform", "Plank", "Deck" };

    private static string _theme = "";

    private static Vector2[] _path = { };
    /// <summary>
    /// Discs as (centre, radius) on the x/z plane; camps fade into dirt, and stone discs force
    /// stone in the "erlik" theme.
    /// </summary>
    private static (Vector2 p, float r)[] _camps = { }, _stone = { };

    private static float _pathWidth = 2.6f;

    /// <summary>
    /// Fade radius for both starting camps in the "" and "evvelia" themes.
    /// </summary>
    private static float _campFade = 21f;

    private static readonly Vector2[] SteppePath =
    {
        new(64, 64), new(150, 150), new(362, 362), new(448, 448),
    };
    private static readonly Vector2 ForestCenter = new(256, 256);

    private static Image _noise;

    public static int Triggered { get; set; }
    /// <summary>
    /// Played counts only step sounds that actually played, and LastKey holds the last such key;
    /// Stomps counts every Stomp call, even ones that play nothing.
    /// </summary>
    public static int Played { get; private set; }
    public static int Stomps { get; private set; }
    public static string LastKey { get; private set; } = "-";

    private static (Vector2 p, float r)[] _wood = { };
    /// <summary>
    /// The layout the cached shapes belong to; Ensure rebuilds them only when the current layout
    /// differs from it.
    /// </summary>
    private static ZoneLayout _for;

    public static StepSurface SurfaceAt(float x, float z)
    {
        Ensure();
        var p = new Vector2(x, z);

        // "zindan" yields only wood or stone, and "erlik" yields wood, stone discs, steep stone or
        // ash; every other theme falls through to the general rules.
        switch (_theme)
        {
            case "zindan":
                return Wood(p) ? StepSurface.Wood : StepSurface.Stone;
            case "erlik":
                if (Wood(p)) return StepSurface.Wood;
                foreach (var b in _stone)
                    if (p.DistanceSquaredTo(b.p) < b.r * b.r) return StepSurface.Stone;
                return WorldBuilder.Gradient(x, z) > SlopeStone ? StepSurface.Stone : StepSurface.Ash;
            default:
                break;
        }

        if (Wood(p)) return StepSurface.Wood;

        bool snowy = _theme == "gok";
        // Fine noise in 0..1 that jitters path and camp edges; for example n1 = 0.8 pushes the
        // path distance out by 0.48.
        float n1 = Noise(p / 7f + new Vector2(0.53f, 0.19f));
        var gradient = WorldBuilder.Gradient(x, z);
        if (gradient > SlopeStone) return StepSurface.Stone;
        if (!snowy && p.DistanceTo(WorldBuilder.CaveCenter) < WorldBuilder.CaveWallRadius + 11f)
            return StepSurface.Stone;

        float pathDist = PathDistance(p);
        // With width 2.6 the fade runs from 1.04 to 2.6 and the weight crosses 0.5 at the
        // midpoint, so a jittered distance under 1.82 is dirt.
        if (1f - Smooth(_pathWidth * 0.4f, _pathWidth, pathDist + (n1 - .5f) * 1.6f) > 0.5f)
            return StepSurface.Dirt;

        // Camp edges use a 0.45 threshold and a coarser noise shifting distance by up to ±5; with
        // r = 21 the fade spans 11.55 to 21.
        foreach (var c in _camps)
            if (1f - Smooth(c.r * 0.55f, c.r, p.DistanceTo(c.p) + (Noise(p / 37f + new Vector2(0.31f, 0.77f)) - .5f) * 10f + (n1 - .5f) * 3f) > 0.45f)
                return StepSurface.Dirt;

        if (snowy && Snow(p, n1, gradient, WorldBuilder.HeightAt(x, z)))
            return StepSurface.Snow;
        // Outside snowy themes, a disc of radius 108 around ForestCenter is dirt, checked only
        // after paths and camps.
        if (!snowy && p.DistanceTo(ForestCenter) < 108f) return StepSurface.Dirt;

        // Ground below the water level or within 0.5 above it counts as dirt.
        if (WorldBuilder.Layout.Water is { } wl && WorldBuilder.HeightAt(x, z) < wl + 0.5f)
            return StepSurface.Dirt;
        return StepSurface.Grass;
    }

    public static string Survey()
    {
        float size = WorldBuilder.Size;
        ulong started = Time.GetTicksUsec();
        var counts = new int[SurfaceKeys.Length];
        const int n = 32;
        // Samples cell centres; with size 512 the x values are 8, 24, 40 and so on.
        for (int zi = 0; zi < n; zi++) for (int xi = 0; xi < n; xi++)
            counts[(int)SurfaceAt((xi + .5f) * size / n, (zi + .5f) * size / n)]++;
        // Average microseconds per call, including any Ensure rebuild on the first sample.
        double usPerCall = (Time.GetTicksUsec() - started) / (double)(n * n);
        // Integer percentages may not add up to 100, and surfaces with no samples are left out.
        return string.Join(" ", SurfaceKeys.Select((k, i) => counts[i] > 0 ? $"{k}={counts[i] * 100 / (n * n)}%" : "").Where(t => t.Length > 0)) + $" ({usPerCall:0.0}us/çağrı)";
    }

    private static bool Wood(Vector2 p)
    {
        foreach (var w in _wood)
            if (p.DistanceSquaredTo(w.p) < w.r * w.r) return true;
        return false;
    }

    /// <summary>
    /// Smoothstep: 0 at or below a, 1 at or above b, cubic in between; a must differ from b.
    /// </summary>
    private static float Smooth(float a, float b, float x)
    { float t = Mathf.Clamp((x - a) / (b - a), 0f, 1f); return t * t * (3f - 2f * t); }

    /// <summary>
    /// Shortest distance to the polyline by clamped projection onto each segment; with fewer than
    /// two points it stays float.MaxValue, so no path dirt appears, and the 0.0001 floor avoids
    /// dividing by zero on repeated points.
    /// </summary>
    private static float PathDistance(Vector2 p)
    {
        float best = float.MaxValue;
        for (int k = 0; k + 1 < _path.Length; k++)
        {
            var a = _path[k]; var ab = _path[k + 1] - a;
            float t = Mathf.Clamp((p - a).Dot(ab) / Mathf.Max(ab.LengthSquared(), 0.0001f), 0f, 1f);
            best = Mathf.Min(best, (p - (a + ab * t)).Length());
        }
        return best;
    }

    /// <summary>
    /// Snow when either a noise altitude mix passes the 0.68 to 0.78 band or the jittered height
    /// passes 22 to 31 on gentle ground; quad grows toward z = 0.
    /// </summary>
    private static bool Snow(Vector2 p, float nSmall, float grad, float y)
    {
        float nLow = Noise(p / 160f);
        float n1 = Noise(p / 37f + new Vector2(0.31f, 0.77f));
        float quad = 1f - Mathf.Clamp(p.Y / WorldBuilder.Size, 0f, 1f);
        float altitude = nLow * 0.55f + n1 * 0.6f + quad * quad * 0.26f + (nSmall - .5f) * 0.05f;
        float byAlt = Smooth(0.68f, 0.78f, altitude);
        // One minus the cosine of the slope angle; gradient 1 gives about 0.29, under 0.32 so
        // height snow is kept fully, while gradient 1.5 gives about 0.45 and is partly suppressed.
        float normalY = 1f - 1f / Mathf.Sqrt(1f + grad * grad);
        float byHeight = Smooth(SnowLine, 31f, y + (n1 - .5f) * 10f + (nSmall - .5f) * 2f)
                       * (1f - Smooth(0.32f, 0.55f, normalY));
        return Mathf.Max(byAlt, byHeight) > 0.5f;
    }

    /// <summary>
    /// Bilinear sample of the red channel of the 256 by 256 seamless image, wrapping so uv repeats
    /// every 1.0; before the image exists it returns 0.5.
    /// </summary>
    private static float Noise(Vector2 uv)
    {
        var img = _noise;
        float At(int x, int y) => img.GetPixel(Mathf.PosMod(x, 256), Mathf.PosMod(y, 256)).R;
        if (img == null) return .5f;
        float X = uv.X * 256f - .5f, Y = uv.Y * 256f - .5f;
        int x0 = Mathf.FloorToInt(X), y0 = Mathf.FloorToInt(Y);
        float tx = X - x0, ty = Y - y0;
        return Mathf.Lerp(Mathf.Lerp(At(x0, y0), At(x0 + 1, y0), tx),
                          Mathf.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx), ty);
    }

    private static void Ensure()
    {
        var layout = WorldBuilder.Layout;
        if (layout == _for) return;
        _for = layout;
        _theme = layout.Theme;
        float size = WorldBuilder.Size;
        // Generated once and kept across layout changes.
        _noise ??= new FastNoiseLite { Seed = 11, Frequency = 0.012f, FractalOctaves = 4 }
            .GetSeamlessImage(256, 256);

        // Cleared per layout, so themes other than "gok", "" and "evvelia" get no path or camps.
        _path = [];
        _camps = [];
        _stone = [];
        _pathWidth = 2.6f;
        if (_theme == "gok")
        {
            var safe = layout.SafeAreas.FirstOrDefault();
            // Uses the first safe area's centre, or a fallback near the far z edge, and runs the
            // path along its x toward smaller z.
            var c = safe?.Center is { Count: 2 } v ? new Vector2(v[0], v[1]) : new Vector2(size / 2, size - 30);
            _path = new[] { new Vector2(c.X, size - 6), new Vector2(c.X, 190), new Vector2(c.X, 130), new Vector2(c.X, 76) };
            _camps = new[] { (new Vector2(c.X, c.Y + 2), 15f) };
            _pathWidth = 2.2f;
        }
        else if (_theme is "" or "evvelia")
        {
            _path = SteppePath;
            _camps = new[]
            {
                (new Vector2(WorldBuilder.AkStart.X, WorldBuilder.AkStart.Z), _campFade),
                (new Vector2(WorldBuilder.BozkurtStart.X, WorldBuilder.BozkurtStart.Z), _campFade),
            };
        }

        var rocks = new List<(Vector2, float)>();
        var wood = new List<(Vector2, float)>();
        foreach (var o in layout.Obstacles)
        {
            // Obstacles without a two-value centre are skipped; rocks get at least radius 1 plus a
            // 1.2 margin, stalls a fixed 2.6.
            if (o.Center is not { Count: 2 }) continue;
            var c = new Vector2(o.Center[0], o.Center[1]);
            if (o.Visual is "rock" or "rock_wall" or "column" or "idol" or "totem")
                rocks.Add((c, Mathf.Max(o.Radius, 1) + 1.2f));
            else if (o.Visual is "stall") wood.Add((c, 2.6f));
            else if (o.Visual is "bridge" or "dock" or "platform" or "plank")
                wood.Add((c, Mathf.Max(o.Radius, 2)));
        }
        foreach (var pr in layout.Props)
            if (pr.Kit == "props" && WoodModels.Any(m => pr.Model.Contains(m, StringComparison.OrdinalIgnoreCase)))
                wood.Add((new Vector2(pr.X, pr.Z), Mathf.Max(pr.Radius, 2)));
        (_stone, _wood) = (rocks.ToArray(), wood.ToArray());
    }

    public static string Key(StepSurface s, StepSpecies sp) => "step_" + SurfaceKeys[(int)s] + "_" + SpeciesKeys[(int)sp];

    /// <summary>
    /// Null marks kinds with no step sound, letting callers skip them.
    /// </summary>
    public static StepSpecies? SpeciesOf(ModelKind kind) => kind switch
    {
        ModelKind.Humanoid or ModelKind.Demon => StepSpecies.Human,
        ModelKind.Wolf => StepSpecies.Wolf,
        ModelKind.Giant => StepSpecies.Giant,
        _ => null,
    };

    public static string Step(Vector3 at, StepSpecies species, bool local, float dbOffset = 0, int variant = -1)
    {
        var audio = Audio.I;
        if (audio == null) return null;
        // Local steps are always tried; remote ones only within HearDistance of the camera.
        if (!local && !Near(audio, at, HearDistance)) return null;
        string key = Key(SurfaceAt(at.X, at.Z), species);
        if (SoundMap.Event(key) is not { } ev) return null;
        // Remote steps play 1.5 dB quieter than local ones.
        float db = ev.Vol + dbOffset + (local ? 0f : -1.5f);
        // With variant 0 or more, Sound is split on '|' and one entry chosen modulo the count;
        // "a|b|c" with variant 4 gives "b".
        string pick(string s) { if (variant < 0) return s; var sounds = s.Split('|'); return sounds[variant % sounds.Length]; }
        bool played = local
            ? audio.Play(pick(ev.Sound), db, "SFX", ev.Pitch, 0.07f)
            : audio.PlayAt(at, pick(ev.Sound), db, ev.Pitch, 0.07f);
        if (played) { Played++; LastKey = key; }
        return played ? key : null;
    }

    public static string Stomp(Vector3 at, float strength = 1, bool local = false)
    {
        // Counted before any check, so silent calls are included.
        Stomps++;
        var audio = Audio.I;
        if (audio == null || (!local && !Near(audio, at, StompHearDistance))) return null;
        string key = "stomp_" + SurfaceKeys[(int)SurfaceAt(at.X, at.Z)];
        if (SoundMap.Event(key) is not { } ev) return null;
        // Strength 0 gives −8 dB and pitch ×1.12, strength 1 gives 0 dB and unchanged pitch;
        // stomps always play positionally, even when local.
        float db = ev.Vol + Mathf.Lerp(-8, 0, Mathf.Clamp(strength, 0, 1));
        return audio.PlayAt(at, ev.Sound, db, ev.Pitch * Mathf.Lerp(1.12f, 1, strength), 0.05f) ? key : null;
    }

    private static bool Near(Audio audio, Vector3 at, float range)
    {
        var cam = audio.GetViewport()?.GetCamera3D();
        // With no camera every sound counts as near; squared distances avoid a square root.
        return cam == null || cam.GlobalPosition.DistanceSquaredTo(at) <= range * range;
    }
}
