/*
 * Enumerates eleven map marker kinds, numbered implicitly from Hostile at zero.
 */
namespace Evvelia.Client
{
    public enum MapMarker
    {
        Hostile, Boss, Merchant, QuestAvailable, QuestReady,
        QuestGiver, Party, Player, Loot, Goal, Resource,
    }
}
