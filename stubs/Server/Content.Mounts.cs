// Stand-in for the game's server: the mount items (the three coats the client draws: boz, ak, kara).
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public static partial class Content
{
    static partial void ItemsMounts(List<ItemTemplateInfo> items)
    {
        // MountSpeed is the bonus on foot speed: 0.4 rides at ×1.4 (the mount smoke needs ≥ 6.9 m/s
        // from the client's 6 m/s × 0.95 run, i.e. ×1.22 or more).
        items.Add(Gear("boz_at", "Boz At", ItemType.Mount, EquipSlot.Mount, 1, 0, 0, 400) with { MountSpeed = 0.4f });
        items.Add(Gear("ak_at", "Ak At", ItemType.Mount, EquipSlot.Mount, 5, 0, 0, 800, rarity: ItemRarity.Good) with { MountSpeed = 0.5f });
        items.Add(Gear("kara_at", "Kara At", ItemType.Mount, EquipSlot.Mount, 10, 0, 0, 1600, rarity: ItemRarity.Rare) with { MountSpeed = 0.6f });
    }
}
