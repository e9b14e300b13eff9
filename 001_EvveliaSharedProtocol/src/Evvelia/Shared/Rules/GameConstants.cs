using Evvelia.Shared.Zone;

namespace Evvelia.Shared;

/// <summary>Bölge ve gün saati sabitleri.</summary>
public static class GameConstants
{
    // Static zones use their map id as zone id (1, 2, 4). A dungeon run gets a zone id of its own;
    // those start at 1000 (a chosen value) and are shown on map 3 (Net.cs).
    private const int FirstInstanceZoneId = 1000;

    /// <summary>
    /// Gece mi: the sun is below the horizon from 18:00 to 06:00 (DayNight's sun height is
    /// sin(π(hour−6)/12)). The hour is wrapped into [0, 24).
    /// </summary>
    public static bool IsNight(float hour)
    {
        float h = (hour % 24f + 24f) % 24f;
        return h >= 18f || h < 6f;
    }

    /// <summary>Zindan örneği bölgesi mi: the dungeon map's own id or any per-run instance id.</summary>
    public static bool IsInstanceZone(int zoneId)
        => zoneId == (int)ZoneKind.ErlikDungeon || zoneId >= FirstInstanceZoneId;

    /// <summary>Bölgenin adı (Texts.ZoneLoading ve zone smoke'taki adlar).</summary>
    public static string ZoneName(int zoneId)
    {
        if (IsInstanceZone(zoneId)) return "Erlik'in Zindanı";
        return (ZoneKind)zoneId switch
        {
            ZoneKind.OtukenFoothills => "Ötüken Eteği",
            ZoneKind.ErlikThreshold => "Erlik'in Eşiği",
            ZoneKind.SkySpire => "Bay Terek Yaylası",
            _ => $"Bölge {zoneId}",
        };
    }
}
