using System.Text.Json;
using System.Text.Json.Serialization;
using MemoryPack;

namespace Evvelia.Shared.Protocol;

// ---- C→S ----

/// <summary>
/// Client → Server: request to use a skill. <paramref name="TargetId"/> is 0 for
/// non-targeted skills / ground skills; <paramref name="GroundPos"/> is only meaningful
/// when the skill is a ground-target AoE.
/// </summary>
[MemoryPackable]
public partial record SkillUsed(long CasterId, string SkillId, long TargetId, Vec3 GroundPos) : IMessage;

// ---- S→C ----

/// <summary>
/// Server → clients: a combat resolution. <paramref name="Amount"/> is damage or heal;
/// <paramref name="Kind"/> distinguishes Damage/Heal/Miss; <paramref name="TargetHp"/> is the
/// target's HP *after* this event.
/// </summary>
[MemoryPackable]
public partial record CombatEvent(
    long SourceId, long TargetId,
    string SkillId, int Amount, CombatEventKind Kind, int TargetHp) : IMessage;

/// <summary>
/// Server → client: HP/MP snapshot of an entity.
/// </summary>
[MemoryPackable]
public partial record VitalsUpdate(
    long EntityId, int Hp, int MaxHp, int Mp, int MaxMp) : IMessage;
