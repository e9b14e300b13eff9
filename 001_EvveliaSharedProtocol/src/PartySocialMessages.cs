using System.Linq;
using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Server → client broadcast describing the current state of a party.
/// </summary>
[MemoryPackable]
public partial record PartyUpdate(
    long PartyId,
    long LeaderCharacterId,
    PartyLootMode LootMode,
    PartyMemberInfo[] Members) : IMessage;

/// <summary>Server → clients: a party ceased to exist; clear local party state.</summary>
[MemoryPackable]
public partial record PartyDisbanded(long PartyId, string Reason) : IMessage;

/// <summary>Server → sender: party operation rejected.</summary>
[MemoryPackable]
public partial record PartyError(string Code) : IMessage;

/// <summary>Client → server: add a character to the friends list by name.</summary>
[MemoryPackable]
public partial record FriendAdd(string Name) : IMessage;

/// <summary>Client → server: remove a character from the friends list by name.</summary>
[MemoryPackable]
public partial record FriendRemove(string Name) : IMessage;
