using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record DailyTaskInfo(int Index, string TaskId, DailyTaskKind Kind, string Title, string TargetId, string TargetName, int Count, int Progress, bool Claimed, DailyRewardInfo Reward);
