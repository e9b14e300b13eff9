/*
 * Checks the Boy window and the two banks at three levels. First, a smoke run for the Boy bank.
 * Second, an in-process check of which member actions the window offers each rank. Third, a full
 * session against a GameServer: one client founds a Boy, and a SecondPlayer joins, chats, is
 * promoted and is removed; then the personal bank keeps a deposit across reopening. The helpers
 * find a member's row by the ▾ button whose sibling Label carries the member's name, open the
 * PopupMenu by emitting Pressed, and read the non-separator item texts. Roster is one fixed Boy
 * reused while MyCharacterId changes who is viewing it.
 */
using Evvelia.Client;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Godot;

namespace Evvelia.Tests;

/// <summary>The Boy (clan), its bank and the personal bank.</summary>
[Collection("client")]
public class BoyTests
{
    [Fact]
    public void BoyBank_EndToEnd()
    {
        using var server = new GameServer();
        // Only the boybank=1 line in the run's output is asserted.
        var output = Run.Smoke(server, "boy_ambar", "--boybank", 150);
        Assert.Contains("boybank=1", output);
    }

    // ---- the Boy window's own rules ----

    static readonly BoyInfo Roster = new(7, "Kara Kurtlar", 3, Side.AkBoylar, new[]
    {
        new BoyMemberInfo(1, "Hanalp", CharacterClass.Alp, 10, BoyRank.Han, true),
        new BoyMemberInfo(2, "Beykam", CharacterClass.Kam, 8, BoyRank.Bey, true),
        new BoyMemberInfo(3, "Ermergen", CharacterClass.Mergen, 5, BoyRank.Er, true),
        new BoyMemberInfo(4, "Uyuyaner", CharacterClass.Alp, 3, BoyRank.Er, false),
    });

    /// <summary>What the member row's ▾ menu offers (empty when the button is disabled).</summary>
    static string[] MenuOf(ClientTree c, BoyWindow w, string member)
    {
        // A disabled ▾ button counts as an empty menu. A viewer with nothing to do on that member
        // therefore yields an empty array rather than failing to find a popup.
        var more = MoreButton(c, w, member);
        if (more.Disabled) return Array.Empty<string>();
        more.EmitSignal(BaseButton.SignalName.Pressed);
        // Single throws if the window holds more than one PopupMenu. Repeated calls therefore
        // depend on the window keeping one menu shared by all rows.
        var menu = c.All(w).OfType<PopupMenu>().Single();
        // Separators are skipped so that the arrays compare only the action texts, in menu order.
        return Enumerable.Range(0, menu.ItemCount).Where(i => !menu.IsItemSeparator(i)).Select(menu.GetItemText).ToArray();
    }

    /// <summary>
    /// First throws when no visible ▾ row carries the name. IsVisibleInTree skips rows that are
    /// hidden.
    /// </summary>
    static Button MoreButton(ClientTree c, Node w, string member) =>
        c.All(w).OfType<Button>().First(b => b.Text == "▾" && b.IsVisibleInTree()
            && b.GetParent().GetChildren().OfType<Label>().Any(l => l.Text == member));

    /// <summary>
    /// True when any visible button has exactly this text; used for window-wide actions, not row
    /// menus.
    /// </summary>
    static bool Visible(ClientTree c, BoyWindow w, string buttonText) =>
        c.All(w).OfType<Button>().Any(b => b.Text == buttonText && b.IsVisibleInTree());

    [Fact]
    public void BoyWindow_OffersEachRankOnlyWhatItMayDo()
    {
        using var c = new ClientTree();
        c.Step(2);
        var w = new BoyWindow { MyCharacterId = 1 };
        c.Tree.Root.AddChild(w);
        c.Step(1);
        w.Toggle();   // the G key; with no connection the info request goes nowhere

        w.SetBoy(Roster);   // as the Han
        // Seen by the Han (character 1), every other online member gets whisper, a change to the
        // other rank, handover and removal. The Han's own row offers only leaving.
        Assert.Equal(new[] { "Fısılda", "Er yap", "Hanlığı devret", "Boydan çıkar" }, MenuOf(c, w, "Beykam"));
        Assert.Equal(new[] { "Fısılda", "Bey yap", "Hanlığı devret", "Boydan çıkar" }, MenuOf(c, w, "Ermergen"));
        Assert.Equal(new[] { "Bey yap", "Hanlığı devret", "Boydan çıkar" }, MenuOf(c, w, "Uyuyaner"));   // offline: no whisper
        Assert.Equal(new[] { "Boydan ayrıl" }, MenuOf(c, w, "Hanalp"));
        Assert.True(Visible(c, w, "Davet et") && Visible(c, w, "Tamgayı değiştir"));

        w.MyCharacterId = 2;
        w.SetBoy(Roster);   // as a Bey: removes an Er only, invites, keeps the tamga
        // A Bey can do nothing to the Han but whisper, and can remove only Ers.
        Assert.Equal(new[] { "Fısılda" }, MenuOf(c, w, "Hanalp"));
        Assert.Equal(new[] { "Fısılda", "Boydan çıkar" }, MenuOf(c, w, "Ermergen"));
        Assert.Equal(new[] { "Boydan çıkar" }, MenuOf(c, w, "Uyuyaner"));
        Assert.True(Visible(c, w, "Davet et"));
        Assert.False(Visible(c, w, "Tamgayı değiştir"));

        w.MyCharacterId = 3;
        w.SetBoy(Roster);   // as an Er: whispers and leaves, nothing more
        Assert.Equal(new[] { "Fısılda" }, MenuOf(c, w, "Hanalp"));
        Assert.Equal(new[] { "Fısılda" }, MenuOf(c, w, "Beykam"));
        // An Er has no action at all on an offline member, so the ▾ is disabled and MenuOf returns
        // empty.
        Assert.Empty(MenuOf(c, w, "Uyuyaner"));
        Assert.Equal(new[] { "Boydan ayrıl" }, MenuOf(c, w, "Ermergen"));
        Assert.False(Visible(c, w, "Davet et") || Visible(c, w, "Tamgayı değiştir"));
        // The window also states the viewer's own rank.
        Assert.True(c.Shows("Rütben: Er"));
    }

    // ---- the Boy window and the personal bank against the server ----

    [Fact]
    public void BoyWindow_InvitesRanksAndRemovesAMember_AndThePersonalBankKeepsADeposit()
    {
        using var server = new GameServer();
        using var c = new ClientTree("--server " + server.Url);
        c.EnterWorld(server.Url, "boy_han", "Boyhan");
        // Waits for the world scene and a banker avatar, because the bank part at the end needs
        // one.
        c.Until(() => c.Tree.CurrentScene is World && c.All().OfType<Avatar>().Any(a => a.IsBanker), 30, "the camp's NPCs");
        // A second account with a Mergen character, outside the Godot tree, receives the invite,
        // chat and rank messages checked below.
        using var second = new SecondPlayer(server, "boy_er", "Boyer", @class: CharacterClass.Mergen);
        var w = c.Find<BoyWindow>();

        // Found a boy from the window (100 akçe; the kit has 50).
        Net.I.Send(new GmCommand("akce Boyhan 500"));
        w.Toggle();
        c.Field("Boy adı").Text = "Gece Kurtlar";
        // The found button stays disabled until the name field holds a valid name.
        c.Until(() => !c.Button("Boy kur").Disabled, what: "a valid name");
        c.Press("Boy kur");
        // Founding is confirmed from the window's own state: one member, and the viewer ranked
        // Han.
        c.Until(() => w.Boy is { Members.Length: 1 } && w.MyRank == BoyRank.Han, what: "the new boy");

        // Invite the second character; it accepts.
        c.Field("Karakter adı").Text = "Boyer";
        // Inviting is by character name typed into the field.
        c.Press("Davet et");
        BoyInviteReceived? invite = null;
        // The assignment inside the condition keeps the message that ended the wait, so its fields
        // can be checked afterwards.
        c.Until(() => (invite = second.Got<BoyInviteReceived>()) != null, what: "the invite");
        Assert.Equal(("Gece Kurtlar", "Boyhan"), (invite!.BoyName, invite.FromName));
        // The second player accepts with the BoyId taken from the invite.
        second.Send(new BoyAccept(invite.BoyId));
        c.Until(() => w.Boy?.Members.Length == 2, what: "two members");

        // Boy chat reaches the boy's members.
        Net.I.Send(new ChatSend(ChatChannel.Boy, "Boy toplansın", null!));
        // Passes once the second player holds a ChatMessage on the Boy channel with this exact
        // text.
        c.Until(() => second.Got<ChatMessage>(m => m.Channel == ChatChannel.Boy && m.Text == "Boy toplansın") != null, what: "boy chat");

        // The Han makes it a Bey from its row's menu.
        second.Forget();
        MoreButton(c, w, "Boyer").EmitSignal(BaseButton.SignalName.Pressed);
        var menu = c.All(w).OfType<PopupMenu>().Single();
        int bey = Enumerable.Range(0, menu.ItemCount).Single(i => menu.GetItemText(i) == "Bey yap");
        // Entries are chosen by emitting IdPressed with the item's id. That id is looked up from
        // the index found by the entry's text.
        menu.EmitSignal(PopupMenu.SignalName.IdPressed, (long)menu.GetItemId(bey));
        c.Until(() => w.Boy!.Members.Any(m => m.Name == "Boyer" && m.Rank == BoyRank.Bey), what: "the Bey rank");
        // The promoted player must also receive a BoyInfo showing its own character as Bey.
        Assert.NotNull(second.Got<BoyInfo>(i => i.Members.Any(m => m.CharacterId == second.Id && m.Rank == BoyRank.Bey)));

        // ... and removes it.
        MoreButton(c, w, "Boyer").EmitSignal(BaseButton.SignalName.Pressed);
        // The PopupMenu found before is used again after pressing ▾ a second time.
        int kick = Enumerable.Range(0, menu.ItemCount).Single(i => menu.GetItemText(i) == "Boydan çıkar");
        menu.EmitSignal(PopupMenu.SignalName.IdPressed, (long)menu.GetItemId(kick));
        // Removal asks for confirmation, which the test gives by emitting Confirmed on the visible
        // dialog.
        c.Find<ConfirmationDialog>(d => d.Visible).EmitSignal(AcceptDialog.SignalName.Confirmed);
        c.Until(() => w.Boy?.Members.Length == 1, what: "one member again");
        // The removed player is told with a BoyLeft whose Reason is "kicked".
        c.Until(() => second.Got<BoyLeft>(l => l.Reason == "kicked") != null, what: "BoyLeft to the removed member");

        // The personal bank: deposit a stack at the banker, close, open again: it is still there.
        var items = c.Find<ItemsUi>();
        var banker = c.All().OfType<Avatar>().First(a => a.IsBanker);
        // Moves the character to the banker's X and 3 units further along Z, both rounded to whole
        // numbers; the 30 steps give it time to arrive.
        Net.I.Send(new GmCommand($"ışınla {banker.Position.X:0} {banker.Position.Z + 3:0}".Replace(',', '.')));
        c.Step(30);
        // Interacting with the banker opens the bank window.
        Net.I.Send(new NpcInteract(banker.EntityId));
        c.Until(() => items.BankOpenNow, what: "the bank");
        var bagSlot = c.All().OfType<ItemSlotControl>().First(s => s.IsBag && s.Item?.TemplateId == "kimiz");
        // The kimiz total across all bag stacks, taken before the deposit, is compared with the
        // bank at the end.
        int kimiz = items.State.Bag.Where(s => s?.TemplateId == "kimiz").Sum(s => s!.Value.Quantity);
        // A right click on the slot while the bank is open deposits it; the next checks expect
        // kimiz in the bank and none left in the bag.
        bagSlot.EmitSignal(Control.SignalName.GuiInput, new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true });
        c.Until(() => items.State.Bank.Any(s => s?.TemplateId == "kimiz"), what: "the deposit");
        Assert.DoesNotContain(items.State.Bag, s => s?.TemplateId == "kimiz");
        // The bank is closed and opened again through the banker. Its kimiz total must then equal
        // what was in the bag.
        items.CloseBank();
        Assert.False(items.BankOpenNow);
        Net.I.Send(new NpcInteract(banker.EntityId));
        c.Until(() => items.BankOpenNow, what: "the bank again");
        Assert.Equal(kimiz, items.State.Bank.Where(s => s?.TemplateId == "kimiz").Sum(s => s!.Value.Quantity));
    }
}
