using MemoryPack;
namespace Evvelia.Shared.Protocol;

[MemoryPackable]
/// <summary>objectChannel の開始通知</summary>
public partial record ObjectChannel(long EntityId, long ObjectEntityId, float Duration) : IMessage;
