using Evvelia.Client;
using Godot;
using Xunit.Abstractions;

namespace Evvelia.Tests;

[Collection("client")]
public class ZonesScratch
{
    readonly ITestOutputHelper _out;
    public ZonesScratch(ITestOutputHelper o) => _out = o;

    static void Dump(Node n, ITestOutputHelper o, string ind = "")
    {
        if (n is CanvasItem ci && !ci.Visible) return;
        if (n is Control c && (c is PanelContainer or Panel)) o.WriteLine($"{ind}{c.GetType().Name} {c.Name} {c.GetGlobalRect()} parent={c.GetParent()?.GetType().Name}/{c.GetParent()?.Name}");
        foreach (var ch in n.GetChildren()) Dump(ch, o, ind + " ");
    }

    [Fact]
    public void Scratch()
    {
        using var server = new GameServer();
        using var c = new ClientTree($"--server {server.Url} --autotest scr1 parola123 --zone2 --dungeonshots");
        c.Until(() => Net.I.MapId == 3 && c.Tree.CurrentScene is World, 60, "dungeon");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < 2.6) { c.Step(1); }
        var w = (World)c.Tree.CurrentScene;
        var hud = (Node)typeof(World).GetField("_hud", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(w)!;
        Dump(hud, _out);
    }
}
