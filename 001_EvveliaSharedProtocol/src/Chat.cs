using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record ChatMessage(
    ChatChannel Channel,
    long SenderEntityId,
    string SenderName,
    Side Side,
    string Text,
    long Timestamp,
    string TargetName) : IMessage;

[MemoryPackable]
public partial record ChatError(string Code) : IMessage;
