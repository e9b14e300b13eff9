/*
 * Holds the per-instance state of the World node: combat, cast bars, auras, gathering, remote
 * entities, items, quest markers and many smoke step counters, along with small helpers those
 * steps use. Most predicates compare an avatar's position with the player's `_pos` through
 * FlatDistance.FlatDistanceTo against a fixed radius. Each Next helper advances its step counter,
 * stamps the current `_smokeTime` and clears the step's sent flag. The matching SendOnce helper
 * then returns true once, so a step sends its request a single time until the next advance.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class World : Node3D, INetHandler
{
    /// <summary>
    /// Keyed by caster id and skill id together, so the same skill used by two casters keeps two
    /// separate entries.
    /// </summary>
    readonly Dictionary<(long Caster, string Skill), double> _skillUsedAt = new();
    readonly Dictionary<long, double> _vocalAt = new();
    /// <summary>
    /// Starts at -100, so the last combat time sits well in the past before any combat has
    /// happened.
    /// </summary>
    double _combatAt = -100;
    readonly List<Telegraph> _telegraphs = new();
    double _bossHideAt = -1;
    // --- Cast çubuğu ---
    readonly Dictionary<long, (string Skill, double Start, float Total, bool Interruptible)> _casts = new();
    long _castShownFor = -1;
    readonly Dictionary<string, int> _skillIndex = new();
    // aura id → görünen ad
    readonly Dictionary<string, string> _auraNames = new();
    readonly Dictionary<long, List<AuraView>> _auraViewBuf = new();

    // --- Savaş istemci durumu ---
    /// <summary>
    /// Health starts at 1/1, not 0/0, so any hp/maxHp ratio stays defined before the first vitals
    /// arrive.
    /// </summary>
    int _hp = 1, _maxHp = 1;
    readonly Dictionary<string, double> _cooldownUntil = new();
    readonly Dictionary<long, List<AuraState>> _auras = new();
    readonly Dictionary<long, long> _targetOf = new();
    readonly Dictionary<string, int> _errorCodes = new();
    int _queuedSlot = -1;

    // --- Üretim ---
    readonly CraftState _craft = new();

    // --- Toplama düğümleri ---
    readonly Dictionary<long, (long Node, string Item, double EndsAt, double Show)> _gathers = new();
    /// <summary>
    /// The -10 start values here and below put these timestamps in the past before their first use.
    /// </summary>
    double _gatherAskedAt = -10;
    double _lastMoveAt = -10;
    readonly Dictionary<string, int> _gatherStops = new();

    // --- Uzaktaki varlıklar + istemci tahmini ---
    readonly Dictionary<long, RemoteEntity> _remotes = new();
    float _speedMultiplier = 1f;
    readonly Dictionary<uint, Vector3> _sentHistory = new();
    /// <summary>
    /// Stays NaN until a value is assigned; every ordered comparison with NaN is false.
    /// </summary>
    double _renderOffset = double.NaN;
    /// <summary>
    /// Defaults to 20 until another rate is assigned.
    /// </summary>
    int _tickRate = 20;
    readonly Dictionary<string, FireBeacon> _beacons = new();
    double _fireStopAt = -10;
    double _lastBlinkAt = -10;

    readonly ItemState _items = new();
    /// <summary>
    /// Negative infinity makes any elapsed time measured from this value infinite before the first
    /// jump.
    /// </summary>
    double _jumpAt = double.NegativeInfinity;
    readonly Dictionary<string, int> _jumpBlockReasons = new();
    readonly Dictionary<string, int> _mountReasons = new();
    double _smokePathStepAt = -1;
    string _lastPathError = "";
    string _smokePathFit = "-";

    // --- Görev işaretçileri ---
    readonly Dictionary<long, QuestMarker> _markers = new();

    readonly HashSet<long> _wardIds = new();

    string _smokeArmorLog = "-", _smokeArmorOther = "-";
    int _sbBagSlot = -1;
    double _sbStepAt = -1;
    string _sbError = "";
    string _sbTemplate = "";
    string _sbLfgError = "";
    double _smokeGatherAskAt = -10, _smokeCraftAskAt = -10;
    readonly Dictionary<long, double> _smokeBadNodes = new();
    int _smokeHerbsBefore = -1;
    double _smokeInviteAt = -10;
    /// <summary>
    /// Starts at float.MaxValue so the first ratio taken with a minimum replaces it.
    /// </summary>
    float _tutorialMinRatio = float.MaxValue;
    double _smokeFightStart = -1;
    string _smokeEquipped = "";
    double _smokeDestanStepAt = -1;
    int _smokeJumpCorrections = -1;
    string _smokeJumpHorseClip = "";
    readonly HashSet<string> _smokeJumpClips = new();
    double _smokeMailStepAt = -1;
    string _smokeMailError = "";
    string _smokeFireStop = "-";
    int _smokeMountBarSlot = -1;
    int _smokePreviewGear = -1;
    string _smokeRideClip = "";
    string _smokeRideHoof = "";
    double _smokeQuestAskAt = -10;
    string _smokeFeedbackFocus = "";
    string _smokeLogHud = "-";
    Dictionary<string, int> _smokeTradeBag0 = new();
    double _smokeUpAskAt = -10;
    string _smokeUpLog = "";

    // --- Sohbet kanalı ---
    ChatChannel _chatChannel = ChatChannel.Say;

    // --- Takas smoke ---
    string _tradeLastError = "";
    string _tradeLastClose = "";

    float _trackerTop = -1;

    readonly Dictionary<long, Node3D> _castFx = new();
    readonly Dictionary<(long Caster, string Skill), float> _castRadius = new();

    public World()
    {
    }

    static readonly Color EventColor = new("cfe6ff");
    static readonly Color AchievementColor = new("ffd36b");
    static readonly Vector2 YalmavuzArena = new(128f, 22f);
    static readonly Color MountBarColor = new("d9a35a");
    static readonly Color ObjectChannelColor = new("8fb8d8");
    static readonly string[] SmokeArmorIds = { "kece_bork", "kece_kaftan", "deri_eldiven", "carik" };
    static readonly float[] CampGates = { 0.785f, 2.356f, 3.927f, 5.498f };
    static readonly (Vector3, Vector3)[] _smokeCand =
    {
        (new Vector3(270f, 0f, 266f), new Vector3(281f, 0f, 266f)),
    };

    /// <summary>
    /// Uses the template's name when the template and its name exist, and falls back to the raw
    /// template id otherwise, e.g. "kimiz ×3" for an unknown template.
    /// </summary>
    string RewardText(QuestRewardItem i)
        => $"{_items.Template(i.TemplateId)?.Name ?? i.TemplateId} ×{i.Quantity}";

    /// <summary>
    /// Also resets the sub-step to 0, so the new step starts from its first sub-step with its send
    /// still available.
    /// </summary>
    void SkillBookNextStep()
    {
        _sbStep++;
        _sbStepAt = _smokeTime;
        _sbSent = false;
        _sbSub = 0;
    }

    /// <summary>
    /// Returns true only on the first call after SkillBookNextStep clears the flag; later calls
    /// return false.
    /// </summary>
    bool SkillBookSendOnce()
    {
        if (_sbSent) return false;
        _sbSent = true;
        return true;
    }

    /// <summary>
    /// Requires both the banker flag and a flat distance under 4.5.
    /// </summary>
    bool IsNearBanker(Avatar a)
        => a.IsBanker && FlatDistance.FlatDistanceTo(a.Position, _pos) < 4.5f;

    float FlatDistanceToMe(Avatar a)
        => FlatDistance.FlatDistanceTo(a.Position, _pos);

    float FlatDistanceToMe(RemoteEntity r)
        => FlatDistance.FlatDistanceTo(r.Avatar.Position, _pos);

    float DistanceToMe(Avatar a)
        => a.Position.DistanceTo(_pos);

    /// <summary>
    /// Needs `_enter` to be set because of the null-forgiving access. A mob counts only if it is an
    /// alive monster, its recorded target is the player's entity id, and it is under 25 units away.
    /// </summary>
    bool IsMobTargetingMe(Avatar a)
        => a.Kind == EntityKind.Monster && !a.Dead
           && _targetOf.TryGetValue(a.EntityId, out var target) && target == _enter!.EntityId
           && FlatDistance.FlatDistanceTo(a.Position, _pos) < 25f;

    /// <summary>
    /// An empty bag slot, a missing template, a non-material item or a sell price of 0 all return
    /// false.
    /// </summary>
    bool IsSellableMaterial(int i)
    {
        if (_items.Bag[i] is not { } slot) return false;
        var t = _items.Template(slot.TemplateId);
        return t != null && t.Type == ItemType.Material && t.SellPrice > 0;
    }

    /// <summary>
    /// The "kimiz" template is always excluded. A price equal to the gold held still counts as
    /// affordable.
    /// </summary>
    bool IsAffordableShopItem(ShopItemInfo o)
        => o.TemplateId != "kimiz" && o.Price <= _items.Gold;

    /// <summary>
    /// An empty Classes array allows every class. For example, LevelReq 5 at `_level` 5 passes,
    /// while LevelReq 6 fails.
    /// </summary>
    bool IsEquippableForMe(int i)
    {
        if (_items.Bag[i] is not { } slot) return false;
        var t = _items.Template(slot.TemplateId);
        if (t == null || (t.Type != ItemType.Weapon && t.Type != ItemType.Armor)) return false;
        return (t.Classes.Length == 0 || t.Classes.Contains(_enter!.Character.Class)) && t.LevelReq <= _level;
    }

    bool IsWeaponInBag(int i)
    {
        if (_items.Bag[i] is not { } slot) return false;
        var t = _items.Template(slot.TemplateId);
        return t != null && t.Type == ItemType.Weapon;
    }

    /// <summary>
    /// Unlike the other Next helpers, this one sets a wait deadline, `_smokeTime + wait`, instead
    /// of a step timestamp.
    /// </summary>
    void SmokeShopNext(double wait)
    {
        _smokeShopStep++;
        _smokeWaitUntil = _smokeTime + wait;
    }

    void SmokeDestanNext()
    {
        _smokeDestanStep++;
        _smokeDestanStepAt = _smokeTime;
        _smokeDestanSent = false;
    }

    bool SmokeDestanSendOnce()
    {
        if (_smokeDestanSent) return false;
        _smokeDestanSent = true;
        return true;
    }

    /// <summary>
    /// The player's own id maps to `_enter.EntityId`; every other id maps to 7000 + id. Even ids
    /// get 40 and odd ids get 70 out of 100, and zone 0 means defaultZone. For example, with me =
    /// 1, id 3 gives entity 7003 and value 70.
    /// </summary>
    PartyMemberInfo TestPartyMember(long me, int defaultZone, long id, string n, CharacterClass c, int hp, bool range,
        bool leader = false, int zone = 0)
        => new PartyMemberInfo(id, id == me ? _enter!.EntityId : 7000L + id, n, c, 12, hp, 100,
            id % 2 == 0 ? 40 : 70, 100, true, range, leader, zone == 0 ? defaultZone : zone);

    void SmokeMailNext()
    {
        _smokeMailStep++;
        _smokeMailStepAt = _smokeTime;
        _smokeMailSent = false;
    }

    /// <summary>
    /// Returns true only on the first call after SmokeMailNext clears the flag.
    /// </summary>
    bool SmokeMailSendOnce()
    {
        if (_smokeMailSent) return false;
        _smokeMailSent = true;
        return true;
    }

    bool IsNearPost(Avatar a)
        => a.IsPost && FlatDistance.FlatDistanceTo(a.Position, _pos) < 5f;

    bool IsSmokeQuest(QuestLogEntry a)
        => a.Quest.Id == _smokeQuestId;

    /// <summary>
    /// Each waypoint check uses a radius of 3 units around a fixed point.
    /// </summary>
    bool ReachedWaypoint1()
        => FlatDistance.FlatDistanceTo(_pos, new Vector3(256f, 0f, 259f)) < 3f;

    bool GokYoluPortalOpen()
        => FindPortal("gok_yolu") != null;

    /// <summary>
    /// A null `_stats` counts as level 0, so the check is false.
    /// </summary>
    bool ReachedLevel20()
        => (_stats?.Level ?? 0) >= 20;

    bool ReturnPortalOpen()
        => FindPortal("otukene_donus") != null;

    bool IsNearbySnowWolf(RemoteEntity r)
        => r.Avatar.TemplateId == "kar_kurdu" && !r.Avatar.Dead
           && FlatDistance.FlatDistanceTo(r.Avatar.Position, _pos) < 12f;

    bool ReachedWaypoint2()
        => FlatDistance.FlatDistanceTo(_pos, new Vector3(146f, 0f, 86f)) < 3f;

    bool ReachedWaypoint3()
        => FlatDistance.FlatDistanceTo(_pos, new Vector3(108f, 0f, 46f)) < 3f;

    /// <summary>
    /// Matches any remote with this template, whether it is dead or alive.
    /// </summary>
    bool YalmavuzPresent()
        => _remotes.Values.Any(r => r.Avatar.TemplateId == "yalmavuz_han");

    bool IsAlive()
        => !_dead;

    bool ReachedWaypoint4()
        => FlatDistance.FlatDistanceTo(_pos, new Vector3(128f, 0f, 243f)) < 3f;

    /// <summary>
    /// Pairs a mesh with its shader material, plus the caster, skill and timing values. EndAt stays
    /// -1 until it is assigned, and EndLength defaults to 0.3.
    /// </summary>
    sealed class Telegraph
    {
        public required MeshInstance3D Mesh;
        public required ShaderMaterial Mat;
        public long Caster;
        public double Start;
        public double Duration;
        public double NextDust;
        public string Skill = "";
        public double EndAt = -1;
        public double EndLength = 0.3;
    }

    /// <summary>
    /// Being a record, two aura states compare equal when all five values match.
    /// </summary>
    sealed record AuraState(long SourceId, string SkillId, string Type, double ExpiresAt, float Duration);

    readonly record struct EntryPoint(string Name, Vector3 Feet, float Yaw, float Rotation);
}
