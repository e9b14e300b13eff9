/*
 * Builds the plateau scenery from Layout data: obstacles under an "Engeller" node, decor under
 * "Susler", mist planes, and a sky gate, plus a snow-cover mask sampled from terrain noise. The
 * obstacle and decor builders draw from one shared rng in loop order, and a draw skipped because a
 * model is missing shifts every value after it. A model that fails to load is mostly skipped,
 * except the great tree, which is replaced by an empty node.
 */
using Godot;

namespace Evvelia.Client;

public static partial class WorldBuilder
{
    /// <summary>
    /// Bedrock choice runs in three steps: the plain material, then the snowcap shader if both
    /// resources exist, then the stone shader if StoneShader returns one. The stone shader
    /// therefore wins over snowcap whenever both are available.
    /// </summary>
    private static void BuildYaylaObstacles(Node3D root, RandomNumberGenerator rng)
    {
        var engeller = new Node3D { Name = "Engeller" }; root.AddChild(engeller);
        // Bedrock: rocky terrain texture under the snowcap shader, when both resources exist.
        Material bedrock = Mat("6f7378", 0.9f);
        if (ResourceLoader.Exists(SnowcapShader) && ResourceLoader.Exists(RockyTex))
        {
            var snowcap = new ShaderMaterial { Shader = GD.Load<Shader>(SnowcapShader) };
            snowcap.SetShaderParameter("albedo_tex", GD.Load<Texture2D>(RockyTex));
            snowcap.SetShaderParameter("triplanar", true);
            snowcap.SetShaderParameter("tint", new Color(0.78f, 0.80f, 0.85f));
            snowcap.SetShaderParameter("cover", 0.45f);
            snowcap.SetShaderParameter("peak_height", 100f);
            snowcap.SetShaderParameter("desat", 0.30f);
            bedrock = snowcap;
        }
        bool rockyOk = false;   // ridge boxes are subdivided when the stone shader is available
        ShaderMaterial? rockyDry = StoneShader(new Color(0.88f, 0.94f, 1f), 6f, 0.12f, 0.9f,
            new Color(0.70f, 0.74f, 0.80f), 5f, 1.6f, 0.8f, 1f, 0f, 0f);
        if (rockyDry != null) { rockyOk = true; bedrock = rockyDry; }

        // Obstacles whose Visual matches no case add nothing, and malformed coordinates skip only
        // that obstacle.
        foreach (var o in Layout.Obstacles)
        {
            switch (o.Visual)
            {
                case "bay_terek":   // the great tree with a warm light beside it
                {
                    // Scale is Radius over BayTerekBaseRadius, so radius 6 against a base of 4
                    // gives 1.5.
                    if (o.Center is not { Count: 2 }) break;
                    // The zone's landmark node always stands: a blank placeholder when the kit's art is missing.
                    var r = Models.Prop("res://assets/custom/yayla.glb", "bay_terek", o.Radius / BayTerekBaseRadius)
                        ?? new Node3D();
                    r.Name = "BayTerek";
                    r.Position = OnGround(new Vector3(o.Center[0], -0.05f, o.Center[1]));
                    r.Rotation = new Vector3(0f, 0.3f, 0f);
                    engeller.AddChild(Ribbons(r));
                    // The warm light stands 5 m toward +Z from the tree and 2.5 m up. It casts no
                    // shadow.
                    engeller.AddChild(new OmniLight3D { LightColor = new Color("ffd9a0"), LightEnergy = 0.9f,
                        OmniRange = 12f, Position = OnGround(new Vector3(o.Center[0], 2.5f, o.Center[1] + 5f)),
                        ShadowEnabled = false });
                    break;
                }
                case "ovaa":   // stone mound, randomly turned, with ribbons
                {
                    if (o.Center is not { Count: 2 }) break;
                    // Unlike the tree, a missing mound model adds nothing. The rotation draw is
                    // then skipped too, which changes the rng values later obstacles get.
                    var r = Models.Prop("res://assets/custom/yayla.glb", "ovaa", o.Radius / OvaaBaseRadius * 1.05f);
                    if (r == null) break;
                    r.Position = OnGround(new Vector3(o.Center[0], -0.05f, o.Center[1]));
                    r.Rotation = new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f);
                    engeller.AddChild(Ribbons(r));
                    // This behaves like break, since nothing follows the switch inside the loop.
                    continue;
                }
                case "rock_wall":     // straight ridge segment with boulders piled along it
                {
                    if (o.Kind != "segment") break;
                    if (o.From is not { Count: 2 } || o.To is not { Count: 2 }) break;
                    var p1 = new Vector3(o.From[0], 0f, o.From[1]);
                    var p2 = new Vector3(o.To[0], 0f, o.To[1]);
                    float len = p1.DistanceTo(p2);
                    // Atan2(dx, dz) turns the box's length axis (Size.Z = len) onto the p1→p2
                    // direction. For example, p1 (0,0,0) to p2 (10,0,0) gives yaw π/2.
                    float yaw = Mathf.Atan2(p2.X - p1.X, p2.Z - p1.Z);
                    // 6..8 m above the highest ground under the segment
                    float height = 6f + rng.RandfRange(0f, 2f);
                    var (low, high) = GroundRange(p1, p2);
                    var ridge = new MeshInstance3D();
                    // The cells are about 1.2 m: a 20 m ridge gets ceil(16.67) = 17 depth
                    // segments, and thickness 3 gives 2.4 / 1.2 = 2 width segments.
                    if (rockyOk)
                        ridge.Mesh = new BoxMesh { Size = new Vector3(o.Thickness * 0.8f, height + high - low, len),
                            SubdivideWidth = Mathf.CeilToInt(o.Thickness * 0.8f / 1.2f),
                            SubdivideHeight = Mathf.CeilToInt((height + high - low) / 1.2f),
                            SubdivideDepth = Mathf.CeilToInt(len / 1.2f) };
                    else
                        ridge.Mesh = new BoxMesh { Size = new Vector3(o.Thickness * 0.8f, height + high - low, len) };
                    ridge.MaterialOverride = bedrock;
                    // The box spans from low − 0.3 up to high + height − 0.3. With low 2, high 5
                    // and height 7, the size is 10, the centre is at 6.7, and the box runs from
                    // 1.7 to 11.7.
                    ridge.Position = (p1 + p2) / 2f + new Vector3(0f, low + (height + high - low) / 2f - 0.3f, 0f);
                    ridge.Rotation = new Vector3(0f, yaw, 0f);
                    engeller.AddChild(ridge);
                    // Rock stations start at p1 and are spaced 4.5 m apart, so len 20 gives
                    // stations at 0, 4.5, 9, 13.5 and 18. Max(1, len) avoids dividing by zero when
                    // the endpoints coincide, which leaves a single station at p1.
                    for (float s = 0f; s <= len; s += 4.5f)
                    {
                        var base_ = OnGround(p1 + (p2 - p1) * (s / Mathf.Max(1f, len)));
                        // The false pass sets a larger rock at −0.4 beside the base; the true pass
                        // sets a smaller one 55–90 % of the ridge height up. Both are jittered by
                        // up to ±1.2 m in X and Z.
                        foreach (bool mid in new[] { false, true })
                        {
                            var r = Models.Prop("res://assets/custom/m25b.glb", $"kaya_{rng.RandiRange(1, 3)}",
                                mid ? rng.RandfRange(2.4f, 3.6f) : rng.RandfRange(3.2f, 4.6f));
                            // The name and scale draws have already been consumed here, but the
                            // position and rotation draws have not.
                            if (r == null) continue;
                            r.Position = base_ + new Vector3(rng.RandfRange(-1.2f, 1.2f),
                                mid ? rng.RandfRange(height * 0.55f, height * 0.9f) : -0.4f,
                                rng.RandfRange(-1.2f, 1.2f));
                            r.Rotation = new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f);
                            PileRock(r, mid ? 0.5f : 0.4f);
                            engeller.AddChild(r);
                        }
                    }
                    break; }
                case "rock":   // single boulder, sunk deeper on sloped ground
                {
                    if (o.Center is not { Count: 2 }) break;
                    var r = Models.Prop("res://assets/custom/m25b.glb", $"kaya_{rng.RandiRange(1, 3)}", o.Radius * 0.95f);
                    if (r == null) break;
                    // Rocks sink 0.2 m plus Gradient × Radius × 0.4. A gradient of 0.5 with radius
                    // 3 gives y = −0.8 before OnGround.
                    r.Position = OnGround(new Vector3(o.Center[0], -0.2f
                        - Gradient(o.Center[0], o.Center[1]) * o.Radius * 0.4f, o.Center[1]));
                    r.Rotation = new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f);
                    PileRock(r, 0.45f);
                    engeller.AddChild(r);
                    break;
                }
            }
        }
    }

    private static void BuildYaylaDecor(Node3D root, RandomNumberGenerator rng)
    {
        var susler = new Node3D { Name = "Susler" }; root.AddChild(susler);
        // k advances only for snow mounds, so those mounds alternate variants in Layout order,
        // starting with kar_yigini_2.
        int k = 0;
        foreach (var d in Layout.Decor)
        {
            if (d.Position is not { Count: 2 }) continue;
            var p = OnGround(new Vector3(d.Position[0], 0f, d.Position[1]));
            Node3D? m;
            switch (d.Kind)
            {
                case "tug":
                    m = Models.Prop(SancakKit, "tug_ak", d.Scale * 1.1f);
                    // DimTug runs only on a loaded model. Otherwise Place receives null.
                    Place(susler, m == null ? null : DimTug(m), p, d.Rotation);
                    break;
                case "kar_yigini":
                    // Snow mounds take a random rotation and ignore d.Rotation.
                    m = Models.Prop("res://assets/custom/yayla.glb", k++ % 2 == 0 ? "kar_yigini_2" : "kar_yigini", d.Scale * 1.6f, false);
                    // snow mounds sink slightly into the ground
                    Place(susler, m, p + new Vector3(0f, -0.04f, 0f), rng.RandfRange(0f, Mathf.Tau));
                    break;
            }
        }
    }

    // Valley mist: flat planes over the low ground plus a band beyond each map edge.
    private static ShaderMaterial? BuildMist(Node3D root, float size)
    {
        // Without the shader there is no mist node and no material, and the method returns null.
        if (!ResourceLoader.Exists(MistShader)) return null;
        var mist = new ShaderMaterial { Shader = GD.Load<Shader>(MistShader) };
        // The noise has a fixed seed, so the mist pattern never depends on the rng used elsewhere.
        mist.SetShaderParameter("noise_tex", new NoiseTexture2D { Width = 128, Height = 128, Seamless = true,
            Noise = new FastNoiseLite { Seed = 23, Frequency = 0.03f, FractalOctaves = 3 } });
        var sis = new Node3D { Name = "VadiSisi" }; root.AddChild(sis);
        (Vector2 Center, Vector2 Extent)[] banks =
        {
            (new Vector2(50f, 175f), new Vector2(70f, 80f)),
            (new Vector2(206f, 175f), new Vector2(70f, 80f)),
            (new Vector2(128f, 146f), new Vector2(90f, 26f)),
            (new Vector2(128f, 30f), new Vector2(110f, 50f)),
            (new Vector2(56f, 70f), new Vector2(60f, 60f)),
            (new Vector2(200f, 70f), new Vector2(60f, 60f)),
            (new Vector2(size / 2f, -70f), new Vector2(size + 260f, 100f)),
            (new Vector2(size / 2f, size + 70f), new Vector2(size + 260f, 100f)),
            (new Vector2(-70f, size / 2f), new Vector2(100f, size + 60f)),
            (new Vector2(size + 70f, size / 2f), new Vector2(100f, size + 60f)),
        };
        // Ten banks give 20 planes at quality 2 or above and 10 otherwise, all sharing one
        // material.
        float[] layers = GameSettings.Quality >= 2 ? new[] { 0.7f, 1.7f } : new[] { 0.9f };
        // The north and south bands span x from −130 to size + 130 and so cover the corners. The
        // east and west bands span only −30 to size + 30.
        foreach (var (center, extent) in banks)
        {
            foreach (float lift in layers)
            {
                // A bank counts as outside when its centre lies beyond [0, size]. Those banks sit
                // 1.5 m higher; with size 256, only the last four qualify.
                bool outside = center.X < 0f || center.X > size || center.Y < 0f || center.Y > size;
                sis.AddChild(new MeshInstance3D
                {
                    Mesh = new PlaneMesh { Size = extent },
                    MaterialOverride = mist,
                    Position = new Vector3(center.X, lift + HeightAt(center.X, center.Y) + (outside ? 1.5f : 0f), center.Y),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });
            }
        }
        return mist;
    }

    // Sky gate: a light pillar flanked by two banners, with a ribboned stone mound behind.
    private static Node3D SkyGate()
    {
        // The pillar stands at the origin, the banners at x ±3.6 slightly forward, and the mound
        // 3.4 m behind. Each missing model is skipped on its own.
        var gate = new Node3D { Name = "GokKapisi" };
        gate.AddChild(LightPillar(new Color("9fd4ff"), 2f));
        foreach (float x in new[] { -3.6f, 3.6f })
        {
            var tug = Models.Prop(SancakKit, "tug_ak", 1.15f);
            if (tug == null) continue;
            tug.Position = new Vector3(x, 0f, 0.4f);
            NightDim.Apply(tug, 0.75f);
            gate.AddChild(tug);
        }
        var ovaa = Models.Prop("res://assets/custom/yayla.glb", "ovaa", 0.75f);
        if (ovaa != null)
        {
            ovaa.Position = new Vector3(0f, -0.05f, -3.4f);
            gate.AddChild(Ribbons(ovaa));
        }
        return gate;
    }

    // Snow-cover mask sampled from a tiled copy of the terrain noise.
    private sealed class SnowField
    {
        private const int N = 256;
        private readonly float _size;
        /// <summary>
        /// Row-major N×N grid holding the red channel of the noise image.
        /// </summary>
        private readonly float[] _n = new float[N * N];

        public SnowField(float size)
        {
            _size = size;
            // Normalizing keeps the red channel within 0..1. The seamless image is what lets
            // Sample wrap without visible seams.
            Image img = TerrainNoise().GetSeamlessImage(N, N, false, false, 0.1f, true);
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                    _n[y * N + x] = img.GetPixel(x, y).R;
        }

        /// <summary>
        /// Bilinear lookup with wrap-around. The −0.5 offset centres the lookup on texels. For
        /// example, uv (0.5, 0) gives fx 127.5 and fy −0.5, so y0 = −1 wraps to row 255, with tx =
        /// ty = 0.5.
        /// </summary>
        private float Sample(Vector2 uv)
        {
            float At(int x, int y) => _n[Mathf.PosMod(y, N) * N + Mathf.PosMod(x, N)];

            float fx = uv.X * N - 0.5f;
            float fy = uv.Y * N - 0.5f;
            int x0 = Mathf.FloorToInt(fx);
            int y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            return Mathf.Lerp(Mathf.Lerp(At(x0, y0), At(x0 + 1, y0), tx),
                Mathf.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx), ty);
        }

        public float Mask(Vector2 p, float margin)
        {
            // Three octaves repeat every 160, 37 and 7 world units. The offsets keep them from
            // lining up at the origin.
            float broad = Sample(p / 160f);
            float mid = Sample(p / 37f + new Vector2(0.31f, 0.77f));
            float fine = Sample(p / 7f + new Vector2(0.53f, 0.19f));
            // The north term is 1 at p.Y = 0 and falls to 0 at p.Y ≥ size. Squared and weighted,
            // it adds at most 0.26, while the fine octave moves v by only ±0.025.
            float north = 1f - Mathf.Clamp(p.Y / _size, 0f, 1f);
            float v = broad * 0.55f + mid * 0.6f + north * north * 0.26f + (fine - 0.5f) * 0.05f;
            // A larger margin lowers both edges and widens the snow. With margin 0, v = 0.73 maps
            // to 0.5.
            return Mathf.SmoothStep(0.68f - margin, 0.78f - margin, v);
        }
    }
}
