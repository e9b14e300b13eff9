// Stand-in for the game's server: GM commands ("/gm <command> <player> <args>" arrives as GmCommand).
// Every account may use them on this stand-in; each job group registers the commands it needs.
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public sealed partial class Game
{
    partial void RegisterGm() => Handles((p, msg) =>
    {
        if (msg is not GmCommand gm) return false;
        var words = gm.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0 || !_gm.TryGetValue(words[0].ToLowerInvariant(), out var run))
        {
            Send(p, new GmResult(false, $"Bilinmeyen komut: {(words.Length > 0 ? words[0] : "")}"));
            return true;
        }
        try { run(p, words[1..]); }
        catch (GmError e) { Send(p, new GmResult(false, e.Message)); }
        return true;
    });

    /// <summary>The player a GM command names (its first word), or the sender when it names none.</summary>
    public Player GmTarget(Player sender, string[] args) =>
        args.Length == 0 ? sender
        : AllPlayers.FirstOrDefault(o => Evvelia.Shared.NameRules.ToNameKey(o.Name) == Evvelia.Shared.NameRules.ToNameKey(args[0]))
          ?? throw new GmError($"Oyuncu yok: {args[0]}");

    public static long GmNumber(string[] args, int index) =>
        index < args.Length && long.TryParse(args[index], out long n) ? n : throw new GmError("Sayı bekleniyordu.");
}

public sealed class GmError : Exception
{
    public GmError(string message) : base(message) { }
}
