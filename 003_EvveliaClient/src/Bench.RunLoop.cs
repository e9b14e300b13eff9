/*
 * Benchmarks a list of camera views one after another. For each view it builds a fresh world under
 * this node, sets the map, forced weather and hour, and places the camera. It then lets the scene
 * settle, times a fixed number of drawn frames and prints frame, draw and view-specific
 * statistics. Finally it saves a screenshot and frees the world before the next view starts. Every
 * awaited engine signal keeps the views strictly sequential, and the shared static map and weather
 * overrides are reset after the loop. Summary rows are written to a CSV per quality level, then
 * the game quits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

public partial class Bench : Node3D
{
    /// <summary>Net --bench ile kurup köke ekler; ölçüm hemen başlar ve bitince oyun kapanır.</summary>
    public override void _Ready() => Run();

    /// <summary>
    /// Each await hands control back to the engine and resumes on a later frame, so one call of
    /// this method spans the entire benchmark.
    /// </summary>
    async void Run()
    {
        // Without vsync and a frame cap, frame times reflect rendering cost rather than the
        // monitor refresh or a limit.
        DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
        Godot.Engine.MaxFps = 0;

        // This string is printed here and reused in the CSV header line added after the loop.
        var gpu = $"{RenderingServer.GetVideoAdapterVendor()} {RenderingServer.GetVideoAdapterName()} ({RenderingServer.GetCurrentRenderingDriverName()})";
        var size = GetViewport().GetVisibleRect().Size;
        var quality = GameSettings.QualityNames[GameSettings.Quality];
        GD.Print($"[bench] gpu={gpu} boyut={size.X}x{size.Y} kalite={quality} kare={Frames}");
        // Header row; a comment line is inserted above it at the end.
        var summary = new List<string> { "gorunum,kalite,fps,ort_ms,p95_ms,en_kotu_ms" };

        foreach (var entry in Views)
        {
            // The foreach variable cannot be reassigned, so a local copy lets the record be
            // replaced with a `with` expression below.
            var view = entry;
            // Only holds comma-separated view names; when it is empty, every view runs.
            if (Only.Length > 0 && !Only.Split(',').Contains(view.Name)) continue;
            var world = new Node3D { Name = "Dunya_" + view.Name };
            AddChild(world);
            WorldBuilder.Use(view.Map);
            // Static weather overrides apply to whichever world is built next; they are set back
            // to null after the loop.
            Hava.ForceRain = view.Name is "evvelia_yagmur" or "yagmur_karakter" or "savas_yagmur" ? 1f : 0f;
            Hava.ForceFog = view.Name == "evvelia_sis" ? 1f : 0f;
            var daynight = WorldBuilder.Build(world);
            daynight.SetTime(view.Hour, 7200);
            GameSettings.ApplyToScene(this);
            var extras = Extras(world, view);
            // When Extras returns a pair, it replaces the camera's From and At points for this
            // view.
            if (extras is { } e) view = view with { From = e.Item1, At = e.Item2 };
            // Moves each direct-child avatar onto the terrain height at its X/Z.
            foreach (var avatar in world.GetChildren().OfType<Avatar>())
            {
                var position = avatar.Position;
                position.Y = WorldBuilder.HeightAt(avatar.Position.X, avatar.Position.Z);
                avatar.Position = position;
            }

            _cam = new Camera3D { Fov = 60f, Far = GameSettings.CameraFar };
            world.AddChild(_cam);
            _cam.MakeCurrent();
            // From and At give heights above the ground, so the ground height at their X/Z is
            // added to each.
            _cam.Position = view.From + Vector3.Up * WorldBuilder.GroundAt(view.From.X, view.From.Z);
            _cam.LookAt(view.At + Vector3.Up * WorldBuilder.GroundAt(view.At.X, view.At.Z), Vector3.Up);
            // Updates the day-night cycle around the player position when the view has one,
            // otherwise around the camera position.
            daynight.Update(0, view.Player ?? view.From);

            // Marker gaps are only sampled for levha_kamp, during warm-up frames 3 to 44.
            var gaps = new Dictionary<Avatar, (float Min, float Base, float Lift)>();
            // 45 processed frames plus a 1.2 s timer let the scene settle before timing starts.
            for (var i = 0; i < 45; i++)
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                if (view.Name == "levha_kamp" && i >= 3) SampleMarkerGaps(world, gaps);
            }
            await ToSignal(GetTree().CreateTimer(1.2), SceneTreeTimer.SignalName.Timeout);

            // Kalabalık sahnelerde animasyon önbellekleri açılıp kapanır; yavaş PC'lerde toplanan
            // avatarlar odağa gelmeden sayım bir kare küçük kalıyordu. Toplanması ölçmeden biter.
            if (view.Name is "evvelia_savas" or "savas_yagmur" or "savas_ogle" or "savas_gece"
                or "savas_ogle_ters" or "savas_kalabalik" or "savas_yakin" or "savas_ganimet")
                await ToSignal(GetTree().CreateTimer(2.0), SceneTreeTimer.SignalName.Timeout);

            var times = new List<double>(Frames);
            var rid = GetViewport().GetViewportRid();
            // Enables per-viewport GPU and CPU render-time measurement that is read inside the
            // loop.
            RenderingServer.ViewportSetMeasureRenderTime(rid, true);
            double gpuSum = 0, cpuSum = 0, procSum = 0;
            // prev is taken before the first wait, so the first sample includes pre-loop time; it
            // is removed later.
            var prev = Time.GetTicksUsec();
            for (var i = 0; i < Frames; i++)
            {
                await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
                var now = Time.GetTicksUsec();
                // Tick difference in microseconds converted to milliseconds.
                times.Add((now - prev) / 1000.0);
                prev = now;
                gpuSum += RenderingServer.ViewportGetMeasuredRenderTimeGpu(rid);
                cpuSum += RenderingServer.ViewportGetMeasuredRenderTimeCpu(rid);
                procSum += Godot.Performance.GetMonitor(Godot.Performance.Monitor.TimeProcess) * 1000.0;
            }
            GD.Print(string.Format(CultureInfo.InvariantCulture, "[bench] {0} gpu={1:F3} cizim_cpu={2:F3} surec={3:F3}",
                view.Name, gpuSum / Frames, cpuSum / Frames, procSum / Frames));
            // These rendering counts describe only the most recent frame, not an average.
            GD.Print($"[bench] {view.Name} cizim_cagrisi={RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalDrawCallsInFrame)} nesne={RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalObjectsInFrame)} ucgen={RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalPrimitivesInFrame)}");
            // Drops the first sample. At least two frames are needed, or Average has no data.
            times.RemoveAt(0);
            var avg = times.Average();
            var sorted = times.OrderBy(t => t).ToList();
            // 95th percentile by index: with 299 samples, 299 × 0.95 = 284.05, which truncates to
            // index 284.
            var p95 = sorted[(int)(sorted.Count * 0.95)];
            var worst = sorted[sorted.Count - 1];
            // FPS comes from the mean frame time: an average of 16.67 ms gives 60.
            var fps = 1000.0 / avg;
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture keeps '.' as the decimal separator, so numbers do not clash with
            // the CSV commas.
            summary.Add(string.Format(inv, "{0},{1},{2:F0},{3:F2},{4:F2},{5:F2}", view.Name, quality, fps, avg, p95, worst));
            GD.Print(string.Format(inv, "[bench] {0,-14} fps={1,5:F0} ort={2,6:F2} ms p95={3,6:F2} ms efekt={4}/{5} toplam={6}",
                view.Name, fps, avg, p95, Vfx.Live, Vfx.Cap, Vfx.Spawned));
            if (view.Name is "karakter_kalabalik" or "savas_kalabalik" or "evvelia_savas")
            {
                // For each visible avatar in front of the camera, projects a ground point offset
                // toward the camera and records its screen X, Y and horizontal distance.
                var spots = new List<string>();
                foreach (var avatar in world.GetChildren().OfType<Avatar>())
                {
                    if (!avatar.Visible || _cam.IsPositionBehind(avatar.GlobalPosition)) continue;
                    var toCam = _cam.GlobalPosition - avatar.GlobalPosition;
                    toCam.Y = 0;
                    // An avatar directly under the camera has no horizontal direction to
                    // normalize, so it is skipped.
                    if (toCam.LengthSquared() < 0.0001f) continue;
                    // Offset = max(0.42, radius × 1.25) × 0.72. A radius of 0.3 gives max(0.42,
                    // 0.375) × 0.72 ≈ 0.30.
                    var foot = avatar.GlobalPosition + toCam.Normalized()
                        * Mathf.Max(0.42f, avatar.BodyRadius * 1.25f) * 0.72f;
                    var p = _cam.UnprojectPosition(foot);
                    spots.Add(string.Format(inv, "{0:F0},{1:F0},{2:F1}", p.X, p.Y, toCam.Length()));
                }
                GD.Print($"[bench] leke_noktalari {view.Name} {string.Join(";", spots)}");
            }
            if (view.Name == "levha_kamp")
            {
                // Only avatars whose plate world position was set take part in the font range and
                // lift count.
                var placed = world.GetChildren().OfType<Avatar>().Where(a => a.PlateWorldPosition != default).ToList();
                var fonts = placed.Select(a => a.PlateFontPx1080()).ToList();
                var rects = Avatar.PlateRects;
                // Counts each overlapping pair of plate rectangles once, checking n(n−1)/2 pairs.
                int clash = 0;
                for (var i = 0; i < rects.Count; i++)
                    for (var j = i + 1; j < rects.Count; j++)
                        if (rects[i].Intersects(rects[j])) clash++;
                GD.Print(string.Format(CultureInfo.InvariantCulture,
                    "[bench] levha yazı {0:F1}–{1:F1} px (1080p) levha={2} çakışan={3} kaydırılan={4}",
                    fonts.Min(), fonts.Max(), rects.Count, clash, placed.Count(a => a.PlateLift > 0.01f)));
                // Yazının gerçek kayma ölçüsü: izlenen işaretin yük–levha aralığı kayan avatarda
                // daralıyor; bu bütçeyi aşan bir daralma doğrudan ölçülür, sonuç satırına der.
                var lifted = gaps.Where(kv => kv.Value.Lift > 0.01f).ToList();
                // Largest shrink from Base to Min among lifted markers, or 0 when no marker was
                // lifted.
                var worstS = lifted.Count > 0 ? lifted.Max(kv => kv.Value.Base - kv.Value.Min) : 0f;
                // DefaultIfEmpty makes Min and Max report 0 instead of failing when no gaps were
                // sampled.
                var dx = gaps.Values.Select(g => g.Base).DefaultIfEmpty(0f);
                GD.Print(string.Format(CultureInfo.InvariantCulture,
                    "[bench] levha_kamp isaret={0} kayan_isaret={1} isaret-levha {2:F1}–{3:F1} px, kayarken degisim en cok {4:F1} px",
                    gaps.Count, lifted.Count, dx.Min(), dx.Max(), worstS));
            }
            // Ordinal sort makes the line order stable. Values in metres are multiplied by 100 for
            // centimetres, and sink is rest height minus the W component.
            if (view.Name == "sinif_bekleme")
                foreach (var (node, (half, lift, slide)) in ClassIdle.Probe.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                    GD.Print(string.Format(CultureInfo.InvariantCulture,
                        "[bench] bekleme {0,-22} leğen öne {1:F1}→{2:F1} göğüs öne {3:F1}→{4:F1} baş öne {5:F1}→{6:F1} " +
                        "leğen yük. {7:F1}→{8:F1} (çökme {10:F1}→{11:F1}) cm, ayak kayması ≤ {9:F1} cm; " +
                        "tüm klipte en kötü baş {12:F1}, çökme {13:F1} cm",
                        node, half.X * 100f, lift.X * 100f, half.Y * 100f, lift.Y * 100f,
                        half.Z * 100f, lift.Z * 100f, half.W * 100f, lift.W * 100f, slide * 100f,
                        (ClassIdle.RestHeight.GetValueOrDefault(node) - half.W) * 100f,
                        (ClassIdle.RestHeight.GetValueOrDefault(node) - lift.W) * 100f,
                        ClassIdle.Worst.GetValueOrDefault(node).Head * 100f,
                        ClassIdle.Worst.GetValueOrDefault(node).Sink * 100f));
            if (view.Name is "agac_yakin" or "orman_kiyi" or "evvelia_gun" or "kamp_meydani")
            {
                // Collects tree MultiMesh cells by name prefix, then splits them into cells
                // carrying the lod_titresim meta and other cells that use visibility-range fading.
                var cells = world.FindChildren("*", "MultiMeshInstance3D", true, false).Cast<MultiMeshInstance3D>()
                                 .Where(m => { var n = m.Name.ToString();
                                     return n.StartsWith("kayin_") || n.StartsWith("cam_") || n.StartsWith("ardic_") || n.StartsWith("kuru_") || n.StartsWith("anit_") || n.StartsWith("uzak_"); }).ToList();
                GD.Print($"[bench] {view.Name} agac_hucre={cells.Count} titresimli={cells.Count(m => m.HasMeta("lod_titresim"))} " +
                         $"saydam_solma={cells.Count(m => !m.HasMeta("lod_titresim") && m.VisibilityRangeFadeMode != GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled)}");
            }
            if (view.Name == "karakter_kalabalik")
            {
                // Materials are counted as distinct instance ids; every surface is counted,
                // including those without a material.
                var materials = new HashSet<ulong>();
                var surfaces = 0;
                foreach (var mesh in world.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
                    for (var s = 0; s < mesh.Mesh.GetSurfaceCount(); s++)
                    {
                        var material = mesh.GetActiveMaterial(s);
                        surfaces++;
                        if (material != null) materials.Add(material.GetInstanceId());
                    }
                var draws = RenderingServer.GetRenderingInfo(RenderingServer.RenderingInfo.TotalDrawCallsInFrame);
                GD.Print($"[bench] karakter_kalabalik malzeme={materials.Count} yuzey={surfaces} cizim_cagrisi={draws}");
                var crowd = world.GetChildren().OfType<Avatar>().ToList();
                GD.Print($"[bench] karakter_kalabalik birlesik={crowd.Count(x => x.MergedSurfaces > 0)}/{crowd.Count} " +
                         $"yuzey={crowd.Sum(x => x.MergedSurfaces)} uretilen={Avatar.MergeBuilt} onbellek_isabet={Avatar.MergeHits}");
                // Groups visible avatar geometry by type plus the first 10 characters of its name.
                // A node under an ancestor named Silah_, Zirh_, Ek_ or Giyim_ becomes, for
                // example, "Silah_*". The sorted dictionary gives alphabetical output.
                var items = new SortedDictionary<string, int>();
                foreach (var avatar in crowd)
                    foreach (var geometry in avatar.FindChildren("*", "GeometryInstance3D", true, false).Cast<GeometryInstance3D>())
                    {
                        if (!geometry.IsVisibleInTree()) continue;
                        // Meshes add their surface count; other geometry counts as 1.
                        var count = geometry is MeshInstance3D { Mesh: { } itemMesh } ? itemMesh.GetSurfaceCount() : 1;
                        var name = geometry.Name.ToString();
                        var key = geometry.GetType().Name + ":" + (name.Length > 10 ? name.Substring(0, 10) : name);
                        // Names starting with '@' also get their parent and grandparent names
                        // appended to the key.
                        if (name.StartsWith("@"))
                            key = key + "<" + (string)geometry.GetParent()?.Name + "<" + (string)geometry.GetParent()?.GetParent()?.Name;
                        for (var parent = geometry.GetParent(); parent != null && parent != avatar; parent = parent.GetParent())
                        {
                            var part = parent.Name.ToString();
                            if (part.StartsWith("Silah_") || part.StartsWith("Zirh_") || part.StartsWith("Ek_") || part.StartsWith("Giyim_"))
                            {
                                key = part.Split('_')[0] + "_*";
                                break;
                            }
                        }
                        items[key] = items.GetValueOrDefault(key) + count;
                    }
                GD.Print("[bench] karakter_kalabalik kalemler: " + string.Join(", ", items.Select(kv => $"{kv.Key}={kv.Value}")));
            }
            // The `or` patterns bind inside `is`, so this reads IdleRecording && (name is one of
            // the three).
            var run = IdleRecording && view.Name is "sinif_bekleme" or "levha_kamp" or "npc_bekleme";
            if (run) await RecordIdle(world, view.Name);
            if (view.Name == "binek_yakin") await RecordMount(world);
            if (view.Name == "yetenek_seridi") await RecordSkills(world);
            var ambient = view.Name is "kamp_meydani" or "yayla" or "erlik_esigi" or "evvelia_yagmur" or "evvelia_sis";
            if (AmbientRecording && ambient) await RecordAmbient(world, view.Name);
            if (view.Name is "evvelia_yagmur" or "evvelia_sis" or "yagmur_karakter") await MeasureWeather(world, view.Name, daynight);

            // Waits one more drawn frame so the captured image shows the state after the
            // recordings above.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);

            // Bir kare CPU senkronunu bekler; okuma geciktiğinde grup bir kare önceki durumu yakalıyordu
            var image = GetViewport().GetTexture().GetImage();
            // Creates the output directory, including any parents, before saving.
            DirAccess.MakeDirRecursiveAbsolute(Dir);
            image.SavePng(System.IO.Path.Combine(Dir, Prefix + view.Name + ".png"));
            // Plate group statistics are computed from the screenshot image just captured.
            if (view.Name is "karakter_kalabalik" or "savas_kalabalik" or "levha_kamp")
                PlateGroupStats(world, view.Name, image);
            if (view.Name.StartsWith("ganimet_")) await MeasureLoot(world, view.Name, image);
            await MeasureValues(world, view.Name, daynight);
            // QueueFree deletes the world at frame end; the following frame wait ensures it is
            // gone before the next view builds.
            world.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }

        // Restores map 1 and clears the weather overrides so later play is not forced.
        WorldBuilder.Use(1);
        Hava.ForceRain = null;
        Hava.ForceFog = null;

        summary.Insert(0, $"# gpu={gpu}; boyut={size.X}x{size.Y}");
        // One file per quality key; a later run at the same quality overwrites it.
        var path = System.IO.Path.Combine(Dir, "bench_" + GameSettings.QualityKeys[GameSettings.Quality] + ".csv");
        System.IO.File.WriteAllLines(path, summary);
        GD.Print("[bench] yazıldı: " + path);
        Shutdown.Quit(GetTree());
    }
}
