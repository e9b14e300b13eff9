using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record DestroyItem(int BagSlot) : IMessage;
