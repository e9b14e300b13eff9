using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Server → client: opens the personal bank at a banker. Later changes arrive as
/// <see cref="BankUpdate"/>; <see cref="BoyBankOpen"/> is the same for the boy bank.
/// </summary>
[MemoryPackable]
public partial record BankOpen(long BankerId, string BankerName, ItemSlotInfo[] Slots, int Capacity) : IMessage;
