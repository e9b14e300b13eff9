/*
 * Runs a scripted mounted-rider bench: it steps the mount through a timed table of stages, each
 * setting speed and camera, and after every drawn frame reads the viewport and skeleton poses.
 * Each frame it may collect thumbnails and stills, pelvis-to-seat distance, leg-to-barrel
 * clearance, seat height range, mane lean and hoof ground speed relative to mount speed. After the
 * table ends it captures a horse-only image, a horseless background and a sun-facing shot,
 * assembles a thumbnail strip, and prints the collected statistics. It relies on _mount, Dir,
 * Prefix and the helpers BarrelVertices, BarrelClearance and HorseValueP99 elsewhere in Bench.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Evvelia.ClientCore;

namespace Evvelia.Client;

public partial class Bench : Node3D
{
    private async Task RecordMount(Node3D world)
    {
        // Nothing is recorded without a mount driver; the output directory is created before any
        // PNG is saved.
        if (_mount is null) return;
        DirAccess.MakeDirRecursiveAbsolute(Dir);

        var rider = _mount.Rider;
        var inv = CultureInfo.InvariantCulture;

        var frames = new List<Image>();
        var pelvisToSeat = new List<float>();
        var legClearance = new Dictionary<string, float>();
        var extLift = new Dictionary<string, (float lo, float hi)>();
        var hoofSamples = new List<(string gait, int bone, float up, float cps)>();
        int blendFrames = 0;

        // Each hoof point is stored in its lower-leg bone's space (inverse leg pose times foot
        // origin, using poses at this moment), so later frames can re-project it through the
        // current leg pose; pairs with a missing bone are dropped, and with no skeleton both
        // barrel and hooves are empty.
        var horseSkel = rider.HorseNode?.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault() as Skeleton3D;
        Vector3[] barrel = horseSkel is not null ? BarrelVertices(rider.HorseNode!) : [];
        (int bone, Vector3 local)[] hooves = horseSkel is not null
            ? new[] { ("FrontLowLeg.L", "FrontFoot.L"), ("FrontLowLeg.R", "FrontFoot.R"), ("BackLowLeg.L", "BackFoot.L"), ("BackLowLeg.R", "BackFoot.R") }
                .Select(p => (leg: horseSkel.FindBone(p.Item1), foot: horseSkel.FindBone(p.Item2)))
                .Where(x => x.leg >= 0 && x.foot >= 0)
                .Select(x => (x.leg, horseSkel.GetBoneGlobalPose(x.leg).AffineInverse() * horseSkel.GetBoneGlobalPose(x.foot).Origin))
                .ToArray()
            : [];
        // Previous-frame world hoof positions keyed by leg bone; cleared whenever sampling stops,
        // so a speed is never taken across a gap.
        var prv = new Dictionary<int, Vector3>();
        // Snapshot of _mount.Runs; if it changes between frames, that frame is left out of hoof
        // sampling.
        int runs = _mount.Runs;

        // T is each stage's end time in seconds since t0, so a stage runs from the previous T up
        // to its own; at t = 9.0 the first T above it is 10.0, giving "donus" at speed 4.0.
        var call = new (float T, string Stage, float Speed, MountDriver.CamMode Cam)[]
        {
            (4.0f, "adim",    3.2f, MountDriver.CamMode.ThreeQuarter),
            (8.0f, "dortnal", 8.0f, MountDriver.CamMode.Side),
            (10.0f, "donus",   4.0f, MountDriver.CamMode.ThreeQuarter),
            (11.5f, "dur",     0.0f, MountDriver.CamMode.ThreeQuarter),
            (13.1f, "inme",    0.0f, MountDriver.CamMode.ThreeQuarter),
            (14.7f, "binme",   0.0f, MountDriver.CamMode.ThreeQuarter),
        };
        // Per key: largest absolute lean, sum of squared leans and sample count, later reduced to
        // a maximum and an RMS.
        var maneLean = new Dictionary<string, (float SalMax, float SalToplam, int SalN)>();
        ulong t0 = Time.GetTicksMsec();
        // Index of the active stage; starting at -1 forces the first frame to apply stage
        // settings.
        int gecis = -1;
        float nextThumbAt = 0.0f;
        var savedStills = new HashSet<string>();
        for (;;)
        {
            // Waiting for FramePostDraw lets each viewport read below return the frame just drawn.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            float t = (Time.GetTicksMsec() - t0) / 1000f;
            // FindIndex gives -1 once t passes the last T (14.7 s); the mount is then stopped,
            // switched to "ak_at" and given one second before the loop ends.
            int i = Array.FindIndex(call, c => t < c.T);
            if (i < 0)
            {
                _mount.Speed = 0.0f;
                _mount.Cam = MountDriver.CamMode.ThreeQuarter;
                rider.SetMount("ak_at");
                await ToSignal(GetTree().CreateTimer(1.0), SceneTreeTimer.SignalName.Timeout);
                break;
            }
            // Speed, camera and mount changes happen only on a stage's first frame; the print
            // names the previous stage, clamped to index 0 on the first.
            if (i != gecis)
            {
                gecis = i;
                _mount.Speed = call[i].Speed;
                _mount.Cam = call[i].Cam;
                GD.Print(string.Format(inv, "[bench] binek_yakin aşama {0}: at klibi {1} ×{2:F2}, doğal yürüyüş/dörtnal {3:F2}/{4:F2} m/sn",
                    call[Math.Max(0, i - 1)].Stage, rider.HorseClip, rider.HorseClipScale, rider.HorseGait.walk, rider.HorseGait.gallop));
                if (call[i].Stage == "inme") rider.SetMount(null);
                if (call[i].Stage == "binme") rider.SetMount("boz_at");
            }
            string n = call[i].Stage;
            // During "donus" (8–10 s) the turn rate is +0.9 until 9.0 s and -0.9 after, turning
            // one way and then back.
            _mount.TurnRate = n == "donus" ? (t < call[i].T - 1f ? 0.9f : -0.9f) : 0.0f;
            if (rider.MountBlending) blendFrames++;

            // Each named step saves its still only once. The times are chosen inside each step:
            // 2.5 s falls in 0–4, 6.5 s in 4–8 and 9.4 s in 8–10. savedStills.Add below keeps a second
            // save from happening.
            bool stillDue = ((n == "adim" && t > 2.5f) || (n == "dortnal" && t > 6.5f)
                        || (n == "donus" && t > 9.4f)) && !savedStills.Contains(n);
            // The viewport is read only when a thumbnail or a still is due.
            Image frame = t >= nextThumbAt || stillDue ? GetViewport().GetTexture().GetImage() : null;
            if (frame is not null && stillDue && savedStills.Add(n))
                frame.SavePng(Path.Combine(Dir,
                    Prefix + "binek_yakin_" + n switch { "adim" => "34_adim", "donus" => "donus", _ => "yan_dortnal" } + ".png"));
            if (frame is not null && t >= nextThumbAt)
            {
                // Advancing by a fixed 1/3 s rather than from t keeps a three-per-second target;
                // after a slow stretch, overdue slots are taken one per frame.
                nextThumbAt += 1f / 3f;
                // Resizing a duplicate leaves the full-size frame as it was.
                Image img = (Image)frame.Duplicate();
                img.Resize(192, 108, Image.Interpolation.Bilinear);
                frames.Add(img);
            }

            // Measurements wait until the rider is settled and the skeleton still exists; hoof
            // history is dropped meanwhile.
            if (!rider.MountSettled || horseSkel is null || !GodotObject.IsInstanceValid(horseSkel))
            {
                prv.Clear();
                continue;
            }

            if (rider.Mane is { } mane)
            {
                // The last 0.5 s of "dur" (11.0–11.5 s) is kept under its own key "dur_son".
                string key = n == "dur" && t > call[i].T - 0.5f ? "dur_son" : n;
                float lean = Mathf.Abs(mane.Lean(1));
                var birik = maneLean.GetValueOrDefault(key);
                maneLean[key] = (Mathf.Max(birik.SalMax, lean), birik.SalToplam + lean * lean, birik.SalN + 1);
            }

            if (rider.RiderSkeleton is { } rs)
            {
                int b = rs.FindBone("pelvis");
                if (b >= 0 && rider.RiderSeat is { } seat)
                {
                    // Bone pose origins are in skeleton space, so the skeleton's global transform
                    // brings them to world space.
                    var at = rs.GlobalTransform * rs.GetBoneGlobalPose(b).Origin;
                    pelvisToSeat.Add(at.DistanceTo(seat.GlobalPosition));

                    foreach (string bn in new[] { "calf_l", "calf_r", "foot_l", "foot_r" })
                    {
                        int bi = rs.FindBone(bn);
                        if (bi < 0 || barrel.Length == 0) continue;
                        float clr = BarrelClearance(horseSkel, barrel, rs.GlobalTransform * rs.GetBoneGlobalPose(bi).Origin);
                        // Keeps the smallest clearance seen per bone; NaN results are skipped, so
                        // a bone appears only if it ever produced a number.
                        if (!float.IsNaN(clr)) legClearance[bn] = Mathf.Min(legClearance.GetValueOrDefault(bn, float.MaxValue), clr);
                    }

                    // The first second of each moving stage is skipped: "adim" before 1 s,
                    // "dortnal" before 5 s.
                    if (n is "adim" or "dortnal" && t > (n == "adim" ? 1f : 5f))
                    {
                        // Seat height above the rider's root; its min and max per stage give the
                        // lift range printed later.
                        float dy = seat.GlobalPosition.Y - rider.GlobalPosition.Y;
                        var mm = extLift.GetValueOrDefault(n, (lo: float.MaxValue, hi: float.MinValue));
                        extLift[n] = (Mathf.Min(mm.lo, dy), Mathf.Max(mm.hi, dy));
                    }
                }
            }

            // Same windows as above, and only while Runs is unchanged since the last frame.
            if (n is "adim" or "dortnal" && t > (n == "adim" ? 1f : 5f) && _mount.Runs == runs)
            {
                float dt = (float)GetProcessDeltaTime();
                float gz = WorldBuilder.HeightAt(rider.GlobalPosition.X, rider.GlobalPosition.Z);
                foreach (var (b, loc) in hooves)
                {
                    // Re-projects the stored foot point through the leg bone's current pose into
                    // world space.
                    var at = horseSkel.GlobalTransform * (horseSkel.GetBoneGlobalPose(b) * loc);
                    // Relative speed is horizontal travel / dt / mount speed (floored at 0.1):
                    // 0.02 m in 0.016 s at speed 8 gives 1.25 / 8 ≈ 0.16. Height is measured
                    // against terrain under the rider, not under the hoof.
                    if (prv.TryGetValue(b, out var onceki) && dt > 0.0f)
                        hoofSamples.Add((n, b, at.Y - gz, new Vector2(at.X - onceki.X, at.Z - onceki.Z).Length() / dt / Mathf.Max(0.1f, _mount.Speed)));
                    prv[b] = at;
                }
            }
            else prv.Clear();

            runs = _mount.Runs;
        }

        // The rider's node is hidden and one process frame plus a draw pass let that take effect
        // before the horse-only capture.
        if (rider.RiderSkeleton?.GetParent() is Node3D riderNode) riderNode.Visible = false;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image horseOnly = GetViewport().GetTexture().GetImage();
        horseOnly.SavePng(Path.Combine(Dir, Prefix + "binek_yakin_ak_at.png"));
        Image bos = null;
        // A frame without the horse serves as background for HorseValueP99; it stays null when
        // there is no horse node.
        if (rider.HorseNode is { } horseNode)
        {
            horseNode.Visible = false;
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            bos = GetViewport().GetTexture().GetImage();
            horseNode.Visible = true;
        }
        // The same measure is taken with and without the background image, and both are printed.
        float coverageP99 = HorseValueP99(horseOnly, rider, bos);
        float coverageP99Plain = HorseValueP99(horseOnly, rider, null);

        float dayanma = float.NaN;
        if (rider.HorseNode is { } hn && GetViewport().GetCamera3D() is { } cam
            && world.FindChildren("*", "DirectionalLight3D", true, false).Cast<DirectionalLight3D>().FirstOrDefault() is { } sun)
        {
            // Mount processing is paused while the camera is placed by hand, and resumed after
            // both shots.
            _mount.SetProcess(false);
            // The sun's Z axis is flattened to the ground plane; a near-vertical sun falls back to
            // Vector3.Back.
            var sunDir = sun.GlobalBasis.Z with { Y = 0 };
            sunDir = sunDir.LengthSquared() > 0.0001f ? sunDir.Normalized() : Vector3.Back;
            // Point in the horse's own frame, 1.25 up and 0.75 along its +Z.
            var rumpPoint = hn.GlobalPosition + hn.GlobalBasis * new Vector3(0, 1.25f, 0.75f);
            // The camera sits 3.6 m from that point on the sun's side and 0.9 m higher.
            cam.GlobalPosition = rumpPoint + sunDir * 3.6f + Vector3.Up * 0.9f;
            cam.LookAt(rumpPoint);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            Image sunShot = GetViewport().GetTexture().GetImage();
            hn.Visible = false;
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            Image sunBackground = GetViewport().GetTexture().GetImage();
            hn.Visible = true;
            sunShot.SavePng(Path.Combine(Dir, Prefix + "binek_yakin_ak_at_gunes.png"));
            dayanma = HorseValueP99(sunShot, rider, sunBackground);
            _mount.SetProcess(true);
        }

        // Ten columns by four rows of 192×108 thumbnails make 1920×432; thumbnail 13 lands at x
        // 576, y 108.
        var serit = Image.CreateEmpty(1920, 432, false, Image.Format.Rgb8);
        for (int k = 0; k < Math.Min(40, frames.Count); k++)
        {
            // Thumbnails are converted to the strip's Rgb8 format before blitting.
            frames[k].Convert(Image.Format.Rgb8);
            serit.BlitRect(frames[k], new Rect2I(0, 0, 192, 108), new Vector2I(k % 10 * 192, k / 10 * 108));
        }
        serit.SavePng(Path.Combine(Dir, Prefix + "binek_yakin_serit.png"));

        // Values are printed in centimetres; DefaultIfEmpty makes the maximum NaN when there are
        // no samples.
        GD.Print(string.Format(inv, "[bench] binek_yakin leğen–eyer ortanca {0:F1} cm, en çok {1:F1} cm (kare {2})",
            Median(pelvisToSeat) * 100f, pelvisToSeat.DefaultIfEmpty(float.NaN).Max() * 100f, pelvisToSeat.Count));
        GD.Print("[bench] binek_yakin bacak–gövde payı (cm, + dışarıda): "
            + string.Join(", ", legClearance.Select(kv => string.Format(inv, "{0} {1:F1}", kv.Key, kv.Value * 100f))));
        foreach (var (n, (lo, hi)) in extLift)
            GD.Print(string.Format(inv, "[bench] binek_yakin gövde iniş-kalkış {0}: {1:F1} cm", n, (hi - lo) * 100f));
        var kayma = new Dictionary<string, List<float>>();
        // For each gait and hoof, samples within 2.5 cm of that hoof's lowest height count as
        // ground contact, and their relative speeds join the gait's list; a lowest height of 0.03
        // admits heights below 0.055.
        foreach (var g in hoofSamples.GroupBy(x => (x.gait, x.bone)))
        {
            float alt = g.Min(x => x.up);
            if (!kayma.TryGetValue(g.Key.gait, out var liste))
                kayma[g.Key.gait] = liste = new List<float>();
            liste.AddRange(g.Where(x => x.up < alt + 0.025f).Select(x => x.cps));
        }
        GD.Print(string.Format(inv, "[bench] binek_yakin gövde köşesi {0}", barrel.Length));
        // The second figure is the RMS, the square root of the sum of squares over the count.
        GD.Print("[bench] binek_yakin yele yatması (ense, derece, en çok/kok): "
            + string.Join(", ", maneLean.Select(kv => string.Format(inv, "{0} {1:F1}/{2:F1}", kv.Key,
                Mathf.RadToDeg(kv.Value.SalMax), Mathf.RadToDeg(Mathf.Sqrt(kv.Value.SalToplam / kv.Value.SalN))))));
        foreach (var (n, liste) in kayma)
            GD.Print(string.Format(inv, "[bench] binek_yakin toynak kayması {0}: ortanca %{1:F0} (örnek {2})", n, Median(liste) * 100f, liste.Count));
        GD.Print(string.Format(inv, "[bench] binek_yakin geçiş karesi {0}, ak at kaplama değer p99 %{1:F0} (dikdörtgen, eyer ve çiçek dahil %{3:F0}), güneşe bakan sağrı kaplama p99 %{4:F0}, şerit {2} kare",
            blendFrames, coverageP99 * 100f, frames.Count, coverageP99Plain * 100f, dayanma * 100f));
    }

    /// <summary>
    /// For an even count this takes the upper middle element: [1, 2, 3, 4] gives index 2, value 3;
    /// an empty list gives NaN.
    /// </summary>
    private static float Median(List<float> x) => x.Count == 0 ? float.NaN : x.OrderBy(v => v).ElementAt(x.Count / 2);
}
