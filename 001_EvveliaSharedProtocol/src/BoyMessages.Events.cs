using MemoryPack;

namespace Evvelia.Shared.Protocol;

// ==================== Boy event messages ====================

[MemoryPackable]
public partial record BoyInfo(
    long BoyId,
    string Name,
    int Tamga,
    Side Side,
    BoyMemberInfo[] Members) : IMessage;

/// <summary>
/// Boy member left notice
/// </summary>
[MemoryPackable]
public partial record BoyLeft(
    long BoyId,
    string Reason) : IMessage;

/// <summary>
/// Boy system error
/// </summary>
[MemoryPackable]
public partial record BoyError(
    string Code) : IMessage;

/// <summary>
/// Boy info stamped on an entity
/// </summary>
[MemoryPackable]
public partial record EntityBoy(
    long EntityId,
    string BoyName,
    int Tamga) : IMessage;
