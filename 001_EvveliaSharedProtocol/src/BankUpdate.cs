using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record BankUpdate(ItemSlotInfo[] Slots) : IMessage;
