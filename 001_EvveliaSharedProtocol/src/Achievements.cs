using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// İstemci → sunucu: başarı listesini ister.
/// </summary>
[MemoryPackable]
public partial record AchievementListRequest : IMessage;

[MemoryPackable]
public partial record struct AchievementInfo
{
    /// <summary>
    /// MemoryPack serializes the members in declaration order, so reordering or inserting
    /// properties breaks compatibility with peers built from the old layout.
    /// </summary>
    public AchievementInfo(
        string Id,
        AchievementCategory Category,
        string Name,
        string Description,
        int Goal,
        int Progress,
        long CompletedAt,
        string Title,
        int San,
        int Points,
        bool Hidden)
    {
        this.Id = Id;
        this.Category = Category;
        this.Name = Name;
        this.Description = Description;
        this.Goal = Goal;
        this.Progress = Progress;
        this.CompletedAt = CompletedAt;
        this.Title = Title;
        this.San = San;
        this.Points = Points;
        this.Hidden = Hidden;
    }

    public string Id { get; set; }
    public AchievementCategory Category { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public int Goal { get; set; }
    public int Progress { get; set; }
    /// <summary>
    /// This is a long timestamp, so it is wide enough for epoch-based values.
    /// </summary>
    public long CompletedAt { get; set; }
    public string Title { get; set; }
    public int San { get; set; }
    public int Points { get; set; }
    public bool Hidden { get; set; }

    /// <summary>
    /// The outputs come in the same order as the constructor parameters, so positional patterns
    /// match construction. This is readonly so it can be called on readonly instances without a
    /// defensive copy.
    /// </summary>
    public readonly void Deconstruct(
        out string Id,
        out AchievementCategory Category,
        out string Name,
        out string Description,
        out int Goal,
        out int Progress,
        out long CompletedAt,
        out string Title,
        out int San,
        out int Points,
        out bool Hidden)
    {
        Id = this.Id;
        Category = this.Category;
        Name = this.Name;
        Description = this.Description;
        Goal = this.Goal;
        Progress = this.Progress;
        CompletedAt = this.CompletedAt;
        Title = this.Title;
        San = this.San;
        Points = this.Points;
        Hidden = this.Hidden;
    }
}
