using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Request to move an item from one inventory slot to another.
/// </summary>
[MemoryPackable]
public partial record MoveItem(int FromSlot, int ToSlot) : IMessage;

/// <summary>
/// Request to split a stack of items into two stacks.
/// </summary>
[MemoryPackable]
public partial record SplitStack(int FromSlot, int ToSlot, int Quantity) : IMessage;

/// <summary>
/// Request to equip an item from the bag.
/// </summary>
[MemoryPackable]
public partial record EquipItem(int BagSlot) : IMessage;

/// <summary>
/// Request to unequip an item to the bag. A <paramref name="BagSlot"/> of -1 lets the server pick
/// the first free slot.
/// </summary>
[MemoryPackable]
public partial record UnequipItem(EquipSlot Slot, int BagSlot = -1) : IMessage;
