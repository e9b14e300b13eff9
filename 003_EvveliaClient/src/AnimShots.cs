/*
 * Renders preview images of playable characters and NPCs on a generated daytime terrain and saves
 * them as PNG files under Dir. _Ready builds the world and a camera, then runs one of three
 * passes: CharShots, ArmorShots, or the per-class clip grids followed by Tiers. It always ends
 * with Shutdown.Quit. Every shot follows the same steps: spawn avatars into a temporary list, wait
 * a few frames, freeze each on a clip time, aim and capture through Shot, then queue-free the
 * list. The measuring passes compare captures taken with and without an avatar to build a body
 * mask, measure row widths on it, and paste tiles into sheet images. The shared state is _cam,
 * _dn, the _id counter and the X0/Z0 anchor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Animasyonları kritik karelerde kilitleyip görüntü alır:
/// düz bir çimenlikte, gün ışığında.</summary>
public partial class AnimShots : Node3D
{
    /// <summary>
    /// Spacing is the world-unit gap between avatars in one clip row, and PerRow caps how many
    /// avatars share one shot.
    /// </summary>
    const float Spacing = 1.5f;
    const int PerRow = 8;
    /// <summary>
    /// Pixel size of one stance tile; StanceSheet lays these out as 4 columns by 6 rows.
    /// </summary>
    const int StanceW = 140;
    const int StanceH = 300;

    /// <summary>
    /// Dir is the output folder for every PNG, and Shot creates it before saving; Suffix is
    /// appended only to CharShots file names.
    /// </summary>
    public string Dir { get; init; } = "";
    /// <summary>
    /// _Ready checks CharOnly first, so when both flags are set only CharShots runs.
    /// </summary>
    public bool ArmorOnly { get; init; }
    public bool CharOnly { get; init; }
    public string Suffix { get; init; } = "sonra";
    /// <summary>
    /// Both are assigned in _Ready, and Shot, MeasureStance and MeasureSilhouette dereference them
    /// with '!', so they are only valid after _Ready has started.
    /// </summary>
    Camera3D? _cam;
    DayNight? _dn;
    /// <summary>
    /// Player passes _id++ as the avatar id and then the already-incremented _id to the summary, so
    /// the first call uses 1 and 2, and the next uses 2 and 3.
    /// </summary>
    long _id = 1;
    /// <summary>
    /// Defaults match FlatSpot's fallback; _Ready overwrites them with the chosen flat spot before
    /// Tiers reads them.
    /// </summary>
    float X0 = 246;
    float Z0 = 205;

    /// <summary>
    /// One entry per class: the file name for its close-up, the clip and freeze time for that
    /// close-up, and the full clip list laid out in rows. The list lengths 16, 13 and 16 give two
    /// batches per class, for example 8 + 5 for Mergen.
    /// </summary>
    static readonly (CharacterClass Cls, string File, string Clip, float At, string[] All)[] Classes =
    {
        (CharacterClass.Alp, "96_alp_silahli", "Attack_Melee", .4f,
            new[] { "Idle", "Walk", "Run", "Attack_Melee", "Attack_Melee2", "Attack_Heavy", "Attack_Lunge", "Attack_Slam", "Shout", "Block", "Dodge", "Hit", "Death", "Jump_Start", "Jump", "Jump_Land" }),
        (CharacterClass.Mergen, "97_mergen_silahli", "Bow_Draw", .85f,
            new[] { "Idle", "Walk", "Run", "Attack_Shoot", "Bow_Draw", "Attack_Power", "Dodge_Back", "Dodge", "Hit", "Death", "Jump_Start", "Jump", "Jump_Land" }),
        (CharacterClass.Kam, "98_kam_silahli", "Attack_Cast", .45f,
            new[] { "Idle", "Walk", "Run", "Attack_Cast", "Cast_1H", "Cast_1H_B", "Cast_Hold", "Cast_Hold_2H", "Cast_Area", "Cast_Heal", "Cast_2H", "Hit", "Death", "Jump_Start", "Jump", "Jump_Land" }),
    };

    /// <summary>
    /// async void lets the engine call this as a normal callback while the body keeps running
    /// across awaited frames until Shutdown.Quit.
    /// </summary>
    public override async void _Ready()
    {
        // Use(1) is called before Build, so the layout that Build and later GroundAt/Layout calls
        // read is set first.
        WorldBuilder.Use(1);
        _dn = WorldBuilder.Build(this);
        _dn.SetTime(11, 7200);
        _cam = new Camera3D { Fov = 50, Far = 400 };
        AddChild(_cam);
        _cam.MakeCurrent();

        // Each early branch quits after its own pass, so the clip grids and Tiers run only when
        // both flags are false.
        if (CharOnly) { await CharShots(); Shutdown.Quit(GetTree()); return; }

        if (ArmorOnly) { await ArmorShots(); Shutdown.Quit(GetTree()); return; }

        // Düz bir çimen lekesi: hepsi oraya yakın.
        Vector2 t0 = FlatSpot();
        // Shifting 5 left centers an 8-avatar row: the last avatar sits at 7 × 1.5 = 10.5, so the
        // row midpoint is x0 + 5.25, which is the center the batch shots aim at.
        float x0 = t0.X - 5, z0 = t0.Y;
        X0 = x0; Z0 = z0;

        // row counts classes and becomes the file prefix 96 + row, giving 96, 97 and 98 in table
        // order.
        int row = 0;
        foreach (var (cls, file, clip, at, all) in Classes)
        {
            // hero is the avatar playing the class's close-up clip; it is kept out of temp so it
            // survives the batch clean-up and is reused for the single-avatar shot.
            Avatar? hero = null;
            var temp = new List<Node>();
            // Batches step by PerRow. Alp's 16 clips give start 0 and 8, which become file
            // suffixes _1 and _2 through start / PerRow + 1.
            for (int start = 0; start < all.Length; start += PerRow)
            {
                // Every batch reuses the same row line, because the previous batch's nodes are
                // freed and the hero is hidden before the next batch spawns.
                float z = z0;
                int count = Math.Min(PerRow, all.Length - start);
                var group = new List<(Avatar Av, string Anim)>();
                for (int i = 0; i < count; i++)
                {
                    string anim = all[start + i];
                    Vector3 p = new(x0 + i * Spacing, 0, z);
                    Avatar a = Player(cls, p);
                    group.Add((a, anim));
                    // Only the batch that contains the class's Clip sets hero; if no clip name
                    // matches, hero stays null and the close-up shot is skipped.
                    if (anim == clip) hero = a;
                    // The label floats 2.35 above the avatar's ground point; locomotion clips and
                    // action clips get different tints.
                    var tag = new Label3D { Text = anim, Position = p + new Vector3(0, 2.35f, 0), FontSize = 36, PixelSize = 0.006f, OutlineSize = 10, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                        Modulate = anim is "Idle" or "Walk" or "Run" or "Jump" ? new Color("cfe8ff") : new Color("ffe9a8") };
                    AddChild(tag); temp.Add(tag);
                    // hero has just been assigned for the matching clip, so this comparison leaves
                    // exactly that avatar out of temp.
                    if (a != hero) temp.Add(a);
                }
                // Three frames let the new avatars enter the tree and process before their clips
                // are frozen; a missing clip only logs a warning and is still passed to
                // FreezeClip.
                await Frames(3);
                foreach (var (a, anim) in group)
                {
                    if (!a.HasClip(anim)) GD.PushWarning($"[animshots] {cls}: klip yok: {anim}");
                    // Freeze time: the close-up clip uses the class's At (for example .85 for
                    // Bow_Draw), Death uses 0.98, and every other clip uses 0.5.
                    a.FreezeClip(anim, anim == clip ? at : anim == "Death" ? 0.98f : 0.5f);
                }
                // The camera sits 8.2 in front of and 2.2 above the row center, looking at a point
                // 0.95 up.
                await Shot($"{96 + row}_{cls.ToString().ToLowerInvariant()}_klipler_{start / PerRow + 1}",
                        new Vector3(x0 + 5.25f, 0, z) + new Vector3(0, 2.2f, 8.2f), new Vector3(x0 + 5.25f, 0, z) + new Vector3(0, 0.95f, 0), new Vector3(x0 + 5.25f, 0, z));
                // QueueFree removes the nodes at the end of the frame; clearing temp keeps the
                // next batch from freeing them twice.
                foreach (Node tn in temp) tn.QueueFree();
                temp.Clear();
                // Hiding the hero keeps it out of the next batch's shot while it waits for its
                // close-up.
                if (hero != null) hero.Visible = false;
            }

            // Tek oyunculu plan: oyuncuyu öne al.
            if (hero != null)
            {
                // The hero moves 6 units toward the +Z side, where the batch cameras sat, before
                // it is shown again. Its Y is not re-grounded, so the shot relies on hp.Y as
                // already placed by Player.
                hero.Position += new Vector3(0, 0, 6);
                hero.Visible = true;
                Vector3 hp = hero.Position;
                // hp.Y is the ground height and not 0, so Shot does not shift this camera.
                await Shot(file, hp + new Vector3(-2.6f, 1.5f, 1.2f), hp + new Vector3(0, 1, 0), hp);
                hero.QueueFree();
            }
            row++;
        }
        // Tiers uses X0/Z0, which are set above to the same flat spot.
        await Tiers();
        Shutdown.Quit(GetTree());
    }

    /// <summary>
    /// Creates a local avatar at the ground height under `at`, turns it half a turn about Y, adds
    /// it to this node and shows it holding weapons. Callers may pass Y = 0 because the `with`
    /// expression replaces Y.
    /// </summary>
    Avatar Player(CharacterClass cls, Vector3 at, Side side = Side.AkBoylar)
    {
        Avatar a = Avatar.CreateLocal(_id++,
            new CharacterSummary(_id, cls.ToString(), side, cls, 10, 1, null, null, 0), 0);
        a.Position = at with { Y = WorldBuilder.GroundAt(at.X, at.Z) };
        a.Rotation = new Vector3(0, MathF.PI, 0);
        AddChild(a);
        a.HoldWeapons(true);
        return a;
    }

    /// <summary>Her sınıfın dört eşya kademesi silahlı pozda; ardından
    /// silahlar kında (biri atlı).</summary>
    async Task Tiers()
    {
        var tiers = new[] { ItemRarity.Common, ItemRarity.Rare, ItemRarity.Epic, ItemRarity.Legendary };
        var classes = new[] { CharacterClass.Alp, CharacterClass.Mergen, CharacterClass.Kam };
        var poses = new[] { "Block", "Bow_Draw", "Cast_Hold" };
        var temp = new List<(Avatar Av, string Anim)>();

        for (int c = 0; c < classes.Length; c++)
            for (int i = 0; i < tiers.Length; i++)
            {
                // Tiers step 1.4 along X; each class row moves 2.6 back in Z and 0.35 right so the
                // rows stagger. For example, c = 2, i = 3 sits at X0 + 6.4, Z0 − 5.2.
                Vector3 p = new(X0 + 1.5f + i * 1.4f + c * 0.35f, 0, Z0 - c * 2.6f);
                // Warrior tiers Epic and Unique use Side.BozkurtBoylari, while lower tiers and other classes
                // use Side.AkBoylar.
                Avatar a = Player(classes[c], p, classes[c] == CharacterClass.Alp && i >= 2 ? Side.BozkurtBoylari : Side.AkBoylar);
                // The same rarity is forced for both gear arguments, so each column shows one tier
                // throughout.
                a.ForceGear(tiers[i], tiers[i]);
                // poses is indexed by class, so Alp blocks, Mergen draws and Kam holds a cast.
                temp.Add((a, poses[c]));
            }
        await Frames(3);
        foreach (var (a, anim) in temp)
            a.FreezeClip(anim, 0.55f);
        // The target is the middle class row (Z0 − 2.6); the camera is 4.6 up and 8.2 in front so
        // all three rows fit.
        Vector3 u0 = new(X0 + 1.85f + 2.1f, 0, Z0 - 2.6f);
        await Shot("99_silah_kademeleri", u0 + new Vector3(0, 4.6f, 8.2f), u0 + new Vector3(0, .6f, 0), u0);
        foreach (var (a, _) in temp) a.QueueFree();

        var rest = new List<Avatar>();
        for (int i = 0; i < 4; i++)
        {
            // Index 3 has no entry in classes, so it falls back to Mergen; that avatar is also the
            // mounted one.
            CharacterClass cls = i == 3 ? CharacterClass.Mergen : classes[i];
            Avatar a = Player(cls, new Vector3(X0 + 1.5f + i * 1.6f, 0, Z0),
                              i == 0 ? Side.BozkurtBoylari : Side.AkBoylar);
            // Player turns weapons on, so they are turned off here, and the yaw Player set is
            // replaced by −0.6.
            a.HoldWeapons(false);
            a.Rotation = new Vector3(0, -.6f, 0);
            if (i == 3) a.SetMount("ak_at");
            rest.Add(a);
        }
        // This group is not frozen; it is shot as posed after four frames.
        await Frames(4);
        Vector3 v0 = new(X0 + 1.5f + 2.4f, 0, Z0);
        // The camera is placed 5.6 on the −Z side, the opposite side from the tier shot.
        await Shot("99_silahlar_kinda", v0 + new Vector3(-.6f, 2.2f, -5.6f), v0 + new Vector3(0, 1.1f, 0), v0);
        foreach (Avatar a in rest) a.QueueFree();
    }

    /// <summary>Yakınında yapı olmayan, zemin farkı en küçük nokta.</summary>
    static Vector2 FlatSpot()
    {
        Vector2 best = new(246, 205);
        float bestDrop = float.MaxValue;
        var props = WorldBuilder.Layout.Props;
        for (float x = 100; x <= 420; x += 5)
            for (float z = 100; z <= 420; z += 5)
            {
                // The rejection box reaches 6 behind and 11 ahead in Z and 9 either side in X,
                // covering the sampled strip plus margin.
                if (props.Any(p => Mathf.Abs(p.X - x) < 9 && p.Z > z - 6 && p.Z < z + 11)) continue;
                float lo = float.MaxValue, hi = float.MinValue;
                // Samples 11 × 6 = 66 heights: dx from −5 to 5 and dz at −1, 1, 3, 5, 7 and 9. The
                // spread is highest minus lowest.
                for (int dx = -5; dx <= 5; dx++)
                    for (int dz = -1; dz <= 9; dz += 2)
                    { float g = WorldBuilder.GroundAt(x + dx, z + dz); lo = Mathf.Min(lo, g); hi = Mathf.Max(hi, g); }
                // Strict < keeps the first minimum in scan order (x outer, then z) when spreads
                // tie.
                if (hi - lo < bestDrop) { bestDrop = hi - lo; best = new Vector2(x, z); }
            }
        GD.Print($"[armorshots] düz yer {best} (fark {bestDrop:0.00} m)");
        return best;
    }

    /// <summary>Her sınıfın zırh kademeleri iki tarafın renginde: önden,
    /// arkadan, yakından ve hareket pozlarında.</summary>
    async Task ArmorShots()
    {
        var classes = new[] { CharacterClass.Alp, CharacterClass.Mergen, CharacterClass.Kam };

        Vector2 f0 = FlatSpot();
        float x0 = f0.X - 4, z0 = f0.Y;
        var temp = new List<Node>();
        for (int c = 0; c < classes.Length; c++)
        {
            // Indices 0–3 are AkBoylar tiers 0–3 and 4–7 are BozkurtBoylari tiers 0–3, with a 0.4
            // gap between the groups. For example, i = 4 sits at x0 + 4.6.
            for (int i = 0; i < 8; i++)
            {
                Side side = i < 4 ? Side.AkBoylar : Side.BozkurtBoylari;
                Vector3 p = new(x0 + i * 1.05f + (i >= 4 ? .4f : 0), 0, z0);
                Unit(classes[c], p, side, i % 4);
                Mark($"{i % 4}", p + new Vector3(0, 2.25f, 0), i < 4 ? new Color("cfe8ff") : new Color("ffb4a0"));
            }
            await Frames(3);
            // Only avatars are frozen; the labels in temp are skipped by the type test.
            foreach (Node n in temp) if (n is Avatar av) av.FreezeClip("Idle", .3f);
            // The row spans x0 to x0 + 7.75 (7 × 1.05 + 0.4), and its midpoint 3.5 × 1.05 + 0.2 =
            // 3.875 is the target.
            Vector3 m = Drop(new Vector3(x0 + 3.5f * 1.05f + .2f, 0, z0));
            // The prefix 160 + c gives 160–162, and the fixed names that follow continue at
            // 163–165.
            await Shot($"{160 + c}_zirh_{classes[c].ToString().ToLowerInvariant()}", m + new Vector3(0, 2, 6.8f), m + new Vector3(0, .95f, 0), m);
            Clear();
        }

        // Arka yüz.
        for (int i = 0; i < 6; i++)
        {
            Vector3 p = new(x0 + i * 1.2f, 0, z0);
            // i / 2 gives two avatars per class, alternating sides, with tiers 2 and 3. A yaw of
            // PI + 0.5 turns them for the camera placed on the −Z side.
            Unit(classes[i / 2], p, i % 2 == 0 ? Side.AkBoylar : Side.BozkurtBoylari, 2 + i % 2, MathF.PI + 0.5f);
        }
        await Frames(3);
        foreach (Node n in temp) if (n is Avatar a) a.FreezeClip("Idle", .3f);
        Vector3 bp = Drop(new Vector3(x0 + 3, 0, z0));
        await Shot("163_zirh_arka", bp + new Vector3(-1.2f, 1.7f, -6.2f), bp + new Vector3(0, 1, 0), bp);
        Clear();

        // En üst kademe, yakından.
        for (int s = 0; s < 6; s++)
        {
            // All six wear tier 3, and s / 2 gives two avatars per class; the center 2.375 is half
            // of 5 × 0.95.
            Vector3 q = new(x0 + s * .95f, 0, z0);
            Unit(classes[s / 2], q, s % 2 == 0 ? Side.AkBoylar : Side.BozkurtBoylari, 3);
        }
        await Frames(3);
        foreach (Node n in temp) if (n is Avatar av) av.FreezeClip("Idle", .3f);
        Vector3 near = Drop(new Vector3(x0 + 2.375f, 0, z0));
        await Shot("164_zirh_yaldizli_yakin", near + new Vector3(0, 1.75f, 4.3f), near + new Vector3(0, 1.25f, 0), near);
        Clear();

        // Hareket pozları.
        (CharacterClass, string, float)[] poses = [(CharacterClass.Alp, "Run", .3f), (CharacterClass.Alp, "Attack_Heavy", .5f),
            (CharacterClass.Mergen, "Run", .55f), (CharacterClass.Mergen, "Bow_Draw", .85f),
            (CharacterClass.Kam, "Run", .3f), (CharacterClass.Kam, "Cast_Area", .5f)];
        for (int i = 0; i < poses.Length; i++)
        {
            (CharacterClass cls, string anim, _) = poses[i];
            // Tier 1 + i % 3 cycles 1, 2, 3, 1, 2, 3 across the six avatars.
            Avatar av = Unit(cls, new Vector3(x0 + i * 1.3f, 0, z0), i % 2 == 0 ? Side.AkBoylar : Side.BozkurtBoylari, 1 + i % 3, MathF.PI - 0.7f);
            if (anim is "Attack_Heavy" or "Bow_Draw" or "Cast_Area") av.HoldWeapons(true);
        }
        await Frames(3);
        int k = 0;
        // k matches avatars to poses by position in temp. This only works because Clear emptied
        // temp and this pass adds no labels, so temp holds the six avatars in spawn order.
        foreach (Node n in temp) if (n is Avatar av) { av.FreezeClip(poses[k].Item2, poses[k].Item3); k++; }
        // The center 3.25 is half of 5 × 1.3, the row's span.
        Vector3 it = Drop(new Vector3(x0 + 3.25f, 0, z0));
        await Shot("165_zirh_hareket", it + new Vector3(0, 1.7f, 7.6f), it + new Vector3(0, 1, 0), it);
        Clear();

        // Replaces Y with the terrain height under the point.
        static Vector3 Drop(Vector3 p) => new(p.X, WorldBuilder.GroundAt(p.X, p.Z), p.Z);

        // Any tier other than 0–2, including 3, maps to Legendary. Weapons are put away after
        // Player turned them on, and the same tier index is used for all four armor slots.
        Avatar Unit(CharacterClass cls, Vector3 p, Side side, int tier, float yaw = MathF.PI)
        {
            Avatar a = Player(cls, Drop(p), side);
            a.Rotation = new Vector3(0, yaw, 0);
            ItemRarity rarity = tier switch
            {
                0 => ItemRarity.Common,
                1 => ItemRarity.Rare,
                2 => ItemRarity.Epic,
                _ => ItemRarity.Legendary,
            };
            a.ForceGear(rarity, rarity);
            a.HoldWeapons(false);
            a.SetArmor(new ArmorLook((sbyte)tier, (sbyte)tier, (sbyte)tier, (sbyte)tier, rarity));
            a.HideBar();
            temp.Add(a);
            return a;
        }

        // Drop discards p.Y and it is added back, so the label sits p.Y above the ground rather
        // than at absolute height p.Y.
        void Mark(string text, Vector3 p, Color c)
        {
            var label = new Label3D
            {
                Text = text,
                Position = Drop(p) + new Vector3(0, p.Y, 0),
                FontSize = 32,
                PixelSize = 0.006f,
                OutlineSize = 10,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                Modulate = c,
            };
            AddChild(label);
            temp.Add(label);
        }

        // Frees every node this pass spawned and empties temp so the next line-up starts fresh.
        void Clear()
        {
            foreach (Node n in temp) n.QueueFree();
            temp.Clear();
        }
    }

    /// <summary>`n` kare bekle.</summary>
    async Task Frames(int n)
    {
        // Each iteration waits for one process_frame signal; n ≤ 0 returns without waiting.
        for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>Kamerayı `from`'a kilitle, viewport'ı PNG'ye kaydet.</summary>
    async Task Shot(string name, Vector3 from, Vector3 at, Vector3 player)
    {
        // dip is how far the ground lies above the given subject height.
        float dip = WorldBuilder.GroundAt(player.X, player.Z) - player.Y;
        // The shift applies only when the subject was passed at Y ≈ 0 but the ground there differs
        // by more than 1 cm. For example, ground at 3.2 raises the camera, target and subject by
        // 3.2. Points already dropped to the ground skip this.
        if (Mathf.Abs(dip) > .01f && Mathf.Abs(player.Y) < .001f)
        { // player y=0'da verilmiş (zemine indirilmemiş): hepsini zemine kaydır.
            Vector3 fPos = from + Vector3.Up * dip, fAt = at + Vector3.Up * dip;
            Vector3 fPlayer = player + Vector3.Up * dip;
            player = fPlayer;
            at = fAt; from = fPos;
        }
        // Kamera zeminin içine girmesin.
        from.Y = Mathf.Max(from.Y, WorldBuilder.GroundAt(from.X, from.Z) + .6f);
        _cam!.Position = from;
        _cam.LookAt(at, Vector3.Up);
        // The lighting rig is updated with the subject position before waiting, so the capture
        // reflects it.
        _dn!.Update(0, player);
        // Twelve frames give the scene time to settle, and the post-draw wait makes the texture
        // come from a finished frame.
        await Frames(12);
        // FramePostDraw: kare tamamlandı anı.
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image img = GetViewport().GetTexture().GetImage();
        DirAccess.MakeDirRecursiveAbsolute(Dir);
        img.SavePng(Path.Combine(Dir, name + ".png"));
        GD.Print("[animshots] " + name);
    }

    /// <summary>
    /// Hides meshes whose names contain "_Arms", nodes named "Silah_*" or the two listed names, and
    /// bone attachments on bones whose names contain "lowerarm" or "hand". All matches are ordinal
    /// and case-sensitive.
    /// </summary>
    static void HideArmsAndProps(Node3D who)
    {
        foreach (MeshInstance3D mi in who.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            if (mi.Name.ToString().Contains("_Arms", StringComparison.Ordinal)) mi.Visible = false;
        foreach (Node3D p in who.FindChildren("*", "Node3D", true, false).Cast<Node3D>())
        {
            string pn = p.Name.ToString();
            if (pn.StartsWith("Silah_", StringComparison.Ordinal) || pn is "SirtDavul" or "kam_tokmak")
                p.Visible = false;
        }
        foreach (BoneAttachment3D ba in who.FindChildren("*", "BoneAttachment3D", true, false).Cast<BoneAttachment3D>())
            if (ba.BoneName.Contains("lowerarm", StringComparison.Ordinal) || ba.BoneName.Contains("hand", StringComparison.Ordinal)) ba.Visible = false;
    }

    /// <summary>Oyunculu ve oyuncusuz karelerin farkından gövde örtüsünü çıkarır;
    /// bel ve kalça-etek genişliğini ölçer, kadınlarda gövdenin kırpılmasını sayar
    /// ve ölçülen bantları işaretli bir kareyi sayfaya koyar.</summary>
    async Task<(float Ratio, int Clip)> MeasureStance(StanceSheet sheet, Node3D who, Vector3 feet, string label, int row, int col, bool female)
    {
        // Arms and props are hidden first so they do not widen the waist and hip rows of the mask.
        HideArmsAndProps(who);
        _cam!.Position = feet + new Vector3(0, 1.4f, 6.4f);
        _cam.LookAt(feet + new Vector3(0, .95f, 0), Vector3.Up);
        _dn!.Update(0, feet);
        // Two empty captures are taken: a pixel is body only if it differs by more than 0.04 from
        // both. A background pixel that changes between frames stays out as long as it matches
        // either empty capture.
        Image with = await Capture();
        who.Visible = false;
        Image without = await Capture();
        Image again = await Capture();
        // The avatar is visible again before the magenta capture below, which needs it on screen.
        who.Visible = true;
        int w = with.GetWidth(), h = with.GetHeight();
        bool[] mask = new bool[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Color c = with.GetPixel(x, y);
                mask[y * w + x] = Diff(c, without.GetPixel(x, y)) > .04f && Diff(c, again.GetPixel(x, y)) > .04f;
            }
        // Satırdaki 1-3 px boşlukları doldur:
        for (int y = 0; y < h; y++)
        {
            // last = −100 means the first hit never triggers a fill. Hits at 10 and 13 fill 11 and
            // 12; hits at 10 and 14 leave the gap.
            int last = -100;
            for (int x = 0; x < w; x++)
                if (mask[y * w + x])
                {
                    if (x - last > 1 && x - last <= 3)
                        for (int f = last + 1; f < x; f++) mask[y * w + f] = true;
                    last = x;
                }
        }
        Vector2 vpSize = GetViewport().GetVisibleRect().Size;
        // UnprojectPosition returns viewport coordinates, and kx/ky scale them to texture pixels
        // when the two sizes differ.
        float kx = w / vpSize.X, ky = h / vpSize.Y;
        Skeleton3D? skel = who.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault() as Skeleton3D;
        // If there is no skeleton or the bone is missing, the waist falls back to a fixed height
        // above the feet (1.02 female, 1.07 male), and the chest to 0.25 above the waist.
        Vector3 waistBone = Bone("spine_01", feet + new Vector3(0, female ? 1.02f : 1.07f, 0));
        Vector3 chestBone = Bone("spine_03", waistBone + new Vector3(0, .25f, 0));
        // The waist bone's screen column is the seed column for every RowWidth call.
        int cx = Mathf.RoundToInt(_cam.UnprojectPosition(waistBone).X * kx);
        int waist = int.MaxValue, hip = 0;
        // Screen rows grow downward, so each band runs from the higher point to the lower one. The
        // waist takes the narrowest row 0.14–0.05 above spine_01, and the hip takes the widest row
        // 0.02–0.30 below it.
        for (int y = Row(waistBone, .14f); y <= Row(waistBone, .05f); y++)
            waist = Math.Min(waist, RowWidth(y));
        for (int y = Row(waistBone, -.02f); y <= Row(waistBone, -.30f); y++)
            hip = Math.Max(hip, RowWidth(y));
        // The ratio is 0 if no waist row was found (empty band or width 0). For example, hip 60 px
        // and waist 40 px give 1.5.
        float ratio = waist > 0 && waist < int.MaxValue ? (float)hip / waist : 0;
        int clip = -1;
        if (female)
        {
            // Gövde parçaları magenta basılır; göğüs-bel arasındaki görünen magenta sayılır.
            var mat = new StandardMaterial3D { ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, AlbedoColor = new Color(1, 0, 1) };
            var bodies = who.FindChildren("*_Body", "MeshInstance3D", true, false).Cast<MeshInstance3D>().ToList();
            foreach (MeshInstance3D rend in bodies) rend.MaterialOverride = mat;
            Image flat = await Capture();
            foreach (MeshInstance3D rend in bodies) rend.MaterialOverride = null;
            clip = 0;
            // Rows are clamped to the image. Pixels with R and B above 0.85 and G below 0.15 are
            // counted as body showing through.
            for (int y = Math.Max(0, Row(chestBone, .08f));
                 y <= Math.Min(h - 1, Row(waistBone, .05f)); y++)
                for (int x = 0; x < w; x++)
                { Color c = flat.GetPixel(x, y); if (c.R > .85f && c.B > .85f && c.G < .15f) clip++; }
        }
        GD.Print($"[duruş] {label}: bel {waist} px, kalça-etek {hip} px, kalça-etek/bel {ratio:0.00}" + (clip >= 0 ? $"; [kırpılma] {clip} px" : ""));
        // The tile is 140 × 300, centered on the waist column. The feet row lands at tile row 290,
        // 10 rows above the bottom.
        Image tile = Image.CreateEmpty(StanceW, StanceH, false, Image.Format.Rgb8);
        int left = cx - 70, bottom = Row(feet, 0) - StanceH + 10;
        int bwa = Row(waistBone, .14f), bwb = Row(waistBone, .05f);
        int bha = Row(waistBone, -.02f), bhb = Row(waistBone, -.30f);
        for (int ty = 0; ty < StanceH; ty++)
            for (int tx = 0; tx < StanceW; tx++)
            {
                int sx = left + tx, sy = bottom + ty;
                bool body = sx >= 0 && sy >= 0 && sx < w && sy < h && mask[sy * w + sx];
                // Pixels outside the mask or the image become 0.12 gray, matching the sheet fill.
                float v = body ? with.GetPixel(sx, sy).Luminance : .12f;
                // Kenar boşluğunda bel (mavi) ve kalça-etek (turuncu) bantları işaretli.
                if (!body && (tx < 4 || tx >= StanceW - 4) && sy >= bwa && sy <= bwb)
                {
                    tile.SetPixel(tx, ty, new Color(.3f, .5f, .8f));
                    continue;
                }
                if (!body && (tx < 4 || tx >= StanceW - 4) && sy >= bha && sy <= bhb)
                {
                    tile.SetPixel(tx, ty, new Color(.8f, .55f, .3f));
                    continue;
                }
                tile.SetPixel(tx, ty, new Color(v, v, v));
            }
        // Rows are class × 2 + body and columns are tier, filling the 6 × 4 sheet.
        sheet.Put(row, col, tile);
        return (ratio, clip);

        // The difference is the largest absolute gap across the R, G and B channels.
        static float Diff(Color a, Color b) =>
            Mathf.Max(Mathf.Abs(a.R - b.R), Mathf.Max(Mathf.Abs(a.G - b.G), Mathf.Abs(a.B - b.B)));

        // Converts the bone's skeleton-space pose to world space, or returns the fallback.
        Vector3 Bone(string n, Vector3 fallback)
        {
            int i = skel != null ? skel.FindBone(n) : -1;
            return i >= 0 ? skel!.GlobalTransform * skel.GetBoneGlobalPose(i).Origin : fallback;
        }

        // Projects a point dy above `at` and scales it to a texture row.
        int Row(Vector3 at, float dy) =>
            Mathf.RoundToInt(_cam!.UnprojectPosition(at + new Vector3(0, dy, 0)).Y * ky);

        // Looks for a mask pixel up to 7 px either side of cx, trying right before left at each
        // distance. It then extends to the contiguous run containing it. Rows outside the image or
        // with no seed give 0.
        int RowWidth(int y)
        {
            if (y < 0 || y >= h) return 0;
            int seed = -1;
            for (int d = 0; d < 8 && seed < 0; d++)
            {
                if (cx + d < w && mask[y * w + cx + d]) seed = cx + d;
                else if (cx - d >= 0 && mask[y * w + cx - d]) seed = cx - d;
            }
            if (seed < 0) return 0;
            int l = seed, r = seed;
            while (l > 0 && mask[y * w + l - 1]) l--;
            while (r < w - 1 && mask[y * w + r + 1]) r++;
            return r - l + 1;
        }
    }

    /// <summary>Oyuncu karakterlerin yüz, boy, arka ve kademe görüntüleri,
    /// silüet ve duruş sayfaları; NPC çeşitleri ve yakın planları.</summary>
    async Task CharShots()
    {
        // Nameplates are turned off before any avatar spawns so they do not appear in the captures
        // or the masks.
        GameSettings.ShowNameplates = false;
        GameSettings.ShowOwnNameplate = false;
        Vector2 f0 = FlatSpot();
        float x0 = f0.X - 3, z0 = f0.Y;
        var temp = new List<Node>();
        var classes = new[] { CharacterClass.Alp, CharacterClass.Mergen, CharacterClass.Kam };
        Vector3 mid;

        // Body 0 shots have no file suffix, and body 1 shots add "_kadin"; the tier-line-up and
        // measurement passes below cover both bodies separately.
        foreach (byte body in new byte[] { 0, 1 })
        {
            string k = body == 1 ? "_kadin" : "";
            for (int i = 0; i < 3; i++)
                Hero(classes[i], i == 1 ? Side.BozkurtBoylari : Side.AkBoylar, new Vector3(x0 + i * .62f, 0, z0), MathF.PI + (i - 1) * .55f, -1, false, body);
            await Frames(3);
            Freeze();
            mid = Drop(new Vector3(x0 + .62f, 0, z0));
            // Face height depends on the body; the camera sits 1.55 in front and looks 0.12 below
            // that height.
            float face = body == 1 ? 1.64f : 1.72f;
            await Shot("230_karakter_yuz" + k + "_" + Suffix, mid + new Vector3(0, face, 1.55f), mid + new Vector3(0, face - .12f, 0), mid);
            Clear();
            if (body == 1)
            {
                for (int i = 0; i < 3; i++)
                    Hero(classes[i], i == 1 ? Side.BozkurtBoylari : Side.AkBoylar, new Vector3(x0 + i * .62f, 0, z0), MathF.PI + (i - 1) * .55f, 2, false, body);
                await Frames(3);
                Freeze();
                await Shot("230_karakter_yuz_kadin_baslik_" + Suffix, mid + new Vector3(0, face + .02f, 2.3f), mid + new Vector3(0, face - .06f, 0), mid);
                Clear();
            }
            for (int i = 0; i < 3; i++)
                Hero(classes[i], Side.AkBoylar, new Vector3(x0 + i * 1.15f, 0, z0), MathF.PI - 0.5f, -1, false, body);
            for (int i = 0; i < 3; i++)
                Hero(classes[i], Side.BozkurtBoylari, new Vector3(x0 + 3.7f + i * 1.15f, 0, z0), MathF.PI + 0.5f, 1, false, body);
            await Frames(3);
            Freeze();
            mid = Drop(new Vector3(x0 + 3.3f, 0, z0));
            await Shot("231_karakter_boy" + k + "_" + Suffix, mid + new Vector3(0, 1.5f, 5.6f), mid + new Vector3(0, .95f, 0), mid);
            Clear();
            for (int i = 0; i < 3; i++)
                Hero(classes[i], Side.AkBoylar, new Vector3(x0 + i * 1.1f, 0, z0), .35f, -1, false, body);
            for (int i = 0; i < 3; i++)
                Hero(classes[i], Side.AkBoylar, new Vector3(x0 + 3.6f + i * 1.1f, 0, z0), -.35f, 3, false, body);
            await Frames(3);
            Freeze();
            mid = Drop(new Vector3(x0 + 3, 0, z0));
            await Shot("232_karakter_arka" + k + "_" + Suffix, mid + new Vector3(0, 1.5f, -5.2f), mid + new Vector3(0, .95f, 0), mid);
            Clear();
        }

        string[] clsName = { "alp", "mergen", "kam" };
        for (int ci = 0; ci < 3; ci++)
        {
            Side side = ci == 1 ? Side.BozkurtBoylari : Side.AkBoylar;
            // Each tier gets a male and female pair 0.75 apart, with pairs 1.75 apart, so the row
            // spans x0 to x0 + 6 and centers at x0 + 3.
            for (int n = 0; n < 4; n++)
            {
                Hero(classes[ci], side, new Vector3(x0 + n * 1.75f, 0, z0), MathF.PI - 0.3f, n, false, 0);
                Hero(classes[ci], side, new Vector3(x0 + n * 1.75f + .75f, 0, z0), MathF.PI - 0.3f, n, false, 1);
            }
            await Frames(3);
            Freeze();
            mid = Drop(new Vector3(x0 + 3, 0, z0));
            // Front and back are shot from one freeze, without respawning.
            await Shot("232_karakter_kademe_" + clsName[ci] + "_kadin_" + Suffix, mid + new Vector3(0, 1.4f, 6.4f), mid + new Vector3(0, .95f, 0), mid);
            await Shot("232_karakter_kademe_" + clsName[ci] + "_kadin_arka_" + Suffix, mid + new Vector3(0, 1.5f, -6.4f), mid + new Vector3(0, 1, 0), mid);
            Clear();
        }

        // 3 classes × 2 bodies × 4 tiers = 24 single-avatar measurements at the same spot, placed
        // in rows cs × 2 + body and columns t.
        var sil = new SilhouetteSheet();
        for (int cs = 0; cs < 3; cs++)
            foreach (byte body in new byte[] { 0, 1 })
                for (int t = 0; t < 4; t++)
                {
                    Vector3 p = Drop(new Vector3(x0 + 3, 0, z0));
                    Avatar av = Hero(classes[cs], cs == 1 ? Side.BozkurtBoylari : Side.AkBoylar, p, MathF.PI, t, false, body);
                    await Frames(3);
                    Freeze();
                    await MeasureSilhouette(sil, av, p, $"{clsName[cs]} kademe {t} {(body == 1 ? "kadın" : "erkek")}", cs * 2 + body, t, body == 1);
                    Clear();
                }
        sil.Save(Path.Combine(Dir, "236_kadin_siluet_" + Suffix + ".png"));

        var stance = new StanceSheet();
        int clipTotal = 0;
        // cx here is the class index. The stance tiles use the same row and column layout as the
        // silhouette sheet.
        for (int cx = 0; cx < 3; cx++)
            for (int cy = 0; cy < 4; cy++)
            {
                float[] r = new float[2];
                foreach (byte body in new byte[] { 0, 1 })
                {
                    Vector3 p = Drop(new Vector3(x0 + 3, 0, z0));
                    Avatar av = Hero(classes[cx], cx == 1 ? Side.BozkurtBoylari : Side.AkBoylar, p, MathF.PI - 0.3f, cy, false, body);
                    await Frames(3);
                    Freeze();
                    var (ratio, clip) = await MeasureStance(stance, av, p, $"{clsName[cx]} kademe {cy} {(body == 1 ? "kadın" : "erkek")}", cx * 2 + body, cy, body == 1);
                    r[body] = ratio;
                    // Only positive counts are added; male results return −1 and are skipped.
                    if (clip > 0) clipTotal += clip;
                    Clear();
                }
                // The female/male hip ratio is printed as 0 when the male ratio is 0.
                GD.Print($"[duruş] {clsName[cx]} kademe {cy}: kadın/erkek kalça-etek oranı {(r[0] > 0 ? r[1] / r[0] : 0):0.00}");
            }
        GD.Print($"[kırpılma] toplam {clipTotal} px (kadın, 12 sınıf × kademe)");
        stance.Save(Path.Combine(Dir, "237_kadin_durus_" + Suffix + ".png"));

        for (int i = 0; i < KarakterDemo.Npcs.Length; i++)
        {
            // NPCs go in rows of 7, spaced 1.25, with each row 1.7 farther back. For example, i =
            // 9 sits at x0 + 2.5, z0 − 1.7. The target (3.75, −0.85) is the midpoint of a two-row
            // grid.
            Vector3 p = Drop(new Vector3(x0 + i % 7 * 1.25f, 0, z0 - i / 7 * 1.7f));
            Avatar npc = KarakterDemo.Npc(this, KarakterDemo.Npcs[i], p, MathF.PI - 0.2f);
            npc.HideBar();
            npc.StripProps();
            temp.Add(npc);
        }
        await Frames(3);
        Freeze();
        mid = Drop(new Vector3(x0 + 3.75f, 0, z0 - .85f));
        await Shot("233_npc_cesit_" + Suffix, mid + new Vector3(0, 2.2f, 7.4f), mid + new Vector3(0, .95f, 0), mid);
        Clear();

        string[] close = { "tuccar_ayaz_hatun", "san_agasi_alpagu", "ak_kam_isil_ana", "ak_ayaz_ata" };
        for (int i = 0; i < close.Length; i++)
        {
            // First throws if no NPC has that Model.
            Avatar npc = KarakterDemo.Npc(this, KarakterDemo.Npcs.First(n => n.Model == close[i]),
                Drop(new Vector3(x0 + i * .85f, 0, z0)), MathF.PI + (i % 2 == 0 ? .3f : -.3f));
            npc.HideBar();
            npc.StripProps();
            temp.Add(npc);
        }
        await Frames(3);
        Freeze();
        mid = Drop(new Vector3(x0 + 1.27f, 0, z0));
        await Shot("234_npc_yakin_" + Suffix, mid + new Vector3(0, 1.55f, 3), mid + new Vector3(0, 1.38f, 0), mid);
        Clear();

        for (int i = 0; i < 3; i++)
            Hero(classes[i], i == 0 ? Side.BozkurtBoylari : Side.AkBoylar, new Vector3(x0 + i * 1f, 0, z0), MathF.PI - 0.35f, 2, true, 0);
        await Frames(3);
        Freeze("Idle", .4f);
        mid = Drop(new Vector3(x0 + 1, 0, z0));
        await Shot("235_silah_yakin_" + Suffix, mid + new Vector3(0, 1.25f, 2.7f), mid + new Vector3(0, 1.05f, 0), mid);
        Clear();

        // Same layout and camera as the 233 NPC pass, saved under a 250 name.
        for (int i = 0; i < KarakterDemo.Npcs.Length; i++)
        {
            Vector3 p = Drop(new Vector3(x0 + i % 7 * 1.25f, 0, z0 - i / 7 * 1.7f));
            Avatar npc = KarakterDemo.Npc(this, KarakterDemo.Npcs[i], p, MathF.PI - 0.2f);
            npc.HideBar();
            npc.StripProps();
            temp.Add(npc);
        }
        await Frames(3);
        Freeze();
        mid = Drop(new Vector3(x0 + 3.75f, 0, z0 - .85f));
        await Shot("250_npc_cesit_" + Suffix, mid + new Vector3(0, 2.2f, 7.4f), mid + new Vector3(0, .95f, 0), mid);
        Clear();

        string[] women = { "tuccar_ayaz_hatun", "boz_kam_tolun_hatun", "ak_kam_isil_ana", "san_agasi_alpagu" };
        for (int i = 0; i < women.Length; i++)
        {
            Avatar npc = KarakterDemo.Npc(this, KarakterDemo.Npcs.First(n => n.Model == women[i]),
                Drop(new Vector3(x0 + i * .95f, 0, z0)), MathF.PI + (i % 2 == 0 ? .3f : -.3f));
            npc.HideBar();
            npc.StripProps();
            temp.Add(npc);
        }
        await Frames(3);
        Freeze();
        mid = Drop(new Vector3(x0 + 1.42f, 0, z0));
        await Shot("251_npc_kadin_kam_" + Suffix, mid + new Vector3(0, 1.3f, 3.6f), mid + new Vector3(0, 1, 0), mid);
        Clear();

        string[] robe = { "san_agasi_alpagu", "ak_kam_isil_ana", "ak_ayaz_ata", "ak_toren_beyi" };
        for (int i = 0; i < robe.Length; i++)
        {
            Avatar npc = KarakterDemo.Npc(this, KarakterDemo.Npcs.First(n => n.Model == robe[i]),
                Drop(new Vector3(x0 + i * .95f, 0, z0)), MathF.PI * 1.5f - 0.25f);
            npc.HideBar();
            npc.StripProps();
            temp.Add(npc);
        }
        await Frames(3);
        Freeze("Walk", .35f);
        mid = Drop(new Vector3(x0 + 1.42f, 0, z0));
        await Shot("252_npc_cuppe_yan_" + Suffix, mid + new Vector3(0, .9f, 4.2f), mid + new Vector3(0, .75f, 0), mid);
        Clear();

        for (int i = 0; i < 4; i++)
            Hero(CharacterClass.Kam, i < 2 ? Side.AkBoylar : Side.BozkurtBoylari, new Vector3(x0 + i * 1f, 0, z0), MathF.PI * 0.75f + i * .3f, i == 0 ? -1 : i, false, 0);
        await Frames(3);
        Freeze("Walk", .35f);
        mid = Drop(new Vector3(x0 + 1.5f, 0, z0));
        await Shot("253_zirh_kam_cuppe_" + Suffix, mid + new Vector3(0, 1, 4.6f), mid + new Vector3(0, .8f, 0), mid);
        Clear();

        string[] fur = { "san_agasi_alpagu", "ak_ayaz_ata", "ak_toren_beyi", "yayla_kartalci" };
        for (int i = 0; i < fur.Length; i++)
        {
            Avatar npc = KarakterDemo.Npc(this, KarakterDemo.Npcs.First(n => n.Model == fur[i]),
                Drop(new Vector3(x0 + i * .8f, 0, z0)), MathF.PI + (i % 2 == 0 ? .5f : -.5f));
            npc.HideBar();
            npc.StripProps();
            temp.Add(npc);
        }
        await Frames(3);
        Freeze();
        mid = Drop(new Vector3(x0 + 1.2f, 0, z0));
        await Shot("254_npc_omuz_kurk_" + Suffix, mid + new Vector3(0, 1.75f, 2.3f), mid + new Vector3(0, 1.5f, 0), mid);
        Clear();

        static Vector3 Drop(Vector3 p) => new(p.X, WorldBuilder.GroundAt(p.X, p.Z), p.Z);

        void Clear()
        {
            foreach (Node n in temp) n.QueueFree();
            temp.Clear();
        }

        // Tier 1–3 map to Rare, Epic and Legendary, and anything else to Common. A negative tier
        // also means no armor, unlike Unit in ArmorShots, where 0 is Common and the default is
        // Legendary.
        Avatar Hero(CharacterClass cls, Side side, Vector3 p, float yaw, int tier, bool weapons, byte body = 0)
        {
            Avatar a = KarakterDemo.Hero(this, cls, side, Drop(p), yaw, 10, body);
            ItemRarity rarity = tier switch
            {
                1 => ItemRarity.Rare,
                2 => ItemRarity.Epic,
                3 => ItemRarity.Legendary,
                _ => ItemRarity.Common,
            };
            a.ForceGear(rarity, rarity);
            a.HoldWeapons(weapons);
            a.SetArmor(tier < 0 ? ArmorLook.None : new ArmorLook((sbyte)tier, (sbyte)tier, (sbyte)tier, (sbyte)tier, rarity));
            a.HideBar();
            temp.Add(a);
            return a;
        }

        // With no clip given, each avatar uses its animator's idle clip, or "Idle" if there is
        // none. Non-avatar nodes are skipped.
        void Freeze(string? clip = null, float at = .3f)
        {
            foreach (Node n in temp)
                if (n is Avatar a) a.FreezeClip(clip ?? a.Animator?.IdleClip ?? "Idle", at);
        }
    }

    /// <summary>Birkaç kare bekleyip çizilen kareyi RGB8 görüntü olarak al.</summary>
    async Task<Image> Capture()
    {
        // Six frames plus the post-draw wait give a finished frame. Converting to Rgb8 drops alpha
        // so the comparisons use color only.
        await Frames(6);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image img = GetViewport().GetTexture().GetImage();
        img.Convert(Image.Format.Rgb8);
        return img;
    }

    /// <summary>Kolları, silahları ve eldeki eşyaları gizler; üst kolları
    /// aşağıdan 35° açar.</summary>
    static void SpreadArms(Node3D who)
    {
        Skeleton3D? skel = who.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault() as Skeleton3D;
        if (skel == null) return;
        skel.ResetBonePoses();
        HideArmsAndProps(who);
        // World down is expressed in skeleton space so it can be compared with bone-pose
        // directions.
        Vector3 down = (skel.GlobalTransform.Basis.Inverse() * Vector3.Down).Normalized();
        foreach (var (upper, lower) in new[] { ("upperarm_l", "lowerarm_l"), ("upperarm_r", "lowerarm_r") })
        {
            int ui = skel.FindBone(upper), li = skel.FindBone(lower);
            if (ui < 0 || li < 0) continue;
            Transform3D up = skel.GetBoneGlobalPose(ui);
            Vector3 dir = (skel.GetBoneGlobalPose(li).Origin - up.Origin).Normalized();
            Vector3 axis = dir.Cross(down);
            if (axis.LengthSquared() < 1e-6f) continue;
            // Rotating about dir × down by a positive angle turns the arm toward down. Subtracting
            // 35° leaves it 35° from down; for example, a horizontal arm at 90° turns 55°.
            float angle = dir.AngleTo(down) - Mathf.DegToRad(35f);
            skel.SetBoneGlobalPose(ui, new Transform3D(new Basis(axis.Normalized(), angle) * up.Basis, up.Origin));
        }
    }

    /// <summary>Kollar açıkken uzaktan önden çekip omuz ve bel genişliğini
    /// ölçer, silüeti sayfaya koyar.</summary>
    async Task MeasureSilhouette(SilhouetteSheet sheet, Node3D who, Vector3 feet, string label, int row, int col, bool female)
    {
        SpreadArms(who);
        // The camera sits 14.5 away so the whole figure fits at the small 90 × 150 tile scale.
        _cam!.Position = feet + new Vector3(0, 1, 14.5f);
        _cam.LookAt(feet + new Vector3(0, .9f, 0), Vector3.Up);
        _dn!.Update(0, feet);
        Image with = await Capture();
        who.Visible = false;
        // Unlike MeasureStance, only one empty capture is compared here.
        Image gone = await Capture();
        who.Visible = true;
        int w = with.GetWidth(), h = with.GetHeight();
        bool[] mask = new bool[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                Color c = with.GetPixel(x, y), s = gone.GetPixel(x, y);
                mask[y * w + x] = Mathf.Max(Mathf.Abs(c.R - s.R),
                    Mathf.Max(Mathf.Abs(c.G - s.G), Mathf.Abs(c.B - s.B))) > .04f;
            }
        for (int y = 0; y < h; y++)
        {
            int last = -100;
            for (int x = 0; x < w; x++)
                if (mask[y * w + x])
                {
                    if (x - last > 1 && x - last <= 3)
                        for (int f = last + 1; f < x; f++) mask[y * w + f] = true;
                    last = x;
                }
        }
        Vector2 vpSize = GetViewport().GetVisibleRect().Size;
        float kx = w / vpSize.X, ky = h / vpSize.Y;
        // The seed column is taken 1.1 above the feet.
        int cx = Mathf.RoundToInt(_cam.UnprojectPosition(feet + new Vector3(0, 1.1f, 0)).X * kx);
        // Female fallback heights are scaled by 0.95: shoulder 1.3775 and waist 1.0165. Bone
        // heights replace them whenever the skeleton has the bones.
        float scale = female ? .95f : 1f;
        int shoulder = 0, waist = int.MaxValue;
        float shoulderY = 1.45f * scale, waistY = 1.07f * scale;
        Skeleton3D? skel = who.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault() as Skeleton3D;
        if (skel != null)
        {
            if (skel.FindBone("upperarm_l") >= 0) shoulderY = BoneY("upperarm_l");
            if (skel.FindBone("spine_01") >= 0) waistY = BoneY("spine_01");
        }
        // The shoulder is the widest row from 0.06 above to 0.04 below; the waist is the narrowest
        // row 0.14 to 0.05 above.
        for (int y = Row(shoulderY + .06f); y <= Row(shoulderY - .04f); y++)
            shoulder = Math.Max(shoulder, RowWidth(y));
        for (int y = Row(waistY + .14f); y <= Row(waistY + .05f); y++)
            waist = Math.Min(waist, RowWidth(y));
        // Pixel height between the ground and 1.8 × scale, logged as a rough scale check.
        int height = Row(0) - Row(1.8f * scale);
        float ratio = shoulder > 0 ? (float)waist / shoulder : 0;
        GD.Print($"[silüet] {label}: omuz {shoulder} px, bel {waist} px, bel/omuz {ratio:0.00} (boy ≈ {height} px)");
        Image tile = Image.CreateEmpty(SilhouetteSheet.W, SilhouetteSheet.H, false, Image.Format.Rgb8);
        // The tile is centered on the seed column, with the ground row 8 above the tile bottom.
        int left = cx - 45, bottom = Row(0) - SilhouetteSheet.H + 8;
        for (int ty = 0; ty < SilhouetteSheet.H; ty++)
            for (int tx = 0; tx < SilhouetteSheet.W; tx++)
            {
                int sx = left + tx, sy = bottom + ty;
                float v = sx >= 0 && sy >= 0 && sx < w && sy < h && mask[sy * w + sx] ? with.GetPixel(sx, sy).Luminance : .12f;
                tile.SetPixel(tx, ty, new Color(v, v, v));
            }
        sheet.Put(row, col, tile);

        int Row(float m) =>
            Mathf.RoundToInt(_cam!.UnprojectPosition(feet + new Vector3(0, m, 0)).Y * ky);

        // Same search as MeasureStance's RowWidth, but the seed search reaches only 5 px.
        int RowWidth(int y)
        {
            if (y < 0 || y >= h) return 0;
            int seed = -1;
            for (int d = 0; d < 6 && seed < 0; d++)
            {
                if (cx + d < w && mask[y * w + cx + d]) seed = cx + d;
                else if (cx - d >= 0 && mask[y * w + cx - d]) seed = cx - d;
            }
            if (seed < 0) return 0;
            int l = seed, r = seed;
            while (l > 0 && mask[y * w + l - 1]) l--;
            while (r < w - 1 && mask[y * w + r + 1]) r++;
            return r - l + 1;
        }

        // The result is a height above the feet; it is only called after FindBone succeeded.
        float BoneY(string n) =>
            (skel!.GlobalTransform * skel.GetBoneGlobalPose(skel.FindBone(n)).Origin).Y - feet.Y;
    }

    /// <summary>
    /// A 560 × 1800 image holding 4 × 6 stance tiles, pre-filled with the same 0.12 gray used for
    /// tile backgrounds.
    /// </summary>
    sealed class StanceSheet
    {
        readonly Image _img = Image.CreateEmpty(4 * StanceW, 6 * StanceH, false, Image.Format.Rgb8);

        public StanceSheet() => _img.Fill(new Color(.12f, .12f, .12f));

        /// <summary>
        /// Copies the whole tile to column col, row row.
        /// </summary>
        public void Put(int row, int col, Image tile) =>
            _img.BlitRect(tile, new Rect2I(0, 0, StanceW, StanceH), new Vector2I(col * StanceW, row * StanceH));

        public void Save(string path)
        {
            _img.SavePng(path);
            GD.Print("[animshots] " + Path.GetFileNameWithoutExtension(path));
        }
    }

    /// <summary>
    /// A 360 × 900 image holding 4 × 6 silhouette tiles of 90 × 150, pre-filled with 0.12 gray.
    /// </summary>
    sealed class SilhouetteSheet
    {
        public const int W = 90;
        public const int H = 150;
        readonly Image _img = Image.CreateEmpty(4 * W, 6 * H, false, Image.Format.Rgb8);

        public SilhouetteSheet() => _img.Fill(new Color(.12f, .12f, .12f));

        public void Put(int row, int col, Image tile) =>
            _img.BlitRect(tile, new Rect2I(0, 0, W, H), new Vector2I(col * W, row * H));

        public void Save(string path)
        {
            _img.SavePng(path);
            GD.Print("[animshots] " + Path.GetFileNameWithoutExtension(path));
        }
    }
}
