using MemoryPack;

namespace Evvelia.Shared.Protocol;

// ═══════════════════════════════════════════════════════════
// C→S / S→C: Toplama durdur
// ═══════════════════════════════════════════════════════════

/// <summary>Toplama iptal. Reason: "manual", "relocated", "dead", "full".</summary>
[MemoryPackable]
public partial record GatherStop(
    long EntityId,
    long NodeEntityId,
    string Reason) : IMessage;

// ═══════════════════════════════════════════════════════════
// S→C: Toplama sonucu
// ═══════════════════════════════════════════════════════════

/// <summary>Toplama sonucu. ResourceId = node'un dataId.</summary>
[MemoryPackable]
public partial record GatherResult(
    long NodeEntityId,
    string ResourceId,
    string ItemId,
    int Quantity) : IMessage;

// ═══════════════════════════════════════════════════════════
// S→C: Hata
// ═══════════════════════════════════════════════════════════

/// <summary>Hata mesajı. Code: "too_far", "node_gone", "inventory_full", "invalid_action".</summary>
[MemoryPackable]
public partial record GatherError(
    string Code) : IMessage;

// ═══════════════════════════════════════════════════════════
// S→C: Node state sync
// ═══════════════════════════════════════════════════════════

/// <summary>Node yenilendi/kapandı.</summary>
[MemoryPackable]
public partial record NodeState(
    long EntityId,
    bool Available) : IMessage;
