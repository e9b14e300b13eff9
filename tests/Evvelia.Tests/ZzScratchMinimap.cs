using System.Reflection;
using Evvelia.Client;
using Godot;
namespace Evvelia.Tests;
[Collection("client")]
public class ZzScratchMinimap
{
    [Fact]
    public void Probe()
    {
        var sb = new System.Text.StringBuilder();
        using var server = new GameServer();
        for (int run = 0; run < 4; run++)
        {
            using var c = new ClientTree($"--server {server.Url} --autotest zzmini{run} parola123 --quest --side bozkurt");
            var placedF = typeof(Minimap).GetField("_placed", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool found = false; int frames = 0, maxMarkers = 0; string last = "";
            while (sw.Elapsed.TotalSeconds < 25 && !found)
            {
                c.Step(1);
                foreach (var m in c.All().OfType<Minimap>())
                {
                    if (m.FullView) continue; frames++; maxMarkers = Math.Max(maxMarkers, m.Markers.Count); last = $"{m.Size} {m.Player} {m.BadgeOverlapCount} {m.ClusterStats}";
                    if (m.BadgeOverlapCount == 0) continue;
                    found = true;
                    sb.AppendLine($"run {run} size {m.Size} player {m.Player}");
                    foreach (var mk in m.Markers) sb.AppendLine($"  marker {mk.World} {mk.Kind}");
                    foreach (var o in ((System.Collections.IEnumerable)placedF.GetValue(m)!).Cast<object>()) sb.AppendLine("  placed " + o);
                    break;
                }
            }
            sb.AppendLine($"run {run} found={found} frames={frames} max={maxMarkers} last={last} scene={c.Tree.CurrentScene?.GetType().Name}");
        }
        File.WriteAllText("/tmp/quests-scratch/out.txt", sb.ToString());
    }
}
