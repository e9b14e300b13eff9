using MemoryPack;
namespace Evvelia.Shared.Protocol;

[MemoryPackable]
/// <summary>Generic boss presentation event (phase change, broadcast text)</summary>
public partial record BossEvent(long EntityId, BossEventKind Kind, int Phase, string Text) : IMessage;
