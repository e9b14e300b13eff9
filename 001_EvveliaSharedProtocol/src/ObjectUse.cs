using MemoryPack;
namespace Evvelia.Shared.Protocol;

[MemoryPackable]
/// <summary>Entity の「使用」</summary>
public partial record ObjectUse(long ObjectEntityId) : IMessage;
