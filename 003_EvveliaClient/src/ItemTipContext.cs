/*
 * A value-type record holding optional item settings with defaults: quantity, upgrade, compare
 * flag, which shop, smith or trade panels are open, class, level and where the item is held.
 */
using Evvelia.Shared;

namespace Evvelia.Client;

public readonly record struct ItemTipContext(int Quantity = 1,
    int Upgrade = 0, bool Compare = false,
    bool ShopOpen = false, bool SmithOpen = false, bool TradeOpen = false,
    CharacterClass? Class = null, int Level = 0,
    bool InBag = true, bool Equipped = false, bool EquippedOnRight = false);
