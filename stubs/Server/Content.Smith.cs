// Stand-in for the game's server: the smith's materials and upgrade rules, and the San Ağası's stock.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public static partial class Content
{
    static partial void ItemsSmith(List<ItemTemplateInfo> items)
    {
        items.Add(Stack("demir_kulce", "Demir Külçe", ItemType.Material, 40, 10));
        items.Add(Stack("bileme_tasi", "Bileme Taşı", ItemType.Material, 120, 30));
        // Not sold anywhere: the top levels wait for a drop ("canavardan düşer" in the smith window).
        items.Add(Stack("gok_demiri", "Gök Demiri", ItemType.Material, 0, 60));
        items.Add(new ItemTemplateInfo("al_pelerin_boyasi", "Al Pelerin Boyası", "Pelerinini al renge boyar.",
            ItemType.Cosmetic, EquipSlot.None, ItemRarity.Good, Array.Empty<CharacterClass>(), 1, default, 1, 0, 0, null, "",
            new CosmeticInfo("#b3261e", null!)));
    }

    /// <summary>Levels[n] takes an item from +n to +n+1; the stats grow by 8% per level.</summary>
    static partial void UpgradeRules(ref UpgradeRulesInfo? rules)
    {
        static UpgradeMaterialInfo[] M(params (string Id, int Count)[] m) => m.Select(x => new UpgradeMaterialInfo(x.Id, x.Count)).ToArray();
        rules = new UpgradeRulesInfo(8, new[]
        {
            new UpgradeLevelInfo(1, 0.9f, 100, 10, M(("demir_kulce", 2)), false),
            new UpgradeLevelInfo(2, 0.75f, 200, 20, M(("demir_kulce", 3)), false),
            new UpgradeLevelInfo(3, 0.55f, 400, 30, M(("demir_kulce", 4), ("bileme_tasi", 1)), false),
            new UpgradeLevelInfo(4, 0.35f, 700, 40, M(("demir_kulce", 5), ("bileme_tasi", 2), ("gok_demiri", 1)), true),
            new UpgradeLevelInfo(5, 0.2f, 1000, 50, M(("demir_kulce", 6), ("bileme_tasi", 3), ("gok_demiri", 2)), true),
        });
    }

    /// <summary>What the smith sells for akçe: the materials it has.</summary>
    public static ShopItemInfo[] SmithStock => new[] { "demir_kulce", "bileme_tasi" }
        .Select(id => new ShopItemInfo(id, Item(id)!.BuyPrice)).ToArray();

    /// <summary>What the San Ağası sells, priced in San.</summary>
    public static readonly ShopItemInfo[] SanStock = { new("al_pelerin_boyasi", 50) };
}
