using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Server → client: someone invites you into their party. The client counts down from
/// <paramref name="ExpiresInSeconds"/>; the server keeps its own timer.
/// </summary>
[MemoryPackable]
public partial record PartyInviteReceived(long FromCharacterId, string FromName, float ExpiresInSeconds) : IMessage;

/// <summary>Client → server: accept the party invite sent by <paramref name="FromCharacterId"/>.</summary>
[MemoryPackable]
public partial record PartyAccept(long FromCharacterId) : IMessage;

/// <summary>Client → server: decline the party invite sent by <paramref name="FromCharacterId"/>.</summary>
[MemoryPackable]
public partial record PartyDecline(long FromCharacterId) : IMessage;

/// <summary>Client → server: the leader removes a member from the party.</summary>
[MemoryPackable]
public partial record PartyKick(long CharacterId) : IMessage;

/// <summary>Client → server: leave your party.</summary>
[MemoryPackable]
public partial record PartyLeave : IMessage;
