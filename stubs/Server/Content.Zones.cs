// Stand-in for the game's server: what the zones hold besides the camps: the portals of every map (read
// from the same zone layout files as the client), the creatures of Erlik'in Eşiği and Bay Terek Yaylası,
// the dungeon's encounters, and the border war's region on Ötüken Eteği.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Evvelia.Shared.Zone;

namespace Evvelia.Server;

public static partial class Content
{
    /// <summary>The map a zone shows: its own id, or the dungeon map for an instance.</summary>
    public static int MapOf(int zoneId) => GameConstants.IsInstanceZone(zoneId) ? (int)ZoneKind.ErlikDungeon : zoneId;

    static readonly Dictionary<int, ZoneLayout> _layouts = new();
    public static ZoneLayout LayoutOf(int zoneId)
    {
        int map = MapOf(zoneId);
        return _layouts.TryGetValue(map, out var l) ? l : _layouts[map] = ZoneLayout.ForMap(map);
    }

    /// <summary>Where a player comes out after a portal to <paramref name="toZone"/> from <paramref name="fromZone"/>:
    /// a few steps in front of the portal there that leads back, facing away from it; else the map's
    /// respawn point.</summary>
    public static (float X, float Z, float Rotation) ArrivalAt(int toZone, int fromZone)
    {
        var layout = LayoutOf(toZone);
        float centre = MapOf(toZone) == 1 ? MapSize / 2 : 128;
        var back = layout.Portals.FirstOrDefault(p => p.TargetZone == MapOf(fromZone));
        if (back != null)
        {
            var (px, pz) = ObstacleDef.Xz(back.Position);
            float dx = centre - px, dz = centre - pz, d = MathF.Max(0.01f, MathF.Sqrt(dx * dx + dz * dz));
            return (px + dx / d * 6, pz + dz / d * 6, Formulas.YawFromDirection(dx, dz));
        }
        if (layout.Respawn is { Count: 2 } r) return (r[0], r[1], layout.RespawnRotation);
        return (centre, centre, 0);
    }

    /// <summary>A player must stand this close to a portal to use it (the client refuses beyond 8 m).</summary>
    public const float PortalReach = 10;

    // ---- the dungeon ----

    public const string DungeonId = "erlik_zindani";
    public const int DungeonMaxPlayers = 5;

    /// <summary>One of the dungeon's fights: the creatures placed for it.</summary>
    public sealed record Encounter(string Id, string Name, string Boss, Spawn[] Spawns);

    public static readonly Encounter[] DungeonEncounters =
    {
        new("kemik_salonu", "Kemik Salonu", "", new[]
        {
            new Spawn("kormos", "Körmös", EntityKind.Monster, 116, 186, Level: 18, Hp: 420, Wander: 3),
            new Spawn("kormos", "Körmös", EntityKind.Monster, 140, 186, Level: 18, Hp: 420, Wander: 3),
            new Spawn("kormos", "Körmös", EntityKind.Monster, 128, 166, Level: 19, Hp: 460, Wander: 3),
        }),
        new("sutunlu_salon", "Sütunlu Salon", "", new[]
        {
            new Spawn("kara_yek", "Kara Yek", EntityKind.Monster, 120, 100, Level: 20, Hp: 520, Wander: 3),
            new Spawn("kara_yek", "Kara Yek", EntityKind.Monster, 136, 100, Level: 20, Hp: 520, Wander: 3),
        }),
        new("yasavul_tahti", "Yasavul'un Tahtı", "Erlik'in Yasavulu", new[]
        {
            new Spawn("erlik_yasavulu", "Erlik'in Yasavulu", EntityKind.Monster, 128, 37, 0, Level: 22, Hp: 2600),
        }),
    };

    /// <summary>The Yasavul's interruptible chant: a ring around it that hurts everyone left inside.</summary>
    public const string YasavulChant = "yasavul_erlik_cagrisi";
    public const float ChantSeconds = 5, ChantRadius = 8, ChantEverySeconds = 14;

    // ---- the border war ----

    /// <summary>The border region on Ötüken Eteği, between the camps, with its capture points.</summary>
    public static readonly BorderDef Border = new()
    {
        Id = "kayrak_siniri",
        Name = "Kayrak Sınırı",
        Center = new() { 300, 220 },
        Radius = 55,
        CapturePoints = new()
        {
            new CapturePointDef { Id = "kurgan", Name = "Kurgan", Center = new() { 280, 200 }, Radius = 10 },
            new CapturePointDef { Id = "balbal_tepesi", Name = "Balbal Tepesi", Center = new() { 325, 240 }, Radius = 10 },
        },
    };

    public const double WarSeconds = 600, WarIdleSeconds = 1200, FirstWarInSeconds = 600, WarBuffSeconds = 1800;
    /// <summary>A war ends early when one side reaches this score.</summary>
    public const int WarScoreLimit = 300;
    /// <summary>Progress per second for each player more of one side in a point (±1 = taken).</summary>
    public const float CaptureRate = 0.1f;
    public const int CaptureScore = 10, CaptureSan = 5, WinSan = 50, TakePartSan = 20;

    // ---- items and placements ----

    static partial void ItemsZones(List<ItemTemplateInfo> items)
    {
        items.Add(Stack("kar_postu", "Kar Kurdu Postu", ItemType.Junk, 0, 14));
        items.Add(Stack("yasavul_muhru", "Yasavul Mührü", ItemType.Junk, 0, 120, stack: 5));
    }

    static partial void SpawnsZones(int map, List<Spawn> spawns)
    {
        if (map != 1 && map != 2 && map != 4 && !GameConstants.IsInstanceZone(map)) return;
        // Every portal of the map's layout is an entity the client can right-click.
        foreach (var portal in LayoutOf(map).Portals)
        {
            var (x, z) = ObstacleDef.Xz(portal.Position);
            spawns.Add(new Spawn(portal.Id, portal.Name, EntityKind.Portal, x, z, portal.Rotation, Hp: 1));
        }
        switch (map)
        {
            case 2:
                // Erlik'in Eşiği: the shaman at the way in, Körmös along the lava.
                spawns.Add(new Spawn("erlik_sarig_kam", "Sarığ Kam", EntityKind.QuestGiver, 122, 216, 0, Hp: 500));
                foreach (var (x, z) in new[] { (118f, 132f), (138f, 120f), (124f, 100f), (136f, 168f) })
                    spawns.Add(new Spawn("kormos", "Körmös", EntityKind.Monster, x, z, Level: 12, Hp: 220, Wander: 5));
                break;
            case 4:
                // Bay Terek Yaylası: a Kar Kurdu pack on each side of the way up, the Yalmavuz by the tree.
                foreach (float cx in new[] { 96f, 160f })
                    for (int i = 0; i < 3; i++)
                        spawns.Add(new Spawn("kar_kurdu", "Kar Kurdu", EntityKind.Monster, cx - 5 + 5 * i, 188 + 3 * (i % 2),
                            Level: 20, Hp: 380, Wander: 4));
                spawns.Add(new Spawn("yalmavuz_han", "Yedi Başlı Yalmavuz", EntityKind.Monster, 128, 26, 0, Level: 30, Hp: 20000));
                break;
            default:
                if (GameConstants.IsInstanceZone(map))
                    foreach (var e in DungeonEncounters) spawns.AddRange(e.Spawns);
                break;
        }
    }
}
