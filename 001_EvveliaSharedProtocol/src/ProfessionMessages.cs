using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Server → Client. A profession skill gained XP. Sent right after the
/// kill (or craft) that awarded it, so the client can show a floating
/// "+10 Swordsmanship" and, on LevelUp, a chat line + jingle.
/// </summary>
[MemoryPackable]
public partial record ProfessionUpdate(ProfessionSkill Skill, int Gained, bool LevelUp) : IMessage;

// ── Gathering — the first cross-player race ─────────────────────────
// Everything else in the game is solo-phase, but two characters channel
// one shared node: whoever isn't ENGAGED with a monster at channel end
// takes the haul (server/CombatSystem gates the ITEM insert on both).

/// <summary>
/// Client → Server. "Harvest that node." The client stops at range on its
/// own; gating here is ownership only — another player's CLAIM still
/// grants contested access (having someone harvest your node isn't
/// griefing) while a DIRECTED lock naming someone else is respected.
/// </summary>
[MemoryPack.MemoryPackable]
public partial record GatherStart(long NodeEntityId) : IMessage;

/// <summary>Client → Server. Stop channelling (walked away, key up).</summary>
[MemoryPack.MemoryPackable]
public partial record GatherCancel : IMessage;

/// <summary>
/// Server → Client. Channel LOCKED at broadcast — the rest of the cast
/// is fuse: any movement or taken damage cancels it, so the client just
/// runs its bar to completion (or to GatherResult/Cancel). Third parties
/// see the bar over the harvester's head while the node entity fades.
/// </summary>
[MemoryPack.MemoryPackable]
public partial record GatherChannel(long EntityId, long NodeEntityId, float Duration) : IMessage;
