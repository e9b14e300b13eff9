namespace Evvelia.Tests;

/// <summary>The capture and benchmark rigs, run as a user runs them in the host's display mode.</summary>
public class RigsTests
{
    static string Tail(Run.Result r) => $"exit {r.ExitCode}\n" + string.Join('\n', r.Output.Split('\n').TakeLast(40));

    static void AssertPng(string path, int width, int height)
    {
        Assert.True(File.Exists(path), "missing " + path);
        var b = File.ReadAllBytes(path);
        // PNG signature, then the IHDR chunk: width and height big-endian at bytes 16 and 20.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, b[..4]);
        Assert.Equal(width, b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19]);
        Assert.Equal(height, b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
    }

    [Fact]
    public void MenuShots_SavesTheFourMenuShots_AndQuits()
    {
        var dir = Path.Combine(Repo.TempDir(), "menu");
        var r = Run.Client($"--menushots \"{dir}\"", TimeSpan.FromSeconds(60), hostArgs: "--display --resolution 640x360");
        Assert.True(r.ExitCode == 0, Tail(r));
        foreach (var name in new[] { "20_ana_menu", "21_ayarlar", "21b_ayarlar_kontroller", "21c_emegi_gecenler" })
            AssertPng(Path.Combine(dir, name + ".png"), 640, 360);
    }

    [Fact]
    public void Bench_OneViewFewFrames_SavesItsImageAndTheCsv()
    {
        var dir = Path.Combine(Repo.TempDir(), "bench");
        var r = Run.Client($"--bench \"{dir}\" --only evvelia_gun --frames 30 --prefix b_ --quality dusuk",
            TimeSpan.FromSeconds(90), hostArgs: "--display");
        Assert.True(r.ExitCode == 0, Tail(r));
        Assert.Contains("kare=30", r.Output);
        AssertPng(Path.Combine(dir, "b_evvelia_gun.png"), 1280, 720);
        // Only the one view: no other view's image, and one data row under the header.
        Assert.Single(Directory.GetFiles(dir, "*.png"));
        var csv = File.ReadAllLines(Path.Combine(dir, "bench_dusuk.csv")).Where(l => !l.StartsWith('#')).ToArray();
        Assert.Equal("gorunum,kalite,fps,ort_ms,p95_ms,en_kotu_ms", csv[0]);
        Assert.Single(csv[1..]);
        Assert.StartsWith("evvelia_gun,", csv[1]);
    }
}
