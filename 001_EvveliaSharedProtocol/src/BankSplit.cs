using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record BankSplit(
    long BankerId,
    int FromSlot,
    int ToSlot,
    int Quantity
) : IMessage;
