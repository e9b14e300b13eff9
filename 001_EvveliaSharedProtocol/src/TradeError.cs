namespace Evvelia.Shared.Protocol;

using MemoryPack;

[MemoryPackable]
public partial record TradeError(string Code) : IMessage;
