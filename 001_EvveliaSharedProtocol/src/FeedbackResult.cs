using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record FeedbackResult(bool Ok, long Id, string Code) : IMessage;
