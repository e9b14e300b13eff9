using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record AuraRemoved(
    long TargetId,
    long SourceId,
    string SkillId
) : IMessage;
