using System;
using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Request to upgrade a single item at a container slot.</summary>
[MemoryPackable]
public partial record UpgradeItem(long SmithId, ItemContainer Container, int Slot, Guid ItemId) : IMessage;

/// <summary>Result of an item upgrade.</summary>
[MemoryPackable]
public partial record UpgradeResult(Guid ItemId, string TemplateId, ItemContainer Container, int Slot, int From, int To, UpgradeOutcome Outcome, float Chance) : IMessage;
