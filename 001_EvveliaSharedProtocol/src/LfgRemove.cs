using MemoryPack;
namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record LfgRemove : IMessage;
