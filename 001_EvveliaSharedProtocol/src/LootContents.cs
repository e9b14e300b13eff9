using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record LootContents(
    long LootId,
    long Gold,
    LootItemInfo[] Items,
    float PublicInSeconds) : IMessage;
