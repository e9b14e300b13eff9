using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;

namespace Evvelia.Client;

/// <summary>Önizleme kareleri (--preview DİZİN): ölçüm görünümlerinin (Bench.Views) kamera
/// pozlarından, sahnesiz ve verilen saatte (--hour, varsayılan 11) haritaların kareleri alınır,
/// DİZİN'e PNG olarak kaydedilir ve oyun kapanır. --set virgüllü ad ya da ad başı listesiyle
/// görünümleri seçer (ör. "savas,yayla"); boşsa hepsi çekilir.</summary>
public partial class Preview : Node
{
    public string Dir { get; init; } = "";
    public float Hour { get; init; } = 11f;
    public string ShotSet { get; init; } = "";

    public override async void _Ready()
    {
        string[] set = ShotSet.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var views = Bench.Views.Where(v => set.Length == 0 || set.Any(s => v.Name.StartsWith(s, StringComparison.Ordinal))).ToList();
        GD.Print($"[onizleme] {views.Count} kare, saat {Hour:0.##}");
        // Hava her çalıştırmada aynı olsun: yağmur ve sis kapalı (Bench gibi, sonunda geri bırakılır).
        Hava.ForceRain = 0f;
        Hava.ForceFog = 0f;
        // Each map is built once and all of its views are taken from that one world.
        foreach (var map in views.GroupBy(v => v.Map))
        {
            var world = new Node3D { Name = "Onizleme_" + map.Key };
            AddChild(world);
            WorldBuilder.Use(map.Key);
            var dn = WorldBuilder.Build(world);
            dn.SetTime(Hour, 7200);
            GameSettings.ApplyToScene(world);
            var cam = new Camera3D { Fov = 60f, Far = GameSettings.CameraFar };
            world.AddChild(cam);
            cam.MakeCurrent();
            foreach (var v in map)
            {
                // From and At hold heights above the ground, as in the bench.
                cam.Position = v.From + Vector3.Up * WorldBuilder.GroundAt(v.From.X, v.From.Z);
                cam.LookAt(v.At + Vector3.Up * WorldBuilder.GroundAt(v.At.X, v.At.Z), Vector3.Up);
                dn.Update(0, v.Player ?? v.From);
                await Shot(v.Name);
            }
            world.QueueFree();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        WorldBuilder.Use(1);
        Hava.ForceRain = null;
        Hava.ForceFog = null;
        Shutdown.Quit(GetTree());
    }

    /// <summary>Birkaç kare bekleyip (akış ve gölgeler otursun) çizilen kareyi kaydeder.</summary>
    async Task Shot(string name)
    {
        for (int i = 0; i < 20; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        Image img = GetViewport().GetTexture().GetImage();
        DirAccess.MakeDirRecursiveAbsolute(Dir);
        img.SavePng(Path.Combine(Dir, name + ".png"));
        GD.Print("[onizleme] " + name);
    }
}
