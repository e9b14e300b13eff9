using Evvelia.Client;
using Evvelia.Shared.Protocol;
using Godot;

namespace Evvelia.Tests;

/// <summary>Zones: the runs through Erlik'in Eşiği, the dungeon and Bay Terek Yaylası, and what the
/// player sees of a portal refused from afar, the dungeon panel and the border war's scoreboard.</summary>
public class ZonesTests
{
    [Fact]
    public void Zone2_GoesToErliksThresholdAndBack_EndToEnd()
    {
        using var server = new GameServer();
        var output = Run.Smoke(server, "smoke_esik", "--zone2", 150);
        Assert.Contains("zone2 bölge_değişimi=2 zindan=hayır", output);
    }

    [Fact]
    public void Zone2Dungeon_EntersTheInstanceFightsTheYasavulAndLeaves_EndToEnd()
    {
        using var server = new GameServer();
        var output = Run.Smoke(server, "smoke_zindan", "--zone2 --dungeonshots", 300);
        Assert.Contains("Zindan örneği 1000: Kemik Salonu", output);
        Assert.Contains("Yasavul: kesilebilir dua başladı", output);
        Assert.Contains("zone2 bölge_değişimi=4 zindan=evet geçit_hatası=0", output);
    }

    [Fact]
    public void Zone4_TakesTheSkyRoadKillsAKarKurduAndReturns_EndToEnd()
    {
        using var server = new GameServer();
        var output = Run.Smoke(server, "smoke_yayla", "--zone4", 300);
        Assert.Contains("zone4 bölge_değişimi=2 kar_kurdu=", output);
    }
}

[Collection("client")]
public class ZonesClientTests
{
    static Avatar Portal(ClientTree c, string id)
    {
        Avatar? found = null;
        c.Until(() => (found = c.All().OfType<Avatar>().FirstOrDefault(a => a.TemplateId == id && a.IsInsideTree())) != null,
            10, "portal " + id);
        return found!;
    }

    [Fact]
    public void FarPortalIsRefused_HoldingPShowsTheWarScoreboard_AndTheDungeonPanelListsItsEncounters()
    {
        using var server = new GameServer();
        using var c = new ClientTree("--server " + server.Url);
        c.EnterWorld(server.Url, "kayrak_han", "Kayrakhan");
        c.Step(30);

        // From the camp the Gök Yolu is far away: the server refuses, the client words it.
        Net.I.Send(new PortalInteract(Portal(c, "gok_yolu").EntityId));
        c.Until(() => c.Shows(Texts.InstanceError("too_far", "")), what: "too_far refusal");

        // The border war: started by a GM, the player inside its region, P held.
        c.Gm("savaş başlat");
        var war = c.Find<WarHud>();
        c.Until(() => war.Active, what: "war state");
        c.Hold(World.ScoreboardKey, true);
        c.Until(() => war.ScoreboardVisible && c.Shows("Henüz bir sınır savaşı kaydı yok."), what: "empty scoreboard");
        c.Hold(World.ScoreboardKey, false);
        c.Until(() => !war.ScoreboardVisible, what: "scoreboard hidden on release");
        c.Gm("ışınla 280 200");
        c.Hold(World.ScoreboardKey, true);
        c.Until(() => war.ScoreboardVisible && c.All(war).OfType<Label>().Any(l => l.Text == "Kayrakhan" && l.IsVisibleInTree()),
            what: "scoreboard with my row");
        c.Hold(World.ScoreboardKey, false);
        c.Until(() => !war.ScoreboardVisible, what: "scoreboard hidden on release");
        c.Gm("savaş bitir");
        c.Until(() => war.ScoreboardVisible && c.Shows("Skor tablosu — Berabere"), what: "final scoreboard");

        // To Erlik'in Eşiği, in through Erlik'in Kapısı: the panel lists the dungeon's fights.
        c.Gm("ışınla 128 34 2");
        c.Until(() => Net.I.MapId == 2 && c.Tree.CurrentScene is World w && w.IsInsideTree(), 30, "Erlik'in Eşiği");
        Net.I.Send(new PortalInteract(Portal(c, "erlik_kapisi").EntityId));
        c.Until(() => Net.I.InInstance && c.Shows("Kemik Salonu  3/3") && c.Shows("Sütunlu Salon  2/2")
            && c.Shows("Yasavul'un Tahtı  1/1") && c.Shows("Kişi: 1/5"), 30, "dungeon panel");
        c.Press("Zindandan çık");
        c.Until(() => Net.I.MapId == 2 && !Net.I.InInstance, 30, "back at the gate");
    }
}
