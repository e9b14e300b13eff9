using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Values are sent as bytes (World=0 … System=4), so reordering changes the wire format.
/// </summary>
public enum ChatChannel : byte { World, Whisper, Guild, Party, System }

[MemoryPackable]
public partial record ChatSend(ChatChannel Channel, string Text, string TargetName) : IMessage;
