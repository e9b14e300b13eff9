namespace Evvelia.Shared.Protocol;

using MemoryPack;

[MemoryPackable]
public partial record TradeState(
    long TradeId,
    TradeStatus Status,
    int Revision,
    long PartnerEntityId,
    string PartnerName,
    TradeOffer Mine,
    TradeOffer Theirs) : IMessage;
