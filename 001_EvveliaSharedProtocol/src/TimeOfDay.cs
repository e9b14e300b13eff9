using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record TimeOfDay(float Hour, float DayLengthSeconds, bool Night) : IMessage;
