using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Item catalog.
/// </summary>
[MemoryPackable]
public partial record ItemCatalog(
    ItemTemplateInfo[] Items,
    UpgradeRulesInfo? Upgrades = null,
    string[]? PathIds = null) : IMessage;

[MemoryPackable]
public partial record struct ItemSlotInfo(
    ItemContainer Container,
    int Slot,
    Guid ItemId,
    string TemplateId,
    int Quantity,
    int Upgrade = 0);
