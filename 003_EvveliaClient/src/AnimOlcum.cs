/*
 * Measures animation clips from their curves rather than from a rendered scene. _Ready builds a
 * root node, measures the three player classes and the monster templates through Measure, then the
 * horse through Hooves. The result lines are gathered by Line, written to Output, and the process
 * quits. The Only flags pick which sections run. When Shots is non-empty, a daylit scene and
 * camera are built first, so Measure and Hooves can freeze a pose and Shot can save it. Shots must
 * therefore be set before _Ready runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Animasyon ölçümü (--animolcum ÇIKTI): oyuncu sınıflarının, canavarların ve atın
/// kliplerini eğrilerinden ölçer — yürüyüş/koşu hızı ve sol ayak basışı, vuruş anı, ölümde yere
/// çarpış, toynak basışları —, satırları ÇIKTI dosyasına yazar ve kapanır. --kalibre elle ayar
/// tablosunun (ModelAnimator.CalibratedGait) satırlarını da verir; --dev yalnız devleri ölçer;
/// --vurus, --olum, --nal yalnız o bölümü; --shots DİZİN verilirse vuruş ve ölüm anında donmuş
/// kareler de kaydedilir.</summary>
public partial class AnimOlcum : Node
{
    /// <summary>
    /// Report path; a relative path is resolved against the working directory when the report is
    /// written.
    /// </summary>
    public string Output { get; init; } = "";
    /// <summary>
    /// Calibrate forces the gait section in Measure even when VurusOnly or OlumOnly is set, and it
    /// also runs the body sections when only NalOnly is given.
    /// </summary>
    public bool Calibrate { get; init; }
    /// <summary>
    /// Replaces Monsters with Giants and skips the player classes and the hooves.
    /// </summary>
    public bool GiantsOnly { get; init; }
    public bool VurusOnly { get; init; }
    public bool OlumOnly { get; init; }
    public bool NalOnly { get; init; }
    /// <summary>Kare dizini; boşsa kare alınmaz (Net onu kurulumdan sonra atar).</summary>
    public string Shots { get; set; } = "";

    /// <summary>Avatar.Build'in model seçtiği canavar şablonları, küçükten büyüğe.</summary>
    static readonly string[] Monsters =
    {
        "kara_kurt", "kar_kurdu", "cor", "albasti", "kara_yek", "kormos", "kirag_ruhu", "ayaz_ruhu",
        "kara_kartal", "bora_ruhu", "abasi", "balbal_bekcisi", "kemik_bekcisi", "kizil_ana", "yek_anasi",
        "erlik_yasavulu", "kara_ayaz", "ulu_karakus", "yelbegen", "cig_devi", "tepegoz", "yalmavuz_han",
    };

    /// <summary>Devler (--dev): masallardaki dev soyundan olanlar.</summary>
    static readonly string[] Giants = { "yelbegen", "cig_devi", "tepegoz", "yalmavuz_han" };

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark, which the calibration lines need because
    /// they are emitted as C# float literals.
    /// </summary>
    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>
    /// Filled by Line; written out even after a failure.
    /// </summary>
    readonly List<string> _lines = new();
    Node3D _scene = null!;
    Camera3D? _cam;
    DayNight? _dn;
    Vector3 _spot;
    /// <summary>
    /// Entity id for the next avatar, advanced once per avatar created.
    /// </summary>
    long _id = 1;

    /// <summary>Hiçbir "yalnız" bayrağı yoksa bütün bölümler ölçülür.</summary>
    bool All => !VurusOnly && !OlumOnly && !NalOnly;

    public override async void _Ready()
    {
        // Exit code 1 if any section threw, otherwise 0.
        int code = 0;
        try
        {
            _scene = new Node3D { Name = "Sahne" };
            AddChild(_scene);
            // Ölçüm eğrilerden yapılır ve sahne istemez; yalnız kareler için gün ışığında bozkır kurulur.
            if (Shots.Length > 0)
            {
                WorldBuilder.Use(1);
                _dn = WorldBuilder.Build(_scene);
                _dn.SetTime(11, 7200);
                _cam = new Camera3D { Fov = 50, Far = 400 };
                _scene.AddChild(_cam);
                _cam.MakeCurrent();
                // Without shots _spot stays at the zero vector; the measurements do not depend on
                // the ground.
                _spot = new Vector3(246, WorldBuilder.GroundAt(246, 205), 205);
            }
            Line($"# animolcum kalibre={Calibrate} dev={GiantsOnly} vurus={VurusOnly} olum={OlumOnly} nal={NalOnly}");

            // Gövde bölümleri (yürüyüş, vuruş, ölüm) --nal tek başına verildiğinde atlanır.
            if (All || VurusOnly || OlumOnly || Calibrate)
            {
                // Player classes are built as local avatars at level 10 so they get their model
                // rig.
                if (!GiantsOnly)
                    foreach (var cls in new[] { CharacterClass.Alp, CharacterClass.Mergen, CharacterClass.Kam })
                        await Measure(cls.ToString().ToLowerInvariant(),
                            Avatar.CreateLocal(_id++, new CharacterSummary(_id, cls.ToString(), Side.AkBoylar, cls, 10, 1, null, null, 0), 0));
                foreach (string t in GiantsOnly ? Giants : Monsters)
                    await Measure(t, Avatar.Create(new EntityInfo(_id++, t, Side.None, CharacterClass.None, 10, new Vec3(_spot.X, _spot.Y, _spot.Z), 0f,
                        MoveState.Idle, EntityKind.Monster, t, 100, 100, null, 0), false));
            }
            // The horse is measured only when hooves are selected and GiantsOnly is off.
            if ((All || NalOnly) && !GiantsOnly) await Hooves();
        }
        catch (Exception e)
        {
            // The report still gets written, with the failure as its last line.
            Line("HATA " + e);
            code = 1;
        }
        // An empty directory part, as for a bare file name, skips CreateDirectory.
        string dir = Path.GetDirectoryName(Path.GetFullPath(Output));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllLines(Output, _lines);
        GD.Print($"[animolcum] yazıldı: {Output} ({_lines.Count} satır)");
        // Quit is reached on both the success and the failure path.
        Shutdown.Quit(GetTree(), code);
    }

    /// <summary>Bir birimin gövde klipleri: yürüyüş/koşu, vuruşlar, ölüm.</summary>
    async Task Measure(string label, Avatar a)
    {
        // Every unit is placed at the same spot and turned half a circle.
        a.Position = _spot;
        a.Rotation = new Vector3(0, MathF.PI, 0);
        _scene.AddChild(a);
        a.HideBar();
        // Two process frames pass before the rig is looked up.
        await Frames(2);
        var (ap, skel, root) = Rig(a);
        // A missing player, skeleton or animator logs "model yok" and frees the avatar, and the
        // remaining units still run.
        if (ap == null || skel == null || a.Animator == null)
        {
            Line($"{label}: model yok");
            a.QueueFree();
            return;
        }

        if (All || Calibrate)
        {
            Animation? walk = Clip(ap, "Walk"), run = Clip(ap, "Run");
            foreach (var (name, anim) in new[] { ("Walk", walk), ("Run", run) })
            {
                if (anim == null) continue;
                var g = Gait.Measure(skel, root, anim);
                // Gait speed is in model space and is scaled by the root's X scale to get metres
                // per second; for example, 1.20 at scale 0.5 prints 0.60 with model 1.20.
                Line(F("yuruyus {0} {1}: {2:F2} m/sn (model {3:F2}), sol basış {4:F2}, adım {5}, süre {6:F2} sn",
                    label, name, g.Speed * root.Scale.X, g.Speed, g.LeftContact, Gait.Steps(skel, root, anim).Length, anim.Length));
            }
            var (w, r) = a.Animator.NaturalGait;
            Line(F("yuruyus {0} oyunda: yürüyüş {1:F2}, koşu {2:F2}, koşuya geçiş {3:F2} m/sn", label, w, r, a.Animator.RunFrom));
            // The table keeps model-space speeds, which the animator scales by the root.
            if (Calibrate && (walk != null || run != null))
                Line(F("kalibre [\"{0}\"] = ({1:0.##}f, {2:0.##}f),", a.Animator.ClipSource,
                    walk != null ? Gait.Measure(skel, root, walk).Speed : 0f, run != null ? Gait.Measure(skel, root, run).Speed : 0f));
        }

        if (All || VurusOnly)
            foreach (string clip in ap.GetAnimationList().Where(IsStrike))
            {
                var anim = ap.GetAnimation(clip);
                // Impact is a fraction of the clip, so multiplying by its length gives seconds:
                // 0.4 of a 1.5 s clip is 0.60 s.
                float impact = Gait.Measure(skel, root, anim).Impact;
                Line(F("vurus {0} {1}: an {2:F2} ({3:F2} / {4:F2} sn)", label, clip, impact, impact * anim.Length, anim.Length));
                if (_cam != null)
                {
                    // The pose is frozen at the impact fraction; _cam exists only when Shots was
                    // set.
                    a.FreezeClip(clip, impact);
                    await Shot(a, $"{label}_{clip}_vurus");
                }
            }

        if (All || OlumOnly)
        {
            if (!a.HasClip("Death")) Line($"olum {label}: klip yok");
            else
            {
                // The death hit is in seconds; dividing by the length gives the freeze fraction,
                // and a zero length falls back to 0.
                float len = a.Animator.Length("Death"), hit = a.Animator.DeathImpactTime();
                Line(F("olum {0}: yere çarpış {1:F2} / {2:F2} sn ({3:F2})", label, hit, len, len > 0 ? hit / len : 0f));
                if (_cam != null)
                {
                    a.FreezeClip("Death", len > 0 ? hit / len : 0f);
                    await Shot(a, $"{label}_olum");
                }
            }
        }
        // Each unit is freed and a frame passes, so the next one is measured alone.
        a.QueueFree();
        await Frames(1);
    }

    /// <summary>Atın adım ve dörtnal kliplerinde her toynağın yere bastığı aralıklar.</summary>
    async Task Hooves()
    {
        // The horse only exists as a mount, so a rider is built and given the mount.
        Avatar rider = Avatar.CreateLocal(_id++, new CharacterSummary(_id, "Binici", Side.AkBoylar, CharacterClass.Alp, 10, 1, null, null, 0), 0);
        rider.Position = _spot;
        _scene.AddChild(rider);
        rider.HideBar();
        rider.SetMount("ak_at");
        await Frames(2);
        // Without a horse node both the player and the skeleton are null and the section logs
        // "model yok".
        var (ap, skel, root) = rider.HorseNode is { } horse ? Rig(horse) : (null, null, null);
        if (ap == null || skel == null)
        {
            Line("nal at: model yok");
            rider.QueueFree();
            return;
        }
        Line(F("nal at oyunda: yürüyüş {0:F2}, dörtnal {1:F2} m/sn", rider.HorseGait.walk, rider.HorseGait.gallop));
        foreach (string clip in new[] { "Walk", "Gallop" })
        {
            if (Clip(ap, clip) is not { } anim) { Line($"nal at {clip}: klip yok"); continue; }
            float len = (float)anim.Length;
            var steps = Gait.HoofSteps(skel, root, anim);
            for (int h = 0; h < Gait.Hooves.Length; h++)
            {
                // Steps carry their hoof index in Side; each hoof gets its own list.
                var mine = steps.Where(s => s.Side == h).ToList();
                // Share of the loop the hoof is planted, counting contacts that wrap past the end.
                float duty = mine.Sum(s => s.Down <= s.Up ? s.Up - s.Down : 1f - s.Down + s.Up);
                // Duty is printed as a percentage: a contact from 0.9 to 0.1 wraps and counts 1 −
                // 0.9 + 0.1 = 0.2, so 20.
                Line(F("nal at {0} {1}: basış {2} ({3}), yerde %{4:F0}", clip, Gait.Hooves[h].Hoof, mine.Count,
                    string.Join(", ", mine.Select(s => F("{0:F3}–{1:F3} sn", s.Down * len, s.Up * len))), duty * 100f));
            }
        }
        rider.QueueFree();
        await Frames(1);
    }

    /// <summary>Birimin (ya da atın) oynatıcısı, iskeleti ve eğrilerin ölçüldüğü kök.</summary>
    static (AnimationPlayer? Ap, Skeleton3D? Skel, Node3D Root) Rig(Node3D who)
    {
        // Searches recursively with owned set to false, so nodes added at runtime are found too.
        var ap = who.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
        var skel = who.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault() as Skeleton3D;
        // The root is the node the player's RootNode points to, falling back to the unit itself.
        return (ap, skel, ap?.GetNodeOrNull<Node3D>(ap.RootNode) ?? who);
    }

    static Animation? Clip(AnimationPlayer ap, string name) => ap.HasAnimation(name) ? ap.GetAnimation(name) : null;

    /// <summary>ModelAnimator'ın vuruş saydığı klipler.</summary>
    static bool IsStrike(string clip) =>
        clip.StartsWith("Attack", StringComparison.Ordinal)
        || clip.StartsWith("Cast_", StringComparison.Ordinal)
        || clip is "Slam" or "Shout" or "Block";

    /// <summary>Donmuş pozu birimin boyuna göre önden-yandan çekip Shots dizinine kaydeder.</summary>
    async Task Shot(Avatar a, string name)
    {
        // Height is at least 1 so tiny units are still framed; the camera offset scales with it,
        // so h = 2 gives (1.8, 1.2, 3.8).
        float h = Mathf.Max(1f, a.Height);
        Vector3 p = a.GlobalPosition;
        _cam!.Position = p + new Vector3(h * 0.9f, h * 0.6f, h * 1.9f);
        _cam.LookAt(p + Vector3.Up * h * 0.5f, Vector3.Up);
        _dn!.Update(0, p);
        // Six frames settle the frozen pose, and waiting for FramePostDraw ensures the viewport
        // texture holds it before it is read.
        await Frames(6);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image img = GetViewport().GetTexture().GetImage();
        // The directory is created on every shot, so Shots need not exist beforehand.
        DirAccess.MakeDirRecursiveAbsolute(Shots);
        img.SavePng(Path.Combine(Shots, name + ".png"));
        GD.Print("[animolcum] " + name);
    }

    async Task Frames(int n)
    {
        for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    void Line(string s)
    {
        // Every line is both kept for the file and printed to the console.
        _lines.Add(s);
        GD.Print("[animolcum] " + s);
    }

    static string F(string format, params object[] args) => string.Format(Ci, format, args);
}
