using MemoryPack;
using System;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Buyback listesindeki tek bir item'ın bilgisi.
/// EntryId stable Guid — list ve sell ack arasında tutarlı referans.
/// TemplateId + Quantity + Upgrade reconstruct'a yeterli.
/// ExpiresInSeconds: UI countdown için — geri sayım client'ta extrapolate edilebilir.
/// </summary>
[MemoryPackable]
public partial record struct BuybackItemInfo
{
    public Guid EntryId { get; set; }
    /// <summary>
    /// A string, so it may be null or empty as sent; readers should not assume a value.
    /// </summary>
    public string TemplateId { get; set; }
    public int Quantity { get; set; }
    public int Upgrade { get; set; }
    /// <summary>
    /// Long, not int, so large prices do not overflow.
    /// </summary>
    public long Price { get; set; }
    /// <summary>
    /// Seconds left when the list was sent, not an absolute time, so client and server clocks need
    /// not agree; the client counts down from this value.
    /// </summary>
    public float ExpiresInSeconds { get; set; }

    /// <summary>
    /// MemoryPack serializes this struct by member order, so adding, removing or reordering these
    /// properties changes the wire format; client and server must be rebuilt together.
    /// </summary>
    public BuybackItemInfo(Guid EntryId, string TemplateId, int Quantity, int Upgrade, long Price, float ExpiresInSeconds)
    {
        this.EntryId = EntryId;
        this.TemplateId = TemplateId;
        this.Quantity = Quantity;
        this.Upgrade = Upgrade;
        this.Price = Price;
        this.ExpiresInSeconds = ExpiresInSeconds;
    }

    public readonly void Deconstruct(out Guid EntryId, out string TemplateId, out int Quantity, out int Upgrade, out long Price, out float ExpiresInSeconds)
    {
        EntryId = this.EntryId;
        TemplateId = this.TemplateId;
        Quantity = this.Quantity;
        Upgrade = this.Upgrade;
        Price = this.Price;
        ExpiresInSeconds = this.ExpiresInSeconds;
    }
}

/// <summary>
/// Merchant'taki mevcut buyback listesi.
/// </summary>
[MemoryPackable]
public partial record BuybackList(
    long MerchantId,
    BuybackItemInfo[] Items
) : IMessage;

/// <summary>
/// Buyback'tan item satın al. EntryId unique — merchant'ta hangi entry'yi kastettiğiz.
/// </summary>
[MemoryPackable]
public partial record ShopBuyback(
    long MerchantId,
    Guid EntryId
) : IMessage;

/// <summary>
/// Banker ile etkileşim — UI'ı aç.
/// </summary>
[MemoryPackable]
public partial record BoyBankRequest(
    long BankerId
) : IMessage;
