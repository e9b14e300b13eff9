using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record struct ShopItemInfo(string TemplateId, long Price);
