using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record ChatSend(ChatChannel Channel, string Text, string TargetName) : IMessage;
