using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record ErrorMessage(string Code, string Message) : IMessage;
