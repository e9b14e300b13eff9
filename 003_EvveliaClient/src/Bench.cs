/*
 * Builds fixed benchmark and look-development scenes inside an existing world node. Extras chooses
 * a scene from the view's map and name, places avatars, monsters, loot, ground rings or a mounted
 * rider, and may return a camera position and look-at point. The camera helpers find named props
 * in the world tree, either the closest flag or the closest torch, and derive a viewpoint from the
 * way the prop faces. The measurement helpers work on terrain, meshes and rendered images: FlatRun
 * scores terrain strips by steepness, BarrelClearance measures how far a world point lies from the
 * horse body mesh, and HorseValueP99 reads the horse's on-screen brightness. Every avatar created
 * directly here advances the shared _id counter.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Ölçüm ve görünüm sahneleri.
/// </summary>
public partial class Bench : Node3D
{
    /// <summary>
    /// Rider driver set by MountSetup; it stays null for every other scene.
    /// </summary>
    private MountDriver? _mount;
    private Camera3D _cam = null!;

    private static ShaderMaterial? _key;

    private Avatar? _skillWolf;

    private Image? LastClean;

    public bool IdleRecording { get; init; }

    public bool AmbientRecording { get; init; }

    /// <summary>binek_yakin görünümü için eğimi en az olan düz şerit.</summary>
    private static Vector3 FlatRun()
    {
        // Fallback start point. The first strip with a finite steepness replaces it, because bg
        // starts at float.MaxValue.
        var best = new Vector3(150, 0, 150);
        var bg = float.MaxValue;
        // Strip starts form a grid: x0 takes 14 values (96 to 200 in steps of 8) and z0 takes 16
        // values (110 to 200 in steps of 6), so 224 strips are scored.
        for (var x0 = 96f; x0 <= 200f; x0 += 8)
        for (var z0 = 110f; z0 <= 200f; z0 += 6)
        {
            var mx = 0f;
            // Each strip runs 34 units along +X and is sampled every 2 units, giving 18 samples. A
            // strip's score is its steepest sample, so one steep spot rules out the whole strip.
            for (var dx = 0f; dx <= 34; dx += 2) mx = Mathf.Max(mx, WorldBuilder.Gradient(x0 + dx, z0));
            // The strict comparison keeps the earlier strip on ties, with x0 as the outer loop and
            // z0 as the inner one.
            if (mx < bg) { bg = mx; best = new Vector3(x0, 0, z0); }
        }
        GD.Print(string.Format(CultureInfo.InvariantCulture, "[bench] binek_yakin şerit ({0:0},{1:0}) en dik eğim {2:0.000}", best.X, best.Z, bg));
        return best;
    }

    /// <summary>Binici avatarı + at + kamera — ortak kurulum.</summary>
    private (Vector3, Vector3)? MountSetup(Node3D world)
    {
        var run = FlatRun();
        var de = Avatar.CreateLocal(_id++, new CharacterSummary(_id, "Binici", Side.AkBoylar, CharacterClass.Alp, 20, 1, null, null), 0);
        de.Position = run;
        world.AddChild(de);
        de.HideBar();
        de.SetMount("boz_at");
        // The driver gets the strip start, Speed 8 and the side camera mode, so the ride runs over
        // the flattest stretch found.
        _mount = new MountDriver { Rider = de, Start = run, Speed = 8f, Cam = MountDriver.CamMode.Side };
        world.AddChild(_mount);
        // The camera is 4 units along the strip, 7 units off toward +Z and 1.6 up. It looks along
        // -Z at the same strip point 1.3 up, framing the rider from the side.
        return (run + new Vector3(4, 1.6f, 7), run + new Vector3(4, 1.3f, 0));
    }

    /// <summary>
    /// Returns the vertex positions of the first visible At_* part whose mesh is an ArrayMesh,
    /// merged across all its surfaces; index 0 of a surface's arrays holds the vertices. Later
    /// parts are ignored, and an empty array is returned when no part qualifies.
    /// </summary>
    private static Vector3[] BarrelVertices(Node3D horse)
    {
        foreach (var m in horse.FindChildren("At_*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
        {
            if (!m.Visible) continue;
            if (m.Mesh is not ArrayMesh am) continue;
            var all = new List<Vector3>();
            for (var s = 0; s < am.GetSurfaceCount(); s++) all.AddRange((Vector3[])am.SurfaceGetArrays(s)[0]);
            return all.ToArray();
        }
        return System.Array.Empty<Vector3>();
    }

    /// <summary>Namlu gövde hizasındaki parça dışındaysa yarıçap farkı; bulunamazsa en yakın tepe noktası uzaklığı.</summary>
    private static float BarrelClearance(Skeleton3D skel, Vector3[] verts, Vector3 world)
    {
        var bi = skel.FindBone("Torso");
        // NaN marks a missing Torso bone, so callers can tell it apart from a real zero clearance.
        if (bi < 0) return float.NaN;
        // Gövdeyi yapılmış (bind) poza al: dünya konumu animasyonu çözülmesin.
        var lp = skel.GlobalTransform.AffineInverse() * world;
        // The inverse of the current Torso pose, followed by its rest transform, moves the point
        // into the bind-pose space where the raw mesh vertices live. Without this step the
        // animated body and the unposed vertices would not line up.
        var p = skel.GetBoneGlobalRest(bi) * skel.GetBoneGlobalPose(bi).AffineInverse() * lp;
        var width = -1f;
        var dist = float.MaxValue;
        foreach (var v in verts)
        {
            // Only vertices within 0.05 of the point's Y and Z, and on the same X side, form the
            // cross-section; their largest |X| is the body's half-width there. Mathf.Sign gives 0
            // at X = 0, so such a point only matches vertices lying exactly on the centre plane.
            if (Mathf.Abs(v.Y - p.Y) < 0.05f && Mathf.Abs(v.Z - p.Z) < 0.05f && Mathf.Sign(v.X) == Mathf.Sign(p.X))
                width = Mathf.Max(width, Mathf.Abs(v.X));
            dist = Mathf.Min(dist, v.DistanceTo(p));
        }
        // A positive result means the point is outside the body: p.X = 0.42 with a half-width of
        // 0.38 gives 0.04. When no slice matches, the nearest-vertex distance is returned instead.
        return width >= 0f ? Mathf.Abs(p.X) - width : dist;
    }

    /// <summary>At gövdesinin ekrandaki 99. yüzdelik değer kanalı.</summary>
    private float HorseValueP99(Image img, Avatar rider, Image? bare = null)
    {
        var horse = rider.HorseNode;
        if (horse == null) return float.NaN;
        var c = GetViewport().GetCamera3D();
        if (c == null) return float.NaN;
        var o = horse.GlobalPosition;
        // The four corners of a box around the horse body in horse-local space (±0.4 wide, 0.5 to
        // 1.7 high, ±1.1 long) are rotated by the horse basis and projected to the screen. Their
        // minimum and maximum bound the pixel rectangle sampled below.
        var pts = new[] { new Vector3(-0.4f, 0.5f, -1.1f), new Vector3(0.4f, 1.7f, 1.1f), new Vector3(-0.4f, 1.7f, 1.1f), new Vector3(0.4f, 0.5f, -1.1f) }
            .Select(p => c.UnprojectPosition(o + horse.GlobalBasis * p)).ToList();
        // The rectangle is clamped to the image. If the horse is off screen the range is empty and
        // the method returns NaN.
        var x0 = (int)Mathf.Max(0, pts.Min(p => p.X));
        var x1 = (int)Mathf.Min(img.GetWidth() - 1, pts.Max(p => p.X));
        var y0 = (int)Mathf.Max(0, pts.Min(p => p.Y));
        var y1 = (int)Mathf.Min(img.GetHeight() - 1, pts.Max(p => p.Y));
        var vals = new List<float>();
        // Every second pixel in each direction is read, about a quarter of the rectangle.
        for (var y = y0; y <= y1; y += 2)
            for (var x = x0; x <= x1; x += 2)
                {
                var px = img.GetPixel(x, y);
                // Atsız karedekiyle eşleşen piksel = at değil (zemin/ağaç): dışarıda bırak.
                if (bare != null)
                {
                    var b = bare.GetPixel(x, y);
                    // With a horseless reference frame, a pixel whose summed RGB difference is
                    // under 0.12 counts as background. Pixels with saturation above 0.22 are
                    // dropped as well, so only weakly coloured horse pixels remain.
                    if (Mathf.Abs(px.R - b.R) + Mathf.Abs(px.G - b.G) + Mathf.Abs(px.B - b.B) < 0.12f || px.S > 0.22f) continue;
                }
                // This is the HSV value: the largest of R, G and B.
                vals.Add(Mathf.Max(px.R, Mathf.Max(px.G, px.B)));
                }
        if (vals.Count == 0) return float.NaN;
        vals.Sort();
        // The index floor(count × 0.99) always stays in range: 250 samples pick element 247, and
        // 50 samples pick element 49, the maximum.
        return vals[(int)(vals.Count * 0.99f)];
    }

    /// <summary>Tuğ görünümü — (64,64) noktasına en yakın tuğa bakış.</summary>
    private (Vector3 From, Vector3 Look)? TugView(Node3D world)
    {
        Node3D? tug = null;
        // Keeps the tug_ak node closest to (64, 0, 64); on equal distance the one found first
        // stays.
        foreach (var t in world.FindChildren("tug_ak", "Node3D", true, false).Cast<Node3D>())
        {
            if (tug != null && t.GlobalPosition.DistanceTo(new Vector3(64f, 0, 64f)) >= tug.GlobalPosition.DistanceTo(new Vector3(64f, 0, 64f)))
                continue;
            tug = t;
        }

        if (tug == null) return null;
        var o = tug.GlobalPosition;
        var b = tug.GlobalTransform.Basis;
        // The flag's local Z axis is taken as its facing.
        var f = b.Z.Normalized();

        // The camera goes 7 units behind the flag along its facing and 2.5 units to the side,
        // since (f.Z, 0, -f.X) is the facing turned a quarter-turn in XZ. For f = (0, 0, 1) this
        // gives o + (2.5, 0, -7).
        var from = o - f * 7 + new Vector3(2.5f * f.Z, 0, -2.5f * f.X);
        GD.Print($"[bench] tug konum=({o.X:0.0},{o.Y:0.0},{o.Z:0.0}) dis=({f.X:0.00},{f.Z:0.00})");
        // Both heights are absolute world Y values, not offsets from the flag's base.
        return (new Vector3(from.X, 1.8f, from.Z), new Vector3(o.X, 3.2f, o.Z));
    }

    /// <summary>Meşale görünümleri (mesale_yakin, mesale_uzak).</summary>
    private (Vector3, Vector3)? TorchView(Node3D world, View v)
    {
        Node3D? tch = null;
        var bt = float.MaxValue;
        // The framed torch is the Mesale node closest to the view's own From position, so the view
        // definition decides which torch is shown.
        foreach (var t in world.FindChildren("Mesale", "Node3D", true, false).Cast<Node3D>())
        {
            var d = t.GlobalPosition.DistanceTo(v.From);
            if (d < bt) { bt = d; tch = t; }
        }

        if (tch == null) return null;
        var o = tch.GlobalPosition;
        var b = tch.GlobalTransform.Basis;
        var f = b.Z.Normalized();
        // mesale_yakin sits 1.7 in front of the torch and 0.2 above it; mesale_uzak sits 13 in
        // front and 0.6 below.
        var dist = v.Name == "mesale_yakin" ? 1.7f : 13f;
        var from = o + f * dist + Vector3.Up * (v.Name == "mesale_yakin" ? 0.2f : -0.6f);
        var look = o + Vector3.Up * 0.5f;
        // Each point's Y is lowered by the ground height at its own XZ.
        var fy = from - Vector3.Up * WorldBuilder.GroundAt(from.X, from.Z);
        var ly = look - Vector3.Up * WorldBuilder.GroundAt(look.X, look.Z);
        GD.Print($"[bench] mesale konum=({o.X:0.0},{o.Y:0.0},{o.Z:0.0}) bakis=({f.X:0.00},{f.Z:0.00})");
        return (fy, ly);
    }

    /// <summary>Yayla/patron görünümü canavarlarla.</summary>
    private void YaylaExtras(Node3D world, View v)
    {
        // yayla_patron places two monsters, the first marked as targeted, plus an Alp avatar
        // beside them. yayla places a Mergen avatar turned 171 degrees next to a targeted wolf.
        if (v is { Name: "yayla_patron" })
        {
            Spawn(world, "Yedi Başlı Yalmavuz", "yalmavuz_han", 128, 24, 25, 0.25f).SetTargeted(true, true);
            Spawn(world, "Çığ Devi", "cig_devi", 112, 34, 24, 0.6f);
            var au = Avatar.CreateLocal(_id++, new CharacterSummary(_id, "Ölçek", Side.AkBoylar, CharacterClass.Alp, 25, 1, null, null), 0);
            world.AddChild(au); au.Position = new Vector3(119, 0, 42); au.Rotation = new Vector3(0, 0.9f * Mathf.Pi, 0);
        }
        else if (v is { Name: "yayla" })
        {
            var ma = Avatar.CreateLocal(_id++, new CharacterSummary(_id, "Ölçek", Side.AkBoylar, CharacterClass.Mergen, 21, 1, null, null), 0);
            world.AddChild(ma); ma.Position = new Vector3(125, 0, 204); ma.Rotation = new Vector3(0, 171f * Mathf.Pi / 180, 0);
            Spawn(world, "Kar Kurdu", "kar_kurdu", 129, 196, 20, 2.6f).SetTargeted(true, true);
        }
    }

    private (Vector3, Vector3)? Extras(Node3D world, View v)
    {
        // The order of checks matters. Map 4 views only get their extras and no camera, torch and
        // flag views work on any map, and every check below this one applies only on map 1.
        if (v.Map == 4) { YaylaExtras(world, v); return null; }
        if (v.Name is "mesale_yakin" or "mesale_uzak") return TorchView(world, v);
        if (v.Name == "tug_gece") return TugView(world);
        if (v.Map != 1) return null;
        if (v.Name is "ganimet_gun" or "ganimet_gece") { LootDemo(world, false); return null; }
        // savas_ganimet first builds the combat scene, then lays its loot in the combat layout.
        if (v.Name is "evvelia_savas" or "savas_yagmur" or "savas_ogle" or "savas_gece" or "savas_ogle_ters" or "savas_yakin" or "savas_ganimet") { CombatDemo(world); if (v.Name == "savas_ganimet") LootDemo(world, true); return null; }
        if (v.Name == "savas_kalabalik") { CrowdDemo(world); return null; }
        if (v.Name == "uyari_yamac") return TelegraphDemo(world);
        if (v.Name == "magara_patron") return BossTelegraphDemo(world);
        if (v.Name == "yetenek_seridi") { SkillStripDemo(world); return null; }
        if (v.Name == "sinif_bekleme")
        {
            // Three class avatars stand 2 units apart at z = 80, all turned toward direction (-1,
            // 0.8).
            var cls = new[] { CharacterClass.Alp, CharacterClass.Mergen, CharacterClass.Kam };
            for (var i = 0; i < 3; i++)
            {
                var de = Avatar.CreateLocal(_id++, new CharacterSummary(_id, "Ölçek", Side.AkBoylar, cls[i], 20, 1, null, null), 0);
                de.Position = new Vector3(69.6f + i * 2f, 0, 80);
                de.Rotation = new Vector3(0, Formulas.YawFromDirection(-1, 0.8f), 0);
                world.AddChild(de);
            }
        }
        else if (v.Name == "npc_bekleme")
        {
            var rows = new (string id, string name, EntityKind kind)[]
            {
                ("demirci_kuyas_usta", "Demirci Kuyaş Usta", EntityKind.Npc),
                ("tuccar_kutlu_bay", "Tüccar Kutlu Bay", EntityKind.Npc),
                ("ak_kam_isil_ana", "Kam Işıl Ana", EntityKind.QuestGiver),
                ("san_agasi_alpagu", "Şan Ağası Alpagu", EntityKind.Npc),
            };
            for (var i = 0; i < rows.Length; i++)
            {
                var fx = 70f + i * 1.6f;
                const float fz = 80f;
                // Each NPC turns to face the point (72.4, 76.4). For the first one at x = 70, the
                // direction is (2.4, -3.6).
                var fyaw = Formulas.YawFromDirection(72.4f - fx, 76.4f - fz);
                // NPCs are built from EntityInfo, with the kind and id string taken from the row,
                // then their bars are hidden and their props stripped.
                var en = Avatar.Create(new EntityInfo(_id++, rows[i].name, Side.AkBoylar, default,
                    10, new Vec3(fx, 0f, fz), fyaw, MoveState.Idle, rows[i].kind, rows[i].id, 100, 100,
                    null, 0), false);
                en.Position = new Vector3(fx, 0f, fz);
                en.Rotation = new Vector3(0, fyaw, 0);
                world.AddChild(en);
                en.HideBar();
                en.StripProps();
            }
        }
        else if (v.Name == "levha_kamp")
        {
            CampPlates(world);
        }
        else if (v.Name == "binek_yakin")
        {
            return MountSetup(world);
        }
        else if (v.Name == "yagmur_karakter")
        {
            var classes = new[] { CharacterClass.Alp, CharacterClass.Mergen, CharacterClass.Kam };
            for (var i = 0; i < 3; i++)
            {
                // The middle hero is pulled 0.8 toward -Z, and every hero's Y is set from the
                // ground height before placement.
                var at = new Vector3(103.6f + i * 2f, 0, 100.2f + (i == 1 ? -0.8f : 0f));
                at.Y = WorldBuilder.GroundAt(at.X, at.Z);
                KarakterDemo.Hero(world, classes[i], Side.AkBoylar, at, 171f * Mathf.Pi / 180, 10, i == 1 ? (byte)1 : (byte)0);
            }
        }
        else if (v.Name == "karakter_kalabalik")
        {
            KarakterDemo.Crowd(world, new Vector3(102.4f, 0, 100), WorldBuilder.GroundAt);
        }
        else if (v.Name == "yakin_yurt")
        {
            var cls = new[] { CharacterClass.Alp, CharacterClass.Mergen, CharacterClass.Kam };
            for (var i = 0; i < 3; i++)
            {
                // The middle avatar belongs to the other side, so both sides stand together.
                var de = Avatar.CreateLocal(_id++, new CharacterSummary(_id, "Ölçek", i == 1 ? Side.BozkurtBoylari : Side.AkBoylar, cls[i], 20, 1, null, null), 0);
                de.Position = new Vector3(73.5f - i * 1.6f, 0, 77.5f + i * 0.9f);
                de.Rotation = new Vector3(0, Mathf.Pi * (1.1f + i * 0.1f), 0);
                world.AddChild(de);
            }
            Spawn(world, "Kara Kurt", "kara_kurt", 75.5f, 74.5f, 3, -2f).SetTargeted(true, true);
        }
        else if (v.Name.StartsWith("evvelia", System.StringComparison.Ordinal))
        {
            var yn = Avatar.CreateLocal(_id++, new CharacterSummary(_id, "Ölçek", Side.AkBoylar, CharacterClass.Alp, 5, 1, null, null), 0);
            yn.Position = new Vector3(126, 0, 180); yn.Rotation = new Vector3(0, 0.8f * Mathf.Pi, 0);
            world.AddChild(yn);
            Spawn(world, "Kara Kurt", "kara_kurt", 129.5f, 184.5f, 3, -2.4f).SetTargeted(true, true);
        }
        else if (v.Name.StartsWith("yurt", System.StringComparison.Ordinal))
        {
            var yn = Avatar.CreateLocal(_id++, new CharacterSummary(_id, "Ölçek", Side.AkBoylar, CharacterClass.Kam, 5, 1, null, null), 0);
            yn.Position = new Vector3(76, 0, 80); yn.Rotation = new Vector3(0, 1.2f * Mathf.Pi, 0);
            world.AddChild(yn);
        }

        // Scenes without their own camera return null.
        return null;
    }

    /// <summary>Tepegöz uyarı halkası — mağarada telegraf sahnesi.</summary>
    private (Vector3, Vector3) BossTelegraphDemo(Node3D world)
    {
        var c = new Vector3(150, 0, 401);
        c.Y = WorldBuilder.HeightAt(c.X, c.Z);
        // The position returned by Spawn is overwritten with c, putting the monster at the terrain
        // height of the ring centre.
        Spawn(world, "Tepegöz", "tepegoz", c.X, c.Z, 20, -1.2f).Position = c;

        var ring = GroundDecal.Telegraph(c, 8f, new Color(1.00f, 0.16f, 0.08f), out var m);
        // A fixed progress value gives every frame the same ring state.
        m.SetShaderParameter("progress", 0.8f);
        world.AddChild(ring);

        var de = Avatar.CreateLocal(_id++, new CharacterSummary(_id, "Ölçek", Side.AkBoylar, CharacterClass.Alp, 20, 1, null, null), 0);
        de.Position = c + new Vector3(6.2f, 0, -2.4f);
        // Y is snapped to the terrain height at the avatar's own XZ, since it stands off the ring
        // centre.
        de.Position = de.Position with { Y = WorldBuilder.HeightAt(de.Position.X, de.Position.Z) };

        de.Rotation = new Vector3(0, 1.35f * Mathf.Pi, 0);
        world.AddChild(de);

        // The camera sits 4.5 units toward +X, 5.5 up and 4 toward -Z from the avatar, aimed just
        // above the ring centre.
        return (new Vector3(de.Position.X + 4.5f, de.Position.Y + 5.5f, de.Position.Z - 4f),
                new Vector3(c.X + 1.5f, c.Y + 1.2f, c.Z + 0.5f));
    }

    /// <summary>Yamaçtaki uyarı halkası — telegraf ve yanında bir binici.</summary>
    private (Vector3, Vector3) TelegraphDemo(Node3D world)
    {
        var from = new Vector2(150, 150);
        var to = new Vector2(330, 420);
        // The ring centre comes from GroundDecal.CurvySpot using the two points and 7, and its Y
        // is used as given.
        var c = GroundDecal.CurvySpot(from, to, 7f);

        var ring = GroundDecal.Telegraph(c, 7f, new Color(1.00f, 0.16f, 0.08f), out var m);

        m.SetShaderParameter("progress", 0.62f);
        world.AddChild(ring);

        // A second, smaller half-transparent blue ring is placed 5.5 toward -X and 7.5 toward +Z
        // from the first, at terrain height.
        var well = c + new Vector3(-5.5f, 0, 7.5f);
        well.Y = WorldBuilder.HeightAt(well.X, well.Z);

        var back = GroundDecal.Telegraph(well, 3.5f, new Color(0.35f, 0.7f, 1f, 0.7f), out var mb);
        mb.SetShaderParameter("progress", 0.25f);
        world.AddChild(back);

        var de = Avatar.CreateLocal(_id++, new CharacterSummary(_id, "Ölçek", Side.AkBoylar, CharacterClass.Alp, 20, 1, null, null), 0);
        de.Position = c + new Vector3(4.2f, 0, 2.5f);
        de.Rotation = new Vector3(0, Mathf.Pi / 4, 0);
        world.AddChild(de);
        GD.Print($"[bench] uyari_yamac merkez=({c.X:0},{c.Z:0}) y={c.Y:0.0}");
        // The camera height of 7.5 and the target Y of 0 are absolute, unlike the ring centre's
        // own height.
        return (new Vector3(c.X - 11, 7.5f, c.Z + 13), new Vector3(c.X + 1.5f, 0, c.Z - 1));
    }

    /// <summary>Küçük savaş sahnesi — üç kahraman, üç kurt.</summary>
    private void CombatDemo(Node3D world)
    {
        // Vfx is initialised on this world before any effect call in the timeline below.
        Vfx.Init(world);
        var alp = Fighter(CharacterClass.Alp, 126.5f, 182.5f, 135f * Mathf.Pi / 180);
        var mergen = Fighter(CharacterClass.Mergen, 122.5f, 181f, 144f * Mathf.Pi / 180);
        var kam = Fighter(CharacterClass.Kam, 123.5f, 178.5f, 144f * Mathf.Pi / 180);
        var w1 = Spawn(world, "Kara Kurt", "kara_kurt", 128.6f, 185f, 3, -2.4f);
        var w2 = Spawn(world, "Kara Kurt", "kara_kurt", 131.5f, 186.5f, 3, -2.4f);
        var w3 = Spawn(world, "Kara Kurt", "kara_kurt", 130, 189.5f, 3, -2.6f);
        var step = 0;
        // The timer repeats every 0.16 s because it is not one-shot. The lambda captures step and
        // post-increments it, so the first tick matches no case and case 8 runs on the ninth tick,
        // about 1.44 s in. Later ticks match nothing.
        var t = new Godot.Timer { WaitTime = 0.16, Autostart = true };
        world.AddChild(t);
        t.Timeout += () =>
        {
            switch (step++)
            {
                case 1: alp.Cast("bos_kes"); kam.Cast("gulle"); break;
                case 2: mergen.Cast("iz_oku"); mergen.RangedAttack(Chest(w2), "ok", false); break;
                case 3: Hit(alp, w1, "kisir_gulle", false); break;
                case 4: mergen.RangedAttack(Chest(w3), "ok", false); break;
                case 5: Hit(kam, w2, "mizrak", false); break;
                case 6: Hit(alp, w3, "pence", false); break;
                // Only the first two wolves die; the third stays standing.
                case 7: w1.PlayDeath(); break;
                case 8: w2.PlayDeath(); break;
            }
        };

        // This local function shares world and the _id counter with the enclosing method.
        Avatar Fighter(CharacterClass cls, float x, float z, float yaw)
        {
            var de = Avatar.CreateLocal(_id++, new CharacterSummary(_id, "Ölçek", Side.AkBoylar, cls, 20, 1, null, null), 0);
            de.Position = new Vector3(x, 0, z);
            de.Rotation = new Vector3(0, yaw, 0);
            world.AddChild(de);
            return de;
        }
    }

    /// <summary>
    /// Ganimet görünümü — dört nadirlikte yere düşmüş ganimet. Savaşta ölen iki kurdun (w1, w2)
    /// arasına ve önüne, değilse yol kıyısında açık bir sıraya konur.
    /// </summary>
    private void LootDemo(Node3D world, bool combat)
    {
        var rarities = new[] { ItemRarity.Common, ItemRarity.Rare, ItemRarity.Epic, ItemRarity.Legendary };
        for (var i = 0; i < rarities.Length; i++)
        {
            // The combat layout steps 1.3 in X and 0.7 in Z per item, a diagonal near the wolves.
            // Otherwise the items form a straight row 2.4 apart at z = 184.
            var at = combat ? new Vector3(127.8f + i * 1.3f, 0, 183.6f + i * 0.7f) : new Vector3(123f + i * 2.4f, 0, 184f);
            var loot = Avatar.Create(new EntityInfo(_id++, "Ganimet", Side.None, CharacterClass.None, 1, new Vec3(at.X, 0f, at.Z), 0f,
                MoveState.Idle, EntityKind.Loot, "", 1, 1, null, 0), false);
            loot.Position = at;
            world.AddChild(loot);
            // As on a spawn from the server: the rarity is set once the loot is in the scene.
            loot.SetLootRarity(rarities[i]);
        }
    }

    /// <summary>
    /// Chest height is 60% of the avatar's height, capped at 2.5: a height of 1.8 gives 1.08, and a
    /// height of 5 gives 2.5.
    /// </summary>
    private static Vector3 Chest(Avatar a) => a.GlobalPosition + Vector3.Up * Mathf.Min(a.Height * 0.6f, 2.5f);

    /// <summary>Hasar vurgusu.</summary>
    private static void Hit(Avatar src, Avatar dst, string skill, bool crit)
    {
        dst.HitFlash(crit);
        // The reaction direction points from the attacker to the target.
        dst.HitReact(dst.GlobalPosition - src.GlobalPosition, crit);
        // A crit freezes both attacker and target for 0.05.
        if (crit) { dst.HitStop(0.05f); src.HitStop(0.05f); }
        var e = SkillFx.Resolve(skill, src, false);
        // The spark uses Vfx.War on a crit; otherwise it takes the element of the resolved skill.
        Vfx.HitSpark(Chest(dst), dst.GlobalPosition - src.GlobalPosition, crit ? Vfx.War : Vfx.Element(e.El), crit, 1f);
    }
}
