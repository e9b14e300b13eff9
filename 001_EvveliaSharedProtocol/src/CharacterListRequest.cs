using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable(GenerateType.Object)]
public partial record CharacterListRequest() : IMessage;
