using MemoryPack;

namespace Evvelia.Shared.Protocol;

// ==================== 보이 이벤트 메시지 ====================

[MemoryPackable]
public partial record BoyInfo(
    long BoyId,
    string Name,
    int Tamga,
    Side Side,
    BoyMemberInfo[] Members) : IMessage;

/// <summary>
/// 보이원 퇴장 알림
/// </summary>
[MemoryPackable]
public partial record BoyLeft(
    long BoyId,
    string Reason) : IMessage;

/// <summary>
/// 보이 시스템 에러
/// </summary>
[MemoryPackable]
public partial record BoyError(
    string Code) : IMessage;

/// <summary>
/// 엔터티에 타각된 보이 정보
/// </summary>
[MemoryPackable]
public partial record EntityBoy(
    long EntityId,
    string BoyName,
    int Tamga) : IMessage;
