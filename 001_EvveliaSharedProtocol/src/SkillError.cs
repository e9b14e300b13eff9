using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record SkillError(string SkillId, string Code) : IMessage;
