// Stand-in for the game's server (not rebuilt here): one in-memory world with HTTP auth and the
// LiteNetLib UDP game protocol, enough for the client's jobs to run. No persistence, no AI beyond
// wandering, no real combat formulas.
//
// Usage: Evvelia.Server [--http-port 5121] [--udp-port 5122]   (both bound to 127.0.0.1 only)
using Evvelia.Server;

int Port(string name, int fallback)
{
    int i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int p) ? p : fallback;
}

int httpPort = Port("--http-port", 5121), udpPort = Port("--udp-port", 5122);
var accounts = new Accounts();
var game = new Game(accounts, udpPort);
var http = new HttpAuth(accounts, httpPort, udpPort);
http.Start();
game.Start();
Console.WriteLine($"[sunucu] HTTP http://127.0.0.1:{httpPort}, UDP 127.0.0.1:{udpPort}");
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
game.Run(stop.Token);
http.Stop();
