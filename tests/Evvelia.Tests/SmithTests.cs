using System.Globalization;
using Evvelia.Client;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Godot;

namespace Evvelia.Tests;

/// <summary>The smith, the San shop and armour: the --upgrade and --armor runs, the smith window, and
/// the shared upgrade rules the window shows.</summary>
public class SmithTests
{
    [Fact]
    public void Upgrade_BuysMaterialsUpgradesTwiceAndDyesTheCape_EndToEnd()
    {
        using var server = new GameServer();
        var output = Run.Smoke(server, "smoke_demirci", "--upgrade", 150);
        Assert.Contains("upgrade=2", output);
        Assert.Contains("cape_seen=True", output);
    }

    [Fact]
    public void Armor_BuysAndWearsTheFourPieces_EndToEnd()
    {
        using var server = new GameServer();
        var r = Run.Client($"--server {server.Url} --autotest smoke_zirh parola123 --armor", TimeSpan.FromSeconds(240));
        var output = r.Output;
        // Bought with the GM's gold, worn (the equipment's look), and the look others get is the same.
        Assert.DoesNotContain("Zırh alınamadı", output);
        Assert.Contains("Zırh görünümü: baş 0, gövde 0, el 0, ayak 0", output);
        Assert.Contains("eşleşme=True", output);
        // The run's last check counts the armour meshes on the model; the armour kits and the character
        // models are art the repository does not carry, so without them it ends on that check alone.
        Assert.True(r.ExitCode == 0 && output.Contains("SMOKE OK") || output.Contains("SMOKE FAIL") && output.Contains("zırh takıldı ama parça yok"),
            $"exit {r.ExitCode}\n{string.Join('\n', output.Split('\n').TakeLast(40))}");
    }

    [Fact]
    public void UpgradeGoldCost_IsTheLevelsGoldPlusItsShareForEachItemLevel()
    {
        Assert.Equal(100 + 10 * 12, Formulas.UpgradeGoldCost(100, 10, 12));
        // An item level below zero adds nothing, and the cost never goes below zero.
        Assert.Equal(100, Formulas.UpgradeGoldCost(100, 10, -3));
        Assert.Equal(0, Formulas.UpgradeGoldCost(-500, 10, 2));
    }

    [Fact]
    public void SmithWindowStats_GrowByThePercentPerLevel_AndShowNowAndNext()
    {
        var sword = new ItemTemplateInfo("kilic", "Kılıç", "", ItemType.Weapon, EquipSlot.Weapon, ItemRarity.Common,
            Array.Empty<CharacterClass>(), 1, new ItemStatsInfo(9, 0, 40, 0, 0.05f, 1.2f), 1, 90, 20, null, "");
        var rules = new UpgradeRulesInfo(8, Array.Empty<UpgradeLevelInfo>());

        var now = ItemState.UpgradedStats(sword, 2, rules);
        var next = ItemState.UpgradedStats(sword, 3, rules);
        // +2 is +16%: 9 × 1.16 = 10.44 → 10; +3 is +24%: 9 × 1.24 = 11.16 → 11. The attack interval stays.
        Assert.Equal((10, 46, 1.2f), (now.Attack, now.Hp, now.AttackSpeed));
        Assert.Equal((11, 50, 1.2f), (next.Attack, next.Hp, next.AttackSpeed));
        Assert.Equal(sword.Stats, ItemState.UpgradedStats(sword, 2, null));
        Assert.Equal(new[] { "+10 → +11 saldırı", "+46 → +50 can", "+%5.8 → +%6.2 kritik" }, ItemState.StatLines(now, next));
        Assert.Equal("+3 olunca (taban statlar +%24):", Texts.SmithNext(3, rules.StatPercentPerLevel));
    }
}

[Collection("client")]
public class SmithWindowTests
{
    [Fact]
    public void SmithWindow_ShowsTheNextLevelsCostAndChance_AndAnUpgradeWithoutMaterialsIsRefused()
    {
        using var server = new GameServer();
        using var c = new ClientTree("--server " + server.Url);
        c.EnterWorld(server.Url, "demirci_pencere", "Kustemir");
        c.Until(() => c.Find<ItemsUi>().State?.Upgrades != null, what: "the item catalog");

        var me = c.Find<Avatar>(a => a.IsLocal);
        Avatar? smith = null;
        c.Until(() => (smith = c.All().OfType<Avatar>().Where(a => a.IsSmith)
            .OrderBy(a => a.Position.DistanceTo(me.Position)).FirstOrDefault()) != null, what: "a smith in view");
        var ui = c.Find<ItemsUi>();
        c.Gm($"ışınla {(smith!.Position.X + 1.5f).ToString(CultureInfo.InvariantCulture)} {smith.Position.Z.ToString(CultureInfo.InvariantCulture)}");
        c.Gm("akçe Kustemir 500");
        c.Until(() => me.Position.DistanceTo(smith.Position) < 3 && ui.State.Gold >= 500, what: "teleport and gold");

        Net.I.Send(new NpcInteract(smith.EntityId));
        c.Until(() => ui.SmithOpenNow, what: "the smith window");
        ui.SetSmithItem(ItemContainer.Equipment, (int)EquipSlot.Weapon);
        c.Step(2);

        var rules = ui.State.Upgrades!;
        var weapon = ui.State.Template(ui.State.Equipment[(int)EquipSlot.Weapon]!.Value.TemplateId)!;
        var first = rules.Levels[0];
        Assert.True(c.Shows(Texts.SmithChance(first.Chance)));
        Assert.True(c.Shows(Texts.SmithCost(Formulas.UpgradeGoldCost(first.Gold, first.GoldPerItemLevel, weapon.LevelReq), ui.State.Gold)));
        var material = first.Materials[0];
        Assert.True(c.Shows(Texts.SmithMaterial(ui.State.Template(material.TemplateId)!.Name, 0, material.Count)));
        Assert.True(c.Find<Button>(b => b.Name == "DemirciYukselt").Disabled);

        // Past the disabled button: the server refuses and the client shows its own text.
        ui.Upgrade();
        c.Until(() => c.Shows(Texts.ItemError(ItemErrorCodes.NoMaterials)), what: "the refusal");
        Assert.Equal(0, ui.State.Equipment[(int)EquipSlot.Weapon]!.Value.Upgrade);
    }
}
