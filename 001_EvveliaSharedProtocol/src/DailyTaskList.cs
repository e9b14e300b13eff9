using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record DailyTaskList(DailyTaskInfo[] Tasks, long ResetAtUnixMs) : IMessage;
