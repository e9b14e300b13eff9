#pragma warning disable CS0108
#nullable enable

namespace Evvelia.Shared.Protocol;

[global::MemoryPack.MemoryPackable(global::MemoryPack.GenerateType.Object)]
public partial record BoyBankUpdate : IMessage
{
    public
    BoyBankUpdate(long BoyId, ItemSlotInfo[] Slots, long Gold, int WithdrawsLeft, long GoldLeft
    ) : base()
    {
        this.BoyId = BoyId;
        this.Slots = Slots;
        this.Gold = Gold;
        this.WithdrawsLeft = WithdrawsLeft;
        this.GoldLeft = GoldLeft;
    }

    public long BoyId { get; init; }
    public ItemSlotInfo[] Slots { get; init; }
    public long Gold { get; init; }
    public int WithdrawsLeft { get; init; }
    public long GoldLeft { get; init; }
}
