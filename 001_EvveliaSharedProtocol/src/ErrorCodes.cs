/*
 * Defines byte-backed enums for trade status, BoyBank actions, achievement categories, movement
 * and world-event state, and static classes of short lowercase snake_case string constants, one
 * class per feature, plus a set of zone-change reasons. The strings carry no tag for their class,
 * so texts such as "dead", "not_found" or "too_far" appear in many classes and only the context
 * where a code is used tells them apart. Because every constant is const, C# copies its value into
 * each assembly that references it at compile time, so changing a value means rebuilding every
 * consumer.
 */
namespace Evvelia.Shared.Protocol;

/// <summary>
/// Values run Requested=1, Open=2, Locked=3, Cancelled=4; the explicit 4 on Cancelled matches
/// implicit numbering and pins it. default(TradeStatus) is 0, which names no member.
/// </summary>
public enum TradeStatus : byte
{
    Requested = 1,
    Open,
    Locked,
    Cancelled = 4,
}

/// <summary>
/// None=0 is the default value; the four actions are pinned explicitly at 1 to 4.
/// </summary>
public enum BoyBankAction : byte { None = 0, Deposit = 1, Withdraw = 2, GoldIn = 3, GoldOut = 4 }
/// <summary>
/// Members number 1 through 8 in order, Savas=1 to Gizli=8, and 0 names no category; inserting a
/// member in the middle would shift every later value.
/// </summary>
public enum AchievementCategory : byte
{
    Savas = 1, Kesif, Gorev, Zanaat, Toplum, SinirSavasi, Zindan, Gizli,
}

/// <summary>
/// Idle is 0 and so is the default; Walk is 1 and Run is 2.
/// </summary>
public enum MoveState : byte { Idle = 0, Walk, Run }
/// <summary>
/// Kinds number 1 to 6 from Warning to Ended, so default(WorldEventNoticeKind) is 0 and names no
/// member.
/// </summary>
public enum WorldEventNoticeKind : byte { Warning = 1, Started, Wave, BossSpawned, BossDefeated, Ended }
/// <summary>
/// Idle=0 means an unset phase reads as Idle; Warning is 1 and Active is 2.
/// </summary>
public enum WorldEventPhase : byte { Idle = 0, Warning, Active }

/// <summary>
/// Dead, Busy, Casting, InCombat, Zone, Moved, Damaged and Cancelled have the same text as
/// constants in other classes here, so the text alone does not show which feature refused.
/// </summary>
public static class MountErrorCodes
{
    public const string NoMount = "no_mount";
    public const string AlreadyMounted = "already_mounted";
    public const string Busy = "busy";
    public const string Dead = "dead";
    public const string Casting = "casting";
    public const string InCombat = "in_combat";
    public const string Zone = "zone";
    /// <summary>
    /// Moved, Damaged and Cancelled repeat with identical text in QuestErrorCodes, CraftErrorCodes
    /// and FireErrorCodes.
    /// </summary>
    public const string Moved = "moved";
    public const string Damaged = "damaged";
    public const string Cancelled = "cancelled";
    public const string Skill = "skill";
    public const string Gather = "gather";
}

/// <summary>
/// Holds a single code, for a title that is not recognised.
/// </summary>
public static class AchievementErrorCodes
{
    public const string UnknownTitle = "unknown_title";
}

/// <summary>
/// InvalidSlot, EmptySlot, SlotOccupied, InvalidQuantity, BankFull, BagFull and NotBankable have
/// the same text as the ItemErrorCodes constants of those names.
/// </summary>
public static class BoyBankErrorCodes
{
    public const string NotInBoy = "not_in_boy";
    public const string TooFar = "too_far";
    public const string NotBanker = "not_banker";
    public const string Dead = "dead";
    public const string InTrade = "in_trade";
    public const string NoPermission = "no_permission";
    public const string DailyLimit = "daily_limit";
    public const string InvalidSlot = "invalid_slot";
    public const string EmptySlot = "empty_slot";
    public const string SlotOccupied = "slot_occupied";
    public const string InvalidQuantity = "invalid_quantity";
    public const string BankFull = "bank_full";
    public const string BagFull = "bag_full";
    public const string NotBankable = "not_bankable";
    public const string NoGold = "no_gold";
    public const string BankNoGold = "bank_no_gold";
    public const string BankNotEmpty = "bank_not_empty";
    /// <summary>
    /// The name Unavailable and its text "bank_unavailable" differ, so compare against the constant
    /// rather than a string built from the name.
    /// </summary>
    public const string Unavailable = "bank_unavailable";
}

/// <summary>
/// The three Reason constants at the end form a separate group whose texts ("left", "kicked",
/// "disbanded") match the PartyErrorCodes Reason constants exactly.
/// </summary>
public static class BoyErrorCodes
{
    public const string InvalidName = "invalid_name";
    public const string NameTaken = "name_taken";
    public const string InvalidTamga = "invalid_tamga";
    public const string AlreadyInBoy = "already_in_boy";
    public const string NoGold = "no_gold";
    public const string NotInBoy = "not_in_boy";
    public const string NoPermission = "no_permission";
    public const string NotFound = "not_found";
    public const string Self = "self";
    public const string OtherSide = "other_side";
    public const string BoyFull = "boy_full";
    public const string TargetBusy = "target_busy";
    public const string NoInvite = "no_invite";
    public const string NotMember = "not_member";
    public const string InvalidRank = "invalid_rank";
    public const string Dead = "dead";
    public const string InviteDeclined = "invite_declined";
    public const string InviteExpired = "invite_expired";
    public const string ReasonLeft = "left";
    public const string ReasonKicked = "kicked";
    public const string ReasonDisbanded = "disbanded";
}

/// <summary>
/// Empty, TooLong and RateLimited have the same text as in FeedbackErrorCodes; TooLong and
/// RateLimited also match MailErrorCodes and LfgErrorCodes.
/// </summary>
public static class ChatErrorCodes
{
    public const string Empty = "empty";
    public const string TooLong = "too_long";
    public const string RateLimited = "rate_limited";
    public const string Muted = "muted";
    public const string InvalidChannel = "invalid_channel";
    public const string NotOnline = "not_online";
    public const string InvalidTarget = "invalid_target";
    public const string NoParty = "no_party";
    public const string NoBoy = "no_boy";
}

/// <summary>
/// General codes not tied to one feature; InvalidName and NameTaken have the same text as the
/// BoyErrorCodes constants of those names.
/// </summary>
public static class ErrorCodes
{
    public const string BadVersion = "bad_version";
    public const string ServerFull = "server_full";
    public const string BadTicket = "bad_ticket";
    public const string NotAuthenticated = "not_authenticated";
    public const string InvalidState = "invalid_state";
    public const string InvalidName = "invalid_name";
    public const string NameTaken = "name_taken";
    public const string TooManyCharacters = "too_many_characters";
    public const string NotFound = "not_found";
    public const string Malformed = "malformed";
}

/// <summary>
/// Error's text is just "error"; no other class here uses that string.
/// </summary>
public static class FeedbackErrorCodes
{
    public const string Empty = "empty";
    public const string TooLong = "too_long";
    public const string RateLimited = "rate_limited";
    public const string Error = "error";
}

/// <summary>
/// NotFound and Self share their text with PartyErrorCodes, BoyErrorCodes, TradeErrorCodes and
/// MailErrorCodes.
/// </summary>
public static class FriendErrorCodes
{
    public const string NotFound = "not_found";
    public const string Self = "self";
    public const string AlreadyFriend = "already_friend";
    public const string ListFull = "list_full";
    public const string NotFriend = "not_friend";
}

/// <summary>
/// The Reason constants come last and add "timeout", which BoyErrorCodes lacks;
/// TradeErrorCodes.Timeout has the same text.
/// </summary>
public static class PartyErrorCodes
{
    public const string NotFound = "not_found";
    public const string Self = "self";
    public const string OtherSide = "other_side";
    public const string AlreadyInParty = "already_in_party";
    public const string PartyFull = "party_full";
    public const string NotLeader = "not_leader";
    public const string NotInParty = "not_in_party";
    public const string NotMember = "not_member";
    public const string NoInvite = "no_invite";
    public const string TargetBusy = "target_busy";
    public const string InviteExpired = "invite_expired";
    public const string InviteDeclined = "invite_declined";
    public const string InvalidMode = "invalid_mode";
    public const string ReasonLeft = "left";
    public const string ReasonKicked = "kicked";
    public const string ReasonDisbanded = "disbanded";
    public const string ReasonTimeout = "timeout";
}

/// <summary>
/// MissingItems ("missing_items") and MissingItem ("missing_item") differ only by the trailing s,
/// so a lookup keyed on the text must keep both.
/// </summary>
public static class QuestErrorCodes
{
    public const string NotFound = "not_found";
    public const string TooFar = "too_far";
    public const string WrongNpc = "wrong_npc";
    public const string LevelTooLow = "level_too_low";
    public const string WrongSide = "wrong_side";
    public const string Prerequisites = "prerequisites";
    public const string AlreadyActive = "already_active";
    public const string AlreadyCompleted = "already_completed";
    public const string LogFull = "log_full";
    public const string NotActive = "not_active";
    public const string NotReady = "not_ready";
    public const string InvalidChoice = "invalid_choice";
    public const string BagFull = "bag_full";
    /// <summary>
    /// Moved, Damaged and Cancelled below reuse the texts of the matching MountErrorCodes
    /// constants.
    /// </summary>
    public const string MissingItems = "missing_items";
    public const string Dead = "dead";
    public const string NotNeeded = "not_needed";
    public const string Busy = "busy";
    public const string InCombat = "in_combat";
    public const string MissingItem = "missing_item";
    public const string Moved = "moved";
    public const string Damaged = "damaged";
    public const string Cancelled = "cancelled";
}

/// <summary>
/// Skill codes include several that JumpErrorCodes repeats with identical text: Dead, Casting,
/// Stunned and Rooted.
/// </summary>
public static class SkillErrorCodes
{
    public const string UnknownSkill = "unknown_skill";
    public const string Dead = "dead";
    public const string Casting = "casting";
    /// <summary>
    /// The name GlobalCooldown does not match its text "gcd"; Cooldown is a separate code with text
    /// "cooldown".
    /// </summary>
    public const string GlobalCooldown = "gcd";
    public const string Cooldown = "cooldown";
    public const string NoMana = "no_mana";
    public const string NoTarget = "no_target";
    public const string InvalidTarget = "invalid_target";
    public const string FriendlyTarget = "friendly_target";
    public const string TargetDead = "target_dead";
    public const string OutOfRange = "out_of_range";
    public const string SafeZone = "safe_zone";
    public const string Moved = "moved";
    public const string Interrupted = "interrupted";
    public const string Locked = "locked";
    public const string Stunned = "stunned";
    public const string PathBlocked = "path_blocked";
    public const string Rooted = "rooted";
    public const string TooClose = "too_close";
    /// <summary>
    /// Interrupted is "interrupted" while InterruptedBySkill is the shorter "interrupt"; the two
    /// are distinct codes.
    /// </summary>
    public const string InterruptedBySkill = "interrupt";
}

/// <summary>
/// NoPoints and NothingToReset have the same text as the PathErrorCodes constants of those names.
/// </summary>
public static class StatErrorCodes
{
    public const string NoPoints = "no_points";
    public const string Invalid = "invalid";
    public const string TooFar = "too_far";
    public const string NoGold = "no_gold";
    public const string NothingToReset = "nothing_to_reset";
    public const string Dead = "dead";
}

/// <summary>
/// ItemChanged has the same text as TradeErrorCodes.ItemChanged, and Cooldown matches
/// SkillErrorCodes.Cooldown.
/// </summary>
public static class ItemErrorCodes
{
    public const string InvalidSlot = "invalid_slot";
    public const string EmptySlot = "empty_slot";
    public const string SlotOccupied = "slot_occupied";
    public const string BagFull = "bag_full";
    public const string InvalidQuantity = "invalid_quantity";
    public const string NotEquippable = "not_equippable";
    public const string WrongClass = "wrong_class";
    public const string LevelTooLow = "level_too_low";
    public const string NotUsable = "not_usable";
    public const string Cooldown = "cooldown";
    public const string Dead = "dead";
    public const string TooFar = "too_far";
    public const string NotOwner = "not_owner";
    public const string NotFound = "not_found";
    public const string NoGold = "no_gold";
    public const string NotSoldHere = "not_sold_here";
    public const string NotSellable = "not_sellable";
    public const string NoSan = "no_san";
    public const string WrongSide = "wrong_side";
    public const string NotSmith = "not_smith";
    public const string NotUpgradable = "not_upgradable";
    public const string MaxUpgrade = "max_upgrade";
    public const string NoMaterials = "no_materials";
    public const string ItemChanged = "item_changed";
    public const string InTrade = "in_trade";
    public const string NotBanker = "not_banker";
    public const string BankFull = "bank_full";
    public const string NotBankable = "not_bankable";
    public const string NotPouch = "not_pouch";
    public const string BagNotEmpty = "bag_not_empty";
}

/// <summary>
/// InvalidCount ("invalid_count") and InvalidIndex ("invalid_index") are texts of their own,
/// separate from the "invalid_quantity" and "invalid_slot" used by item and BoyBank codes.
/// </summary>
public static class CraftErrorCodes
{
    public const string NotFound = "not_found";
    public const string TooFar = "too_far";
    public const string Depleted = "depleted";
    public const string SkillTooLow = "skill_too_low";
    public const string Busy = "busy";
    public const string InCombat = "in_combat";
    public const string Casting = "casting";
    public const string Dead = "dead";
    public const string BagFull = "bag_full";
    public const string Moved = "moved";
    public const string Damaged = "damaged";
    public const string Cancelled = "cancelled";
    public const string UnknownRecipe = "unknown_recipe";
    public const string NoStation = "no_station";
    public const string NoMaterials = "no_materials";
    public const string NoGold = "no_gold";
    public const string InvalidCount = "invalid_count";
    public const string InvalidIndex = "invalid_index";
    public const string NotDone = "not_done";
    public const string AlreadyClaimed = "already_claimed";
}

/// <summary>
/// Trade codes reuse many common texts, such as "self", "too_far", "dead" and "busy", alongside
/// texts found only here.
/// </summary>
public static class TradeErrorCodes
{
    public const string NotFound = "not_found";
    public const string Self = "self";
    public const string WrongSide = "wrong_side";
    public const string TooFar = "too_far";
    public const string InCombat = "in_combat";
    public const string Dead = "dead";
    public const string AlreadyTrading = "already_trading";
    public const string Busy = "busy";
    public const string NoTrade = "no_trade";
    public const string NotOpen = "not_open";
    public const string TooManyItems = "too_many_items";
    public const string InvalidSlot = "invalid_slot";
    public const string EmptySlot = "empty_slot";
    public const string QuestItem = "quest_item";
    public const string SanItem = "san_item";
    public const string MountItem = "mount_item";
    /// <summary>
    /// InvalidGold, GoldCap and GoldOverflow are three separate texts, so each gold check reports
    /// its own code.
    /// </summary>
    public const string InvalidGold = "invalid_gold";
    public const string TooFast = "too_fast";
    public const string GoldCap = "gold_cap";
    public const string GoldOverflow = "gold_overflow";
    public const string BagFull = "bag_full";
    public const string PartnerBagFull = "partner_bag_full";
    /// <summary>
    /// Stale, NotLocked and ItemChanged are distinct texts; of the three only ItemChanged also
    /// appears in ItemErrorCodes.
    /// </summary>
    public const string Stale = "stale";
    public const string NotLocked = "not_locked";
    public const string ItemChanged = "item_changed";
    public const string Cancelled = "cancelled";
    public const string Declined = "declined";
    public const string Timeout = "timeout";
    /// <summary>
    /// Zone's text "zone" is shared with MountErrorCodes and FireErrorCodes; Logout's text appears
    /// nowhere else here.
    /// </summary>
    public const string Zone = "zone";
    public const string Logout = "logout";
}

/// <summary>
/// Jump's text is "jump", which no other class here uses; the rest match texts in SkillErrorCodes
/// or ItemErrorCodes.
/// </summary>
public static class JumpErrorCodes
{
    public const string Dead = "dead";
    public const string Airborne = "airborne";
    public const string Cooldown = "cooldown";
    public const string Casting = "casting";
    public const string Stunned = "stunned";
    public const string Rooted = "rooted";
    public const string Jump = "jump";
}

/// <summary>
/// NotNear, Unknown, NotDiscovered and Same are texts no other class here uses; most of the rest
/// match MountErrorCodes.
/// </summary>
public static class FireErrorCodes
{
    public const string NotNear = "not_near";
    public const string Unknown = "unknown";
    public const string WrongSide = "wrong_side";
    public const string NotDiscovered = "not_discovered";
    public const string Same = "same";
    public const string NoGold = "no_gold";
    public const string Cooldown = "cooldown";
    public const string InCombat = "in_combat";
    public const string Busy = "busy";
    public const string Dead = "dead";
    public const string Casting = "casting";
    public const string Zone = "zone";
    public const string Moved = "moved";
    public const string Damaged = "damaged";
    public const string Cancelled = "cancelled";
}

/// <summary>
/// LockedOut's text is "locked_out", distinct from SkillErrorCodes.Locked ("locked").
/// </summary>
public static class InstanceErrorCodes
{
    public const string LockedOut = "locked_out";
    public const string PartyTooBig = "party_too_big";
    public const string LevelTooLow = "level_too_low";
    public const string QuestRequired = "quest_required";
    public const string TooFar = "too_far";
    public const string Dead = "dead";
    public const string InCombat = "in_combat";
    public const string NotFound = "not_found";
    public const string NotInInstance = "not_in_instance";
    public const string Busy = "busy";
}

/// <summary>
/// Empty, NotEmpty and Nothing are three separate texts; InvalidAmount uses "invalid_amount" where
/// item and BoyBank codes use "invalid_quantity".
/// </summary>
public static class MailErrorCodes
{
    public const string TooFar = "too_far";
    public const string NotPost = "not_post";
    public const string NotFound = "not_found";
    public const string Self = "self";
    public const string WrongSide = "wrong_side";
    public const string InboxFull = "inbox_full";
    public const string NoGold = "no_gold";
    public const string NotMailable = "not_mailable";
    public const string EmptySlot = "empty_slot";
    public const string TooMany = "too_many";
    public const string TooLong = "too_long";
    public const string RateLimited = "rate_limited";
    public const string InTrade = "in_trade";
    public const string Dead = "dead";
    public const string Empty = "empty";
    public const string BagFull = "bag_full";
    public const string NotEmpty = "not_empty";
    public const string Nothing = "nothing";
    public const string InvalidAmount = "invalid_amount";
}

/// <summary>
/// LowLevel's text "low_level" differs from the "level_too_low" in QuestErrorCodes, ItemErrorCodes
/// and InstanceErrorCodes, so matching one text will not catch the other.
/// </summary>
public static class PathErrorCodes
{
    public const string UnknownPath = "unknown_path";
    public const string LowLevel = "low_level";
    public const string AlreadyChosen = "already_chosen";
    public const string NoPath = "no_path";
    public const string UnknownNode = "unknown_node";
    public const string NoPoints = "no_points";
    public const string MaxRank = "max_rank";
    public const string TierLocked = "tier_locked";
    public const string Requires = "requires";
    public const string TooFar = "too_far";
    public const string NothingToReset = "nothing_to_reset";
    public const string NoGold = "no_gold";
    public const string Dead = "dead";
}

/// <summary>
/// Named as reasons rather than error codes; none of these texts appears in any other class here.
/// </summary>
public static class ZoneChangeReasons
{
    public const string Portal = "portal";
    public const string Gm = "gm";
    public const string InstanceEnter = "instance_enter";
    public const string InstanceExit = "instance_exit";
    public const string InstanceClosed = "instance_closed";
    public const string ZoneError = "zone_error";
}

/// <summary>
/// TooLong and RateLimited repeat ChatErrorCodes texts, and NotLeader repeats
/// PartyErrorCodes.NotLeader.
/// </summary>
public static class LfgErrorCodes
{
    public const string InvalidActivity = "invalid_activity";
    public const string InvalidLevel = "invalid_level";
    public const string TooLong = "too_long";
    public const string NotLeader = "not_leader";
    public const string RateLimited = "rate_limited";
}
