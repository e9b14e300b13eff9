using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>
    /// Item stat bonus info.
    /// Includes the Attack, Armor, Hp, Mp, Crit, AttackSpeed and Resilience bonuses.
    /// </summary>
    [MemoryPackable]
    public partial record struct ItemStatsInfo(
        int Attack,             // Attack bonus
        int Armor,              // Armor bonus
        int Hp,                 // Max HP bonus
        int Mp,                 // Max MP bonus
        float Crit,             // Crit chance bonus
        float AttackSpeed,      // Attack speed bonus
        int Resilience = 0      // Resilience
    );
}
