using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record LootOpen(long LootId) : IMessage;

[MemoryPackable]
public partial record struct LootItemInfo(int Index, string TemplateId, int Quantity);
