/*
 * Builds benchmark scenes for the Godot client and measures them. It spawns test avatars into a
 * given world node: a ten-player group fighting six wolves, a camp of nine NPCs, or single
 * monsters. CrowdDemo drives a repeating timer that cycles casters, targets and skills so that
 * effects stay on screen. PlateGroupStats, SampleMarkerGaps and RecordIdle read nameplates, rings,
 * markers and idle animations through the active camera and the viewport image. Every spawner
 * takes its entity id from the shared _id counter, which moves forward once per avatar.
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

public partial class Bench : Node3D
{
    public bool DebugValues { get; init; }

    /// <summary>
    /// Places ten players and six wolves a few metres apart, then starts a timer that keeps casting
    /// skills and auto-attacks between them indefinitely.
    /// </summary>
    private void CrowdDemo(Node3D world)
    {
        Vfx.Init(world);
        // The class for player i is classes[i], so the melee Alp players sit at indices 0, 3, 6
        // and 9.
        var classes = new[]
        {
            CharacterClass.Alp, CharacterClass.Mergen, CharacterClass.Kam, CharacterClass.Alp, CharacterClass.Kam,
            CharacterClass.Mergen, CharacterClass.Alp, CharacterClass.Mergen, CharacterClass.Kam, CharacterClass.Alp,
        };
        var players = new List<Avatar>();
        for (int i = 0; i < 10; i++)
        {
            long id = _id++;
            // The position passed in the entity info is zero; the node position set below replaces
            // it.
            var player = Avatar.Create(new EntityInfo(id, $"Yiğit {i + 1}", Side.AkBoylar, classes[i], 20, new Vec3(0f, 0f, 0f), 0f,
                MoveState.Idle, EntityKind.Player, "", 100, 100, null, 0, null, null, null, null, 0, 0), false, 0);
            // Only the first four players are marked as party members, so party-only visuals
            // appear on a subset of the crowd.
            player.SetPartyMember(i < 4);
            bool melee = classes[i] == CharacterClass.Alp;
            // Alp players are shifted 2.5 along X and placed at z 183.5, nearer the wolves, while
            // ranged players stay at z 179.5. Adding i % 3 * 0.7 staggers them into three rows.
            // For example, i = 3 (Alp) gives x = 121 + 3.9 + 2.5 = 127.4 and z = 183.5.
            player.Position = new Vector3(121f + i * 1.3f + (melee ? 2.5f : 0f), 0f, (melee ? 183.5f : 179.5f) + i % 3 * 0.7f);
            player.Rotation = new Vector3(0f, MathF.PI * 0.85f, 0f);
            world.AddChild(player);
            players.Add(player);
        }

        var wolves = new List<Avatar>();
        for (int i = 0; i < 6; i++)
        {
            // The wolves run along X in 2.1 steps, alternate between z 187 and 188.6, and all face
            // yaw -2.6.
            wolves.Add(Spawn(world, "Kara Kurt", "kara_kurt", 124f + i * 2.1f, 187f + i % 2 * 1.6f, 20, -2.6f));
        }

        // Each class has six skills. The index step / 10 % 6 means every player casts the same
        // slot during one round of ten ticks.
        var rotation = new Dictionary<CharacterClass, string[]>
        {
            [CharacterClass.Alp] = new[] { "alp_yarma", "alp_kilic_kasirgasi", "alp_bozkurt_hamlesi", "alp_kurt_kani", "alp_kut_darbesi", "alp_savas_narasi" },
            [CharacterClass.Mergen] = new[] { "mergen_cifte_ok", "mergen_kartal_gozu", "mergen_zehirli_uc", "mergen_ok_yagmuru", "mergen_delen_ok", "mergen_togrul_oku" },
            [CharacterClass.Kam] = new[] { "kam_ruh_cagirma", "kam_erlik_zinciri", "kam_kara_yel", "kam_ulgen_isigi", "kam_kut_alma", "kam_erlik_laneti" },
        };

        int step = 0;
        // The 0.1 s wait gives ten casts per second. The timer is parented to the world, so it
        // lives and dies with it.
        var timer = new Godot.Timer { WaitTime = 0.1, Autostart = true };
        world.AddChild(timer);
        timer.Timeout += () =>
        {
            // The caster changes every tick, the target every three ticks and the skill slot every
            // ten ticks. For example, step 13 gives caster players[3], target wolves[4] and skill
            // slot 1.
            var caster = players[step % 10];
            var target = wolves[step / 3 % 6];
            string skill = rotation[caster.Class][step / 10 % 6];
            var entry = SkillFx.Resolve(skill, caster, false);
            // Ground effects get the target's position and no target entity. Self effects, which
            // include ground effects, get no target entity either.
            bool ground = entry.Fx is "arrow_rain" or "area" or "breath";
            bool self = ground || entry.Fx is "whirl" or "stomp" or "war_cry";
            SkillFx.Play(skill, caster, self ? null : target, ground ? (Vector3?)target.GlobalPosition : null, 0f);
            if (SkillFx.IsMelee(entry.Fx))
            {
                // The last argument is true on every seventh tick (step % 7 == 0).
                Hit(caster, target, skill, step % 7 == 0);
            }
            else
            {
                // Effects that are not melee get no Hit call here, only a flash and a reaction
                // pushed along the caster-to-target direction.
                target.HitFlash(false);
                target.HitReact(target.GlobalPosition - caster.GlobalPosition, false);
            }

            // On every fourth tick, the current target wolf strikes back. The victim index
            // advances once per four ticks, so all ten players are hit within 40 ticks.
            if (step % 4 == 0)
            {
                var victim = players[step / 4 % 10];
                SkillFx.AutoAttack(target, victim);
                Hit(target, victim, "attack", false);
            }

            step++;
        };
    }

    /// <summary>
    /// Logs one line of nameplate and ring statistics for the current frame image and the live
    /// avatars in the world.
    /// </summary>
    private void PlateGroupStats(Node3D world, string name, Image img)
    {
        var avatars = world.GetChildren().OfType<Avatar>().ToList();
        var plates = Avatar.PlateRects;
        int overlapping = 0;
        // Each unordered pair of placed plate rectangles is tested once (k > j), so three mutually
        // overlapping plates count as 3.
        for (int j = 0; j < plates.Count; j++)
        {
            for (int k = j + 1; k < plates.Count; k++)
            {
                if (plates[j].Intersects(plates[k]))
                {
                    overlapping++;
                }
            }
        }

        int shown = avatars.Count(a => a.PlateShown && a.PlateVisibleNow);
        var partyRings = avatars.Where(a => a.InMyParty && a.SideRingVisible).ToList();
        int enemyRings = avatars.Count(a => a.Kind == EntityKind.Monster && a.SideRingVisible);
        var grayDiffs = new List<float>();
        // Without a camera, no ring samples are taken and the contrast field prints "-".
        var cam = GetViewport().GetCamera3D();
        if (cam != null)
        {
            foreach (var avatar in partyRings)
            {
                float radius = avatar.SideRingRadius;
                // Sixteen directions, 22.5° apart, compare brightness on the ring radius with
                // brightness at 1.35 times that radius. This measures how much the ring stands out
                // from the ground just outside it.
                for (int p = 0; p < 16; p++)
                {
                    float angle = p * Mathf.Tau / 16f;
                    var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    // A direction counts only when both points are in front of the camera and
                    // inside the image.
                    if (RingBrightness(img, cam, avatar, radius, dir, 1f) is float inner
                        && RingBrightness(img, cam, avatar, radius, dir, 1.35f) is float outer)
                    {
                        grayDiffs.Add(inner - outer);
                    }
                }
            }
        }

        // After sorting, index Count / 2 is the median. For an even count it takes the upper
        // middle value, for example index 2 of 4.
        grayDiffs.Sort();
        GD.Print(string.Format(Ci,
            "[bench] levha_grup {0} gorunen={1} yerlesen={2} cakisan={3} parti_halka={4} dusman_halka={5} parti_halka_gri_fark={6}",
            name, shown, plates.Count, overlapping, partyRings.Count, enemyRings,
            grayDiffs.Count > 0 ? grayDiffs[grayDiffs.Count / 2].ToString("F2", Ci) : "-"));
    }

    /// <summary>
    /// Avatarın ayağından `dir` yönünde halka yarıçapının `scale` katı uzaktaki yer noktasının
    /// karedeki gri parlaklığı; nokta kameranın arkasında ya da karenin dışındaysa null.
    /// </summary>
    private static float? RingBrightness(Image img, Camera3D cam, Avatar avatar, float radius, Vector3 dir, float scale)
    {
        var at = avatar.GlobalPosition + dir * radius * scale;
        if (cam.IsPositionBehind(at)) return null;
        var p = cam.UnprojectPosition(at);
        int x = (int)p.X, y = (int)p.Y;
        if (x < 0 || y < 0 || x >= img.GetWidth() || y >= img.GetHeight()) return null;
        return Gray(img.GetPixel(x, y));
    }

    /// <summary>
    /// Samples the world for about 30 seconds and saves a contact sheet of 90 thumbnails. It logs
    /// idle variant counts, posture ranges and how often pairs of non-player avatars play the same
    /// clip in the same phase.
    /// </summary>
    private async Task RecordIdle(Node3D world, string name)
    {
        var ci = CultureInfo.InvariantCulture;
        var avs = world.GetChildren().OfType<Avatar>().Where(a => a.Animator != null).ToList();
        // The variant count is recorded at the start so that the log reports only the variants
        // chosen during the recording.
        var start = avs.ToDictionary(a => a, a => a.Animator.VariantCount);
        var samples = new List<(string Clip, float Phase)[]>();
        var thumbs = new List<Image>();
        var alpMain = new List<float>();
        var posture = new Dictionary<CharacterClass, (float, float, float, float)>();
        var alpVar = new List<float>();
        ulong t0 = Time.GetTicksMsec();

        for (int i = 0; i < 90; i++)
        {
            // Sample i waits until i * 1000 / 3 ms have passed, which is one sample every 333 ms.
            // Sample 1 waits for 333 ms, and the last sample, 89, waits for 29,666 ms.
            while (Time.GetTicksMsec() - t0 < (ulong)(i * 1000 / 3))
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            }

            // Waiting for FramePostDraw ensures the viewport texture holds a fully drawn frame
            // before it is read.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var thumb = GetViewport().GetTexture().GetImage();
            // At 192×108, ten thumbnails per row and nine rows fill exactly the 1920×972 sheet.
            thumb.Resize(192, 108, Image.Interpolation.Bilinear);
            thumbs.Add(thumb);
            // Each sample array follows the order of avs, so sample[i] belongs to avs[i]. The pair
            // check below depends on this.
            samples.Add(avs.Select(a => (a.Animator.CurrentClip, a.Animator.ClipPhase)).ToArray());

            foreach (var avatar in avs.Where(a => a.Kind == EntityKind.Player))
            {
                if (avatar.Animator.Posture() is { } pose)
                {
                    // The tuple is (max pelvisZ, max dip, min pelvisZ, min dip). The
                    // MinValue/MaxValue defaults let the first pose set all four values.
                    var range = posture.GetValueOrDefault(avatar.Class, (float.MinValue, float.MinValue, float.MaxValue, float.MaxValue));
                    posture[avatar.Class] = (Mathf.Max(range.Item1, pose.pelvisZ), Mathf.Max(range.Item2, pose.dip),
                        Mathf.Min(range.Item3, pose.pelvisZ), Mathf.Min(range.Item4, pose.dip));
                }
            }

            foreach (var avatar in avs.Where(a => a.Kind == EntityKind.Player && a.Class == CharacterClass.Alp))
            {
                // NaN readings are skipped. Valid readings are scaled by 100 and go to the variant
                // list when IdleVariant starts with "sinif", otherwise to the main list.
                float pelvis = avatar.Animator.PelvisForward();
                if (!float.IsNaN(pelvis))
                {
                    (avatar.Animator.IdleVariant.StartsWith("sinif", StringComparison.Ordinal) ? alpVar : alpMain).Add(pelvis * 100f);
                }
            }
        }

        var sheet = Image.CreateEmpty(1920, 972, false, Image.Format.Rgb8);
        for (int q = 0; q < thumbs.Count; q++)
        {
            // BlitRect needs the source and the sheet in the same format, so each thumbnail is
            // converted to Rgb8 first.
            thumbs[q].Convert(Image.Format.Rgb8);
            // Thumbnail q lands at column q % 10 and row q / 10. For example, q = 23 goes to (576,
            // 216).
            sheet.BlitRect(thumbs[q], new Rect2I(0, 0, 192, 108), new Vector2I(q % 10 * 192, q / 10 * 108));
        }

        DirAccess.MakeDirRecursiveAbsolute(Dir);
        sheet.SavePng(Path.Combine(Dir, Prefix + name + "_serit.png"));

        foreach (var avatar in avs)
        {
            string label = avatar.Kind != EntityKind.Player ? avatar.TemplateId : avatar.Class.ToString();
            GD.Print($"[bench] bekleme_kayit {name} {label} cesitleme={avatar.Animator.VariantCount - start[avatar]} bekleme={avatar.Animator.IdleClip}");
        }

        foreach (var (cls, range) in posture)
        {
            // Each range is printed from minimum to maximum: Item3 to Item1 for pelvisZ, and Item4
            // to Item2 for dip.
            GD.Print(string.Format(ci,
                "[bench] bekleme_kayit duruş {0} (dövüş dışı) baş öne {1:F1}–{2:F1} cm, leğen çökmesi {3:F1}–{4:F1} cm",
                cls, range.Item3 * 100f, range.Item1 * 100f, range.Item4 * 100f, range.Item2 * 100f));
        }

        if (alpMain.Count + alpVar.Count > 0)
        {
            // If only variant samples exist, the main range prints as 0.0–0.0 because of
            // DefaultIfEmpty.
            GD.Print(string.Format(ci, "[bench] bekleme_kayit Alp leğen öne: ana {0:F1}–{1:F1} cm, çeşitleme {2} cm (örnek {3})",
                alpMain.DefaultIfEmpty(0f).Min(), alpMain.DefaultIfEmpty(0f).Max(),
                alpVar.Count > 0 ? $"{alpVar.Min():F1}–{alpVar.Max():F1}" : "-", alpVar.Count));
        }

        // These are indices into avs, so they also index each sample array.
        var npcs = Enumerable.Range(0, avs.Count).Where(i => avs[i].Kind != EntityKind.Player).ToList();
        int pairs = 0;
        int samePhasePairs = 0;
        float worst = 0f;
        foreach (int i in npcs)
        {
            foreach (int j in npcs.Where(j => j > i))
            {
                int shared = 0;
                int inPhase = 0;
                foreach (var sample in samples)
                {
                    // Empty clip names never count as shared. The phase difference wraps around
                    // the cycle: 0.98 and 0.01 differ by 0.97, which wraps to 0.03 and counts as
                    // in phase.
                    if (sample[i].Clip == sample[j].Clip && sample[i].Clip.Length != 0)
                    {
                        shared++;
                        float diff = Mathf.Abs(sample[i].Phase - sample[j].Phase);
                        if (Mathf.Min(diff, 1f - diff) < 0.04f)
                        {
                            inPhase++;
                        }
                    }
                }

                pairs++;
                // A pair that shares a clip in fewer than 10 of the 90 samples still counts in
                // pairs but is left out of the ratio and the worst value.
                if (shared >= 10)
                {
                    float ratio = (float)inPhase / shared;
                    worst = Mathf.Max(worst, ratio);
                    if (ratio > 0.5f)
                    {
                        samePhasePairs++;
                    }
                }
            }
        }

        GD.Print(string.Format(ci, "[bench] bekleme_kayit {0} npc={1} cift={2} ayni_evrede_cift={3} en_cok_ayni_evre=%{4:F0}",
            name, npcs.Count, pairs, samePhasePairs, worst * 100f));
    }

    /// <summary>
    /// Places nine camp NPCs at fixed points, each turned toward the point (55, 53), and gives
    /// quest givers a quest marker.
    /// </summary>
    private void CampPlates(Node3D world)
    {
        var camp = new (string Template, string Name, EntityKind Kind, float X, float Z)[]
        {
            ("tuccar_kutlu_bay", "Tüccar Kutlu Bay", EntityKind.Merchant, 72f, 58f),
            ("ak_ayaz_ata", "Ayaz Ata", EntityKind.QuestGiver, 57f, 71f),
            ("ak_kam_isil_ana", "Kam Işıl Ana", EntityKind.QuestGiver, 71f, 73f),
            ("san_agasi_alpagu", "Şan Ağası Alpagu", EntityKind.Merchant, 80f, 72f),
            ("ak_coban_bozkir", "At Çobanı Bozkır", EntityKind.QuestGiver, 55f, 63f),
            ("ak_toren_beyi", "Töre Beyi Atmaca", EntityKind.QuestGiver, 64f, 69.5f),
            ("ak_ambarci_saruk", "Ambarcı Saruk Ata", EntityKind.Merchant, 70f, 54f),
            ("ak_ulak_capar", "Ulak Çapar", EntityKind.Merchant, 66f, 58f),
            ("demirci_kuyas_usta", "Demirci Kuyaş Usta", EntityKind.Merchant, 58f, 54f),
        };
        foreach (var npc in camp)
        {
            float yaw = Formulas.YawFromDirection(55f - npc.X, 53f - npc.Z);
            long id = _id++;
            var avatar = Avatar.Create(new EntityInfo(id, npc.Name, Side.AkBoylar, CharacterClass.None, 10, new Vec3(npc.X, 0f, npc.Z), yaw,
                MoveState.Idle, npc.Kind, npc.Template, 100, 100, null, 0, null, null, null, null, 0, 0), false, 0);
            avatar.Position = new Vector3(npc.X, 0f, npc.Z);
            avatar.Rotation = new Vector3(0f, yaw, 0f);
            world.AddChild(avatar);
            if (npc.Kind == EntityKind.QuestGiver)
            {
                // After _id++, _id is id + 1, so an odd id gets Available and an even id gets
                // ReadyToTurnIn. Because the ids are shared and consecutive, the markers follow id
                // parity rather than strictly alternating between quest givers.
                avatar.SetQuestMarker(_id % 2 == 0 ? QuestMarker.Available : QuestMarker.ReadyToTurnIn);
            }
        }
    }

    /// <summary>
    /// Folds one frame into a dictionary owned by the caller, keeping for each avatar the smallest
    /// and largest screen gap between plate and marker and the largest PlateLift seen across calls.
    /// </summary>
    private void SampleMarkerGaps(Node3D world, Dictionary<Avatar, (float, float, float)> gaps)
    {
        var cam = GetViewport().GetCamera3D();
        if (cam == null)
        {
            return;
        }

        foreach (var avatar in world.GetChildren().OfType<Avatar>())
        {
            if (avatar.MarkerWorldPosition is not { } marker || cam.IsPositionBehind(marker))
            {
                continue;
            }

            // Screen Y grows downward, so a positive gap means the plate is drawn below the
            // marker.
            float gap = cam.UnprojectPosition(avatar.PlateWorldPosition).Y - cam.UnprojectPosition(marker).Y;
            gaps[avatar] = gaps.TryGetValue(avatar, out var seen)
                ? (Mathf.Min(seen.Item1, gap), Mathf.Max(seen.Item2, gap), Mathf.Max(seen.Item3, avatar.PlateLift))
                : (gap, gap, avatar.PlateLift);
        }
    }

    /// <summary>
    /// Creates a level-given monster with no side, sets its node position and yaw to match its
    /// entity info, and adds it to the world.
    /// </summary>
    private Avatar Spawn(Node3D world, string name, string template, float x, float z, int level, float rot)
    {
        long id = _id++;
        var avatar = Avatar.Create(new EntityInfo(id, name, Side.None, CharacterClass.None, level, new Vec3(x, 0f, z), rot,
            MoveState.Idle, EntityKind.Monster, template, 100, 100, null, 0, null, null, null, null, 0, 0), false, 0);
        avatar.Position = new Vector3(x, 0f, z);
        avatar.Rotation = new Vector3(0f, rot, 0f);
        world.AddChild(avatar);
        return avatar;
    }
}
