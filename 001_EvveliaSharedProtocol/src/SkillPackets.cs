using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Player requests to cast a skill at a target.</summary>
[MemoryPackable]
public partial record CastSkillRequest(string SkillId, long TargetEntityId, Vec3 TargetPos);

/// <summary>Catalog of available skills, sent on connect.</summary>
[MemoryPackable]
public partial record SkillCatalog(SkillInfo[] Skills);

[MemoryPackable]
public partial record SkillInfo(
    string Id,
    string Name,
    string Description,
    SkillTarget Target,
    float Cooldown,
    int ManaCost,
    float CastTime,
    float Range,
    float Radius,
    int UnlockLevel,
    bool Locked,
    SkillEffectInfo[] Effects,
    float MinRange = 0f,
    bool MovingPenalty = false,
    bool Interrupts = false);
