/*
 * Tests quests, stat points and the feedback form, both end to end against a GameServer and
 * standalone on the client's own rules. The world tests enter with EnterWorld, wait for the
 * player's stats (Level > 0), and use GM commands sent through Net.I to set up quests, levels,
 * gold and position. The client-only tests build a QuestUi with an empty ItemState through
 * Standalone and feed it quest logs, progress and offers by hand. They read the tracker, the log
 * and the offer window's text and buttons, and catch the accept and complete requests through
 * events. Side-dependent data (quest ids, merchant, coordinates) is picked from the entered
 * character's side.
 */
using Evvelia.Client;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Godot;

namespace Evvelia.Tests;

/// <summary>Quests, stat points and the feedback form.</summary>
[Collection("client")]
public class QuestsTests
{
    [Fact]
    public void QuestRun_FeedbackHuntTurnInAndStatPoint_EndToEnd()
    {
        using var server = new GameServer();
        var output = Run.Smoke(server, "smoke_quest", "--quest", 180);
        Assert.Contains("quest=1", output);
        Assert.Contains("stat_allocated=True", output);
        Assert.Contains("geri_bildirim=1", output);
    }

    // ---- in the world, against the server ----

    [Fact]
    public void QuestLog_ListsTheTakenQuestWithItsProgress_AndAbandoningRemovesIt()
    {
        using var server = new GameServer();
        using var c = new ClientTree("--server " + server.Url);
        c.EnterWorld(server.Url, "gunluk_kam", "Gunlukcu");
        // A level above 0 means the player's stats have arrived, which the later steps read.
        c.Until(() => c.Find<ItemsUi>().Level > 0, what: "player stats");
        var quests = c.Find<QuestUi>();
        // Each side has its own version of the quest, so the id follows the character's side.
        string questId = Net.I.Entered!.Character.Side == Side.AkBoylar ? "ak_kurt_sinamasi" : "bozkurt_kurt_sinamasi";
        Net.I.Send(new GmCommand($"görev Gunlukcu {questId}"));
        // The quest comes from a GM command, so the log fills only once the server answers.
        c.Until(() => quests.Active.Count == 1, what: "quest in the log");

        c.Key(Godot.Key.L);
        Assert.True(quests.LogVisible);
        var entry = c.Find<Button>(b => b.IsVisibleInTree() && b.Text.StartsWith("Kurt"));
        Assert.Equal("Kurt Sınaması", entry.Text);
        entry.EmitSignal(BaseButton.SignalName.Pressed);   // the log may open on a daily task
        Assert.True(c.Shows("1. Kara Kurt öldür 0/3"));
        // "1/20 görev" counts active quests against a limit of 20.
        Assert.True(c.Shows("1/20 görev"));

        c.Press("Görevi bırak");
        // Abandoning goes through a confirmation, which is accepted by emitting its signal.
        c.Find<ConfirmationDialog>(d => d.Visible).EmitSignal(AcceptDialog.SignalName.Confirmed);
        c.Until(() => quests.Active.Count == 0, what: "quest dropped");
        Assert.True(c.Shows("0/20 görev"));
        // No visible log entry for the quest may remain after it is dropped.
        Assert.DoesNotContain(c.All().OfType<Button>(), b => b.IsVisibleInTree() && b.Text.StartsWith("Kurt"));
    }

    [Fact]
    public void FeedbackForm_RefusesAnEmptyText_WithTheClientsOwnMessage()
    {
        using var server = new GameServer();
        using var c = new ClientTree("--server " + server.Url);
        c.EnterWorld(server.Url, "bildiren_alp", "Bildiren");
        c.Until(() => c.Find<ItemsUi>().Level > 0, what: "player stats");
        c.Key(Godot.Key.Escape);
        c.Press("Geri bildirim");
        var form = c.Find<FeedbackForm>();
        Assert.True(form.Visible);

        // Nothing written: the form does not send.
        var send = c.Find<Button>(b => b.Name == "Gonder");
        Assert.True(send.Disabled);
        // Calling Send directly with the button disabled must not send anything either: after 30
        // frames there is still no status.
        form.Send();
        c.Step(30);
        Assert.Equal("", form.StatusText);

        // A blank report that reaches the server comes back refused, in the client's words.
        Net.I.Send(new FeedbackSubmit(FeedbackKind.Bug, "   ", "protokol 24", []));
        c.Until(() => form.StatusText.Length > 0, what: "feedback result");
        // The server's error code is shown through the form's own ResultText, prefixed with "✕ ".
        Assert.Equal("✕ " + FeedbackForm.ResultText(FeedbackErrorCodes.Empty), form.StatusText);
        Assert.False(form.LastOk);

        form.Fill(FeedbackKind.Bug, "Kurtlar çitin içine giriyor.");
        Assert.False(send.Disabled);
        c.Press("Gönder");
        c.Until(() => form.LastOk, what: "feedback saved");
        // A saved report shows "✓ Kaydedildi (#" followed by its number.
        Assert.StartsWith("✓ Kaydedildi (#", form.StatusText);
        Assert.Contains("Kurtlar çitin içine giriyor.", server.Log);
    }

    [Fact]
    public void StatPoints_PendingStopsAtTheFreePoints_ApplyAllocates_NoneLeftIsRefused_AndAMerchantResetsThem()
    {
        using var server = new GameServer();
        using var c = new ClientTree("--server " + server.Url);
        c.EnterWorld(server.Url, "puanci_mergen", "Puanci");
        c.Until(() => c.Find<ItemsUi>().Level > 0, what: "player stats");
        var items = c.Find<ItemsUi>();
        string? notice = null;
        // Notice events are captured so that a refusal message can be checked.
        items.Notice += (text, _) => notice = text;
        Assert.Equal(0, items.FreePoints);

        // Raising the level with a GM command is what grants free points.
        Net.I.Send(new GmCommand("seviye Puanci 2"));
        c.Until(() => items.FreePoints > 0, what: "free points");
        int free = items.FreePoints;
        items.ToggleCharacter();
        c.Step(2);
        var plus = c.All().OfType<Button>().Where(b => b.IsVisibleInTree() && b.Name.ToString().StartsWith("StatArti_")).ToList();
        // Five "+" buttons, one per stat, are found by their "StatArti_" name prefix.
        Assert.Equal(5, plus.Count);
        // One more "+" than there are points: the last click is refused.
        for (int i = 0; i <= free; i++) plus[0].EmitSignal(BaseButton.SignalName.Pressed);
        // Pending points stop at the number free, so the extra press is refused and its button
        // disabled.
        Assert.True(c.Shows("0 puan"));
        Assert.True(plus[0].Disabled);
        // The reset button is disabled while no merchant's shop is open.
        Assert.True(c.Button("Statları sıfırla (100 akçe)").Disabled);   // only next to a merchant

        c.Press("Uygula");
        c.Until(() => items.FreePoints == 0, what: "points allocated");
        Assert.False(plus[0].IsVisibleInTree());
        // Once applied, the "+" buttons hide, and the applied count shows in parentheses, e.g.
        // "(3)" for three points.
        Assert.True(c.Shows($"({free})"));

        items.AllocateStat(StatType.Guc);
        // The notice is asserted with no wait, so this refusal is made by the client before
        // anything is sent.
        Assert.Equal(Texts.StatError(StatErrorCodes.NoPoints), notice);

        // Next to a merchant, with its shop open, the points come back for the reset's price.
        bool ak = Net.I.Entered!.Character.Side == Side.AkBoylar;
        Net.I.Send(new GmCommand("akçe Puanci 200"));
        // The GM commands give 200 gold, enough for the 100 reset, and move the character next to
        // its side's merchant.
        Net.I.Send(new GmCommand(ak ? "ışınla 70 58" : "ışınla 442 454"));
        c.Until(() => items.State.Gold >= 200, what: "gold");
        var merchant = c.Find<Avatar>(a => a.TemplateId == (ak ? "ak_tuccar" : "boz_tuccar"));
        Net.I.Send(new NpcInteract(merchant.EntityId));
        // The reset needs the shop open, which the server confirms by setting ShopMerchantId.
        c.Until(() => items.ShopMerchantId == merchant.EntityId, what: "shop open");
        long gold = items.State.Gold;
        // (On the stand-in's screen the shop and the character window don't fit side by side, so
        // the window's confirmed reset is called as its dialog would.)
        items.ResetStats();
        c.Until(() => items.FreePoints == free, what: "points back");
        // The reset returns every applied point and costs 100.
        c.Until(() => items.State.Gold == gold - 100, what: "reset paid");
    }

    // ---- the client's own rules: what the tracker, the log and the offer show ----

    static QuestInfo Hunt(params QuestRewardItem[] choices) => new("kurt", "Kurt Sınaması", "Üç kurt avla.", "Çitin dışına çık.",
        "Aferin.", 1, 1,
        [new QuestStepInfo(QuestStepType.Kill, "kara_kurt", ["kara_kurt"], "Kara Kurt", 3, [], 0, "Kara Kurt öldür")],
        new QuestRewardInfo(150, 40, [], choices), false);

    /// <summary>
    /// Builds a QuestUi with no server behind it; its frames before and after joining the tree let
    /// it get ready before any data is fed in.
    /// </summary>
    static QuestUi Standalone(ClientTree c)
    {
        c.Step(2);
        var ui = new QuestUi { Items = new ItemState() };
        c.Tree.Root.AddChild(ui);
        c.Step(2);
        return ui;
    }

    static bool TrackerShows(ClientTree c, string text) =>
        c.All(c.Find<CanvasLayer>(l => l.Name == "GorevIzleyici")).OfType<Label>().Any(l => l.IsVisibleInTree() && l.Text.Contains(text));

    [Fact]
    public void TrackerAndLog_ShowEachQuestState()
    {
        using var c = new ClientTree();
        var ui = Standalone(c);
        var quest = Hunt();

        ui.SetLog(new QuestLog([new QuestLogEntry(quest, QuestState.Active, 0, [1])], []));
        ui.ToggleLog();
        // A counter of 1 shows as 1/3 both in the tracker and as step 1 in the log.
        Assert.True(TrackerShows(c, "Kara Kurt öldür 1/3"));
        Assert.True(c.Shows("1. Kara Kurt öldür 1/3"));
        Assert.False(c.Shows("teslim edilebilir"));

        // Counters past the count never show more than the count.
        ui.ApplyProgress(new QuestProgress("kurt", QuestState.Active, 0, [5]));
        // A counter of 5 against a count of 3 is shown as 3/3.
        Assert.True(TrackerShows(c, "Kara Kurt öldür 3/3"));

        ui.ApplyProgress(new QuestProgress("kurt", QuestState.ReadyToComplete, 1, [3]));
        Assert.True(TrackerShows(c, "Tamamlandı — teslim edilebilir"));
        // When ready to complete, the tracker swaps the step line for the turn-in text.
        Assert.False(TrackerShows(c, "Kara Kurt öldür"));
        Assert.Equal("Kurt Sınaması (bitti)", c.Find<Button>(b => b.IsVisibleInTree() && b.Text.StartsWith("Kurt")).Text);
        // In the log, the finished step keeps its count and gains "— tamam".
        Assert.True(c.Shows("1. Kara Kurt öldür 3/3  — tamam"));

        ui.SetLog(new QuestLog([], ["kurt"]));
        Assert.False(TrackerShows(c, "Kurt Sınaması"));
        Assert.True(c.Shows("Alınmış görev yok."));
        // A quest in the completed list leaves both the tracker and the active count, and is
        // counted as turned in.
        Assert.True(c.Shows("0/20 görev · teslim edilen: 1"));
    }

    [Fact]
    public void Offer_AcceptsAnAvailableQuest_AndTurnInWaitsForARewardChoice()
    {
        using var c = new ClientTree();
        var ui = Standalone(c);
        var quest = Hunt(new QuestRewardItem("kece_bork", 1), new QuestRewardItem("deri_eldiven", 1));
        (string, long)? accepted = null;
        (string, long, int)? completed = null;
        ui.AcceptRequested += (id, npc) => accepted = (id, npc);
        ui.CompleteRequested += (id, npc, choice) => completed = (id, npc, choice);

        ui.ShowOffer(new QuestOffer(7, "Ayaz Ata", "Gel evlat.", [new QuestOfferEntry(quest, QuestOfferStatus.Available)]));
        // An offer with reward choices says in advance that one will be chosen at turn-in.
        Assert.True(c.Shows("Teslimde birini seçeceksin:"));
        c.Press("Kabul");
        // Accepting raises AcceptRequested with the quest id and the offer's NPC id 7.
        Assert.Equal(("kurt", 7L), accepted);
        // An available quest cannot be turned in.
        Assert.False(ui.PressTurnIn("kurt"));

        ui.SetLog(new QuestLog([new QuestLogEntry(quest, QuestState.Active, 0, [1])], []));
        ui.ShowOffer(new QuestOffer(7, "Ayaz Ata", "Gel evlat.", [new QuestOfferEntry(quest, QuestOfferStatus.InProgress)]));
        // An in-progress quest shows its status as a disabled button, and accepting it is refused.
        Assert.True(c.Button(Texts.OfferStatusName(QuestOfferStatus.InProgress)).Disabled);
        Assert.False(ui.PressAccept("kurt"));

        ui.ShowOffer(new QuestOffer(7, "Ayaz Ata", "Gel evlat.", [new QuestOfferEntry(quest, QuestOfferStatus.ReadyToComplete)]));
        Assert.True(c.Shows("Aferin."));
        var turnIn = c.Button("Teslim et");
        // Turn-in stays disabled until one of the two reward radios is picked.
        Assert.True(turnIn.Disabled);
        var radios = c.All().OfType<CheckBox>().Where(b => b.IsVisibleInTree()).ToList();
        Assert.Equal(2, radios.Count);
        radios[1].ButtonPressed = true;
        Assert.False(turnIn.Disabled);
        turnIn.EmitSignal(BaseButton.SignalName.Pressed);
        // The chosen reward's index, 1 for the second radio, is passed on with the quest and NPC
        // ids.
        Assert.Equal(("kurt", 7L, 1), completed);
    }
}
