/*
 * Turns a fixed table of twelve rune glyphs, each a list of polyline strokes built once when the
 * class loads, into vector lines on a canvas item or cached raster textures. Draw scales the
 * normalized points around a rect's center. MakeControl wraps Draw in a control that reads its
 * rune and color at each redraw. Texture rasterizes a glyph by stamping soft discs along every
 * stroke twice, first a wider dark outline and then the colored stroke, and caches the result.
 * Out-of-range indices draw nothing or yield null.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Rune drawing. Each rune is a set of hand-drawn polylines in normalized
/// coordinates, drawn onto a canvas item or stamped into a texture.
/// </summary>
public static class TamgaDraw
{
    /// <summary>
    /// Entries follow the same order as Shapes, and both hold twelve, so an index valid for one is
    /// valid for the other.
    /// </summary>
    public static readonly string[] Names =
        { "Ay", "Ok", "Çatal", "Göz", "Dağ", "Kayın", "Güneş", "Kapı", "Şimşek", "Boynuz", "Taş", "Kanca" };

    // Normalized rune glyphs (roughly -1..1), as polyline strokes.
    private static readonly Vector2[][][] Shapes = BuildShapes();

    /// <summary>
    /// Returns "?" instead of throwing for a negative or too-large index.
    /// </summary>
    public static string Name(int index) => index >= 0 && index < Names.Length ? Names[index] : "?";

    private static Vector2[][][] BuildShapes()
    {
        Vector2 P(float x, float y) => new(x, y);
        // Produces seg+1 points from angle a0 to a1 in degrees, so 10..170 with 18 segments steps
        // about 8.9 degrees; a 0..360 arc ends on its start point and closes the circle.
        static Vector2[] Arc(float cx, float cy, float r, float a0, float a1, int seg = 18)
        {
            var pts = new Vector2[seg + 1];
            for (int i = 0; i <= seg; i++)
            {
                float a = Mathf.DegToRad(a0 + (a1 - a0) * i / seg);
                pts[i] = new Vector2(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r);
            }
            return pts;
        }
        static Vector2[] L(params Vector2[] p) => p;

        return new[]
        {
            new[] { Arc(0f, -0.25f, 0.7f, 10, 170), Arc(0f, -0.45f, 0.45f, 25, 155), L(P(0, 0.45f), P(0, 0.9f)) }, // Ay
            new[] { L(P(0, 0.9f), P(0, -0.9f)), L(P(-0.45f, -0.45f), P(0, -0.9f), P(0.45f, -0.45f)),
                    L(P(-0.32f, 0.9f), P(0, 0.6f), P(0.32f, 0.9f)) },                                        // Ok
            new[] { L(P(0, 0.9f), P(0, -0.9f)), L(P(-0.6f, -0.9f), P(-0.6f, -0.15f), P(0.6f, -0.15f), P(0.6f, -0.9f)) }, // Çatal
            new[] { Arc(0f, 0f, 0.58f, 0, 360, 28), L(P(0, -0.95f), P(0, 0.95f)) },                          // Göz
            new[] { L(P(-0.9f, 0.7f), P(-0.35f, -0.45f), P(0f, 0.15f), P(0.35f, -0.8f), P(0.9f, 0.7f)),
                    L(P(-0.9f, 0.7f), P(0.9f, 0.7f)) },                                                       // Dağ
            new[] { L(P(-0.7f, -0.85f), P(0, -0.05f), P(0.7f, -0.85f)), L(P(0, -0.05f), P(0, 0.9f)),
                    L(P(-0.38f, 0.5f), P(0.38f, 0.5f)) },                                                     // Kayın
            new[] { Arc(0f, 0f, 0.36f, 0, 360, 24), L(P(0, -0.58f), P(0, -0.95f)), L(P(0, 0.58f), P(0, 0.95f)),
                    L(P(-0.58f, 0f), P(-0.95f, 0f)), L(P(0.58f, 0f), P(0.95f, 0f)) },                         // Güneş
            new[] { L(P(-0.7f, 0.9f), P(-0.7f, -0.75f), P(0.7f, -0.75f), P(0.7f, 0.9f)),
                    L(P(-0.7f, -0.2f), P(0.7f, -0.2f)) },                                                     // Kapı
            new[] { L(P(0.35f, -0.95f), P(-0.4f, 0.02f), P(0.4f, -0.02f), P(-0.35f, 0.95f)) },                // Şimşek
            new[] { Arc(0f, 0.15f, 0.75f, 180, 360, 18), L(P(0, 0.15f), P(0, 0.9f)), L(P(-0.3f, 0.9f), P(0.3f, 0.9f)) }, // Boynuz
            new[] { L(P(0, -0.92f), P(0.7f, 0), P(0, 0.92f), P(-0.7f, 0), P(0, -0.92f)), L(P(-0.7f, 0), P(0.7f, 0f)) }, // Taş
            new[] { L(P(0.55f, -0.6f), P(0.55f, -0.9f), P(-0.3f, -0.9f), P(-0.3f, 0.9f)), L(P(-0.3f, -0.15f), P(0.4f, -0.15f)), L(P(-0.3f, 0.45f), P(0.6f, 0.45f)) }, // Kanca
        };
    }

    public static void Draw(CanvasItem ci, Rect2 rect, int index, Color color, float width = 3f)
    {
        if (index < 0 || index >= Shapes.Length) return;
        // Glyph points reach about ±0.95, so 0.42 keeps a stroke within roughly 0.8 of the shorter
        // side; for a 100x60 rect s is 25.2, and (0,-0.9) lands 22.7 above the center.
        float s = Mathf.Min(rect.Size.X, rect.Size.Y) * 0.42f;
        var c = rect.GetCenter();
        foreach (var poly in Shapes[index])
        {
            var pts = new Vector2[poly.Length];
            for (int i = 0; i < poly.Length; i++) pts[i] = c + poly[i] * s;
            ci.DrawPolyline(pts, color, width, true);
        }
    }

    /// <summary>A control that draws the rune given by <paramref name="index"/>
    /// in the color given by <paramref name="color"/> on every redraw.</summary>
    public static Control MakeControl(Func<int> index, Func<Color> color, float size, float width = 3f)
    {
        var c = new Control { CustomMinimumSize = new Vector2(size, size), MouseFilter = Control.MouseFilterEnum.Ignore };
        // Index and color are read at draw time, so a new value only shows once the control is
        // redrawn.
        c.Draw += () => Draw(c, new Rect2(Vector2.Zero, c.Size), index(), color(), width);
        return c;
    }

    private static readonly Dictionary<(int, uint), ImageTexture> TextureCache = new();

    /// <summary>Rasterized bold stamp of a rune with a dark outline, cached
    /// per rune, color and size.</summary>
    public static ImageTexture? Texture(int index, Color color, int size = 80)
    {
        if (index < 0 || index >= Shapes.Length) return null;
        // Size times the constant is computed as a long and truncated to 32 bits before being
        // XORed with the packed RGBA color.
        var key = (index, color.ToRgba32() ^ (uint)(size * 0x9E3779B1));
        if (TextureCache.TryGetValue(key, out var cached)) return cached;
        var img = Godot.Image.CreateEmpty(size, size, false, Godot.Image.Format.Rgba8);
        // Starting fully transparent lets Stamp treat untouched pixels as alpha 0 when blending.
        img.Fill(new Color(0, 0, 0, 0));
        float half = size * 0.40f;
        var center = new Vector2(size / 2f, size / 2f);
        float radius = size * 0.055f;
        // The outline goes down first so the colored pass composites over it; at size 80, half is
        // 32, the stroke radius is 4.4 and the outline radius is 7.2, leaving a 2.8 px dark rim.
        Stamp(img, index, center, half, radius + size * 0.035f, new Color(0.05f, 0.04f, 0.03f, 0.9f));
        Stamp(img, index, center, half, radius, color);
        var tex = Godot.ImageTexture.CreateFromImage(img);
        // The shown code only ever adds entries to this cache.
        TextureCache[key] = tex;
        return tex;
    }

    private static void Stamp(Godot.Image img, int index, Vector2 center, float half, float radius, Color color)
    {
        int w = img.GetWidth(), h = img.GetHeight();
        foreach (var poly in Shapes[index])
        {
            for (int i = 0; i + 1 < poly.Length; i++)
            {
                var pa = center + poly[i] * half;
                var pb = center + poly[i + 1] * half;
                float length = pa.DistanceTo(pb);
                // Samples about every 0.6 px so neighbouring discs overlap; a 30 px segment gives
                // 50 steps and 51 samples, and the minimum of 1 still stamps both ends of a
                // zero-length segment.
                int steps = Math.Max(1, (int)(length / 0.6f));
                for (int step = 0; step <= steps; step++)
                {
                    var p = pa.Lerp(pb, step / (float)steps);
                    // The box is padded by a pixel and clamped to the image, so strokes near an
                    // edge are clipped rather than indexed outside it.
                    int minX = Math.Max(0, (int)(p.X - radius - 1)), maxX = Math.Min(w - 1, (int)(p.X + radius + 1));
                    int minY = Math.Max(0, (int)(p.Y - radius - 1)), maxY = Math.Min(h - 1, (int)(p.Y + radius + 1));
                    for (int y = minY; y <= maxY; y++)
                        for (int x = minX; x <= maxX; x++)
                        {
                            float d = new Vector2(x + 0.5f, y + 0.5f).DistanceTo(p);
                            if (d > radius + 0.5f) continue;
                            // Coverage falls linearly from 1 at radius-0.5 to 0 at radius+0.5,
                            // giving a one-pixel soft edge, then scales by the color's alpha.
                            float a = Mathf.Clamp(radius + 0.5f - d, 0f, 1f) * color.A;
                            var prev = img.GetPixel(x, y);
                            // Skipping pixels that already hold this color at equal or higher
                            // coverage keeps overlapping samples from building up opacity beyond a
                            // single disc.
                            if (a <= prev.A && prev.R == color.R && prev.G == color.G && prev.B == color.B) continue;
                            float ao = a + prev.A * (1f - a);
                            // Over-compositing divides the alpha-weighted sum by the result alpha:
                            // half-covered white on opaque black gives ao 1 and mid-gray, while
                            // the ao check avoids dividing by zero.
                            var rgb = ao > 0 ? (color * a + prev * prev.A * (1f - a)) / ao : color;
                            img.SetPixel(x, y, new Color(rgb.R, rgb.G, rgb.B, ao));
                        }
                }
            }
        }
    }
}
