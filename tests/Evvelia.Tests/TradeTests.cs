using System.Text.RegularExpressions;
using Evvelia.Client;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Godot;

namespace Evvelia.Tests;

/// <summary>Trading between two players: the two-client run (real programs, side by side).</summary>
public class TradeTests
{
    /// <summary>What one side's smoke line says it gave (<c>verilen</c>) or got (<c>alınan</c>): items and
    /// gold, without the lock/confirm marks of the last state it saw.</summary>
    static string Offer(string output, string which) =>
        Regex.Match(output, $@"SMOKE OK .*?{which}=\[(.*?)( K)?( O)?\]").Groups[1].Value;

    [Fact]
    public async Task Trade_TwoClients_EachEndsWithWhatTheOtherOffered()
    {
        using var server = new GameServer();
        Task<string> Client(string user, string flags) => Task.Run(() => Run.Smoke(server, user, flags, 150));
        var requester = Client("takas_isteyen", "--name Ayaztakas --side a --trade Boketakas");
        var accepter = Client("takas_kabul", "--name Boketakas --side a --trade");
        var (a, b) = (await requester, await accepter);

        Assert.Contains("trade=1 rol=isteyen", a);
        Assert.Contains("trade=1 rol=kabul_eden", b);
        // One item and 4 akçe one way, 3 akçe (raised from 2 after the first lock) the other.
        Assert.Matches(@"^\S+×1 4ak$", Offer(a, "verilen"));
        Assert.Equal(" 3ak", Offer(b, "verilen"));
        Assert.Equal(Offer(a, "verilen"), Offer(b, "alınan"));
        Assert.Equal(Offer(b, "verilen"), Offer(a, "alınan"));
        Assert.Contains("akçe=50→49", a);
        Assert.Contains("akçe=50→51", b);
        // The 2 → 3 raise released the requester's lock: both windows showed the reset.
        Assert.Contains("sıfırlama=1", a);
        Assert.Contains("sıfırlama=1", b);
    }
}

/// <summary>The trade window (TradeUi) in the client's tree: its own rules, and a cancelled trade.</summary>
[Collection("client")]
public class TradeWindowTests
{
    static TradeOffer Offer(long gold = 0, bool locked = false, bool confirmed = false, params TradeItemInfo[] items) =>
        new(items, gold, locked, confirmed);

    static TradeState State(long id, TradeStatus status, int revision, TradeOffer mine, TradeOffer theirs) =>
        new(id, status, revision, 77, "Boke", mine, theirs);

    [Fact]
    public void TradeUi_ARevisionChangeClearsTheLockMarks_AndFlashesTheResetOnlyWhenThereWereLocks()
    {
        using var c = new ClientTree();
        c.Step(2);
        var ui = new TradeUi { State = new ItemState() };
        c.Tree.Root.AddChild(ui);
        c.Step(1);
        Button Lock() => c.All(ui).OfType<Button>().Single(b => b.Name == "Kilitle");
        Button Confirm() => c.All(ui).OfType<Button>().Single(b => b.Name == "Onayla");

        Assert.False(ui.SetState(State(1, TradeStatus.Open, 1, Offer(), Offer())));
        Assert.True(ui.WindowVisible && ui.IsOpen);
        Assert.Equal((0, 0), ui.StripStates);
        Assert.False(Lock().Disabled);
        Assert.True(Confirm().Disabled);

        // Locks on the same revision: marks only, no flash.
        Assert.False(ui.SetState(State(1, TradeStatus.Open, 1, Offer(4, locked: true), Offer(2))));
        Assert.Equal((1, 0), ui.StripStates);
        Assert.True(Lock().Disabled);
        Assert.Equal("Kilitlendi", Lock().Text);
        Assert.False(ui.SetState(State(1, TradeStatus.Locked, 1, Offer(4, locked: true), Offer(2, locked: true, confirmed: true))));
        Assert.Equal((1, 2), ui.StripStates);
        Assert.False(Confirm().Disabled);
        Assert.Equal("", ui.FlashText);
        Assert.Equal(0, ui.ResetFlashes);

        // The other side changed its offer: a new revision with both locks released.
        Assert.True(ui.SetState(State(1, TradeStatus.Open, 2, Offer(4), Offer(3))));
        Assert.Equal((0, 0), ui.StripStates);
        Assert.Equal(1, ui.ResetFlashes);
        Assert.Equal("Teklif değişti — onaylar sıfırlandı", ui.FlashText);
        Assert.False(Lock().Disabled);
        Assert.Equal("Kilitle", Lock().Text);
        Assert.True(Confirm().Disabled);

        // A new revision with no locks before it: the plain notice, not counted as a reset.
        Assert.False(ui.SetState(State(1, TradeStatus.Open, 3, Offer(5), Offer(3))));
        Assert.Equal(1, ui.ResetFlashes);
        Assert.Equal("Teklif değişti", ui.FlashText);

        // Another trade's first state is no revision change, whatever its number.
        Assert.False(ui.SetState(State(2, TradeStatus.Open, 9, Offer(locked: true), Offer())));
        Assert.False(ui.SetState(State(3, TradeStatus.Open, 1, Offer(), Offer())));
        Assert.Equal(1, ui.ResetFlashes);

        // A cancelled state hides the window; nothing is open any more.
        Assert.False(ui.SetState(State(3, TradeStatus.Cancelled, 1, Offer(), Offer())));
        Assert.False(ui.WindowVisible || ui.IsOpen);
    }

    // ---- a trade cancelled by one side, against the server ----

    [Fact]
    public void Trade_CancelledByOneSide_LeavesBothBagsAsTheyWere()
    {
        using var server = new GameServer();
        using var c = new ClientTree("--server " + server.Url);
        c.EnterWorld(server.Url, "takas_iptal", "Iptalhan");
        c.Until(() => c.Tree.CurrentScene is World && c.All().OfType<TradeUi>().FirstOrDefault()?.State is { Loaded: true }, 30, "world");
        using var other = new SecondPlayer(server, "takas_oteki", "Otekihan");
        var ui = c.Find<TradeUi>();
        var me = other.All<EntitySpawn>().SelectMany(s => s.Entities).Single(e => e.Name == "Iptalhan");

        // The other asks; the window's invite is accepted with its button.
        other.Send(new TradeRequest(me.EntityId));
        c.Until(() => ui.InviteVisible, what: "the invite");
        c.Press("Kabul et");
        c.Until(() => ui.IsOpen, what: "the open trade");
        var bag = ui.State.Bag.ToArray();
        long gold = ui.State.Gold;

        // Both offer an item and gold; the other locks (a lock on an old revision is refused).
        int slot = Array.FindIndex(bag, s => s is { } i && TradeUi.Tradeable(ui.State.Template(i.TemplateId)!));
        ui.AddBagSlot(slot);
        c.Until(() => ui.Current!.Mine.Items.Length == 1, what: "my item in the offer");
        ui.SetGold(5);
        c.Until(() => ui.Current!.Mine.Gold == 5, what: "my gold in the offer");
        other.Send(new TradeSetOffer(new[] { 0 }, 7));
        c.Until(() => ui.Current!.Theirs is { Items.Length: 1, Gold: 7 }, what: "their offer");
        other.Send(new TradeLock(ui.Current!.Revision - 1));
        c.Until(() => other.All<TradeError>().Any(e => e.Code == TradeErrorCodes.Stale), what: "the stale refusal");
        other.Send(new TradeLock(ui.Current!.Revision));
        c.Until(() => ui.StripStates == (0, 1), what: "their lock mark");

        // This side cancels from the window: the trade closes for both, nothing moves.
        c.Press("İptal (Esc)");
        c.Until(() => ui.Current == null, what: "the trade closed here");
        c.Until(() => other.All<TradeClosed>().Any(), what: "the trade closed there");
        var closed = other.All<TradeClosed>().Single();
        Assert.Equal((false, TradeErrorCodes.Cancelled), (closed.Completed, closed.Reason));
        c.Step(30);
        Assert.Equal(bag, ui.State.Bag);
        Assert.Equal(gold, ui.State.Gold);
        Assert.Empty(other.All<InventoryUpdate>());
        Assert.Empty(other.All<GoldUpdate>());
    }
}
