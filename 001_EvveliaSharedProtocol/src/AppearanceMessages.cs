/*
 * Defines a MemoryPack-serializable look of six slot values plus a Path byte, and a message
 * pairing it with an entity id; the indexer reads a slot value by EquipSlot.
 */
using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record GearLook(ushort Head, ushort Body, ushort Hands, ushort Feet, ushort Weapon, ushort Offhand, byte Path)
{
    public static readonly GearLook Empty = new(0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Any EquipSlot outside the six listed returns 0 instead of throwing, the same as an unset
    /// slot. Path cannot be read through this indexer.
    /// </summary>
    public ushort this[EquipSlot slot] => slot switch
    {
        EquipSlot.Head => Head,
        EquipSlot.Body => Body,
        EquipSlot.Hands => Hands,
        EquipSlot.Feet => Feet,
        EquipSlot.Weapon => Weapon,
        EquipSlot.Offhand => Offhand,
        _ => 0
    };
}

[MemoryPackable]
public partial record EntityAppearance(long EntityId, GearLook Look) : IMessage;
