using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Gained experience points.
/// </summary>
[MemoryPackable]
public partial record XpGain(long Amount, long SourceEntityId, long Xp, long XpToNext) : IMessage;

/// <summary>
/// Level up notification.
/// </summary>
[MemoryPackable]
public partial record LevelUp(long EntityId, int Level) : IMessage;

/// <summary>
/// Target update notification.
/// </summary>
[MemoryPackable]
public partial record TargetUpdate(long EntityId, long TargetId) : IMessage;

/// <summary>
/// Aura/Buff applied notification.
/// </summary>
[MemoryPackable]
public partial record AuraApplied(long TargetId, long SourceId, string SkillId, string AuraType, float Duration) : IMessage;
