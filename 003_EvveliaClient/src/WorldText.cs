/*
 * Sizes world-space labels and draws role icons for them. `PixelsPerMeter` works out how many
 * screen pixels one meter covers at a world point from the active camera. `ClampScale` uses that
 * to find the factor that keeps a label's on-screen height within a pixel range given for 1080p.
 * `RoleIcon` builds each role's mark from layered signed-distance shapes from `Layers`, rasterizes
 * it once into a 64×64 texture, and caches it per role.
 */
using Godot;

namespace Evvelia.Client;

/// <summary>
/// World label utilities — `PixelsPerMeter` is the screen pixel density at the label's position (= camera height/perspective), `ClampScale` keeps labels equally readable at 1080p whatever the distance,
/// and `RoleIcon` generates the role marks procedurally from SDFs (no assets).
/// </summary>
public static class WorldText {
    /// <summary>
    /// Returns 0 and leaves `distance` at 0 when the viewport is null or has no camera, so callers
    /// can read 0 as "no scale available". The divisor is the world height the camera shows at that
    /// point; the numerator is the viewport's visible pixel height.
    /// </summary>
    public static float PixelsPerMeter(Viewport vp, Vector3 at, out float distance) {
        distance = 0f;
        Camera3D cam = vp?.GetCamera3D();
        if (cam == null)
            return 0f;
        // Distance is floored at 0.5 m so a point at the camera cannot shrink the perspective
        // divisor to zero.
        distance = Mathf.Max(0.5f, cam.GlobalPosition.DistanceTo(at));
        float halfH = vp.GetVisibleRect().Size.Y;
        if (cam.Projection == Camera3D.ProjectionType.Orthogonal)
            return halfH / Mathf.Max(0.01f, cam.Size); // ortho: size is the vertical height — PPM is constant
        // Perspective example: FOV 75°, 10 m away, 1080 px tall gives 1080 / (2·10·tan 37.5°) =
        // 1080 / 15.35 ≈ 70 px per meter.
        return halfH / (2f * distance * Mathf.Tan(Mathf.DegToRad(cam.Fov) * 0.5f));
    }

    /// <summary>Returns the scale that clamps the wanted world height `worldHeight` so its actual pixels fall between `minPx1080..maxPx1080` (at 1080p).</summary>
    public static float ClampScale(Viewport vp, Vector3 at, float worldHeight, float minPx1080, float maxPx1080, out float distance) {
        float ppm = PixelsPerMeter(vp, at, out distance);
        if (ppm <= 0f || vp == null)
            return 1f;
        // The pixel bounds are scaled by the real height, so a 1440 px window gives k = 1.333 and
        // a 30 px cap becomes 40 px.
        float k = vp.GetVisibleRect().Size.Y / 1080f; // window size correction
        float px = worldHeight * ppm;
        // Returns target pixels over current pixels. Example: 0.5 m at 70 px/m is 35 px; with
        // bounds 20..30 at 1080p it clamps to 30, giving 30 / 35 ≈ 0.86. Inside the range the
        // scale is exactly 1.
        return Mathf.Clamp(px, minPx1080 * k, maxPx1080 * k) / Mathf.Max(0.001f, px);
    }

    public enum Role { None, Merchant, Smith, San, Banker, Post, Quest, Object, Portal, HorseTrader, Party }

    private delegate float Sdf(Vector2 p);

    /// <summary>
    /// One texture per role, filled lazily by `RoleIcon`; nothing removes entries, so each icon is
    /// built at most once per session.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Role, Texture2D> Cache = new();

    /// <summary>Role mark (64×64 stamp on a transparent background). The result is shared for the session.</summary>
    public static Texture2D RoleIcon(Role role) {
        if (role == Role.None)
            return null;
        if (Cache.TryGetValue(role, out Texture2D hit))
            return hit;
        (Sdf Shape, Color Fill)[] layers = Layers(role);
        Texture2D tex = Rasterize(layers);
        Cache[role] = tex;
        return tex;
    }

    // — SDF primitives —
    private static float Circle(Vector2 p, Vector2 c, float r) => p.DistanceTo(c) - r;
    /// <summary>
    /// Rounded box: `half` is first shrunk by `round` and the result is then grown by `round`
    /// again, so corners get radius `round` while the outer extents stay `half`. Negative inside,
    /// positive outside.
    /// </summary>
    private static float Box(Vector2 p, Vector2 c, Vector2 half, float round = 0f) {
        Vector2 d = (p - c).Abs() - half + new Vector2(round, round);
        return new Vector2(Mathf.Max(d.X, 0f), Mathf.Max(d.Y, 0f)).Length() + Mathf.Min(Mathf.Max(d.X, d.Y), 0f) - round;
    }
    private static float Capsule(Vector2 p, Vector2 a, Vector2 b, float r) {
        Vector2 pa = p - a, ba = b - a;
        // `h` is the projection of p onto segment a→b, clamped to the ends, so the distance is
        // taken to the nearest point of the segment.
        float h = Mathf.Clamp(pa.Dot(ba) / ba.Dot(ba), 0f, 1f);
        return (pa - ba * h).Length() - r;
    }
    /// <summary>
    /// The L1 distance scaled by 1/√2 gives the true distance to the diamond's 45° edges, so its
    /// anti-aliased border matches the other shapes.
    /// </summary>
    private static float Diamond(Vector2 p, Vector2 c, float r) => (Mathf.Abs(p.X - c.X) + Mathf.Abs(p.Y - c.Y) - r) * 0.7071f;

    /// <summary>
    /// Coordinates are pixel units in the 64×64 image, with y growing downward. `Max(a, -b)` cuts
    /// shape b out of a, `Min` joins shapes, and `Abs(circle) - w` turns a circle into a ring 2w
    /// wide. Layers are listed back to front.
    /// </summary>
    private static (Sdf Shape, Color Fill)[] Layers(Role role) {
        Color ink = new("f2c45a"), rim = new("b07a3a"), paper = new("f1e3bf"), dark = new("4a2e14");
        Vector2 V(float x, float y) => new(x, y);
        switch (role) {
            case Role.Merchant: // coin — gold, square hole in the middle
                return new[] {
                    (new Sdf(p => Mathf.Max(Circle(p, V(32, 32), 24f), -Box(p, V(32, 32), V(7, 7)))), ink),
                    (new Sdf(p => Mathf.Max(Mathf.Abs(Circle(p, V(32, 32), 18f)) - 1.6f, -Box(p, V(32, 32), V(9, 9)))), rim),
                };
            case Role.HorseTrader: // horseshoe + nail holes — iron grey
                return new[] {
                    (new Sdf(p => Mathf.Max(Mathf.Abs(Circle(p, V(32, 30), 17f)) - 6f, -Box(p, V(32, 54), V(10, 14)))), new Color("c9ced6")),
                    (new Sdf(p => Mathf.Min(Circle(p, V(16, 26), 2f), Mathf.Min(Circle(p, V(48, 26), 2f), Circle(p, V(32, 13), 2f)))), dark),
                };
            case Role.Smith: // anvil — grey
                return new[] { (new Sdf(p => Mathf.Min(Mathf.Min(Box(p, V(34, 22), V(18, 6), 2f), Capsule(p, V(8, 19), V(18, 22), 4f)), Mathf.Min(Box(p, V(34, 34), V(8, 7), 0f), Box(p, V(34, 47), V(17, 5), 2f)))), new Color("b9bec6")) };
            case Role.San: // flagpole + red flag
                return new[] {
                    (new Sdf(p => Capsule(p, V(16, 8), V(16, 58), 3f)), rim),
                    (new Sdf(p => Mathf.Max(Box(p, V(36, 22), V(18, 12), 0f), -Diamond(p, V(54, 22), 8f))), new Color("d24a3a")),
                    (new Sdf(p => Circle(p, V(16, 7), 4f)), ink),
                };
            case Role.Banker: // strongbox
                return new[] {
                    (new Sdf(p => Box(p, V(32, 36), V(23, 16), 3f)), new Color("a8743c")),
                    (new Sdf(p => Box(p, V(32, 26), V(23, 2))), dark),
                    (new Sdf(p => Box(p, V(32, 33), V(4, 5), 1f)), ink),
                };
            case Role.Post: // letter — white envelope + red seal
                return new[] {
                    (new Sdf(p => Box(p, V(32, 34), V(24, 16), 2f)), paper),
                    (new Sdf(p => Mathf.Min(Capsule(p, V(10, 21), V(32, 37), 1.6f), Capsule(p, V(54, 21), V(32, 37), 1.6f))), dark),
                    (new Sdf(p => Circle(p, V(32, 38), 5f)), new Color("c0392b")),
                };
            case Role.Quest: // scroll + writing
                return new[] {
                    (new Sdf(p => Box(p, V(32, 32), V(15, 20), 1f)), paper),
                    (new Sdf(p => Mathf.Min(Capsule(p, V(13, 12), V(51, 12), 5f), Capsule(p, V(13, 52), V(51, 52), 5f))), rim),
                    (new Sdf(p => Mathf.Min(Box(p, V(32, 26), V(9, 1.3f)), Mathf.Min(Box(p, V(30, 32), V(7, 1.3f)), Box(p, V(32, 38), V(9, 1.3f))))), dark),
                };
            case Role.Object: // diamond + cross — gold
                return new[] { (new Sdf(p => Mathf.Min(Diamond(p, V(32, 32), 13f), Mathf.Min(Box(p, V(32, 32), V(2.5f, 24), 2f), Box(p, V(32, 32), V(24, 2.5f), 2f)))), ink) };
            case Role.Portal: // ring + diamond — purple
                return new[] {
                    (new Sdf(p => Mathf.Abs(Circle(p, V(32, 32), 18f)) - 5f), new Color("d9a6ff")),
                    (new Sdf(p => Diamond(p, V(32, 32), 6f)), new Color("f4e2ff")),
                };
            case Role.Party: // rounded square + diamond dot
                return new[] { (new Sdf(p => Mathf.Max(Box(p, V(32, 30), V(18, 20), 5f), -Diamond(p, V(32, 32), 7f))), new Color("6fd6ff")), (new Sdf(p => Diamond(p, V(32, 32), 5f)), dark) };
            // An empty layer list rasterizes to a fully transparent image, because `dOut` stays at
            // `float.MaxValue`.
            default:
                return System.Array.Empty<(Sdf, Color)>();
        }
    }

    private static ImageTexture Rasterize((Sdf Shape, Color Fill)[] layers) {
        const int S = 64;
        Image img = Image.CreateEmpty(S, S, false, Image.Format.Rgba8);
        for (int y = 0; y < S; y++) {
            for (int x = 0; x < S; x++) {
                Vector2 p = new(x + 0.5f, y + 0.5f);
                float dOut = float.MaxValue;
                Color fill = new(0f, 0f, 0f, 0f);
                foreach ((Sdf shape, Color c) in layers) {
                    float d = shape(p);
                    dOut = Mathf.Min(dOut, d);
                    // Coverage rises from 0 at d = +0.5 to 1 at d = −0.5, giving about a one-pixel
                    // anti-aliased edge. Later layers blend over earlier ones by this coverage.
                    float a = Mathf.Clamp(0.5f - d, 0f, 1f);
                    if (a > 0f) {
                        fill = fill.Lerp(c, a) with { A = Mathf.Max(fill.A, a) };
                    }
                }
                // `dOut` is the union of all layers, so subtracting 3.2 gives a silhouette grown
                // by about 3 px; this draws one ink outline around the whole icon instead of
                // around each layer.
                float outline = Mathf.Clamp(0.5f - (dOut - 3.2f), 0f, 1f);
                float outA = Mathf.Clamp(0.5f - dOut, 0f, 1f);
                Color ink = HudStyle.WorldInk;
                // Vertical gradient: row 0 keeps full brightness, and the last row (y = 63) is
                // darkened to 1 − 0.18·63/64 ≈ 0.82.
                float shade = 1f - 0.18f * (y / (float)S);
                Color body = new(fill.R * shade, fill.G * shade, fill.B * shade, 1f);
                // Inside the shapes the body colour is opaque. In the outline band it fades to
                // ink, taking its alpha from the outline scaled by the ink's alpha.
                img.SetPixel(x, y, ink.Lerp(body, outA) with { A = Mathf.Max(outline * ink.A, outA) });
            }
        }
        // Mipmaps are generated before the texture is made, so it carries them when the icon is
        // drawn small.
        img.GenerateMipmaps(false);
        return ImageTexture.CreateFromImage(img);
    }
}
