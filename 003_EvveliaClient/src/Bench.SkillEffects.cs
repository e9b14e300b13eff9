/*
 * Measures rendered frames by reading the viewport back after a frame is drawn, changing what is
 * shown, reading again and comparing the two images pixel by pixel. Separation and Cover both
 * follow this pattern: capture, hide or recolour nodes, wait for a full process-and-draw cycle,
 * capture, then restore. MeasureWeather calls Separation once with rain forced on and once with it
 * off. RecordSkills needs SkillStripDemo to have filled _skillCasters and _skillWolf first; for
 * each skill it calls Cover, which calls KeyMask for each target. Results go to GD.Print lines
 * formatted with the invariant culture and to PNG files under Dir named with Prefix.
 */
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Evvelia.Client;

public partial class Bench
{
    /// <summary>
    /// Partiküller durdurulup karakterli ve karaktersiz iki kare alınır; karakter pikselleri ile
    /// çevresindeki halkanın parlaklık ayrımı ölçülür, gri ve renkli kareler kaydedilir.
    /// </summary>
    private async Task<(float, float, float, float)> Separation(Node3D world, string tag)
    {
        // The particles are frozen so both captures show the same particle state; otherwise moving
        // rain would differ between the frames and be counted as character pixels.
        List<GpuParticles3D> parts = world.FindChildren("*", "GpuParticles3D", true, false).Cast<GpuParticles3D>().ToList();
        foreach (GpuParticles3D p in parts) p.SpeedScale = 0d;
        List<Avatar> avatars = world.GetChildren().OfType<Avatar>().ToList();
        // Waiting for ProcessFrame and then FramePostDraw makes the read image come from a frame
        // drawn after the change, not from one already in flight.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image withChars = GetViewport().GetTexture().GetImage();
        // Only direct children of world are hidden, because GetChildren is not recursive; avatars
        // deeper in the tree stay in both captures.
        foreach (Avatar a in avatars) a.Visible = false;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image withoutChars = GetViewport().GetTexture().GetImage();
        foreach (Avatar a in avatars) a.Visible = true;
        // Speed is set back to 1, not to each emitter's earlier value.
        foreach (GpuParticles3D p in parts) p.SpeedScale = 1d;
        int w = withChars.GetWidth(), h = withChars.GetHeight();
        bool[] charMask = new bool[w * h];
        List<float> charLum = new List<float>();
        List<float> diffs = new List<float>();
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                Color q = withChars.GetPixel(x, y);
                Color r = withoutChars.GetPixel(x, y);
                // A pixel counts as character when the luminance change plus the RGB distance
                // exceeds 0.08. For example, grey 0.50 against 0.45 gives 0.05 + sqrt(3 × 0.0025)
                // ≈ 0.137, so it is marked.
                if (Mathf.Abs(q.Luminance - r.Luminance) + new Vector3(q.R - r.R, q.G - r.G, q.B - r.B).Length() > 0.08f)
                {
                    charMask[y * w + x] = true;
                    charLum.Add(q.Luminance);
                    diffs.Add(Mathf.Abs(q.Luminance - r.Luminance));
                }
            }
        }
        // The ring is every second non-character pixel that has a character pixel within ±24 px on
        // a 6 px grid, which is 9 × 9 probe offsets. Its luminance is read from the frame without
        // characters.
        List<float> ringLum = new List<float>();
        for (int y = 0; y < h; y += 2)
        {
            for (int x = 0; x < w; x += 2)
            {
                if (charMask[y * w + x]) continue;
                bool near = false;
                // The `!near` test in both loop conditions stops probing at the first hit.
                for (int dy = -24; dy <= 24 && !near; dy += 6)
                {
                    for (int dx = -24; dx <= 24 && !near; dx += 6)
                    {
                        int nx = x + dx, ny = y + dy;
                        near = nx >= 0 && ny >= 0 && nx < w && ny < h && charMask[ny * w + nx];
                    }
                }
                if (near) ringLum.Add(withoutChars.GetPixel(x, y).Luminance);
            }
        }
        // Each pixel's luminance is written to all three channels with alpha 1, giving a grey copy
        // of the frame with characters.
        Image grey = (Image)withChars.Duplicate();
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float l = withChars.GetPixel(x, y).Luminance;
                grey.SetPixel(x, y, new Color(l, l, l, 1f));
            }
        }
        grey.SavePng(Path.Combine(Dir, Prefix + "yagmur_karakter_gri_" + tag + ".png"));
        withChars.SavePng(Path.Combine(Dir, Prefix + "yagmur_karakter_" + tag + ".png"));
        // The tuple order is (separation, median change, character median, ring median);
        // MeasureWeather prints them in a different order.
        float charTypical = Median(charLum);
        float ringTypical = Median(ringLum);
        return (Mathf.Abs(charTypical - ringTypical), Median(diffs), charTypical, ringTypical);
    }

    /// <summary>
    /// Hava görünümlerinde gün döngüsünün yağmur, sis, sis yoğunluğu ve güneş değerleri yazdırılır;
    /// yagmur_karakter'de ayrıca karakterlerin çevresinden ayrılması yağmurda ve yağmur kesilince
    /// ölçülür, sonra yağmur geri açılır.
    /// </summary>
    private async Task MeasureWeather(Node3D world, string name, DayNight daynight)
    {
        // This line is printed for every weather view; only "yagmur_karakter" goes on to the
        // separation pair.
        GD.Print(string.Format(Ci, "[bench] hava {0} yagmur={1:F2} sis={2:F2} sis_yogunlugu={3:F4} gunes={4:F2}",
            name, daynight.Rain, daynight.WeatherFog, daynight.Env.FogDensity, daynight.Sun.LightEnergy));
        if (name != "yagmur_karakter") return;
        // Separation saves its frames but does not make the folder.
        DirAccess.MakeDirRecursiveAbsolute(Dir);
        (float, float, float, float) wet = await Separation(world, "yagmur");
        // Vector3.Zero keeps the cave share of the last update, so only the weather changes.
        Hava.ForceRain = 0f;
        daynight.Update(0, Vector3.Zero);
        // A few frames let the rain particles and wet materials follow the clock.
        for (int i = 0; i < 10; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        (float, float, float, float) dry = await Separation(world, "kuru");
        // Rain is forced back to 1 and applied with the same Update call, so the scene leaves this
        // method raining.
        Hava.ForceRain = 1f;
        daynight.Update(0, Vector3.Zero);
        // The arguments map each tuple as Item1 separation, Item3 character, Item4 ring, Item2
        // change, first for the wet run and then for the dry run.
        GD.Print(string.Format(Ci, "[bench] yagmur_karakter ayrım yağmurda {0:F3} (karakter {1:F2}, çevre {2:F2}, değişim {3:F3}), kuru {4:F3} (karakter {5:F2}, çevre {6:F2}, değişim {7:F3})",
            wet.Item1, wet.Item3, wet.Item4, wet.Item2, dry.Item1, dry.Item3, dry.Item4, dry.Item2));
    }

    /// <summary>
    /// Ortamdaki hareketli öğeler sayılır, 10 saniye boyunca saniyede üç küçük kare alınıp şerit
    /// olarak kaydedilir ve kareler arası değişen piksel oranı yazdırılır.
    /// </summary>
    private async Task RecordAmbient(Node3D world, string name)
    {
        CultureInfo ci = CultureInfo.InvariantCulture;
        DirAccess.MakeDirRecursiveAbsolute(Dir);
        Camera3D cam = GetViewport().GetCamera3D();
        // With no 3D camera, emitter and crack distances are measured from the world origin.
        Vector3 at = cam?.GlobalPosition ?? Vector3.Zero;
        List<string> moves = new List<string>();
        Ortam ortam = world.GetChildren().OfType<Ortam>().FirstOrDefault();
        if (ortam != null) moves.AddRange(ortam.ActiveNow());
        // Each named emitter group that has visible members adds its label and count, for example
        // "baca_dumani×3".
        foreach ((string node, string label) in new[] { ("BacaDumani", "baca_dumani"), ("OcakKivilcim", "ocak_kivilcim"), ("IsiTitremesi", "isi_titremesi") })
        {
            int count = CountEmitters(world, at, node);
            if (count > 0) moves.Add($"{label}×{count}");
        }
        if (world.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>().Any(m => IsCrackFlow(m, at))) moves.Add("yarik_akisi");
        // Wind-moved plants are listed from the quality setting alone, without looking at the
        // scene.
        if (GameSettings.Quality > 0) moves.Add("ruzgarli_bitki");
        List<Image> thumbs = new List<Image>();
        ulong t0 = Time.GetTicksMsec();
        // Frame i waits until i × 1000 / 3 ms after start, using integer division: 0, 333, 666 …
        // 9666 ms. That gives 30 frames over about 10 s.
        for (int i = 0; i < 30; i++)
        {
            while (Time.GetTicksMsec() - t0 < (ulong)(i * 1000 / 3))
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            Image shot = GetViewport().GetTexture().GetImage();
            // Shrinking to 192 × 108 and converting to Rgb8 matches the sheet's format, which
            // BlitRect needs, and keeps the pixel comparison cheap.
            shot.Resize(192, 108, Image.Interpolation.Bilinear);
            shot.Convert(Image.Format.Rgb8);
            thumbs.Add(shot);
        }
        // The sheet is 10 columns × 192 = 1920 by 3 rows × 108 = 324, which holds the 30
        // thumbnails. Thumbnail 13 lands at column 3, row 1, which is (576, 108).
        Image sheet = Image.CreateEmpty(1920, 324, false, Image.Format.Rgb8);
        for (int n = 0; n < thumbs.Count; n++)
        {
            sheet.BlitRect(thumbs[n], new Rect2I(0, 0, 192, 108), new Vector2I(n % 10 * 192, n / 10 * 108));
        }
        sheet.SavePng(Path.Combine(Dir, Prefix + name + "_ortam_serit.png"));
        double changed = 0d;
        for (int o = 1; o < thumbs.Count; o++)
        {
            int count = 0;
            for (int y = 0; y < 108; y++)
            {
                for (int x = 0; x < 192; x++)
                {
                    Color s = thumbs[o].GetPixel(x, y);
                    Color t = thumbs[o - 1].GetPixel(x, y);
                    // A pixel counts as changed when the summed channel differences exceed 6/255.
                    if (Mathf.Abs(s.R - t.R) + Mathf.Abs(s.G - t.G) + Mathf.Abs(s.B - t.B) > 6f / 255f) count++;
                }
            }
            changed += count / 20736d;
        }
        GD.Print(string.Format(ci, "[bench] ortam_kayit {0} hareket={1} ({2}); kareler arası değişen piksel %{3:F1}", name, moves.Count, string.Join(", ", moves), changed / (thumbs.Count - 1) * 100d));
    }

    /// <summary>
    /// Sets up the skill strip. Vfx is initialised on the world, then one caster per class is
    /// placed at a fixed spot and turned toward (126.5, 186.5), where the first wolf stands. Only
    /// that first wolf is kept in _skillWolf; the second one is only scenery. This must run before
    /// RecordSkills, which reads _skillCasters by class.
    /// </summary>
    private void SkillStripDemo(Node3D world)
    {
        Vfx.Init(world);
        _skillCasters.Clear();
        foreach ((CharacterClass cls, float x, float z) in new[] { (CharacterClass.Alp, 124.4f, 182.6f), (CharacterClass.Mergen, 122.6f, 181.2f), (CharacterClass.Kam, 129.6f, 181f) })
        {
            Avatar caster = Avatar.CreateLocal(_id++, new CharacterSummary(_id, "Ölçek", Side.AkBoylar, cls, 20, 1, null, null, 0), 0);
            caster.Position = new Vector3(x, 0f, z);
            caster.Rotation = new Vector3(0f, Formulas.YawFromDirection(126.5f - x, 186.5f - z), 0f);
            world.AddChild(caster);
            _skillCasters[cls] = caster;
        }
        _skillWolf = Spawn(world, "Kara Kurt", "kara_kurt", 126.5f, 186.5f, 20, MathF.PI * 0.95f);
        Spawn(world, "Kara Kurt", "kara_kurt", 130.4f, 188.6f, 20, MathF.PI * 1.1f);
    }

    /// <summary>
    /// Her sınıfın ilk yetenekleri sırayla oynatılır; hedefin görünür kalan payı ve efektin ana tonu
    /// ölçülür, küçük karelerden şerit kaydedilir ve sınıflar arası en küçük ton ayrımı yazdırılır.
    /// </summary>
    private async Task RecordSkills(Node3D world)
    {
        // Without a prior SkillStripDemo there is no wolf, and the method returns without
        // recording.
        if (_skillWolf == null) return;
        List<Image> thumbs = new List<Image>();
        Dictionary<CharacterClass, Vector3> tone = new Dictionary<CharacterClass, Vector3>();
        ulong t0 = Time.GetTicksMsec();
        int k = 0;
        foreach ((CharacterClass cls, string[] skills) in FirstFour)
        {
            Avatar caster = _skillCasters[cls];
            // The tint from every skill of a class is summed here, and the class hue is taken from
            // the sum.
            tone[cls] = Vector3.Zero;
            foreach (string skill in skills)
            {
                SkillFx.Entry e = SkillFx.Resolve(skill, caster, false);
                Avatar target = null;
                Vector3? ground = null;
                Avatar under;
                // `under` is the avatar whose remaining visibility is measured. Self-centred
                // effects measure the caster. Ground effects aim at the wolf's position and
                // measure the wolf. Heal and ward target the Alp caster. Everything else targets
                // the wolf.
                switch (e.Fx)
                {
                    case "shield":
                    case "fortress":
                    case "taunt":
                    case "whirl":
                    case "war_cry":
                    case "buff":
                    case "drum":
                    case "leap":
                    case "heal_group":
                        under = caster;
                        break;
                    case "area":
                    case "arrow_rain":
                    case "breath":
                        ground = _skillWolf.GlobalPosition;
                        under = _skillWolf;
                        break;
                    case "heal":
                    case "ward":
                        target = _skillCasters[CharacterClass.Alp];
                        under = target;
                        break;
                    default:
                        target = _skillWolf;
                        under = _skillWolf;
                        break;
                }
                // Skills start 1 s apart, with an extra 2 s after each group of four. k = 4 (the
                // first Mergen skill) starts at 4000 + 2000 = 6000 ms, and k = 11 starts at 11000
                // + 4000 = 15000 ms.
                ulong start = t0 + (ulong)(k * 1000 + k / 4 * 2000);
                while (Time.GetTicksMsec() < start)
                {
                    await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                }
                SkillFx.Play(skill, caster, target, ground, 0f);
                if (SkillFx.IsMelee(e.Fx) && target != null) Hit(caster, target, skill, false);
                bool measured = false;
                // Three thumbnails per skill are taken at 333, 666 and 999 ms after its start, so
                // the 12 skills give 36 thumbnails.
                for (int f = 1; f <= 3; f++)
                {
                    while (Time.GetTicksMsec() < start + (ulong)(f * 333))
                    {
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                        // Measurement happens once, on the first frame at least 200 ms after the
                        // start that falls inside a waiting loop. If every wait has already
                        // passed, the skill prints no line and adds nothing to its class tone.
                        if (measured || Time.GetTicksMsec() < start + 200ul) continue;
                        measured = true;
                        // A ground radius of 0 or less falls back to 3 m for the ellipse in Cover.
                        float radius = e.Radius > 0f ? e.Radius : 3f;
                        (float[] visible, Vector3 tint, float bright, float fill, Image frame) = await Cover(new List<Avatar> { under }, ground, radius);
                        // Per-skill frames are saved only in debug mode and only when the folder
                        // exists or was created.
                        if (DebugValues && DirAccess.MakeDirRecursiveAbsolute(Dir) == Error.Ok)
                        {
                            frame.SavePng(Path.Combine(Dir, Prefix + "yetenek_" + skill + ".png"));
                            LastClean?.SavePng(Path.Combine(Dir, Prefix + "yetenek_" + skill + "_temiz.png"));
                        }
                        tone[cls] += tint;
                        GD.Print(string.Format(Ci, "[bench] yetenek {0,-6} {1,-20} fx={2,-12} hedef görünür %{3:F0} ton {4:F0}° {5}", cls, skill, e.Fx, visible[0] * 100f, Hue(tint),
                            !ground.HasValue ? "" : string.Format(Ci, "merkezde efektin V ≥ 0,90 yaptığı piksel %{0:F2}, iç dolgu +{1:F2}", bright, fill)));
                    }
                    await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                    Image shot = GetViewport().GetTexture().GetImage();
                    shot.Resize(160, 90, Image.Interpolation.Bilinear);
                    shot.Convert(Image.Format.Rgb8);
                    thumbs.Add(shot);
                }
                k++;
            }
        }
        // 12 columns × 160 = 1920 by 3 rows × 90 = 270 holds the 36 thumbnails. Thumbnail 13 sits
        // at column 1, row 1.
        Image sheet = Image.CreateEmpty(1920, 270, false, Image.Format.Rgb8);
        for (int t = 0; t < thumbs.Count; t++)
        {
            sheet.BlitRect(thumbs[t], new Rect2I(0, 0, 160, 90), new Vector2I(t % 12 * 160, t / 12 * 90));
        }
        DirAccess.MakeDirRecursiveAbsolute(Dir);
        sheet.SavePng(Path.Combine(Dir, Prefix + "yetenek_seridi_serit.png"));
        Dictionary<CharacterClass, float> hues = tone.ToDictionary(kv => kv.Key, kv => Hue(kv.Value));
        List<float> gaps = new List<float>();
        List<CharacterClass> classes = hues.Keys.ToList();
        for (int u = 0; u < classes.Count; u++)
        {
            for (int v = u + 1; v < classes.Count; v++)
            {
                // Hue gaps are circular: 350° and 10° give an absolute gap of 340 and a final gap
                // of min(340, 20) = 20.
                float gap = Mathf.Abs(hues[classes[u]] - hues[classes[v]]) % 360f;
                gaps.Add(Mathf.Min(gap, 360f - gap));
            }
        }
        // With three classes there are three pairs, and the smallest gap is printed.
        GD.Print(string.Format(Ci, "[bench] yetenek sınıf ana tonu Alp {0:F0}° Mergen {1:F0}° Kam {2:F0}°, en küçük ayrım {3:F0}° (≥ 40°)", hues[CharacterClass.Alp], hues[CharacterClass.Mergen], hues[CharacterClass.Kam], gaps.Min()));
    }

    /// <summary>
    /// Summed tints can exceed 1, but hue depends only on channel ratios, so (2, 1, 0) gives 30°. A
    /// near-zero sum returns 0° instead of the hue of black.
    /// </summary>
    private static float Hue(Vector3 rgb)
    {
        if (rgb.LengthSquared() < 1e-09f) return 0f;
        return new Color(rgb.X, rgb.Y, rgb.Z, 1f).H * 360f;
    }

    /// <summary>
    /// Efektli kare ile efektler gizlenmiş kare karşılaştırılır: her hedefin görünür kalan payı,
    /// efektin eklediği ortalama renk ve yer hedefliyse merkezdeki parlak piksel oranı ile iç dolgu.
    /// </summary>
    private async Task<(float[] visible, Vector3 tint, float bright, float fill, Image frame)> Cover(IList<Avatar> targets, Vector3? ground, float radius)
    {
        // The effect frame is taken first. Only vfx nodes that are visible now are hidden, so
        // restoring them does not reveal nodes that were already hidden.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image fx = GetViewport().GetTexture().GetImage();
        List<Node3D> hidden = GetTree().GetNodesInGroup("vfx").OfType<Node3D>().Where(n => n.Visible).ToList();
        foreach (Node3D n in hidden) n.Visible = false;
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image clean = GetViewport().GetTexture().GetImage();
        LastClean = clean;
        List<bool[]> masks = new List<bool[]>();
        // The masks are keyed while the effects are still hidden, so effects do not cover the
        // magenta and the mask shows the target's unoccluded pixels.
        foreach (Avatar t in targets) masks.Add(await KeyMask(t));
        foreach (Node3D n in hidden)
        {
            // Effect nodes can be freed during the awaits, so only live nodes are shown again.
            if (GodotObject.IsInstanceValid(n)) n.Visible = true;
        }
        int w = fx.GetWidth(), h = fx.GetHeight();
        // The union of all target masks is used by the ground pass to skip pixels that belong to a
        // target.
        bool[] any = new bool[w * h];
        foreach (bool[] m in masks)
        {
            for (int r = 0; r < m.Length; r++) any[r] |= m[r];
        }
        float[] visible = new float[targets.Count];
        for (int s = 0; s < masks.Count; s++)
        {
            int total = 0, kept = 0;
            for (int v = 0; v < w * h; v++)
            {
                if (!masks[s][v]) continue;
                total++;
                // A target pixel counts as still visible when no channel differs by 0.12 or more
                // between the effect frame and the clean frame. A target with no pixels on screen
                // gets NaN.
                if (Diff(fx.GetPixel(v % w, v / w), clean.GetPixel(v % w, v / w)) < 0.12f) kept++;
            }
            visible[s] = total == 0 ? float.NaN : (float)kept / total;
        }
        Vector3 tint = Vector3.Zero;
        for (int y = 0; y < h; y += 2)
        {
            for (int x = 0; x < w; x += 2)
            {
                Color a = fx.GetPixel(x, y);
                Color c = clean.GetPixel(x, y);
                if (Diff(a, c) < 0.08f) continue;
                tint += new Vector3(Mathf.Max(a.R - c.R, 0f), Mathf.Max(a.G - c.G, 0f), Mathf.Max(a.B - c.B, 0f));
            }
        }
        float bright = float.NaN, fill = float.NaN;
        if (ground.HasValue)
        {
            Vector3 g = ground.Value;
            // A ground point behind the camera leaves bright and fill at NaN.
            if (!_cam.IsPositionBehind(g))
            {
                Vector2 center = _cam.UnprojectPosition(g);
                // rpx is the world radius measured in screen pixels along the camera's right axis.
                float rpx = (_cam.UnprojectPosition(g + _cam.GlobalBasis.X * radius) - center).Length();
                int inner = 0, brightCount = 0, ring = 0;
                float fillSum = 0f;
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        float nx = (x - center.X) / rpx;
                        // The vertical axis is stretched by GroundSquash so that the ground
                        // circle, which is foreshortened on screen, maps to unit distance. The Max
                        // keeps the divisor at least 1.
                        float ny = (y - center.Y) / Mathf.Max(rpx * GroundSquash(g, radius, rpx), 1f);
                        float dist = Mathf.Sqrt(nx * nx + ny * ny);
                        // Only pixels within 0.75 of the radius that are not on a target are used.
                        // Below 0.3 they count toward bright; from 0.35 to 0.75 they feed the ring
                        // fill; the band between is skipped.
                        if (dist > 0.75f || any[y * w + x]) continue;
                        Color a = fx.GetPixel(x, y);
                        if (dist < 0.3f)
                        {
                            inner++;
                            if (Diff(a, clean.GetPixel(x, y)) >= 0.1f && Mathf.Max(a.R, Mathf.Max(a.G, a.B)) >= 0.9f) brightCount++;
                        }
                        else if (dist > 0.35f)
                        {
                            Color c = clean.GetPixel(x, y);
                            // Fill is the rise of the largest channel (the HSV value) over the
                            // clean frame, floored at zero and averaged over the ring.
                            fillSum += Mathf.Max(Mathf.Max(a.R, Mathf.Max(a.G, a.B)) - Mathf.Max(c.R, Mathf.Max(c.G, c.B)), 0f);
                            ring++;
                        }
                    }
                }
                // bright is a percentage of the inner pixels and becomes 0 when none fall inside;
                // fill stays NaN when the ring is empty.
                bright = inner > 0 ? 100f * brightCount / inner : 0f;
                if (ring > 0) fill = fillSum / ring;
            }
        }
        return (visible, tint / Math.Max(1, w * h / 4), bright, fill, fx);
    }

    /// <summary>
    /// Returns how short the radius looks toward the camera compared with sideways. For example, 40
    /// px against 100 px gives 0.4. A camera straight above the point returns 1, and the result is
    /// clamped to 0.1..1.
    /// </summary>
    private float GroundSquash(Vector3 g, float radius, float rpx)
    {
        Vector3 toCam = _cam.GlobalPosition - g;
        toCam.Y = 0f;
        if (toCam.LengthSquared() < 0.0001f) return 1f;
        return Mathf.Clamp((_cam.UnprojectPosition(g + toCam.Normalized() * radius) - _cam.UnprojectPosition(g)).Length() / rpx, 0.1f, 1f);
    }

    /// <summary>Günlükteki sayılar her dilde noktalı yazılır.</summary>
    private static readonly IFormatProvider Ci = CultureInfo.InvariantCulture;

    /// <summary>
    /// Şeritte oynatılan yetenekler: her sınıfın ilk dördü, Alp, Mergen, Kam sırasıyla (RecordSkills
    /// dörtlük gruplarla zamanlar ve üç sınıfı adıyla arar).
    /// </summary>
    private static readonly (CharacterClass Class, string[] Skills)[] FirstFour =
    {
        (CharacterClass.Alp, new[] { "alp_yarma", "alp_kilic_kasirgasi", "alp_bozkurt_hamlesi", "alp_kurt_kani" }),
        (CharacterClass.Mergen, new[] { "mergen_cifte_ok", "mergen_kartal_gozu", "mergen_zehirli_uc", "mergen_ok_yagmuru" }),
        (CharacterClass.Kam, new[] { "kam_ruh_cagirma", "kam_erlik_zinciri", "kam_kara_yel", "kam_ulgen_isigi" }),
    };

    /// <summary>İki rengin en çok ayrılan kanalındaki fark (0..1).</summary>
    private static float Diff(Color a, Color b) =>
        Mathf.Max(Mathf.Abs(a.R - b.R), Mathf.Max(Mathf.Abs(a.G - b.G), Mathf.Abs(a.B - b.B)));

    /// <summary>
    /// Hedefin ekrandaki pikselleri: avatarın görünen örgüleri bir kare düz macenta (_key) basılır,
    /// o kare okunur ve malzemeler geri konur. Önünde başka bir şey duran kısım maskeye girmez.
    /// </summary>
    private async Task<bool[]> KeyMask(Avatar target)
    {
        // The flat magenta material is created on first use and kept in _key for later calls.
        _key ??= new ShaderMaterial { Shader = new Shader { Code =
            "shader_type spatial;\nrender_mode unshaded, fog_disabled, shadows_disabled;\nvoid fragment() { ALBEDO = vec3(1.0, 0.0, 1.0); }\n" } };
        List<MeshInstance3D> meshes = target.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>().Where(m => m.IsVisibleInTree()).ToList();
        // Overrides are saved by index so each mesh gets its own back, including a null override.
        List<Material> saved = meshes.Select(m => m.MaterialOverride).ToList();
        foreach (MeshInstance3D m in meshes) m.MaterialOverride = _key;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image keyed = GetViewport().GetTexture().GetImage();
        // The target may have freed a piece meanwhile; only the ones still alive get their
        // material back.
        for (int i = 0; i < meshes.Count; i++)
        {
            if (GodotObject.IsInstanceValid(meshes[i])) meshes[i].MaterialOverride = saved[i];
        }
        int w = keyed.GetWidth(), h = keyed.GetHeight();
        bool[] mask = new bool[w * h];
        for (int v = 0; v < w * h; v++)
        {
            Color c = keyed.GetPixel(v % w, v / w);
            // A pixel is in the mask when red and blue are above 0.85 and green is below 0.15.
            // Pixels where something else is drawn over the target fail this test.
            mask[v] = c.R > 0.85f && c.B > 0.85f && c.G < 0.15f;
        }
        return mask;
    }

    /// <summary>
    /// Adı `node` olan ve çiziliyor olan yayıcılar: gizliler ve görünürlük menzili kameradan (at)
    /// daha kısa olanlar sayılmaz. Kardeş adları çakışınca Godot adı süslediği için desen geniştir.
    /// </summary>
    private static int CountEmitters(Node3D world, Vector3 at, string node) =>
        world.FindChildren("*" + node + "*", "GeometryInstance3D", true, false).Cast<GeometryInstance3D>()
            .Count(g => g.IsVisibleInTree() && (g.VisibilityRangeEnd <= 0f || g.GlobalPosition.DistanceTo(at) <= g.VisibilityRangeEnd));

    /// <summary>
    /// Akan lav yarığı: gölgelendiricisiyle çizilen (dokusu akan) bir LavYarigi örgüsü, kameradan
    /// (at) 60 m içinde. Gölgelendirici yoksa yarık kutulardan yapılır ve akmaz.
    /// </summary>
    private static bool IsCrackFlow(MeshInstance3D m, Vector3 at) =>
        m.Name.ToString() == "LavYarigi" && m.MaterialOverride is ShaderMaterial && m.IsVisibleInTree()
        && (m.GlobalTransform * m.GetAabb()).GetCenter().DistanceTo(at) < 60f;
}
