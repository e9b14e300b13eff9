using MemoryPack;
namespace Evvelia.Shared.Protocol;

[MemoryPackable]
/// <summary>objectChannel の中断通知</summary>
public partial record ObjectStop(long EntityId, long ObjectEntityId, string Reason) : IMessage;
