using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record UseItem(int BagSlot) : IMessage;
