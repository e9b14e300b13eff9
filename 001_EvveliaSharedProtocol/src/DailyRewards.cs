using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>로그인 보상 수령 요청 (Client → Lobby)</summary>
    [MemoryPackable]
    public partial record DailyClaim(int Index) : IMessage;

    /// <summary>로그인 보상 수령 완료 (Lobby → Client)</summary>
    [MemoryPackable]
    public partial record DailyClaimed(int Index, long Gold, long Xp, QuestRewardItem[] Items) : IMessage;

    /// <summary>로그인 보상 에러 (Lobby → Client)</summary>
    [MemoryPackable]
    public partial record DailyError(string Code) : IMessage;
}
