/*
 * Enumerates input actions numbered in declaration order, so inserting a member shifts every later
 * value.
 */
namespace Evvelia.Client
{
    public enum GameAction
    {
        MoveForward, MoveBack, MoveLeft, MoveRight, Walk, TargetNext, AutoAttack,
        Skill1, Skill2, Skill3, Skill4, Skill5, Skill6, Skill7, Skill8, Skill9,
        PotionHp, PotionMp,
        Inventory, Character, Quests, Friends, Chat, Help, DebugInfo, Boy, Scoreboard,
        Interact,
        Crafting,
        Mount,
        Jump,
        SkillBook,
        /// <summary>
        /// Skill10 follows SkillBook, not Skill9, so the skill members do not form one contiguous
        /// range.
        /// </summary>
        Skill10,
        Paths,
        Fires,
        Achievements,
        Kurultay,
        Map,
    }
}
