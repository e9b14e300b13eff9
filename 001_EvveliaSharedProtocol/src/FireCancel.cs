using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable(GenerateType.Object)]
public partial record FireCancel() : IMessage;

[MemoryPackable(GenerateType.Object)]
public partial record FireError(string Code) : IMessage;
