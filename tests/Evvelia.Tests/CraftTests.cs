/*
 * Tests gathering, crafting and dailies at two levels. The first level is pure CraftState rules on
 * hand-built recipes, catalogs and bags. The second is a client-tree session against a GameServer.
 * That session opens the crafting window at a Kam station, is refused for lack of materials,
 * gathers herbs, crafts a salve, and claims the resulting daily once. Salve builds one recipe with
 * a given fee and materials. Bag builds an ItemState with the given stacks and gold. GoTo moves
 * the local character by GM command and waits until it stands near the point.
 */
using System.Globalization;
using Evvelia.Client;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Godot;

namespace Evvelia.Tests;

/// <summary>Gathering, crafting and daily tasks: the --craft run, the crafting window and a
/// daily claim against the server, and what the client's CraftState says can be made from the bag.</summary>
public class CraftTests
{
    [Fact]
    public void CraftRun_GathersHerbsAndBrewsASalveAtTheKam_EndToEnd()
    {
        using var server = new GameServer();
        // Passes only if the run reports no craft errors and the gunluk_merhem daily at 1 of 1.
        var output = Run.Smoke(server, "smoke_zanaat", "--craft", 200);
        Assert.Contains("craft_errors=0", output);
        Assert.Contains("gunluk_merhem:1/1", output);
    }

    // ---- the client's own rules ----

    static RecipeInfo Salve(long gold, params CraftMaterialInfo[] materials) =>
        new("ot_merhemi", "Ot Merhemi", "ot_hekimligi", "kam_kazani", 1, gold, materials, "ot_merhemi", 1, 20);

    /// <summary>
    /// Stack i goes into bag slot i with a new Guid, and gold is set as given.
    /// </summary>
    static ItemState Bag(long gold, params (string Id, int Quantity)[] stacks)
    {
        var items = new ItemState();
        items.SetFull(new InventoryFull(stacks.Select((s, i) => new ItemSlotInfo(ItemContainer.Bag, i, Guid.NewGuid(), s.Id, s.Quantity)).ToArray(),
            [], gold, 0, null!, null!, null, 30));
        return items;
    }

    /// <summary>
    /// Each limit is a floor division, and the smallest one wins. With 39 akçe at 20 a craft the
    /// fee allows 1, while 20 herbs at 3 allow 6 and 5 teeth at 1 allow 5.
    /// </summary>
    [Fact]
    public void MaxCrafts_IsTheFewestThatEachMaterialAndTheFeeAllow_CountingEveryStackInTheBag()
    {
        // 7 herbs in two stacks at 3 a craft → 2; 5 teeth at 1 → 5; 50 akçe at 20 → 2.
        var recipe = Salve(20, new CraftMaterialInfo("sifali_ot", 3), new CraftMaterialInfo("kurt_disi", 1));
        Assert.Equal(2, CraftState.MaxCrafts(recipe, Bag(50, ("sifali_ot", 4), ("sifali_ot", 3), ("kurt_disi", 5))));
        // The fee alone can be what stops it.
        Assert.Equal(1, CraftState.MaxCrafts(recipe, Bag(39, ("sifali_ot", 20), ("kurt_disi", 5))));
        // A missing material means none at all.
        Assert.Equal(0, CraftState.MaxCrafts(recipe, Bag(500, ("sifali_ot", 20))));
    }

    [Fact]
    public void MaxCrafts_NeverGoesPastTwenty_AndFreeOrZeroCountPartsSetNoLimit()
    {
        // A fee of 0 and a material needed 0 times set no limit. 60 herbs at 2 would allow 30, but
        // the result is capped at 20; 7 herbs at 2 allow 3.
        var recipe = Salve(0, new CraftMaterialInfo("sifali_ot", 2), new CraftMaterialInfo("kurt_postu", 0));
        Assert.Equal(20, CraftState.MaxCrafts(recipe, Bag(0, ("sifali_ot", 20), ("sifali_ot", 20), ("sifali_ot", 20))));
        Assert.Equal(3, CraftState.MaxCrafts(recipe, Bag(0, ("sifali_ot", 7))));
    }

    [Fact]
    public void Catalog_FindsTheStationOfAnNpc_AndReadsTheLevelTableBeforeTheFormula()
    {
        var craft = new CraftState();
        // Before SetCatalog, no NPC has a station and XpToNext uses the shared formula.
        Assert.Null(craft.StationOfNpc("ak_kam_isil_ana"));
        Assert.Equal(Formulas.ProfessionXpToNext(3), craft.XpToNext(3));
        // The table [100, 250] is read with level 1 at index 0, so level 2 needs 250 and level 3
        // lies past its end.
        craft.SetCatalog(new CraftingCatalog([], [], [new StationInfo("kam_kazani", "Kam Kazanı", "ot_hekimligi", ["ak_kam_isil_ana", "boz_kam_tolun_hatun"])],
            [], [100, 250]));
        Assert.Equal("kam_kazani", craft.StationOfNpc("boz_kam_tolun_hatun")?.Id);
        Assert.Null(craft.StationOfNpc("ak_ayaz_ata"));
        Assert.Equal(250, craft.XpToNext(2));
        // Past the table, the shared formula.
        Assert.Equal(Formulas.ProfessionXpToNext(3), craft.XpToNext(3));
        // A profession never heard of is level 1.
        Assert.Equal(1, craft.Level("otacilik"));
        // An unknown profession reports level 1, 0 xp, and the table's 100 to the next level.
        Assert.Equal(new ProfessionSkill("otacilik", 1, 0, 100), craft.Skill("otacilik"));
    }

    [Fact]
    public void DailyProgress_ChangesOnlyTheTaskWithThatIndex_AndIsDoneAtItsCount()
    {
        var craft = new CraftState();
        var reward = new DailyRewardInfo(30, 60, []);
        // The tasks are given as index 4 then 1 and come back sorted by Index.
        craft.SetDailies(new DailyTaskList([
            new DailyTaskInfo(4, "b", DailyTaskKind.Craft, "Kazan Başında", "ot_merhemi", "Ot Merhemi", 2, 0, false, reward),
            new DailyTaskInfo(1, "a", DailyTaskKind.Gather, "Ot Toplayıcı", "sifali_ot", "Şifalı Ot", 4, 1, false, reward)], 0));
        Assert.Equal(new[] { 1, 4 }, craft.Dailies.Select(d => d.Index));

        // A progress update for an index with no task gives null and changes nothing.
        Assert.Null(craft.ApplyDailyProgress(new DailyProgress(2, 9, true)));
        // For index 4, the pair holds the task before and after: 0 of 2 is not done, 2 of 2 is
        // done. Task 1 keeps its progress of 1.
        var (was, now) = craft.ApplyDailyProgress(new DailyProgress(4, 2, true))!.Value;
        Assert.False(CraftState.DailyDone(was));
        Assert.True(CraftState.DailyDone(now));
        Assert.Equal(1, craft.Dailies[0].Progress);
    }
}

/// <summary>The crafting window and a daily task, against the server, in the client's own tree.</summary>
[Collection("client")]
public class CraftWindowTests
{
    [Fact]
    public void CraftWindow_ListsRecipesAndLevels_RefusesWithoutMaterials_AndADailyIsClaimedOnce()
    {
        using var server = new GameServer();
        using var c = new ClientTree("--server " + server.Url);
        c.EnterWorld(server.Url, "zanaat_pencere", "Kazanci");
        // Waits for the inventory to load before the other UI parts are read.
        c.Until(() => c.Find<ItemsUi>().State?.Loaded == true, what: "the inventory");
        var craftUi = c.Find<CraftUi>();
        var quests = c.Find<QuestUi>();
        var items = c.Find<ItemsUi>().State;
        c.Until(() => craftUi.Craft.Catalog != null && quests.Dailies.Length > 0, what: "the crafting catalog and the dailies");
        var me = c.Find<Avatar>(a => a.IsLocal);
        var station = craftUi.Craft.Station("kam_kazani")!;
        // The Kam is a quest giver whose template id is one of the cauldron station's NPC ids,
        // within 60 units of the start.
        Avatar kam = c.Find<Avatar>(a => a.Kind == EntityKind.QuestGiver && station.NpcIds.Contains(a.TemplateId)
            && a.Position.DistanceTo(me.Position) < 60);

        // At the Kam with an empty bag: the window lists both professions and the cauldron's recipes.
        GoTo(c, me, kam.Position);
        // The K key opens the crafting window.
        c.Key(Godot.Key.K);
        Assert.True(craftUi.IsOpen);
        Assert.True(c.Shows("Otacılık"));
        // The herb profession is listed at level 1, with 0 of 100 experience.
        Assert.True(c.Shows("Ot Hekimliği — Sv 1"));
        Assert.True(c.Shows("0/100 deneyim"));
        Assert.NotNull(c.Find<Button>(b => b.Name == "Tarif_ot_merhemi" && b.IsVisibleInTree()));
        Assert.NotNull(c.Find<Button>(b => b.Name == "Tarif_kam_tutsusu" && b.IsVisibleInTree()));
        craftUi.Select("ot_merhemi");
        var make = c.Find<Button>(b => b.Name == "ZanaatUret");
        // With an empty bag, the make button is disabled, and its tooltip already carries the
        // no-materials text that the server refusal shows below.
        Assert.True(make.Disabled);
        Assert.Equal(Texts.CraftError(CraftErrorCodes.NoMaterials), make.TooltipText);

        // Past the disabled button: the server refuses and the window says why, in the client's words.
        Assert.True(craftUi.PressCraft("ot_merhemi", 1));
        // PressCraft returned true despite the disabled button, so this refusal comes from the
        // server, shown in the client's words.
        c.Until(() => c.Shows(Texts.CraftError(CraftErrorCodes.NoMaterials)), what: "the refusal");
        Assert.Equal(0, items.BagCount("ot_merhemi"));

        // Two herbs from the nearest patches, then back to the cauldron.
        while (items.BagCount("sifali_ot") < 2)
        {
            // Each round takes the nearest available herb node. After a gather it must turn
            // unavailable, so the next round goes to another node.
            var node = c.All().OfType<Avatar>().Where(a => a.Kind == EntityKind.ResourceNode && a.NodeAvailable && a.TemplateId == "sifali_ot")
                .OrderBy(a => a.Position.DistanceTo(me.Position)).First();
            GoTo(c, me, node.Position);
            int had = items.BagCount("sifali_ot");
            Net.I.Send(new GatherStart(node.EntityId));
            c.Until(() => items.BagCount("sifali_ot") > had && !node.NodeAvailable, what: "a gathered herb");
        }
        GoTo(c, me, kam.Position);
        // CanCraftNow turns true once the herbs are in the bag and the character is back at the
        // cauldron.
        c.Until(() => craftUi.CanCraftNow, what: "the craft button");
        long gold = items.Gold;
        make.EmitSignal(BaseButton.SignalName.Pressed);
        c.Until(() => items.BagCount("ot_merhemi") == 1, what: "the salve");
        // The craft is charged 2 akçe here.
        Assert.Equal(gold - 2, items.Gold);
        var daily = quests.Dailies.Single(d => d.TaskId == "gunluk_merhem");
        Assert.True(CraftState.DailyDone(daily));

        // The finished task pays once.
        craftUi.Close();
        // ShowDaily opens the task's page, and the two steps let its claim button appear.
        quests.ShowDaily(daily.Index);
        c.Step(2);
        gold = items.Gold;
        c.Press("Ödülü al");
        c.Until(() => quests.Dailies.Single(d => d.Index == daily.Index).Claimed, what: "the claim");
        // The claim pays the task's reward gold once, and the button becomes a disabled "Ödül
        // alındı".
        Assert.Equal(gold + daily.Reward.Gold, items.Gold);
        Assert.True(c.Button("Ödül alındı").Disabled);
        // A second claim from the window is not made. A raw DailyClaim sent anyway is refused with
        // AlreadyClaimed, and ten steps later the gold is unchanged.
        Assert.False(quests.PressDailyClaim(daily.Index));
        Net.I.Send(new DailyClaim(daily.Index));
        c.Until(() => c.Shows(Texts.CraftError(CraftErrorCodes.AlreadyClaimed)), what: "the second claim refused");
        c.Step(10);
        Assert.Equal(gold + daily.Reward.Gold, items.Gold);
    }

    /// <summary>A GM hop to just beside a point, waiting until the client stands there.</summary>
    static void GoTo(ClientTree c, Avatar me, Vector3 at)
    {
        // Aims 1.5 units to the side on X so the character stands beside the point rather than on
        // it. Formatting with the invariant culture keeps a dot as the separator. Arrival counts
        // within 2.5 units on the ground plane, ignoring Y, and ten more steps follow.
        string x = (at.X + 1.5f).ToString(CultureInfo.InvariantCulture), z = at.Z.ToString(CultureInfo.InvariantCulture);
        Net.I.Send(new GmCommand($"ışınla {x} {z}"));
        c.Until(() => new Vector2(me.Position.X - at.X, me.Position.Z - at.Z).Length() < 2.5f, what: "the hop");
        c.Step(10);
    }
}
