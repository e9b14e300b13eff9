using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Invite a player into your party by name. <paramref name="TargetEntityId"/> is 0 when the
/// player is not in sight (chat command, Kurultay listing).
/// </summary>
[MemoryPackable]
public partial record PartyInvite(string TargetName, long TargetEntityId = 0) : IMessage;
