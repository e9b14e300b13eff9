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

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CombatEventKind : byte
{
    /// <summary>
    /// Binary form carries the byte value, so Damage is 0, Heal 1 and Miss 2; inserting or
    /// reordering members changes what older peers decode. JSON carries the name instead, so
    /// renaming a member breaks JSON readers.
    /// </summary>
    Damage,
    Heal,
    /// <summary>
    /// Add new kinds after this member to keep existing byte values stable.
    /// </summary>
    Miss,
}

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
