using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable(GenerateType.Object)]
public partial record Hello(int ProtocolVersion, string Ticket) : IMessage;

[MemoryPackable(GenerateType.Object)]
public partial record HelloResult(bool Ok, string Error, long AccountId) : IMessage;
