using MemoryPack;

namespace Evvelia.Shared.Protocol;

// ── Friend List ──

[MemoryPackable]
public partial record struct FriendInfo(long CharacterId, string Name, CharacterClass Class, int Level, Side Side, bool Online);

[MemoryPackable]
public partial record FriendList(FriendInfo[] Friends) : IMessage;

// ── Friend Status ──

[MemoryPackable]
public partial record FriendStatus(long CharacterId, string Name, bool Online) : IMessage;

// ── Friend Error ──

[MemoryPackable]
public partial record FriendError(string Code) : IMessage;
