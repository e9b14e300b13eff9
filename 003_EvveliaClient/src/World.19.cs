using Godot;
using System.Net.Http;
using System.Text.Json;

using Evvelia.Shared;
using Evvelia.Shared.Net;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class World : Node3D, INetHandler
{
    /// <summary>
    /// Set from outside the class. When it is non-null it presumably takes the place of the
    /// pointer-driven _hoverAvatar.
    /// </summary>
    public Avatar? ForcedHover { get; set; }
    AchievementWindow _achWindow = null!;
    WorldEventBanner _eventBanner = null!;
    double _combatAt;
    double _moodTimer;
    int _skillSounds, _monsterSounds;
    int _telegraphsShown;
    /// <summary>
    /// A value of -1 means no boss is being tracked. Entity ids are compared against it, so -1 must
    /// never be a real id.
    /// </summary>
    long _bossId = -1;
    int _bossPhase;
    bool _bossEnraged;
    /// <summary>
    /// A value of -1 means no hide time is scheduled. Otherwise it holds a clock time to compare
    /// against.
    /// </summary>
    double _bossHideAt = -1;
    int _bossEvents;
    BoyWindow _boyWin = null!;
    /// <summary>
    /// A value of -1 means no cast bar is shown for anyone.
    /// </summary>
    long _castShownFor = -1;
    SkillBook _skillBook = null!;
    /// <summary>
    /// Health starts at 1/1, not 0/0, so any hp/maxHp ratio stays defined before the first vitals
    /// arrive. Mana starts at 0/0, so a ratio on it needs a zero check.
    /// </summary>
    int _hp = 1, _maxHp = 1, _mp, _maxMp;
    int _level = 1;
    long _xp, _xpToNext;
    /// <summary>
    /// A value of -1 means no target. Like the other id fields here, -1 is the empty value.
    /// </summary>
    long _targetId = -1;
    bool _autoAttack, _dead;
    double _gcdUntil;
    string? _castSkill;
    double _auraRefresh;
    MeshInstance3D? _groundCircle;
    ShaderMaterial? _groundMat;
    Vector3 _groundPoint;
    Vector2 _rightDownAt;
    bool _rightDown;
    int _combatEvents, _kills, _deaths, _skillErrors, _hitsDealt;
    int _skillsUsed, _skillsLearned;
    int _blinks;
    long _xpGained;
    /// <summary>
    /// A value of -1 means no skill slot is queued.
    /// </summary>
    int _queuedSlot = -1;
    ulong _lastCombatMs;
    CraftUi _craftUi = null!;
    /// <summary>
    /// A value of -1 means no node is being gathered. _gatherAskedAt uses -1 the same way for "no
    /// request outstanding".
    /// </summary>
    long _gatherNode = -1;
    double _gatherAskedAt = -1;
    double _lastMoveAt;
    long _pendingGather;
    int _gatherStarts, _gatherDone, _gatherInterrupts, _gatherErrors, _gatheredItems;
    int _crafts, _craftErrors, _dailyClaims, _dailyErrors;
    Avatar _player = null!;
    OrbitCamera _camera = null!;
    Hud _hud = null!;

    Vector3 _pos;
    float _yaw;
    /// <summary>
    /// These two start on the same state. A movement send keyed on a state change will then not
    /// fire on the first frame.
    /// </summary>
    MoveState _state = MoveState.IdleGround;
    Vector3 _pendingCorrection;
    /// <summary>
    /// A value of 1 is the neutral speed. Multiplying by it leaves the base speed unchanged.
    /// </summary>
    float _speedMultiplier = 1f;

    uint _seq;
    double _sendTimer;
    double _sinceLastSend;
    Vector3 _lastSentPos;
    float _lastSentYaw;
    /// <summary>
    /// Compared with _state to detect transitions that need a send.
    /// </summary>
    MoveState _lastSentState = MoveState.IdleGround;
    int _corrections, _snapshots;
    double _clockOffset;
    double _renderOffset;
    /// <summary>
    /// This is the assumed server tick rate until another value is set. It must stay above zero if
    /// it is used as a divisor.
    /// </summary>
    int _tickRate = 30;
    double _stepTimer;
    Node3D? _beaconRoot;
    CpuParticles3D? _channelFx;
    bool _fireChanneling;
    double _fireStopAt;
    double _lastBlinkAt;
    int _generalUses;
    ItemsUi _itemsUi = null!;
    int _lootItemsTaken;
    int _itemsSold, _itemErrors;
    long _goldLooted;
    int _upgradeAttempts, _upgradeSuccesses;
    int _jumpsSent, _jumpConfirms, _jumpUnconfirmed, _jumpBlocked;
    int _jumpRemote, _jumpServerOnly, _landings;
    KurultayWindow _kurultay = null!;
    WorldMapWindow _mapWin = null!;
    Avatar? _hoverAvatar;
    double _hoverPoll;
    PostWindow _postWindow = null!;
    FireWindow _fireWindow = null!;
    // ---- Mounts -------------------------------------------------------------
    bool _mountChanneling;
    int _mountChannels, _mountUps, _dismounts, _mountErrors;
    bool _jumpAwaiting;
    /// <summary>
    /// A value of -1 means no jump is pending.
    /// </summary>
    double _jumpAt = -1;
    PathWindow _pathWindow = null!;
    int _smokePathStep;
    int _pathErrors;
    double _smokePathStepAt;
    string _lastPathError = "";
    string _smokePathFit = "";
    QuestUi _questUi = null!;
    DayNight _dayNight = null!;
    int _questsAccepted, _questsCompleted, _questErrors;
    long _questXp;
    bool _questLogLoaded;
    int _objectChannels;
    int _feedbackResults;
    int _smokeArmorStep;
    string _smokeArmorLog = "";
    bool _smokeArmorGold;
    /// <summary>
    /// A value of -1 means no check is scheduled. The other _smoke…At fields that start at -1 use
    /// the same rule.
    /// </summary>
    double _smokeArmorSeeAt = -1;
    bool _smokeArmorMoved;
    string _smokeArmorOther = "";
    int _sbStep;
    int _sbBagSlot;
    int _sbItemsBefore;
    int _sbLogBefore;
    int _sbLfgLists;
    int _sbSub;
    double _sbStepAt;
    double _sbHold;
    bool _sbSent;
    string _sbError = "";
    string _sbTemplate = "";
    string _sbLfgError = "";
    long _sbGoldBefore, _sbBoyGoldBefore;
    int _smokeCraftStep;
    long _smokeNode;
    double _smokeCraftWait;
    double _smokeGatherAskAt = -1;
    double _smokeCraftAskAt = -1;
    double _smokeNodeSince = -1;
    int _smokeMerhemBefore;
    int _smokeHerbsBefore;
    int _smokeHerbHint;
    bool _smokeGatherShot;
    bool _smokeNodeShot;
    bool _smoke;
    /// <summary>
    /// The smoke test runs the phases in this order, starting at Quest.
    /// </summary>
    enum SmokePhase { Quest, Social, Combat }
    SmokePhase _smokePhase = SmokePhase.Quest;
    int _smokeSocialStep;
    double _smokeSocialNext;
    double _smokeInviteAt = -1;
    double _smokeTime;
    double _smokeFightStart;
    double _smokeNextSkill;
    double _smokePhaseStart;
    double _smokeWaitUntil;
    Vector3 _smokeStart;
    float _smokeWalked;
    Vector3 _smokeLastPos;
    long _smokeLootId;
    bool _smokeLootOpened, _smokeTakeSent;
    bool _smokeUsedItem;
    bool _smokeInteracted;
    bool _smokeIconShot, _smokeTooltipShot;
    int _smokeShopStep;
    int _smokeStatsBefore;
    int _statsCount;
    int _smokeSelfCasts, _smokeCombatCasts;
    string _smokeEquipped = "";
    int _smokeUiStep;
    int _smokeBagBefore;
    int _smokeDestanStep;
    double _smokeDestanStepAt;
    bool _smokeDestanSent;
    bool _smokeDestanUnlocked;
    bool _smokeDestanEnded;
    bool _smokeDestanEndSent;
    /// <summary>
    /// Starts at the maximum ratio. It only makes sense as a running minimum, where smaller samples
    /// replace it.
    /// </summary>
    float _tutorialMinRatio = 1f;
    int _smokeJumpStep;
    int _smokeJumpCorrections;
    double _smokeJumpStepAt;
    double _smokeJumpAirFrom;
    float _smokeJumpPeak;
    float _smokeJumpMountedPeak, _smokeJumpRunAir;
    Vector3 _smokeJumpTakeoff;
    bool _smokeJumpSent, _smokeJumpShot, _smokeJumpMountedDone;
    string _smokeJumpHorseClip = "";
    Vector3 _smokeJumpRunDir;
    float _smokeJumpRemotePeak;
    int _smokeMailStep;
    double _smokeMailStepAt;
    bool _smokeMailSent;
    string _smokeMailError = "";
    string _smokeFireStop = "";
    long _smokeGoldBefore;
    int _smokeMailSub;
    int _smokeCandIdx;
    double _smokeMailHold;
    /// <summary>
    /// A value of -1 means no action bar slot has been chosen yet.
    /// </summary>
    int _smokeMountBarSlot = -1;
    int _smokePreviewGear;
    int _smokeMountStep;
    int _smokeMountTries;
    double _smokeMountWait;
    double _smokeMountStepAt;
    double _smokeRideStart;
    Vector3 _smokeRideFrom;
    float _smokeRideWalked;
    float _smokeRideSpeed;
    float _smokeRideMultiplier;
    string _smokeRideClip = "";
    string _smokeRideHoof = "";

    bool _smokeMountShot, _smokeSlotShot, _smokeMountInit, _smokeMountSent;
    bool _smokeLootFarDone, _smokeLootFarBusy;
    int _smokeQuestStep;
    int _smokeGotoIndex;
    string _smokeQuestId = "";
    double _smokeQuestAskAt;
    double _smokeQuestWait;
    int _smokeFreeBefore;
    int _smokeQuestStatsBefore;
    bool _smokeStatAllocated;
    bool _smokeQuestTrackerShot;
    bool _smokeGotoDone;
    bool _smokeFeedbackSent;
    double _smokeFeedbackAt;
    string _smokeFeedbackFocus = "";
    string _smokeLogHud = "";
    bool _smokeFeedbackSubmitted;
    bool _smokeGotoLevelSent;
    int _smokeTradeStep;
    double _smokeTradeNext;
    double _smokeTradeLockHold;
    double _smokeTradeDoneAt;
    bool _smokeTradeBumped;
    bool _smokeTradeShot;
    bool _smokeTradeItemSent;
    long _smokeTradeGold0;
    int _smokeUpStep;
    int _smokeUpAttempts;
    double _smokeUpAskAt;
    double _smokeUpWait;
    bool _smokeUpGmSent;
    bool _smokeUpCape;
    string _smokeUpLog = "";
    int _visStep;
    double _visNext;
    bool _visCombatShot;
    float _visWorstOverlap;
    int _visMaxFloating;
    bool _visGhostSeen;
    SocialUi _social = null!;
    ChatChannel _chatChannel;
    string _chatTarget = "";
    string _lastWhisperer = "";
    int _chatSent, _chatReceived, _chatOwnSayEchoes, _chatErrors;
    TradeUi _trade = null!;
    int _tradeStates, _tradeErrors, _tradesDone, _tradesClosed, _tradeResets;
    string _tradeLastError = "";
    string _tradeLastClose = "";
    GameMenu _menus = null!;
    Tutorial _tutorial = null!;
    double _mapTimer;
    float _trackerTop;
    Vector3 _tutorialStartPos;
    float _tutorialCamYaw, _tutorialCamDist;
    WarHud _warHud = null!;
    bool _scoreHeld;
    double _scoreRequestIn;
    PanelContainer _instancePanel = null!;
    VBoxContainer _encounterList = null!;
    Label _instanceTitle = null!;
    Label _instanceFooter = null!;
    double _instanceInfoAt = -1;
    Avatar? _nearPortal;
    int _instanceErrors;
    int _kicks;
    double _zoneUiTimer;
}
