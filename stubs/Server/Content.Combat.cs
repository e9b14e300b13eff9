// Stand-in for the game's server: what merchants sell, what creatures drop, their XP and how soon they
// come back.
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public static partial class Content
{
    /// <summary>An ordinary merchant's stock, at the catalog's buy prices.</summary>
    public static ShopItemInfo[] MerchantStock => _merchantStock ??= new[]
    {
        "kimiz", "ayran", "kece_bork", "kece_kaftan", "deri_eldiven", "carik", "bakir_kilic", "ayi_yayi", "kam_asasi",
    }.Select(id => new ShopItemInfo(id, Item(id)!.BuyPrice)).ToArray();
    static ShopItemInfo[]? _merchantStock;

    public sealed record LootDrop(string Item, int Min, int Max, float Chance = 1);
    public sealed record LootTable(int GoldMin, int GoldMax, params LootDrop[] Drops);

    /// <summary>Drops by creature template; other groups add theirs (a creature without one drops a little gold).</summary>
    public static readonly Dictionary<string, LootTable> LootTables = new()
    {
        ["kara_kurt"] = new(3, 9, new LootDrop("kurt_postu", 1, 1), new LootDrop("kurt_disi", 1, 2, 0.5f)),
    };

    public static LootTable LootOf(Npc npc) => LootTables.GetValueOrDefault(npc.TemplateId) ?? new(npc.Level, 3 * npc.Level);

    public static long KillXp(int level) => 10 + 10L * level;

    /// <summary>Seconds from a kill until the creature is back (20 unless a group sets its own).</summary>
    public static readonly Dictionary<string, double> RespawnSeconds = new();
    public static double RespawnSecondsOf(string template) => RespawnSeconds.GetValueOrDefault(template, 20);
}
