/*
 * Declares the fixed-size slot control arrays and state for the ItemsUi panels (bank, pouch, boy
 * tabs, character equipment and stats, bag), plus the character window size and an accent color.
 */
using System.Collections.Generic;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class ItemsUi : CanvasLayer
{
    // ----- Bank -----
    private readonly ItemSlotControl[] _bankSlots = new ItemSlotControl[ItemState.BankMaxSlots];
    private readonly ItemSlotControl[] _pouchSlots = new ItemSlotControl[ItemState.PouchSlots];

    // ----- Boy bank tabs -----
    private readonly ItemSlotInfo?[] _boyItems = new ItemSlotInfo?[80];
    /// <summary>
    /// Only 40 slot controls exist for the 80 stored boy entries.
    /// </summary>
    private readonly ItemSlotControl[] _boySlots = new ItemSlotControl[40];
    private readonly Button[] _boyTabs = new Button[2];

    // ----- Character -----
    private readonly Dictionary<EquipSlot, ItemSlotControl> _equipSlots = new();
    public string CharacterName { get; set; } = "";
    private readonly Label[] _statValues = new Label[5], _statNames = new Label[5];
    private readonly Button[] _statPlus = new Button[5];
    /// <summary>
    /// Five entries, the same length as the stat label and plus-button arrays.
    /// </summary>
    private readonly int[] _pending = new int[5];

    // ----- Bag -----
    private readonly Dictionary<string, Label> _derived = new();
    private readonly ItemSlotControl[] _bagSlots = new ItemSlotControl[ItemState.BagSlots];
    /// <summary>
    /// Pairs leave the queue in the order they were added.
    /// </summary>
    private readonly Queue<(int From, int To)> _sortQueue = new();

    /// <summary>
    /// Both dimensions go through HudStyle.Px before the cast to float.
    /// </summary>
    public static readonly Vector2 CharWindowSize = new((float)HudStyle.Px(860f), (float)HudStyle.Px(620f));

    public static readonly Color SanColor = new("f2a65a");
}
