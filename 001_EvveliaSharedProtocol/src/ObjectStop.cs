using MemoryPack;
namespace Evvelia.Shared.Protocol;

[MemoryPackable]
/// <summary>Interruption notice for objectChannel</summary>
public partial record ObjectStop(long EntityId, long ObjectEntityId, string Reason) : IMessage;
