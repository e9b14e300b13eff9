using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record BankMove(long BankerId, int FromSlot, int ToSlot) : IMessage;
