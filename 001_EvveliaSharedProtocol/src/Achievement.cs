using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>
    /// Achievement list
    /// </summary>
    [MemoryPackable]
    public partial record AchievementList(
        AchievementInfo[] Achievements,
        string[] Titles,
        string Title,
        int Points) : IMessage;

    /// <summary>
    /// Achievement unlocked notice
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
    /// Title selection
    /// </summary>
    [MemoryPackable]
    public partial record TitleSelect(string Title) : IMessage;

    /// <summary>
    /// Achievement error
    /// </summary>
    [MemoryPackable]
    public partial record AchievementError(string Code) : IMessage;
}
