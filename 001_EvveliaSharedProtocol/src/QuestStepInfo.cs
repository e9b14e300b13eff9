using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Quest step information sent to clients.
/// </summary>
[MemoryPackable]
public partial record QuestStepInfo(
    QuestStepType Type,
    string TargetId,
    string[] Targets,
    string TargetName,
    int Count,
    Vec3[] Positions,
    float Radius,
    string Text,
    string ItemId = "",
    int ItemCount = 0,
    float Duration = 0f,
    int Waves = 0
);
