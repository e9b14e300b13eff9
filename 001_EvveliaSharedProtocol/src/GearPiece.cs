using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>One equipped piece shown on the character-select preview.</summary>
[MemoryPackable]
public partial record struct GearPiece(EquipSlot Slot, string TemplateId, ItemRarity Rarity, int LevelReq);
