using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record PartyPromote(long CharacterId) : IMessage;
