using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>Login reward claim request (Client → Lobby)</summary>
    [MemoryPackable]
    public partial record DailyClaim(int Index) : IMessage;

    /// <summary>Login reward claimed (Lobby → Client)</summary>
    [MemoryPackable]
    public partial record DailyClaimed(int Index, long Gold, long Xp, QuestRewardItem[] Items) : IMessage;

    /// <summary>Login reward error (Lobby → Client)</summary>
    [MemoryPackable]
    public partial record DailyError(string Code) : IMessage;
}
