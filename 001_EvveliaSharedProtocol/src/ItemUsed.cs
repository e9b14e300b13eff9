using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record ItemUsed(string TemplateId, float Cooldown) : IMessage;
