using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>자동 공격 ON/OFF.</summary>
[MemoryPackable]
public partial record AutoAttack(bool On) : IMessage;

/// <summary>스킬 사용 요청.</summary>
[MemoryPackable]
public partial record UseSkill(string SkillId, long TargetId, Vec3 GroundPos) : IMessage;

/// <summary>캐스팅 시작 브로드캐스트.</summary>
[MemoryPackable]
public partial record CastStart(
    long CasterId,
    string SkillId,
    long TargetId,
    Vec3 GroundPos,
    float CastTime,
    float Radius,
    bool Interruptible = false) : IMessage;

/// <summary>캐스팅 중단 브로드캐스트.</summary>
[MemoryPackable]
public partial record CastInterrupted(long CasterId, string SkillId, string Reason) : IMessage;
