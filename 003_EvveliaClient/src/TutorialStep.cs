/*
 * Lists eight tutorial steps, numbered from Move at zero in declaration order.
 */
using Godot;

namespace Evvelia.Client
{
    public enum TutorialStep
    {
        Move, Camera, Target, Attack, Skill, Loot, Quest, Merchant,
    }
}
