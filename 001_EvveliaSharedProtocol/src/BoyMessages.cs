using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Deposit item from bag slot into bank tab/slot.</summary>
[MemoryPackable]
public partial record BoyBankDeposit(long BankerId, int BagSlot, int Tab, int Slot, int Quantity) : IMessage;

/// <summary>Withdraw item from bank slot into bag slot.</summary>
[MemoryPackable]
public partial record BoyBankWithdraw(long BankerId, int Slot, int BagSlot, int Quantity) : IMessage;

/// <summary>Move item within bank.</summary>
[MemoryPackable]
public partial record BoyBankMove(long BankerId, int FromSlot, int ToSlot) : IMessage;
