namespace Evvelia.Shared.Protocol;

using MemoryPack;

[MemoryPackable]
public partial record TradeClosed(long TradeId, bool Completed, string Reason) : IMessage;
