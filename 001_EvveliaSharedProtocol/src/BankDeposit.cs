using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record BankDeposit(long BankerId, int BagSlot, int BankSlot, int Quantity) : IMessage;
