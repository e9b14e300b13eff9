using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record PouchUnequip(
    int PouchSlot,
    int BagSlot
) : IMessage;

[MemoryPackable]
public partial record BagCapacity(
    int Slots
) : IMessage;
