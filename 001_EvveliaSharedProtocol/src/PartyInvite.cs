using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record PartyInvite(string TargetName, long TargetEntityId) : IMessage;
