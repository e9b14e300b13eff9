using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>
    /// Consumable item info.
    /// Holds the Hp/Mp restored, the duration and the cooldown.
    /// </summary>
    [MemoryPackable]
    public partial record ConsumableInfo(
        int Hp,                 // HP restored
        int Mp,                 // MP restored
        float Duration,         // Effect duration
        float Cooldown          // Cooldown time
    );
}
