using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>
    /// 업적 목록
    /// </summary>
    [MemoryPackable]
    public partial record AchievementList(
        AchievementInfo[] Achievements,
        string[] Titles,
        string Title,
        int Points) : IMessage;

    /// <summary>
    /// 업적 달성 알림
    /// </summary>
    [MemoryPackable]
    public partial record AchievementUnlocked(
        string Id,
        string Name,
        AchievementCategory Category,
        string Title,
        int San,
        int Points) : IMessage;

    /// <summary>
    /// 칭호 선택
    /// </summary>
    [MemoryPackable]
    public partial record TitleSelect(string Title) : IMessage;

    /// <summary>
    /// 업적 에러
    /// </summary>
    [MemoryPackable]
    public partial record AchievementError(string Code) : IMessage;
}
