using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record BankWithdraw(long BankerId, int BankSlot, int BagSlot, int Quantity) : IMessage;
