using MemoryPack;
namespace Evvelia.Shared.Protocol;

[MemoryPackable]
/// <summary>Start notice for objectChannel</summary>
public partial record ObjectChannel(long EntityId, long ObjectEntityId, float Duration) : IMessage;
