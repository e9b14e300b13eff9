/*
 * Tests the achievement and world-event UI in two ways. One end-to-end smoke run against a
 * GameServer must print the picked title and a finished event. Two in-process checks build a
 * ClientTree, place a window at its root with Add, feed it a protocol record, and read back what
 * it shows through Labels or the picker's items. The class is in the "client" collection, so xUnit
 * never runs it in parallel with other classes in that collection.
 */
using Evvelia.Client;
using Evvelia.Shared.Protocol;
using Godot;

namespace Evvelia.Tests;

[Collection("client")]
public class AchievementsTests
{
    [Fact]
    public void Destan_UnlocksPicksTheTitleAndRunsTheWorldEvent_EndToEnd()
    {
        using var server = new GameServer();
        // Only the printed output of the run is checked; both lines must appear somewhere in it.
        var output = Run.Smoke(server, "smoke_destan", "--destan", 120);
        Assert.Contains("unvan=Kurt Avcısı olay=1", output);
        Assert.Contains("Olay ödülü: kara_kis_akini", output);
    }

    /// <summary>
    /// Adds the node at the root and advances the tree two steps before returning the same node, so
    /// each test works with a window that has already been in the tree for a couple of steps.
    /// </summary>
    static T Add<T>(ClientTree c, T node) where T : Node
    {
        c.Tree.Root.AddChild(node);
        c.Step(2);
        return node;
    }

    /// <summary>
    /// Returns the texts of the visible Labels under the node. Hidden labels are dropped, so
    /// asserting a phase's text also proves that label is shown.
    /// </summary>
    static string[] Labels(ClientTree c, Node under) =>
        c.All(under).OfType<Label>().Where(l => l.IsVisibleInTree()).Select(l => l.Text).ToArray();

    [Fact]
    public void EventBanner_ShowsTheEventsNameAndPhase_AndHidesWhenItEnds()
    {
        using var c = new ClientTree();
        var banner = Add(c, new WorldEventBanner());
        string[] sites = { "Ak Yurt", "Kayrak Hanı" };

        // In the Warning phase the banner must be showing, with the name followed by "yaklaşıyor"
        // and the two sites joined by a comma and a space.
        banner.SetState(new WorldEventState("kara_kis_akini", "Kara Kış Akını", WorldEventPhase.Warning, 60, 0, 3, 0, 0, sites));
        c.Step();
        Assert.True(banner.Showing);
        Assert.Contains("Kara Kış Akını yaklaşıyor", Labels(c, banner));
        Assert.Contains("Ak Yurt, Kayrak Hanı", Labels(c, banner));

        // In the Active phase the 2 and 3 appear as "Dalga 2/3" and the 4 as "Katkın: 4".
        banner.SetState(new WorldEventState("kara_kis_akini", "Kara Kış Akını", WorldEventPhase.Active, 600, 2, 3, 0, 4, sites));
        c.Step();
        var shown = Labels(c, banner);
        Assert.Contains("Kara Kış Akını", shown);
        Assert.Contains("Dalga 2/3", shown);
        Assert.Contains("Katkın: 4", shown);

        // Moving to Idle clears Current and hides the banner instead of displaying an idle state.
        banner.SetState(new WorldEventState("kara_kis_akini", "Kara Kış Akını", WorldEventPhase.Idle, 0, 2, 3, 0, 0, sites));
        c.Step();
        Assert.Null(banner.Current);
        Assert.False(banner.Showing);
    }

    [Fact]
    public void TitlePicker_ListsOnlyTheEarnedTitles()
    {
        using var c = new ClientTree();
        var book = Add(c, new AchievementWindow());
        // With done set, the entry gets 10 of 10 and a nonzero value in the following field;
        // otherwise it gets 3 of 10 and 0. Only kurt_avcisi is earned.
        static AchievementInfo A(string id, string title, bool done) =>
            new(id, AchievementCategory.Savas, id, "", 10, done ? 10 : 3, done ? 1_700_000_000 : 0, title, 0, 10, false);
        // The earned titles come as their own array, with "Kurt Avcısı" as the current one. The
        // unearned "Yiğit" must not reach the picker.
        book.SetList(new AchievementList(
            new[] { A("kurt_avcisi", "Kurt Avcısı", true), A("er_yigit", "Yiğit", false) },
            new[] { "Kurt Avcısı" }, "Kurt Avcısı", 10));
        c.Step();

        var picker = c.Find<OptionButton>(o => o.Name == "UnvanSecici");
        var items = Enumerable.Range(0, picker.ItemCount).Select(picker.GetItemText).ToArray();
        // Item 0 is the no-title entry, followed by one item per earned title. Selected being 1
        // shows that the current title is preselected.
        Assert.Equal(new[] { "(unvansız)", "Kurt Avcısı" }, items);
        Assert.Equal(1, picker.Selected);
    }
}
