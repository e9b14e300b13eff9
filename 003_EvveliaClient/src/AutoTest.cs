/*
 * Drives an unattended smoke run: one node holds the run's settings (credentials, mode flags,
 * screenshot targets), times the run against a deadline and ends the process with an exit code.
 * Each frame _Process adds to the elapsed time, fails the run once TimeoutSeconds passes, and
 * samples frame durations while a World scene is current. Shot captures the rendered viewport into
 * ScreenshotDir and counts captures still in progress, so that Finish waits for them before
 * deciding. Finish acts once, lets FinishCheck and the network thread-violation count turn a pass
 * into a failure, prints sound, fps and result lines, then quits with 0 or 1.
 */
using System.Globalization;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>
/// Otomatik test ve regresyon sürücüsü (kullanıcı müdahalesi olmadan).
/// </summary>
public partial class AutoTest : Node
{
    public const double DefaultTimeoutSeconds = 180d;

    public string User { get; }
    public string Pass { get; }
    public double TimeoutSeconds { get; set; } = DefaultTimeoutSeconds;
    public string Phase { get; set; } = "başlangıç";
    public bool LoginStarted { get; set; }
    public bool Done { get; private set; }
    private double _elapsed;

    public string? ScreenshotDir { get; set; }
    public string? ClassChoice { get; set; }
    public string? SideChoice { get; set; }
    public string? BodyChoice { get; set; }
    public string? CharacterName { get; set; }
    public string? PartyWith { get; set; }
    public bool Screenshots => ScreenshotDir != null
        && DisplayServer.GetName() != "headless";
    public bool QuestMode { get; set; }
    public bool UpgradeMode { get; set; }
    public List<Vector2> GotoPoints { get; } = new();
    public Vector2? LookAt { get; set; }
    public string? TargetTemplate { get; set; }
    public string ShotName { get; set; } = "goto";
    public double ShotDelay { get; set; } = 0.9;
    public (float, float) Camera { get; set; } = (8.5f, 0.3f);

    /// <summary>UI ekran görüntüsü — çözünürlük etiketi de dosya adına
    /// işlenir (ui_720.jpg / ui_1080.jpg).</summary>
    public void UiShot(string name, double delay = 0) => ShotOnce(name + "_" + ResTag() + ".jpg", delay);
    private static string ResTag()
    {
        var s = DisplayServer.WindowGetSize();
        // Width decides the tag: 1920×1080 gives "1080" and 1280×720 gives "720", while any other
        // size such as 1600×900 falls back to the height, "900".
        return s.X >= 1900 ? "1080" : s.X is >= 1270 and < 1300 ? "720" : s.Y.ToString();
    }
    public bool UntargetShot { get; set; }
    public int GmLevel { get; set; }
    public bool WaitCast { get; set; }
    public bool CraftMode { get; set; }
    public bool MountMode { get; set; }
    public bool ArmorMode { get; set; }
    public bool SeeOther { get; set; }
    public bool SeeOtherMove { get; set; }
    public string[]? ArmorPick { get; set; }
    public bool PathsMode { get; set; }
    public bool MailMode { get; set; }
    public bool DestanMode { get; set; }
    public bool BoyBankMode { get; set; }
    public bool LfgMode { get; set; }
    public bool PartyHudMode { get; set; }
    public bool VisualMode { get; set; }
    public bool JumpMode { get; set; }
    public bool TradeMode { get; set; }
    public string? TradeWith { get; set; }
    public bool IconShots { get; set; }
    public bool UiScreens { get; set; }
    public bool Zone2Mode { get; set; }
    public bool DungeonShots { get; set; }
    public int Zone2Stage { get; set; }
    public bool Zone4Mode { get; set; }
    public int Zone4Stage { get; set; }
    public int Zone4Kills { get; set; }
    public string[] Frame { get; set; } = System.Array.Empty<string>();

    public AutoTest() : this("", "") { }

    public AutoTest(string user, string pass)
    {
        User = user; Pass = pass;
        // Always keeps the timeout and frame sampling running even while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
    }

    public override void _Process(double delta)
    {
        _elapsed += delta;
        // Finish returns early once Done is set, so crossing the deadline on later frames does not
        // end the run again.
        if (_elapsed > TimeoutSeconds)
            Finish(false, $"zaman aşımı ({TimeoutSeconds} sn), aşama: {Phase}");
        if (GetTree().CurrentScene is World)
        {
            _worldTime += delta;
            // Samples start only after the World scene has been current for more than 2 seconds,
            // so loading hitches are left out of the statistics.
            if (_worldTime > 2.0) _frameMs.Add(delta * 1000);
        }
    }

    /// <summary>Kare süreleri gerçek motor döngüsünden ölçülür (2 sn ısınma sonrası);
    /// kalite ve GPU ile birlikte basılır.</summary>
    private readonly List<double> _frameMs = new();
    private double _worldTime;
    private string FpsSummary()
    {
        // Fewer than 10 samples give no meaningful figures, so a placeholder is printed instead.
        if (_frameMs.Count < 10) return "fps=?";
        var s = _frameMs.OrderBy(t => t).ToList();
        // Invariant culture keeps the dot as decimal separator whatever the system locale; p95
        // indexes the sorted list, e.g. 200 samples read s[190], and for 10 or more samples the
        // index stays below Count.
        return string.Format(CultureInfo.InvariantCulture,
            "fps={0:F0} p95_ms={1:F1} kare={2} gpu=\"{3}\" kalite={4}",
            1000.0 / _frameMs.Average(), s[(int)(s.Count * 0.95)], _frameMs.Count,
            RenderingServer.GetVideoAdapterName(), GameSettings.QualityKeys[GameSettings.Quality]);
    }

    public void Log(string text) => GD.Print("[autotest] " + text);

    public void OnReturnedToLogin(string notice)
    {
        // A return to the login screen counts as failure only after login has started.
        if (LoginStarted) Finish(false, "giriş ekranına dönüldü: " + notice);
    }

    private readonly HashSet<string> _shots = new();
    private int _pendingShots;

    public async Task Shot(string name, double delay = 0)
    {
        // Each name is saved at most once per run, and nothing is saved without a directory or on
        // the headless display server.
        if (!Screenshots || !_shots.Add(name)) return;
        // The counter is raised before any await, so Finish already sees this capture as pending;
        // finally lowers it even if saving throws.
        _pendingShots++;
        try
        {
            if (delay > 0) await ToSignal(GetTree().CreateTimer(delay), SceneTreeTimer.SignalName.Timeout);
            // Waiting for FramePostDraw makes the viewport texture hold a fully drawn frame.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            var image = GetViewport().GetTexture().GetImage();
            DirAccess.MakeDirRecursiveAbsolute(ScreenshotDir!);
            // Names ending in ".jpg" are saved as JPEG at quality 0.9; any other name gets ".png"
            // appended and is saved as PNG.
            string path = Path.Combine(ScreenshotDir!, name.EndsWith(".jpg", StringComparison.Ordinal) ? name : name + ".png");
            var err = name.EndsWith(".jpg", StringComparison.Ordinal)
                ? image.SaveJpg(path, 0.9f) : image.SavePng(path);
            Log($"Ekran görüntüsü: {path} ({image.GetWidth()}×{image.GetHeight()}) {err}");
        }
        finally { _pendingShots--; }
    }

    /// <summary>
    /// The task is not awaited, so callers continue at once while the capture runs.
    /// </summary>
    public void ShotOnce(string name, double delay = 0) => Shot(name, delay);

    private bool _combatShot;
    public void OnCombat(Node world)
    {
        // Only the first combat triggers the screenshot.
        if (_combatShot) return;
        _combatShot = true;
        ShotOnce("04_savas", 1.4);
    }

    public Func<(bool ok, string text)>? FinishCheck { get; set; }

    public void Finish(bool ok, string detail)
    {
        if (Done) return;
        if (_pendingShots > 0)
        {
            // Finish retries every half second until captures in progress are done.
            GetTree().CreateTimer(0.5).Timeout += () => Finish(ok, detail);
            return;
        }
        Done = true;
        var chk = FinishCheck?.Invoke();
        // The check's text is always logged, but it can only turn a pass into a failure, never the
        // reverse.
        if (chk is { } c) { Log(c.text); if (!c.ok && ok) { ok = false; detail += " | " + c.text; } }
        if (Net.I.ThreadViolations > 0)
        {
            ok = false;
            detail += $" | ana iş parçacığı ihlali: {Net.I.ThreadViolations}";
        }
        var ses = Audio.I;
        if (ses != null) GD.Print("[ses] " + ses.Summary);
        GD.Print("[fps] " + FpsSummary());
        GD.Print((ok ? "SMOKE OK " : "SMOKE FAIL ") + detail);
        // Exit code 1 marks failure and 0 success.
        Shutdown.Quit(GetTree(), !ok ? 1 : 0);
    }
}
