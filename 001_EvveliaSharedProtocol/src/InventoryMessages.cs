using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// 인벤토리 전체.
/// </summary>
[MemoryPackable]
public partial record InventoryFull(
    ItemSlotInfo[] Bag,
    ItemSlotInfo[] Equipment,
    long Gold,
    long San = 0,
    string? Cape = null,
    string? Title = null,
    ItemSlotInfo[]? Pouches = null,
    int BagCapacity = 30) : IMessage;

/// <summary>
/// 인벤토리 변경분.
/// </summary>
[MemoryPackable]
public partial record InventoryUpdate(ItemSlotInfo[] Slots) : IMessage;

/// <summary>
/// Gold 변경.
/// </summary>
[MemoryPackable]
public partial record GoldUpdate(long Gold, long Delta, string Reason) : IMessage;
