using System.IO;

namespace Evvelia.Shared.Zone;

public sealed partial class ZoneLayout
{
    /// <summary>
    /// Reads the layout of a map from the JSON files embedded in this assembly (zones/map{id}.json:
    /// 1 Ötüken Eteği, 2 Erlik'in Eşiği, 3 the dungeon, 4 Bay Terek Yaylası), so the client and the
    /// server read the same data. Each call parses a fresh copy.
    /// </summary>
    public static ZoneLayout ForMap(int mapId)
    {
        using Stream stream = typeof(ZoneLayout).Assembly.GetManifestResourceStream($"zones/map{mapId}.json")
            ?? throw new FileNotFoundException($"Bölge düzeni yok: harita {mapId}.");
        using var reader = new StreamReader(stream);
        return FromJson(reader.ReadToEnd());
    }
}
