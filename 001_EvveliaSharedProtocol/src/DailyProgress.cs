using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record DailyProgress(int Index, int Progress, bool Done) : IMessage;
