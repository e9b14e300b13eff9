// Stand-in for the game's server: the paths (Yol dalları): two per class, four tiers of nodes each.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public static partial class Content
{
    /// <summary>Paths are chosen at this level; one point per level from it up to <see cref="PathLastPointLevel"/>.</summary>
    public const int PathFromLevel = 10;
    public const int PathLastPointLevel = 25;
    /// <summary>Points spent on the path before each tier opens (tier 1 always open; the last one holds the finish skill).</summary>
    public static readonly int[] PathTierPoints = { 0, 3, 6, 10 };

    /// <summary>Path points a level earns.</summary>
    public static int PathPoints(int level) =>
        Math.Clamp(level - PathFromLevel + 1, 0, PathLastPointLevel - PathFromLevel + 1);

    /// <summary>Reset cost: each reset doubles the next one.</summary>
    public static long PathResetCost(int resets) => 100L << Math.Min(resets, 10);

    static PathNodeInfo PathNode(string path, int n, string name, int tier, int maxRank, string effect,
        int? requires = null, string? grant = null) =>
        new($"{path}_{n}", name, effect, tier, maxRank, requires is int r ? $"{path}_{r}" : null!, grant!);

    /// <summary>Tier 1: two nodes; tier 2: two (the second after node 1); tier 3: two; tier 4: the finish skill after node 4.</summary>
    static PathInfo MakePath(string id, string name, string role, string description, (string Name, string Effect)[] nodes,
        (string Name, string Skill) finish) => new(id, name, role, description, new[]
    {
        PathNode(id, 0, nodes[0].Name, 1, 3, nodes[0].Effect),
        PathNode(id, 1, nodes[1].Name, 1, 3, nodes[1].Effect),
        PathNode(id, 2, nodes[2].Name, 2, 3, nodes[2].Effect),
        PathNode(id, 3, nodes[3].Name, 2, 3, nodes[3].Effect, requires: 1),
        PathNode(id, 4, nodes[4].Name, 3, 3, nodes[4].Effect),
        PathNode(id, 5, nodes[5].Name, 3, 3, nodes[5].Effect),
        PathNode(id, 6, finish.Name, 4, 1, $"{finish.Name} yeteneğini verir.", requires: 4, grant: finish.Skill),
    });

    static readonly Dictionary<CharacterClass, PathInfo[]> ClassPaths = new()
    {
        [CharacterClass.Alp] = new[]
        {
            MakePath("alp_demirdag", "Demirdağ", "Koruyucu", "Kalkanı ve zırhıyla ön safta durur, düşmanı üstüne çeker.", new[]
            {
                ("Kalın Keçe", "Zırhın artar. Rütbe başına %4 zırh."),
                ("Dağ Gövdesi", "Canın artar. Rütbe başına %3 can."),
                ("Meydan Okuma", "Saldırıların daha çok tehdit yaratır. Rütbe başına %10 tehdit."),
                ("Sarsılmaz", "Aldığın hasar azalır. Rütbe başına %2 hasar azalması."),
                ("Demir Yürek", "Canın azken zırhın artar. Rütbe başına %5 zırh."),
                ("Kaya Duruşu", "Engelleme şansın artar. Rütbe başına %2 engelleme."),
            }, ("Dağ Kalkanı", "alp_dag_kalkani")),
            MakePath("alp_bozkurt", "Bozkurt", "Vurucu", "Kılıcıyla öne atılır, kısa sürede büyük hasar verir.", new[]
            {
                ("Keskin Kılıç", "Saldırı gücün artar. Rütbe başına %3 saldırı."),
                ("Kurt Gözü", "Kritik vuruş şansın artar. Rütbe başına %1,5 kritik."),
                ("Yarma Ustası", "Yarma daha çok hasar verir. Rütbe başına %6 hasar."),
                ("Kan Kokusu", "Canı azalan düşmana hasarın artar. Rütbe başına %4 hasar."),
                ("Hız", "Saldırı hızın artar. Rütbe başına %2 saldırı hızı."),
                ("Sürü Öfkesi", "Kritik vuruşlar daha çok hasar verir. Rütbe başına %5 kritik hasar."),
            }, ("Bozkurt Uluması", "alp_bozkurt_ulumasi")),
        },
        [CharacterClass.Mergen] = new[]
        {
            MakePath("mergen_yelatli", "Yelatlı", "Uzak vurucu", "Atının hızıyla uzaktan ok yağdırır.", new[]
            {
                ("Gergin Kiriş", "Ok hasarın artar. Rütbe başına %3 hasar."),
                ("Rüzgâr Tüyü", "Menzilin uzar. Rütbe başına %3 menzil."),
                ("Çifte Ok Ustası", "Çifte Ok daha çok hasar verir. Rütbe başına %6 hasar."),
                ("Yel Adımı", "Hareket hızın artar. Rütbe başına %2 hız."),
                ("Kartal Bakışı", "Kritik vuruş şansın artar. Rütbe başına %1,5 kritik."),
                ("Ok Seli", "Ok Yağmuru daha geniş düşer. Rütbe başına %5 alan."),
            }, ("Yel Oku", "mergen_yel_oku")),
            MakePath("mergen_agu", "Ağu", "Zehirci", "Zehirli uçlarla düşmanı zamanla eritir.", new[]
            {
                ("Acı Ot", "Zehir hasarın artar. Rütbe başına %4 hasar."),
                ("Sabırlı Avcı", "Mana yenilenmen artar. Rütbe başına %3 mana."),
                ("Kara Ağu", "Zehirli Uç daha uzun sürer. Rütbe başına %8 süre."),
                ("Sinsi Uç", "Zehirli düşmana kritik şansın artar. Rütbe başına %2 kritik."),
                ("Yılan Dili", "Zehir iyileştirmeyi azaltır. Rütbe başına %5 iyileştirme azalması."),
                ("Çürütme", "Zehirli düşmanın zırhı azalır. Rütbe başına %3 zırh."),
            }, ("Ağu Bulutu", "mergen_agu_bulutu")),
        },
        [CharacterClass.Kam] = new[]
        {
            MakePath("kam_ak", "Ak Kam", "Şifacı", "Ülgen'in ışığıyla yoldaşlarını iyileştirir ve korur.", new[]
            {
                ("Ülgen'in Nefesi", "İyileştirme gücün artar. Rütbe başına %4 iyileştirme."),
                ("Ak Süt", "Manan artar. Rütbe başına %3 mana."),
                ("Işık Halkası", "Ülgen Işığı yakındakileri de iyileştirir. Rütbe başına %5 iyileştirme."),
                ("Arınma", "İyileştirdiğin yoldaşın zırhı artar. Rütbe başına %3 zırh."),
                ("Kut", "Can yenilenmen artar. Rütbe başına %4 can."),
                ("Davul Sesi", "Davul daha uzun sürer. Rütbe başına %8 süre."),
            }, ("Ülgen'in Lütfu", "kam_ulgen_lutfu")),
            MakePath("kam_kara", "Kara Kam", "Büyücü", "Erlik'in gölgesiyle düşmanı lanetler ve yakar.", new[]
            {
                ("Kara Yel Ustası", "Kara Yel daha çok hasar verir. Rütbe başına %5 hasar."),
                ("Gölge Manası", "Mana harcaman azalır. Rütbe başına %3 mana."),
                ("Erlik'in Zinciri", "Erlik Zinciri daha uzun tutar. Rütbe başına %8 süre."),
                ("Lanet", "Lanetli düşmanın aldığı hasar artar. Rütbe başına %3 hasar."),
                ("Yer Altı Soluğu", "Kritik vuruş şansın artar. Rütbe başına %1,5 kritik."),
                ("Kara Od", "Büyü hasarın artar. Rütbe başına %3 hasar."),
            }, ("Erlik'in Çağrısı", "kam_erlik_cagrisi")),
        },
    };

    static readonly Dictionary<CharacterClass, PathCatalog> PathCatalogs = new();

    /// <summary>The paths a class may take (exactly two), as the client receives them.</summary>
    public static PathCatalog PathCatalogOf(CharacterClass cls)
    {
        if (!PathCatalogs.TryGetValue(cls, out var cat))
            PathCatalogs[cls] = cat = new PathCatalog(ClassPaths.GetValueOrDefault(cls, Array.Empty<PathInfo>()), PathFromLevel, PathTierPoints);
        return cat;
    }
}
