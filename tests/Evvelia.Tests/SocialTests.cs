/*
 * Social features are tested at two levels. End-to-end tests start a GameServer, drive smoke
 * clients against it through Run.Smoke and assert on the text each client prints. Unit tests call
 * ChatCommands.Parse directly, giving it the typed line, the current chat tab, the whisper target
 * and the last whisperer. Parse results are checked against a newly built ChatCommand, so those
 * checks depend on ChatCommand comparing by value.
 */
using Evvelia.Client;
using Evvelia.Shared;

namespace Evvelia.Tests;

public class SocialTests
{
    [Fact]
    public void Lfg_PostFilterRefuseRemove_EndToEnd()
    {
        // The using declaration disposes the server when the test returns, after the smoke run has
        // finished.
        using var server = new GameServer();
        // A single client runs only the --lfg mode, and the whole check rests on its printed
        // output.
        var output = Run.Smoke(server, "smoke_lfg", "--lfg", 150);
        Assert.Contains("lfg=1", output);
    }

    /// <summary>Two Ak clients invite each other, chat on every channel, befriend and leave; a third Ak
    /// client, inviting someone who is not there, hears their Say, Shout and Side lines but neither
    /// the party's nor the whisper. The Social phase needs a mode after it: --lfg is the short one.</summary>
    [Fact]
    public async Task Autoparty_TwoClientsFormAndLeaveAParty_OthersHearOnlyWhatReachesThem()
    {
        using var server = new GameServer();
        // Each client's Run.Smoke call is wrapped in Task.Run, so all three smoke runs against the
        // shared server can be in flight at the same time.
        Task<string> Client(string user, string flags) =>
            Task.Run(() => Run.Smoke(server, user, flags + " --lfg", 150));
        var a = Client("smoke_party_a", "--name Ayaztegin --side a --autoparty Boketegin");
        var b = Client("smoke_party_b", "--name Boketegin --side a --autoparty Ayaztegin");
        var c = Client("smoke_party_c", "--name Kaytegin --side a --autoparty Yoktegin");
        // Task.WhenAll returns results in the order the tasks were passed, so outputs[0], [1] and
        // [2] belong to a, b and c.
        var outputs = await Task.WhenAll(a, b, c);

        // The pairs are symmetric: each of the two party members must have printed the other's
        // lines on every channel, plus the friend count and the party end.
        foreach (var (me, other) in new[] { (outputs[0], "Boketegin"), (outputs[1], "Ayaztegin") })
        {
            Assert.Contains("Parti kuruldu: ", me);
            Assert.Contains($"Sohbet [Parti] {other}: Kurt sürüsü doğuda", me);
            Assert.Contains($"Sohbet [Fısıltı] {other}: Arkamda kal", me);
            Assert.Contains($"Sohbet [Taraf] {other}: Ak Boylar", me);
            Assert.Contains("Arkadaş listesi: 1 kişi", me);
            Assert.Contains("Parti bitti: ", me);
        }
        var outsider = outputs[2];
        Assert.Contains("Parti hatası: not_found", outsider);
        Assert.Contains("Sohbet [Haykırış] Ayaztegin: Ötüken'in kurtları uyansın!", outsider);
        Assert.Contains("Sohbet [Taraf] Boketegin: Ak Boylar", outsider);
        // The whisper text and the party text must never appear in the outsider's output, even
        // though the same clients' Shout and Side lines do.
        Assert.DoesNotContain("Arkamda kal", outsider);
        Assert.DoesNotContain("Kurt sürüsü doğuda", outsider);
    }

    [Theory]
    [InlineData("merhaba", ChatCommandKind.Send, ChatChannel.Party, "merhaba", null)]
    [InlineData("/s  selam ", ChatCommandKind.Send, ChatChannel.Say, "selam", null)]
    [InlineData("/HAYKIR kurtlar!", ChatCommandKind.Send, ChatChannel.Shout, "kurtlar!", null)]
    [InlineData("/t", ChatCommandKind.SetChannel, ChatChannel.Side, "", null)]
    [InlineData("/b toplanın", ChatCommandKind.Send, ChatChannel.Boy, "toplanın", null)]
    [InlineData("/p", ChatCommandKind.SetChannel, ChatChannel.Party, "", null)]
    [InlineData("/fısılda Ayaz arkamda kal", ChatCommandKind.Send, ChatChannel.Whisper, "arkamda kal", "Ayaz")]
    [InlineData("/w Ayaz", ChatCommandKind.SetChannel, ChatChannel.Whisper, "", "Ayaz")]
    [InlineData("/r tamam", ChatCommandKind.Send, ChatChannel.Whisper, "tamam", "Böke")]
    [InlineData("/davet Ayaz Han", ChatCommandKind.Invite, ChatChannel.Say, "", "Ayaz")]
    [InlineData("/ayrıl", ChatCommandKind.Leave, ChatChannel.Say, "", null)]
    [InlineData("/arkadaş Ayaz", ChatCommandKind.FriendAdd, ChatChannel.Say, "", "Ayaz")]
    [InlineData("/unfriend Ayaz", ChatCommandKind.FriendRemove, ChatChannel.Say, "", "Ayaz")]
    [InlineData("/takas Ayaz", ChatCommandKind.Trade, ChatChannel.Say, "", "Ayaz")]
    [InlineData("/gm seviye Ayaz 12", ChatCommandKind.Gm, ChatChannel.System, "seviye Ayaz 12", null)]
    [InlineData("/hata kapı açılmıyor", ChatCommandKind.Feedback, ChatChannel.System, "kapı açılmıyor", "hata")]
    [InlineData("/yardım", ChatCommandKind.Help, ChatChannel.Say, "", null)]
    [InlineData("   ", ChatCommandKind.None, ChatChannel.Say, "", null)]
    public void ChatCommands_Parse_EachCommandGroup(string line, ChatCommandKind kind, ChatChannel channel, string text, string? target)
    {
        // With the current tab set to Party, plain text such as "merhaba" is sent to Party, and
        // "/r" answers "Böke". The rows also show that keywords ignore case ("/HAYKIR"), that
        // surrounding spaces are trimmed, that "/davet Ayaz Han" keeps only the first word as the
        // target, and that commands which are not messages report channel Say.
        var cmd = ChatCommands.Parse(line, ChatChannel.Party, null, "Böke");
        Assert.Equal(new ChatCommand(kind, channel, text, target), cmd);
    }

    [Theory]
    [InlineData("/f", "Kullanım: /f <ad> <mesaj>")]
    [InlineData("/davet", "Kullanım: /davet <ad>")]
    [InlineData("/arkadaş   ", "Kullanım: /arkadaş <ad>")]
    [InlineData("/sil", "Kullanım: /sil <ad>")]
    [InlineData("/takas", "Kullanım: /takas <ad>")]
    public void ChatCommands_Parse_ACommandWithoutItsName_IsAnError(string line, string usage)
    {
        // A bare command, or one followed only by spaces, gives Kind Error on channel System, with
        // the usage line as its text.
        Assert.Equal(new ChatCommand(ChatCommandKind.Error, ChatChannel.System, usage),
            ChatCommands.Parse(line, ChatChannel.Say, null, null));
    }

    [Fact]
    public void ChatCommands_Parse_WhisperTabAndReplyNeedSomeoneToTalkTo()
    {
        // Plain text on the whisper tab goes to the tab's target; /r with nobody to answer is refused.
        Assert.Equal(new ChatCommand(ChatCommandKind.Send, ChatChannel.Whisper, "geliyorum", "Ayaz"),
            ChatCommands.Parse("geliyorum", ChatChannel.Whisper, "Ayaz", null));
        // "/r" is refused here because the last-whisperer argument is null.
        Assert.Equal(ChatCommandKind.Error, ChatCommands.Parse("/r tamam", ChatChannel.Say, null, null).Kind);
        // An unknown slash command is also an Error rather than text sent to the current tab.
        Assert.Equal(ChatCommandKind.Error, ChatCommands.Parse("/bilinmeyen", ChatChannel.Say, null, null).Kind);
    }
}
