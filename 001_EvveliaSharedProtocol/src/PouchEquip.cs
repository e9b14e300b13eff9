using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record PouchEquip(
    int BagSlot,
    int PouchSlot) : IMessage;
