/*
 * Numbers eight float kinds explicitly from 0 to 7, so reordering members keeps each value.
 */
using Godot;

namespace Evvelia.Client
{
    public enum FloatKind : int { Damage = 0, DamageTaken = 1, Crit = 2, Heal = 3, Xp = 4, Gold = 5, Miss = 6, Info = 7 }
}
