/*
 * Tests the path (Yol) window's rules for opening and spending on tree nodes, against a fixed
 * two-path catalog, plus the "--paths" smoke mode against a server. Window adds a PathWindow to
 * the tree, lets it get ready, then gives it the catalog, the level and a PathState before opening
 * it, in that order. Node finds a node button by name, and each test reads its Status tuple. By
 * the asserted cases, that tuple holds the rank, whether the tier is open, whether the required
 * node is taken, whether a point can be spent, and the points the tier needs. Calling SetState or
 * SetLevel again rebuilds the buttons, so they are looked up again after each change.
 */
using Evvelia.Client;
using Evvelia.Shared.Protocol;
using Godot;

namespace Evvelia.Tests;

[Collection("client")]
public class PathsTests
{
    [Fact]
    public void Paths_ChoosesIsRefusedALockedTierAndSpends_EndToEnd()
    {
        using var server = new GameServer();
        var output = Run.Smoke(server, "smoke_paths", "--paths", 120);
        Assert.Contains("paths=1", output);
        Assert.Contains("puan=3 boşta=1", output);
    }

    // Tiers open at 0, 2 and 4 points spent; b2 needs b1; the choice opens at level 10.
    static PathNodeInfo N(string id, int tier, int maxRank, string? requires = null, string? grant = null) =>
        new(id, id.ToUpperInvariant(), "Hasarın artar. Rütbe başına %2 hasar.", tier, maxRank, requires!, grant!);

    /// <summary>
    /// Choice level 10 and tier thresholds 0, 2 and 4 are the numbers the tests' expectations are
    /// built from.
    /// </summary>
    static readonly PathCatalog Catalog = new(new[]
    {
        new PathInfo("alp_bozkurt", "Bozkurt", "Vurucu", "Öne atılır.", new[]
        {
            N("b0", 1, 2), N("b1", 1, 3), N("b2", 2, 3, requires: "b1"), N("b3", 2, 3), N("b4", 3, 1, grant: "alp_yarma"),
        }),
        new PathInfo("alp_demirdag", "Demirdağ", "Koruyucu", "Ön safta durur.", new[] { N("d0", 1, 3), N("d1", 2, 3) }),
    }, 10, new[] { 0, 2, 4 });

    static PathWindow Window(ClientTree c, int level, PathState state)
    {
        var w = new PathWindow { Name = "YolDallari" };
        c.Tree.Root.AddChild(w);
        // The window gets frames inside the tree before any data is set, so it is ready when the
        // catalog arrives.
        c.Step(2);
        w.SetCatalog(Catalog);
        w.SetLevel(level);
        w.SetState(state);
        w.Open();
        c.Step(2);
        return w;
    }

    static PathNodeButton Node(ClientTree c, string id) =>
        c.Find<PathNodeButton>(b => b.Name == "Dugum_" + id && b.IsInsideTree() && !b.IsQueuedForDeletion());

    [Fact]
    public void Tree_OpensNodesByPointsSpent_ChainAndFreePoints()
    {
        using var c = new ClientTree();
        c.Step(3);
        // Level 12: 3 points, 2 of them on b0 (its top rank).
        var w = Window(c, 12, new PathState("alp_bozkurt", new[] { new PathNodeRank("b0", 2) }, 3, 1, 100));

        Assert.Equal((2, true, true, false, 0), Node(c, "b0").Status);   // top rank
        Assert.Equal((0, true, true, true, 0), Node(c, "b1").Status);    // open, a point free
        // 2 points spent reach tier 2's threshold of 2, but b2 requires b1, which has rank 0.
        Assert.Equal((0, true, false, false, 2), Node(c, "b2").Status);  // tier 2 open (2 spent), b1 not taken
        Assert.Equal((0, true, true, true, 2), Node(c, "b3").Status);
        // b4 is in tier 3, whose threshold of 4 is above the 2 spent, so its tier is closed.
        Assert.Equal((0, false, true, false, 4), Node(c, "b4").Status);  // tier 3 needs 4
        Assert.True(c.Shows("1 boşta"));
        // Spent 2 comes from b0's rank 2, with 3 earned; tier 3 needs 4, so 4 − 2 = 2 more points.
        Assert.True(c.Shows("harcanan 2 · kazanılan 3/16\n3. kata 2 puan"));
        w.Select("b4");
        c.Step(2);
        // A node in a closed tier gets a disabled button labelled "Kilitli".
        Assert.True(c.Button("Kilitli").Disabled);

        // The last point on b1: chain to b2 made, but nothing is spendable any more.
        w.SetState(new PathState("alp_bozkurt", new[] { new PathNodeRank("b0", 2), new PathNodeRank("b1", 1) }, 3, 0, 100));
        c.Step(2);
        // b1 now has rank 1, so b2's requirement is met; with 0 free points it still cannot be
        // spent on.
        Assert.Equal((0, true, true, false, 2), Node(c, "b2").Status);
        Assert.False(Node(c, "b3").Status.CanSpend);
        Assert.True(c.Shows("0 boşta"));
        w.Select("b3");
        c.Step(2);
        // An open node with no free points shows a different disabled label from a locked one.
        Assert.True(c.Button("Boşta puan yok").Disabled);
    }

    [Fact]
    public void BeforeChoosing_PreviewsStayLocked_AndTheChoiceWaitsForTheLevel()
    {
        using var c = new ClientTree();
        c.Step(3);
        var badge = new List<int>();
        var w = new PathWindow { Name = "YolDallari" };
        // Every value FreePointsChanged reports is recorded, so the last one is what the HUD badge
        // would show.
        w.FreePointsChanged += badge.Add;
        c.Tree.Root.AddChild(w);
        c.Step(2);
        w.SetCatalog(Catalog);
        w.SetLevel(9);
        // A state with points but below the choice level: the HUD badge shows none.
        w.SetState(new PathState(null!, Array.Empty<PathNodeRank>(), 2, 2, 100));
        w.Open();
        c.Step(2);

        // At level 9, below the choice level, the free points are reported as 0.
        Assert.Equal(0, badge[^1]);
        Assert.True(c.Shows("Yolunu seç"));
        var pick = c.Find<Button>(b => b.Name == "Sec_alp_bozkurt" && !b.IsQueuedForDeletion());
        Assert.True(pick.Disabled);
        Assert.Equal("10. seviyede seçilir", pick.Text);
        // The previews show the tree, nothing in it open.
        Assert.All(new[] { "b0", "b1", "b3", "d0" }, id => Assert.False(Node(c, id).Status.FinOk));

        w.SetLevel(10);
        c.Step(2);
        // Reaching level 10 makes the same state report its 2 free points.
        Assert.Equal(2, badge[^1]);
        // SetLevel rebuilt the pick buttons, so the old reference is looked up again.
        pick = c.Find<Button>(b => b.Name == "Sec_alp_bozkurt" && !b.IsQueuedForDeletion());
        Assert.False(pick.Disabled);
        pick.EmitSignal(BaseButton.SignalName.Pressed);
        // Pressing the pick only asks for confirmation; nothing is chosen until it is confirmed.
        Assert.True(w.ConfirmVisible);
        Assert.True(c.Shows("Bozkurt seçilsin mi?"));
    }
}
