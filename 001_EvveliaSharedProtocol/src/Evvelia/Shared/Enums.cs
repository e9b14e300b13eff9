/*
 * Declares byte-backed enums for entity kinds, chat channels, classes, quests, items, equipment,
 * sides, war, boss and combat events, stats, LFG activities, BoyRank and loot modes. Some start at
 * 0 with a member that is also the default value; the rest start at 1, so their default(T) is 0
 * and names no member.
 */
namespace Evvelia.Shared;

/// <summary>
/// Player=1 through WorldObject=8 number implicitly, and Monster to Summon are pinned at 9 to 12.
/// </summary>
public enum EntityKind : byte { Player = 1, Npc, Merchant, Loot, QuestGiver, Portal, ResourceNode, WorldObject, Monster = 9, Escort = 10, Projectile = 11, Summon = 12 }
public enum ChatChannel : byte { Say = 1, Shout = 2, Side = 3, Party = 4, Whisper = 5, System = 6, Boy = 7, Combat = 8, Npc = 9 }
public enum ProfessionKind : byte { Gather = 1, Craft = 2 }
public enum CharacterClass : byte { None = 0, Alp = 1, Mergen = 2, Kam = 3 }
public enum QuestState : byte { Active = 1, ReadyToComplete = 2, Completed = 3 }
public enum QuestStepType : byte
{
    Kill = 1, Collect, Talk, Goto, Interact,
    Escort, Defend, Equip, UseItem, OpenUi,
}
public enum QuestOfferStatus : byte { Available = 1, InProgress, ReadyToComplete }
public enum QuestMarker : byte { None = 0, Available, InProgress, ReadyToTurnIn, LowLevel, Objective }
public enum DailyTaskKind : byte { Kill = 1, Gather, Craft }
public enum UiPanel : byte { Bag = 1, Character, SkillBook, QuestLog, Map, Crafting }
/// <summary>
/// None=0 is the default; Head=1 through Ring2=9 follow, and Mount is 10.
/// </summary>
public enum EquipSlot : byte
{
    None = 0, Head, Body, Hands, Feet, Weapon, Offhand, Neck, Ring1, Ring2, Mount,
}
/// <summary>
/// Weapon=1 through Pouch=9 number implicitly and Trinket is pinned at 10.
/// </summary>
public enum ItemType : byte { Weapon = 1, Armor, Consumable, Junk, Quest, Material, Cosmetic, Mount, Pouch, Trinket = 10 }
public enum ItemContainer : byte { Bag = 1, Equipment, Bank, Pouch, Overflow, Mail, BoyBank }
public enum ItemRarity : byte { Common = 0, Good, Rare, Epic, Legendary = 4 }
public enum UpgradeOutcome : byte { Success = 1, Failed, Downgraded }
public enum ShopCurrency : byte { Akce = 0, San = 1 }
public enum Side : byte { None = 0, AkBoylar = 1, BozkurtBoylari = 2 }
public enum WarPhase : byte { Idle = 0, Active = 1 }
public enum WarEventKind : byte { Started = 1, Ended, PointCaptured, PointNeutral, WorldBoss = 5 }
public enum BossEventKind : byte { Engaged = 1, Phase, Summon, Reset, Defeated }
public enum SkillTarget : byte { Enemy = 1, Ally, Self, Ground }
public enum CombatEventKind : byte { Hit = 1, Crit, Miss, Heal, Dodge, Absorb, CrowdControl = 7 }
/// <summary>
/// Guc=0 is a real stat, not a None placeholder, so default(StatType) reads as Guc.
/// </summary>
public enum StatType : byte { Guc = 0, Ceviklik, Dayaniklilik, Ruh, Bilgelik }
public enum LfgActivity : byte
{
    /// <summary>
    /// Gorev=1 through Olay=6 count up from None=0, and Other is pinned at 7.
    /// </summary>
    None = 0, Gorev, Zindan, KizilAna, Patron, Savas, Olay, Other = 7,
}

public enum BoyRank : byte { None = 0, Han, Bey, Er }
public enum PartyLootMode : byte { FreeForAll = 1, RoundRobin }
