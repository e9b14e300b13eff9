using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Full inventory.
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
/// Inventory changes.
/// </summary>
[MemoryPackable]
public partial record InventoryUpdate(ItemSlotInfo[] Slots) : IMessage;

/// <summary>
/// Gold change.
/// </summary>
[MemoryPackable]
public partial record GoldUpdate(long Gold, long Delta, string Reason) : IMessage;
