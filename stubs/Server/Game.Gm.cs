// Stand-in for the game's server: GM commands ("/gm <command> <player> <args>" arrives as GmCommand).
// Every account may use them on this stand-in; each job group registers the commands it needs.
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public sealed partial class Game
{
    partial void RegisterGm()
    {
        Gm("akçe", GmGold);
        Gm("akce", GmGold);
        Gm("şan", (p, args) =>
        {
            var t = GmTarget(p, args);
            long n = GmNumber(args, 1);
            t.Character.San += n;
            Send(t, new SanUpdate(n, t.Character.San, "gm"));
            Send(t, t.Character.Inventory());
            Send(t, t.Stats());
            Send(p, new GmResult(true, $"{t.Name}: +{n} şan"));
        });
        Gm("seviye", (p, args) =>
        {
            var t = GmTarget(p, args);
            SetLevel(t, (int)GmNumber(args, 1));
            Send(p, new GmResult(true, $"{t.Name}: seviye {t.Character.Level}"));
        });
        // ışınla X Z [map]: a move within the player's zone; another map is a zone change.
        Gm("ışınla", (p, args) =>
        {
            float x = GmFloat(args, 0), z = GmFloat(args, 1);
            int map = args.Length > 2 ? (int)GmNumber(args, 2) : p.Zone.Id;
            if (map == p.Zone.Id) Teleport(p, x, z);
            else ChangeZone(p, map, x, z, ZoneChangeReasons.Gm);
            Send(p, new GmResult(true, $"ışınlandı: {x:0.#} {z:0.#} ({map})"));
        });
        Handles(OnGmCommand);
    }

    void GmGold(Player p, string[] args)
    {
        var t = GmTarget(p, args);
        AddGold(t, GmNumber(args, 1), "gm");
        Send(p, new GmResult(true, $"{t.Name}: {t.Character.Gold} akçe"));
    }

    /// <summary>Moves a player to another map; the zones group does it for real.</summary>
    void ChangeZone(Player p, int map, float x, float z, string reason)
    {
        if (!_zones.ContainsKey(map)) throw new GmError($"Harita yok: {map}");
        ChangeZoneTo(p, map, x, z, reason);
    }

    partial void ChangeZoneTo(Player p, int map, float x, float z, string reason);

    static float GmFloat(string[] args, int index) =>
        index < args.Length && float.TryParse(args[index], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : throw new GmError("Sayı bekleniyordu.");

    bool OnGmCommand(Player p, IMessage msg)
    {
        if (msg is not GmCommand gm) return false;
        var words = gm.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The client's smoke driver sends the whole chat line ("/gm seviye Ad 12"); chat sends it without "/gm".
        if (words.Length > 0 && words[0].Equals("/gm", StringComparison.OrdinalIgnoreCase)) words = words[1..];
        if (words.Length == 0 || !_gm.TryGetValue(words[0].ToLowerInvariant(), out var run))
        {
            Send(p, new GmResult(false, $"Bilinmeyen komut: {(words.Length > 0 ? words[0] : "")}"));
            return true;
        }
        try { run(p, words[1..]); }
        catch (GmError e) { Send(p, new GmResult(false, e.Message)); }
        return true;
    }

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
