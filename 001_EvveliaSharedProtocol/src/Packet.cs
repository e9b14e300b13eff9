using MemoryPack;

namespace Evvelia.Shared.Protocol;

// =========================================================
// Trade Protocol
// =========================================================

[MemoryPackable]
public partial record TradeRequest(long TargetEntityId) : IMessage;

[MemoryPackable]
public partial record TradeRespond(bool Accept) : IMessage;

[MemoryPackable]
public partial record TradeSetOffer(int[] BagSlots, long Gold) : IMessage;

[MemoryPackable]
public partial record TradeLock(int Revision) : IMessage;

[MemoryPackable]
public partial record TradeConfirm(int Revision) : IMessage;
