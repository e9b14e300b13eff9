using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Server → client: someone invites you into a boy. The pair of the client's
/// <see cref="BoyInvite"/>; the client counts down from <paramref name="ExpiresInSeconds"/>
/// (60 s when it is zero or less).
/// </summary>
[MemoryPackable]
public partial record BoyInviteReceived(long BoyId, string BoyName, int Tamga, string FromName, float ExpiresInSeconds) : IMessage;

/// <summary>Client → server: accept the boy invite of <see cref="BoyInviteReceived"/>.</summary>
[MemoryPackable]
public partial record BoyAccept(long BoyId) : IMessage;

/// <summary>Client → server: decline the boy invite of <see cref="BoyInviteReceived"/>.</summary>
[MemoryPackable]
public partial record BoyDecline(long BoyId) : IMessage;

/// <summary>Client → server: a Han or Bey removes a member from the boy.</summary>
[MemoryPackable]
public partial record BoyKick(long CharacterId) : IMessage;

/// <summary>Client → server: leave your boy. The server answers with <see cref="BoyLeft"/>.</summary>
[MemoryPackable]
public partial record BoyLeave : IMessage;
