using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record LootPickup(
    long LootId,
    int Index) : IMessage;
