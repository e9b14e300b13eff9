using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Auto-attack ON/OFF.</summary>
[MemoryPackable]
public partial record AutoAttack(bool On) : IMessage;

/// <summary>Skill use request.</summary>
[MemoryPackable]
public partial record UseSkill(string SkillId, long TargetId, Vec3 GroundPos) : IMessage;

/// <summary>Cast start broadcast.</summary>
[MemoryPackable]
public partial record CastStart(
    long CasterId,
    string SkillId,
    long TargetId,
    Vec3 GroundPos,
    float CastTime,
    float Radius,
    bool Interruptible = false) : IMessage;

/// <summary>Cast interrupted broadcast.</summary>
[MemoryPackable]
public partial record CastInterrupted(long CasterId, string SkillId, string Reason) : IMessage;
