using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record ShopOpen(
    long MerchantId,
    string MerchantName,
    ShopItemInfo[] Items,
    ShopCurrency Currency = ShopCurrency.Akce,
    bool Smith = false) : IMessage;

[MemoryPackable]
public partial record ShopBuy(long MerchantId, string TemplateId, int Quantity) : IMessage;

/// <summary>Sell from a bag slot; a <paramref name="Quantity"/> of 0 sells the whole stack.</summary>
[MemoryPackable]
public partial record ShopSell(long MerchantId, int BagSlot, int Quantity = 0) : IMessage;

[MemoryPackable]
public partial record ItemError(string Code) : IMessage;
