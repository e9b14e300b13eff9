// Stand-in for the game's server: gathering and crafting content (professions, the herb nodes and where
// they grow, the Kam's cauldron and its recipes) and the daily tasks.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public static partial class Content
{
    public const string Herbalism = "otacilik";
    public const string HerbCraft = "ot_hekimligi";
    public const int MaxProfessionLevel = 20;

    static partial void ItemsCraft(List<ItemTemplateInfo> items)
    {
        items.Add(Stack("sifali_ot", "Şifalı Ot", ItemType.Material, 0, 2) with
            { Description = "Bozkırda biten acı kokulu ot; Kam kazanında merheme döner." });
        items.Add(Stack("ot_merhemi", "Ot Merhemi", ItemType.Consumable, 0, 8, new ConsumableInfo(120, 0, 0, 15)) with
            { Description = "Yaraya sürülür, canı tazeler." });
        items.Add(Stack("kam_tutsusu", "Kam Tütsüsü", ItemType.Consumable, 0, 20, new ConsumableInfo(0, 60, 0, 30)) with
            { Description = "Dumanı ruhu dinlendirir." });
    }

    public static readonly ResourceInfo[] Resources =
    {
        new("sifali_ot", "Şifalı Ot", "sifali_ot", 1, 2, Herbalism, 1, 2.5f, 30, 10),
    };

    public static ResourceInfo? Resource(string id) => Resources.FirstOrDefault(r => r.Id == id);

    public static readonly StationInfo[] Stations =
    {
        new("kam_kazani", "Kam Kazanı", HerbCraft, new[] { "ak_kam_isil_ana", "boz_kam_tolun_hatun" }),
    };

    public static readonly RecipeInfo[] Recipes =
    {
        new("ot_merhemi", "Ot Merhemi", HerbCraft, "kam_kazani", 1, 2,
            new[] { new CraftMaterialInfo("sifali_ot", 2) }, "ot_merhemi", 1, 20),
        new("kam_tutsusu", "Kam Tütsüsü", HerbCraft, "kam_kazani", 3, 10,
            new[] { new CraftMaterialInfo("sifali_ot", 3), new CraftMaterialInfo("kurt_disi", 1) }, "kam_tutsusu", 1, 35),
    };

    public static CraftingCatalog Crafting => _crafting ??= new(
        new[]
        {
            new ProfessionInfo(Herbalism, "Otacılık", ProfessionKind.Gather, "Şifalı otları tanır, kökünden koparmadan toplar."),
            new ProfessionInfo(HerbCraft, "Ot Hekimliği", ProfessionKind.Craft, "Kam kazanında otlardan merhem ve tütsü kaynatır."),
        },
        Resources, Stations, Recipes,
        Enumerable.Range(1, MaxProfessionLevel).Select(l => Formulas.ProfessionXpToNext(l)).ToArray());
    static CraftingCatalog? _crafting;

    /// <summary>Herb patches outside each camp: the ones the client's smoke heads for first, and a few beside them.</summary>
    static partial void SpawnsCraft(int map, List<Spawn> spawns)
    {
        if (map != 1) return;
        (float X, float Z)[] herbs =
        {
            (130, 38), (134, 44), (126, 31), (38, 130), (44, 134), (31, 126),       // Ak Boylar
            (382, 474), (378, 468), (386, 481), (474, 382), (468, 378), (481, 386), // Bozkurt Boyları
        };
        foreach (var (x, z) in herbs)
            spawns.Add(new Spawn("sifali_ot", "Şifalı Ot", EntityKind.ResourceNode, x, z, Hp: 1));
    }

    /// <summary>The day's tasks (the same three every day, from zero).</summary>
    public static DailyTaskInfo[] DailyTasks() => new DailyTaskInfo[]
    {
        new(0, "gunluk_ot", DailyTaskKind.Gather, "Ot Toplayıcı", "sifali_ot", "Şifalı Ot", 4, 0, false,
            new DailyRewardInfo(20, 40, Array.Empty<QuestRewardItem>())),
        new(1, "gunluk_merhem", DailyTaskKind.Craft, "Kazan Başında", "ot_merhemi", "Ot Merhemi", 1, 0, false,
            new DailyRewardInfo(30, 60, new[] { new QuestRewardItem("kimiz", 1) })),
        new(2, "gunluk_kurt", DailyTaskKind.Kill, "Sürüyü Seyrelt", "kara_kurt", "Kara Kurt", 3, 0, false,
            new DailyRewardInfo(25, 50, Array.Empty<QuestRewardItem>())),
    };
}
