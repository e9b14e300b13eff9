using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

// The end-to-end runs each start a server and a client; side by side on a small machine they
// starve each other's frames, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvelia.Tests;

/// <summary>Paths of the repository and of the programs built beside the tests.</summary>
static class Repo
{
    public static readonly string Root = Find();
    public static string Client => Path.Combine(Root, "003_EvveliaClient");
    public static string Bin(string dll) => Path.Combine(AppContext.BaseDirectory, dll);

    static string Find([System.Runtime.CompilerServices.CallerFilePath] string source = "")
    {
        // Above the test binaries, else above this source file (builds with another artifacts path).
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) ?? "" })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "Evvelia.sln"))) return d.FullName;
        throw new InvalidOperationException("Evvelia.sln not found above " + AppContext.BaseDirectory);
    }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "evvelia-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static int FreePort()
    {
        // A port free for both TCP (HTTP) and UDP (the game port).
        while (true)
        {
            var t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int port = ((IPEndPoint)t.LocalEndpoint).Port;
            try { using var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, port)); return port; }
            catch (SocketException) { }
            finally { t.Stop(); }
        }
    }
}

/// <summary>The game server stand-in as a process on its own ports.</summary>
sealed class GameServer : IDisposable
{
    readonly Process _p;
    readonly StringBuilder _log = new();

    public GameServer()
    {
        HttpPort = Repo.FreePort();
        int udp = Repo.FreePort();
        while (udp == HttpPort) udp = Repo.FreePort();
        UdpPort = udp;
        var ready = new TaskCompletionSource();
        _p = Run.Start(Repo.Bin("Evvelia.Server.dll"), $"--http-port {HttpPort} --udp-port {UdpPort}", null, line =>
        {
            lock (_log) _log.AppendLine(line);
            if (line.Contains("[sunucu] HTTP")) ready.TrySetResult();
        });
        if (!ready.Task.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("server did not start:\n" + Log);
    }

    public int HttpPort { get; }
    public int UdpPort { get; }
    public string Url => $"http://127.0.0.1:{HttpPort}";
    public string Log { get { lock (_log) return _log.ToString(); } }

    public void Dispose()
    {
        try { _p.Kill(true); _p.WaitForExit(5000); } catch (InvalidOperationException) { }
        _p.Dispose();
    }
}

/// <summary>Runs the client through the engine host, as a user starts it.</summary>
static class Run
{
    public static Process Start(string dll, string args, string? dataHome, Action<string> onLine)
    {
        var psi = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = Repo.Root,
        };
        if (dataHome != null) psi.Environment["XDG_DATA_HOME"] = dataHome;
        var p = new Process { StartInfo = psi };
        p.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    public sealed record Result(int ExitCode, string Output);

    /// <summary>Runs the host with the game's arguments until it quits; its own user:// folder.</summary>
    public static Result Client(string gameArgs, TimeSpan timeout, string hostArgs = "", string? dataHome = null)
    {
        var log = new StringBuilder();
        using var p = Start(Repo.Bin("GodotHost.dll"), $"--path \"{Repo.Client}\" {hostArgs} -- {gameArgs}",
            dataHome ?? Repo.TempDir(), line => { lock (log) log.AppendLine(line); });
        if (!p.WaitForExit(timeout))
        {
            p.Kill(true);
            p.WaitForExit(5000);
            lock (log) return new Result(-1, log + "\n[test] timed out");
        }
        p.WaitForExit();
        lock (log) return new Result(p.ExitCode, log.ToString());
    }

    /// <summary>An autotest run against a server: exit code 0 and SMOKE OK.</summary>
    public static string Smoke(GameServer server, string user, string flags, int timeoutSeconds, string hostArgs = "")
    {
        var r = Client($"--server {server.Url} --autotest {user} parola123 {flags}", TimeSpan.FromSeconds(timeoutSeconds), hostArgs);
        Assert.True(r.ExitCode == 0 && r.Output.Contains("SMOKE OK"),
            $"exit {r.ExitCode}\n--- client ---\n{Tail(r.Output)}\n--- server ---\n{Tail(server.Log)}");
        return r.Output;
    }

    static string Tail(string s, int lines = 60) => string.Join('\n', s.Split('\n').TakeLast(lines));
}
