using MemoryPack;
namespace Evvelia.Shared.Protocol;

[MemoryPackable]
/// <summary>“Use” of an Entity</summary>
public partial record ObjectUse(long ObjectEntityId) : IMessage;
