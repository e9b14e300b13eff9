using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Static item template DTO.
/// </summary>
[MemoryPackable]
public partial record ItemTemplateInfo(
    string Id,
    string Name,
    string Description,
    ItemType Type,
    EquipSlot Slot,
    ItemRarity Rarity,
    CharacterClass[] Classes,
    int LevelReq,
    ItemStatsInfo Stats,
    int MaxStack,
    long BuyPrice,
    long SellPrice,
    ConsumableInfo? Use,
    string Color,
    CosmeticInfo? Cosmetic = null,
    float MountSpeed = 0,
    int BagSlots = 0);
