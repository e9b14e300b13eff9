/*
 * Turns one chat input line into a ChatCommand value. Plain text goes to the current tab. Slash
 * commands are matched by their lowercased keyword, and the remainder is passed to Message, Split
 * or Err. Message sanitizes and length-checks outgoing text, Split peels off the first word as a
 * target name, and Err wraps a message as an Error on the System channel. Parse keeps no state, so
 * callers must supply the current tab, whisper target and last whisperer on every call.
 */
using System.Globalization;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>
/// Kind decides which fields matter: Text holds the message, error or feedback, and Target holds
/// the recipient, invitee, friend name or the "hata" bug marker.
/// </summary>
public readonly record struct ChatCommand(
    ChatCommandKind Kind,
    ChatChannel Channel = ChatChannel.Say,
    string Text = "",
    string? Target = null);

/// <summary>
/// Sohbet giriş satırını Lost Ark tarzı eğik çizgi komutlarıyla ayrıştırır (saf mantık — test edilebilir).
/// <c>/söz /s /say</c> yerel, <c>/haykır /y</c> yay, <c>/side /t</c> taraf,
/// <c>/boy /b</c> klan, <c>/parti /p</c> parti, <c>/f /fısılda</c> özel (hedef belliyse tek seferlik gönderir,
/// kanalı kilitlemez), <c>/r /yanıtla</c> son fısıldayan, <c>/invite</c>,
/// <c>/yardım</c>. Bilinmeyen <c>/komut</c> istemciye hata olarak döner (sunucuya gitmez).
/// </summary>
public static class ChatCommands
{
    /// <summary>
    /// Turkish casing lowers "I" to dotless "ı", so "/HAYKIR" becomes "haykır" and matches its case
    /// label.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    /// <param name="current">Şu anki sohbet sekmesi (düz metin bu kanala gider).</param>
    /// <param name="currentTarget">Özel sekmedeki hedef (komut hedef vermezse kullanılır).</param>
    /// <param name="lastWhisperer">Son özel mesajı atan (<c>/r</c> için).</param>
    public static ChatCommand Parse(string line, ChatChannel current, string? currentTarget, string? lastWhisperer)
    {
        // Shared by the five channel commands: with text it sends once on that channel with no
        // target, and with no text it returns SetChannel to switch the tab.
        ChatCommand Channel(ChatChannel ch, string msg) =>
            msg.Length > 0 ? Message(ch, msg, null) : new ChatCommand(ChatCommandKind.SetChannel, ch);

        // A null or whitespace-only line yields None, not an error.
        var raw = (line ?? "").Trim();
        if (raw.Length == 0) return new ChatCommand(ChatCommandKind.None);

        // Only the whisper tab supplies currentTarget; if that is null, Message returns the
        // whisper usage error.
        if (raw[0] != '/')
            return Message(current, raw, current == ChatChannel.Whisper ? currentTarget : null);

        var space = raw.IndexOf(' ');
        // The keyword runs from after the slash to the first space, so a lone "/" gives an empty
        // keyword and falls to the unknown-command error.
        var cmd = (space < 0 ? raw[1..] : raw[1..space]).ToLower(Tr);
        var rest = space < 0 ? "" : raw[(space + 1)..].Trim();

        switch (cmd)
        {
            case "söz" or "soz" or "say" or "s":
                return Channel(ChatChannel.Say, rest);
            case "haykır" or "haykir" or "yell" or "h" or "y":
                return Channel(ChatChannel.Shout, rest);
            case "side" or "taraf" or "t":
                return Channel(ChatChannel.Side, rest);
            case "boy" or "guild" or "b":
                return Channel(ChatChannel.Boy, rest);
            case "parti" or "party" or "p":
                return Channel(ChatChannel.Party, rest);
            case "fısılda" or "fisilda" or "f" or "w":
            {
                // "/f Ali selam" gives to "Ali" and text "selam" and sends once; "/f Ali" only
                // switches to a whisper tab aimed at Ali.
                var (to, text) = Split(rest);
                if (to.Length == 0) return Err("Kullanım: /f <ad> <mesaj>");
                if (text.Length > 0) return Message(ChatChannel.Whisper, text, to);
                return new ChatCommand(ChatCommandKind.SetChannel, ChatChannel.Whisper, "", to);
            }
            case "yanıtla" or "yanitla" or "r":
                // /r depends on the caller having recorded who last whispered.
                if (string.IsNullOrEmpty(lastWhisperer)) return Err(Texts.NoWhisperer);
                if (rest.Length > 0) return Message(ChatChannel.Whisper, rest, lastWhisperer);
                return new ChatCommand(ChatCommandKind.SetChannel, ChatChannel.Whisper, "", lastWhisperer);
            case "invite" or "davet":
                // Only the first word of rest is used as the name; anything after it is ignored.
                return rest.Length > 0
                    ? new ChatCommand(ChatCommandKind.Invite, ChatChannel.Say, "", Split(rest).to)
                    : Err("Kullanım: /davet <ad>");
            case "takas" or "trade":
                return rest.Length > 0
                    ? new ChatCommand(ChatCommandKind.Trade, ChatChannel.Say, "", Split(rest).to)
                    : Err(Texts.TradeUsage);
            case "ayrıl" or "ayril" or "leave":
                return new ChatCommand(ChatCommandKind.Leave);
            case "friend" or "arkadaş" or "arkadas":
                return rest.Length > 0
                    ? new ChatCommand(ChatCommandKind.FriendAdd, ChatChannel.Say, "", Split(rest).to)
                    : Err("Kullanım: /arkadaş <ad>");
            case "sil" or "unfriend":
                return rest.Length > 0
                    ? new ChatCommand(ChatCommandKind.FriendRemove, ChatChannel.Say, "", Split(rest).to)
                    : Err("Kullanım: /sil <ad>");
            case "gm":
                return rest.Length > 0
                    ? new ChatCommand(ChatCommandKind.Gm, ChatChannel.System, rest)
                    : Err(BoyWarTexts.GmUsage);
            case "bug" or "geri" or "hata" or "feedback" or "geribildirim":
            {
                // Bug reports put "hata" in Target so the receiver can tell them from general
                // feedback, and they allow 500 characters against chat's 200.
                var isBug = cmd is "hata" or "bug";
                var text = ChatRules.Sanitize(rest);
                if (text.Length == 0)
                    return Err(isBug ? "Kullanım: /hata <ne oldu>"
                                     : "Kullanım: /geribildirim <metin>");
                if (text.Length > 500) return Err("En fazla 500 karakter.");
                return new ChatCommand(ChatCommandKind.Feedback, ChatChannel.System, text, isBug ? "hata" : null);
            }
            case "yardım" or "yardim" or "help" or "?":
                return new ChatCommand(ChatCommandKind.Help);
            default:
                return Err(Texts.UnknownCommand);
        }
    }

    private static ChatCommand Message(ChatChannel ch, string msg, string? target)
    {
        var clean = ChatRules.Sanitize(msg);
        // Text that sanitizes to nothing is dropped as None rather than reported.
        if (clean.Length == 0) return new ChatCommand(ChatCommandKind.None);
        // The 200-character limit applies after sanitizing, so stripped characters don't count.
        if (clean.Length > 200) return Err(Texts.ChatError("too_long"));
        if (ch == ChatChannel.Whisper && string.IsNullOrWhiteSpace(target))
            return Err("Kullanım: /f <ad> <mesaj>");
        return new ChatCommand(ChatCommandKind.Send, ch, clean, target);
    }

    private static ChatCommand Err(string text) => new(ChatCommandKind.Error, ChatChannel.System, text);

    private static (string to, string text) Split(string s)
    {
        var i = s.IndexOf(' ');
        // "Ali" gives ("Ali", ""), and "Ali  selam" gives ("Ali", "selam") because the remainder
        // is trimmed.
        return i < 0 ? (s, "") : (s[..i], s[(i + 1)..].Trim());
    }
}
