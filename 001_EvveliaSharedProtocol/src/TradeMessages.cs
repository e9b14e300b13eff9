using System;
using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Trade invitation from an initiating player.</summary>
[MemoryPackable]
public partial record TradeInvite(long FromEntityId, string FromName, float Seconds) : IMessage;

/// <summary>Player declines / cancels the open trade invite or trade session.</summary>
[MemoryPackable]
public partial record TradeCancel() : IMessage;

/// <summary>One slot's worth of offered items inside a trade offer.</summary>
[MemoryPackable]
public partial record TradeItemInfo(
    int Slot,
    Guid ItemId,
    string TemplateId,
    int Quantity,
    int Upgrade);

/// <summary>
/// Current full state of one side's trade offer.
/// </summary>
[MemoryPackable]
public partial record TradeOffer(
    TradeItemInfo[] Items,
    long Gold,
    bool Locked,
    bool Confirmed);
