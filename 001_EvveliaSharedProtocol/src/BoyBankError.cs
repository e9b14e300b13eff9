using MemoryPack;
namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record BoyBankError(string Code) : IMessage;
