#pragma warning disable CS0108
#nullable enable

namespace Evvelia.Shared.Protocol;

[global::MemoryPack.MemoryPackable(global::MemoryPack.GenerateType.Object)]
public partial record BoyBankOpen : IMessage
{
    public
    BoyBankOpen(long BankerId, long BoyId, string BoyName, int Tabs, int TabSlots, long Gold, ItemSlotInfo[] Slots, global::Evvelia.Shared.BoyRank Rank, int WithdrawsLeft, long GoldLeft
    ) : base()
    {
        this.BankerId = BankerId;
        this.BoyId = BoyId;
        this.BoyName = BoyName;
        this.Tabs = Tabs;
        this.TabSlots = TabSlots;
        this.Gold = Gold;
        this.Slots = Slots;
        this.Rank = Rank;
        this.WithdrawsLeft = WithdrawsLeft;
        this.GoldLeft = GoldLeft;
    }

    public long BankerId { get; init; }
    public long BoyId { get; init; }
    public string BoyName { get; init; }
    public int Tabs { get; init; }
    public int TabSlots { get; init; }
    public long Gold { get; init; }
    public ItemSlotInfo[] Slots { get; init; }
    public global::Evvelia.Shared.BoyRank Rank { get; init; }
    public int WithdrawsLeft { get; init; }
    public long GoldLeft { get; init; }
}
