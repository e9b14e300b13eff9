using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
///     Quest akış hatası — toast gösterilir.
///     Code: not_active, already_accepted, missing_item, not_eligible, not_found, too_far.
/// </summary>
[MemoryPackable]
public partial record QuestError(string QuestId, string Code) : IMessage;
