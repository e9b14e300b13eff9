/*
 * Handles achievement and world-event messages, picks the music and ambient mood, plays positional
 * skill, combat and monster sounds, draws ground warnings for area casts, and tracks boss fight
 * state. Network messages arrive at OnAchievementMessage, AudioCastStart, AudioSkillUsed,
 * CombatSound, AudioAura, AudioTargetUpdate, AudioDeath, OnTelegraphCast and OnBossEvent, while
 * ProcessAudio and ProcessTelegraphs run each frame against Clock. Several pieces of state are
 * shared between them. MarkCombat stamps _combatAt, which UpdateMood reads to keep the combat
 * layer on. AudioSkillUsed stamps _skillUsedAt, which CombatSound reads to tell direct hits from
 * ticks. _telegraphs is filled by OnTelegraphCast, closed by EndTelegraph and pruned by
 * ProcessTelegraphs. InitAudio calls UpdateMood right away, so _dayNight and _warHud must already
 * be set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client
{
    public partial class World : Node3D, INetHandler
    {
        private AchievementWindow _achWindow;
        private WorldEventBanner _eventBanner;

        /// <summary>
        /// Seconds after a SkillUsed during which a CombatEvent with the same source and skill
        /// counts as a direct hit rather than a tick. For example, a use at 10.0 makes an event at
        /// 11.0 direct, but an event at 11.3 is a tick.
        /// </summary>
        private const double HitWindow = 1.2;
        /// <summary>
        /// Seconds the combat layer stays on after the last MarkCombat, measured as Clock minus
        /// _combatAt.
        /// </summary>
        private const double CombatLinger = 7d;

        // Ses: müzik + ortam + SFX; Audio.I nil ise her şey no-op.
        private double _moodTimer;
        /// <summary>
        /// These count only clips that PlayAt reported as played, and AudioStatus reports them.
        /// </summary>
        private int _skillSounds, _monsterSounds;
        /// <summary>
        /// Static, so the sound map check runs once per process even when World is rebuilt, and
        /// only when an AutoTest is present.
        /// </summary>
        private static bool _soundMapChecked;

        /// <summary>
        /// Distance on the XZ plane from YalmavuzArena within which map 4 switches to the Yalmavuz
        /// music.
        /// </summary>
        private const float YalmavuzMusicRadius = 42f;

        /// <summary>
        /// Incremented once for each ground warning that OnTelegraphCast creates.
        /// </summary>
        private int _telegraphsShown;

        /// <summary>
        /// A value of 0 means no boss is being tracked. Entity ids are compared against it, so 0 must
        /// never be a real id.
        /// </summary>
        private long _bossId;
        /// <summary>
        /// Within an engagement this only grows, through Math.Max in OnBossEvent, and it drops back
        /// to 0 only on Engaged or Reset.
        /// </summary>
        private int _bossPhase;
        private bool _bossEnraged;
        private int _bossEvents;
        private BoyWindow _boyWin;

        public const float TabRange = 45f;
        private (long, int, int, bool, int, long, int, bool, int) _targetKey;

        private SkillBook _skillBook;
        /// <summary>
        /// Mana starts at 0/0, so a ratio on it needs a zero check.
        /// </summary>
        private int _mp;
        private int _maxMp;
        private int _level = 1;
        private long _xp;
        private long _xpToNext;
        /// <summary>
        /// A value of 0 means no target.
        /// </summary>
        private long _targetId;
        private bool _autoAttack;
        private bool _dead;
        private double _gcdUntil;
        private string _castSkill;
        private double _auraRefresh;
        private SkillInfo _groundSkill;
        private MeshInstance3D _groundCircle;
        private ShaderMaterial _groundMat;
        private Vector3 _groundPoint;
        private Vector2 _rightDownAt;
        private bool _rightDown;
        private int _combatEvents;
        private int _kills;
        private int _deaths;
        private int _skillErrors;
        private int _hitsDealt;
        private int _skillsUsed;
        private int _skillsLearned;
        private int _blinks;
        private long _xpGained;
        private ulong _lastCombatMs;
        private Func<long, IReadOnlyList<AuraView>> _partyAuraFn;

        private CraftUi _craftUi;
        /// <summary>
        /// A value of 0 means no node is being gathered.
        /// </summary>
        private long _gatherNode;
        private long _pendingGather;
        private int _gatherStarts;
        private int _gatherDone;
        private int _gatherInterrupts;
        private int _gatherErrors;
        private int _gatheredItems;
        private int _crafts;
        private int _craftErrors;
        private int _dailyClaims;
        private int _dailyErrors;
        private CraftResult _lastCraft;

        public const double InterpolationDelay = 0.1;
        public const float ReconcileThreshold = 2f;   // m
        public const float PlayerRadius = 0.4f;       // matches the server collider

        /// <summary>
        /// The null! initialisers only silence nullable warnings, so these fields must be assigned
        /// before any method here touches them.
        /// </summary>
        private EnterWorld _enter = null!;
        private Avatar _player = null!;
        private OrbitCamera _camera = null!;
        private Hud _hud = null!;

        // Authoritative-ish state, interpolated/reconciled.
        private Vector3 _pos;
        private float _yaw;
        /// <summary>
        /// This and _lastSentState start on the same state. A movement send keyed on a state change
        /// will then not fire on the first frame.
        /// </summary>
        private MoveState _state;
        private Vector3 _pendingCorrection;

        // Send timing.
        private uint _seq;
        private double _sendTimer, _sinceLastSend;
        private Vector3 _lastSentPos;
        private float _lastSentYaw;
        private MoveState _lastSentState;

        private int _corrections, _snapshots;
        private double _clockOffset;
        private double _stepTimer;

        private Node3D _beaconRoot;
        private CpuParticles3D _channelFx;
        private bool _fireChanneling;
        private int _generalUses;

        private ItemsUi _itemsUi;
        private int _lootItemsTaken;
        private int _itemsSold;
        private int _itemErrors;
        private long _goldLooted;
        private int _upgradeAttempts;
        private int _upgradeSuccesses;

        public const float JumpCameraFollow = 0.3f;
        private bool _jumpAwaiting;
        private int _jumpsSent;
        private int _jumpConfirms;
        private int _jumpUnconfirmed;
        private int _jumpBlocked;
        private int _jumpRemote;
        private int _jumpServerOnly;
        private int _landings;

        private KurultayWindow _kurultay;
        private WorldMapWindow _mapWin;
        private Avatar _hoverAvatar;
        private double _hoverPoll;
        private PostWindow _postWindow;
        private FireWindow _fireWindow;

        private bool _mountChanneling;
        private int _mountChannels;
        private int _mountUps;
        private int _dismounts;
        private int _mountErrors;

        public const double SmokePathsSeconds = 60d;
        private PathWindow _pathWindow;
        private int _smokePathStep;
        private int _pathErrors;

        private QuestUi _questUi;
        private DayNight _dayNight;
        private int _questsAccepted;
        private int _questsCompleted;
        private int _questErrors;
        private long _questXp;
        private bool _questLogLoaded;
        private int _objectChannels;
        private int _feedbackResults;

        private int _smokeArmorStep;
        private bool _smokeArmorGold;
        private double _smokeArmorSeeAt;
        private bool _smokeArmorMoved;

        private int _sbStep;
        private int _sbItemsBefore;
        private int _sbLogBefore;
        private int _sbLfgLists;
        private int _sbSub;
        private double _sbHold;
        private bool _sbSent;
        private long _sbGoldBefore;
        private long _sbBoyGoldBefore;

        public const double SmokeCraftSeconds = 360d;
        public const int SmokeHerbsNeeded = 2;
        private const string SmokeHerb = "sifali_ot";
        private const string SmokeRecipe = "ot_merhemi";
        private const string SmokeStation = "kam_kazani";
        private int _smokeCraftStep;
        private long _smokeNode;
        private double _smokeCraftWait;
        private double _smokeNodeSince;
        private int _smokeMerhemBefore;
        private int _smokeHerbHint;
        private bool _smokeGatherShot;
        private bool _smokeNodeShot;

        public const double SmokeFightSeconds = 90d;
        public const double SmokeFindSeconds = 40d;
        public const double SmokeStepSeconds = 25d;
        public const double SmokeChatSeconds = 10d;
        public const double SmokePartySeconds = 40d;
        public const double SmokeLingerSeconds = 30d;
        private bool _smoke;
        private SmokePhase _smokePhase;
        private int _smokeSocialStep;
        private double _smokeSocialNext;
        private double _smokeTime;
        private double _smokeNextSkill;
        private double _smokePhaseStart;
        private double _smokeWaitUntil;
        private Vector3 _smokeStart;
        private float _smokeWalked;
        private Vector3 _smokeLastPos;
        private long _smokeLootId;
        private bool _smokeLootOpened;
        private bool _smokeTakeSent;
        private bool _smokeUsedItem;
        private bool _smokeInteracted;
        private bool _smokeIconShot;
        private bool _smokeTooltipShot;
        private int _smokeShopStep;
        private int _smokeStatsBefore;
        private int _statsCount;
        private int _smokeSelfCasts;
        private int _smokeCombatCasts;
        private int _smokeUiStep;
        private Vector3? _smokeBankWalk;
        private int _smokeBagBefore;
        private const float CampFenceRadius = 20.5f;

        public const double SmokeDestanSeconds = 60d;
        private const string SmokeEvent = "kara_kis_akini";
        private int _smokeDestanStep;
        private bool _smokeDestanSent;
        private bool _smokeDestanUnlocked;
        private bool _smokeDestanEnded;
        private bool _smokeDestanEndSent;

        public const double SmokeJumpSeconds = 90d;
        private int _smokeJumpStep;
        private double _smokeJumpStepAt;
        private double _smokeJumpAirFrom;
        private float _smokeJumpPeak;
        private float _smokeJumpMountedPeak;
        private float _smokeJumpRunAir;
        private Vector3 _smokeJumpTakeoff;
        private bool _smokeJumpSent;
        private bool _smokeJumpShot;
        private bool _smokeJumpMountedDone;
        private Vector3 _smokeJumpRunDir;
        private float _smokeJumpRemotePeak;

        public const double SmokeMailSeconds = 150d;
        private int _smokeMailStep;
        private bool _smokeMailSent;
        private long _smokeGoldBefore;
        private Vector3? _smokeCamFocus;
        private int _smokeMailSub;
        private int _smokeCandIdx;
        private double _smokeMailHold;

        public const double SmokeMountSeconds = 150d;
        private const string SmokeMountId = "boz_at";
        private int _smokeMountStep;
        private int _smokeMountTries;
        private double _smokeMountWait;
        private double _smokeMountStepAt;
        private double _smokeRideStart;
        private Vector3 _smokeRideFrom;
        private float _smokeRideWalked;
        private float _smokeRideSpeed;
        private float _smokeRideMultiplier;
        private bool _smokeMountShot;
        private bool _smokeSlotShot;
        private bool _smokeMountInit;
        private bool _smokeMountSent;
        private bool _smokeLootFarDone;
        private bool _smokeLootFarBusy;

        public const double SmokeQuestSeconds = 540d;
        private int _smokeQuestStep;
        private int _smokeGotoIndex;
        private string _smokeQuestId;
        private double _smokeQuestWait;
        private int _smokeFreeBefore;
        private int _smokeQuestStatsBefore;
        private bool _smokeStatAllocated;
        private bool _smokeQuestTrackerShot;
        private bool _smokeGotoDone;
        private bool _smokeFeedbackSent;
        private double _smokeFeedbackAt;
        private bool _smokeFeedbackSubmitted;
        private bool _smokeGotoLevelSent;

        public const double SmokeTradeSeconds = 150d;
        private const long SmokeTradeGiveGold = 4L;
        private const long SmokeTradeTakeGold1 = 2L;
        private const long SmokeTradeTakeGold2 = 3L;
        private int _smokeTradeStep;
        private double _smokeTradeNext;
        private double _smokeTradeLockHold;
        private double _smokeTradeDoneAt;
        private bool _smokeTradeBumped;
        private bool _smokeTradeShot;
        private bool _smokeTradeItemSent;
        private long _smokeTradeGold0;
        private TradeState _smokeTradeLast;

        public const double SmokeUpgradeSeconds = 240d;
        private int _smokeUpStep;
        private int _smokeUpAttempts;
        private double _smokeUpWait;
        private bool _smokeUpGmSent;
        private bool _smokeUpCape;

        private int _visStep;
        private double _visNext;
        private bool _visCombatShot;
        private float _visWorstOverlap;
        private int _visMaxFloating;
        private bool _visGhostSeen;

        private SocialUi _social;
        private string _chatTarget;
        private string _lastWhisperer;
        private int _chatSent;
        private int _chatReceived;
        private int _chatOwnSayEchoes;
        private int _chatErrors;

        private TradeUi _trade;
        private int _tradeStates;
        private int _tradeErrors;
        private int _tradesDone;
        private int _tradesClosed;
        private int _tradeResets;

        private GameMenu _menus;
        private Tutorial _tutorial;
        private double _mapTimer;
        private Vector3 _tutorialStartPos;
        private float _tutorialCamYaw;
        private float _tutorialCamDist;

        private WarHud _warHud;
        private bool _scoreHeld;
        private double _scoreRequestIn;

        private PanelContainer _instancePanel;
        private VBoxContainer _encounterList;
        private Label _instanceTitle;
        private Label _instanceFooter;
        private InstanceInfo _instance;
        private double _instanceInfoAt;
        private Avatar _nearPortal;
        private int _instanceErrors;
        private int _kicks;
        private double _zoneUiTimer;

        private void InitAchievements()
        {
            // The windows are added as children of World, so Godot frees them together with the
            // world node.
            _achWindow = new AchievementWindow { Name = "DestanDefteri" };
            AddChild(_achWindow);
            _eventBanner = new WorldEventBanner { Name = "DunyaOlayiAfisi" };
            AddChild(_eventBanner);
        }

        private bool HandleAchievementKey(Key key)
        {
            // Returns false for any key not bound to Achievements, so the caller can offer the key
            // to other handlers; true means the key was used.
            if (!Keybinds.Is(GameAction.Achievements, key)) return false;
            _achWindow.Toggle();
            return true;
        }

        private void ProcessAchievements()
        {
        }

        /// <summary>Destan Defteri ve dünya olaylarının ağ mesajları.</summary>
        private bool OnAchievementMessage(IMessage message)
        {
            // Runs before the switch, so it sees every message passed in, including the ones this
            // method does not handle.
            SmokeDestanObserve(message);
            switch (message)
            {
                // The received list replaces what the window shows.
                case AchievementList list:
                    _achWindow.SetList(list);
                    return true;
                case AchievementUnlocked u:
                {
                    // An open book asks for the list again, so the new entry and its title show at once.
                    if (_achWindow.WindowVisible) Net.I.Send(new AchievementListRequest(), LiteNetLib.DeliveryMethod.ReliableOrdered);
                    // The pattern match makes both a null and an empty title give no suffix.
                    var title = u.Title is { Length: > 0 } t ? $" · unvan «{t}»" : "";
                    _hud.Flash($"Başarım: {u.Name}{title}", 4);
                    // Names and the title are passed through ChatUi.Escape before going into the
                    // BBCode string, so brackets in them cannot become tags. Points are always
                    // shown, and Şan only when positive. For example, Points 10 with San 0 gives
                    // "(+10 puan)".
                    Chat.Add(ChatChannel.System, $"[color=#{AchievementColor.ToHtml(false)}][b]Destan:[/b] {ChatUi.Escape(u.Name)} (+{u.Points} puan" +
                        (u.San > 0 ? $", +{u.San} Şan" : "") + $"){ChatUi.Escape(title)}[/color]");
                    SmokeLog($"Başarım açıldı: {u.Id} ({u.Name}, +{u.Points} puan)");
                    return true;
                }
                case AchievementError err:
                    // UnknownTitle gets its own fixed text; every other code goes through
                    // Texts.ErrorCode, and the error is shown for 2.5 seconds.
                    _hud.Error(err.Code == AchievementErrorCodes.UnknownTitle ? "Bu unvan sende yok." : Texts.ErrorCode(err.Code), 2.5);
                    return true;
                case WorldEventState st:
                    _eventBanner.SetState(st);
                    return true;
                case WorldEventNotice n:
                    // A notice with empty text shows nothing, but it is still logged below.
                    if (n.Text.Length > 0)
                    {
                        _hud.Flash(n.Text, 4);
                        Chat.Add(ChatChannel.System, $"[color=#{EventColor.ToHtml(false)}]{ChatUi.Escape(n.Text)}[/color]");
                    }
                    SmokeLog($"Dünya olayı: {n.EventId} {n.Kind}");
                    return true;
                case WorldEventReward r:
                {
                    // Contribution always comes first, then Şan and gold only when positive, then
                    // one entry per item from RewardText. For example, Contribution 5, San 0, Gold
                    // 12 and one item give "katkın 5, +12 akçe, <item text>". The joined string is
                    // escaped as a whole.
                    var parts = new List<string> { $"katkın {r.Contribution}" };
                    if (r.San > 0) parts.Add($"+{r.San} Şan");
                    if (r.Gold > 0) parts.Add($"+{r.Gold} akçe");
                    parts.AddRange(r.Items.Select(RewardText));
                    Chat.Add(ChatChannel.System, $"[color=#{EventColor.ToHtml(false)}][b]{ChatUi.Escape(r.Name)} ödülü:[/b] {ChatUi.Escape(string.Join(", ", parts))}[/color]");
                    SmokeLog($"Olay ödülü: {r.EventId} katkı {r.Contribution}, {r.San} Şan, {r.Gold} akçe, {r.Items.Length} eşya");
                    return true;
                }
            }
            // False tells the caller the message was not one of the types handled here.
            return false;
        }

        private void InitAudio()
        {
            // Zeroing the timer makes the first ProcessAudio call re-evaluate the mood
            // immediately.
            _moodTimer = 0;
            if (WorldBuilder.Layout.Theme == "zindan")
                AddChild(new TorchCrackle { Name = "MesaleCitirtisi" });
            // Only direct children are searched, and only the first Ortam gets an OrtamSes; with
            // none, no ambient source is added.
            var ortam = GetChildren(false).OfType<Ortam>().FirstOrDefault();
            if (ortam != null) AddChild(new OrtamSes { Ortam = ortam });
            // The opening mood fades in over 2.5 seconds, faster than the 4 seconds used by the
            // periodic refresh.
            UpdateMood(2.5f);
            // With no AutoTest the null-conditional call skips evaluating its argument, so
            // Footstep.Survey runs only under AutoTest.
            Net.I.AutoTest?.Log($"Ayak yüzeyi (bölge {Net.I.MapId}, {WorldBuilder.Layout.Theme}): {Footstep.Survey()}");

            // Haritadaki her ses dosyası gerçekten var mı.
            var at = Net.I.AutoTest;
            if (at != null && !_soundMapChecked)
            {
                // The flag is set before validating, so the check is not repeated even if it
                // produces a long list.
                _soundMapChecked = true;
                var missing = SoundMap.Validate();
                at.Log($"Ses: {SoundMap.SkillCount} yetenek eşlemesi, eksik dosya: {(missing.Count == 0 ? "yok" : string.Join(", ", missing))}");
            }
        }

        private void ProcessAudio(double delta)
        {
            // Throttles mood checks to one every 0.5 seconds. The timer is reset to 0.5 rather
            // than incremented, so any overshoot of delta is dropped.
            _moodTimer -= delta;
            if (_moodTimer > 0) return;
            _moodTimer = 0.5;
            UpdateMood(4f);
        }

        private void UpdateMood(float fade)
        {
            var a = Audio.I;
            if (a == null) return;
            MusicMood mood;
            AmbientMood amb;
            bool indoor = false;
            // Night is read once, so the music and the ambient choice below always agree on day or
            // night.
            bool night = _dayNight.Night;

            // The first matching branch wins. An instance or map 3 comes first, then map 2, then
            // map 4, then the cave circle on any other map, and the day or night steppe last. Only
            // the dungeon branches set indoor.
            if (Net.I.InInstance || Net.I.MapId == 3) { mood = MusicMood.Dungeon; amb = AmbientMood.Cave; indoor = true; }
            else if (Net.I.MapId == 2) { mood = MusicMood.Erlik; amb = AmbientMood.Erlik; }
            else if (Net.I.MapId == 4)
            {
                // Arenaya girince patron müziği, çıkınca bozkırın ezgisi geri döner.
                mood = new Vector2(_pos.X, _pos.Z).DistanceTo(YalmavuzArena) < YalmavuzMusicRadius
                    ? MusicMood.Yalmavuz : (night ? MusicMood.YaylaNight : MusicMood.Yayla);
                // On map 4 the ambient follows only night and ignores the arena radius.
                amb = night ? AmbientMood.YaylaNight : AmbientMood.Yayla;
            }
            else if (new Vector2(_pos.X, _pos.Z).DistanceTo(WorldBuilder.CaveCenter) < WorldBuilder.CaveWallRadius)
            {
                // The cave is a circle on the XZ plane: any point closer to CaveCenter than
                // CaveWallRadius counts as inside.
                mood = MusicMood.Dungeon; amb = AmbientMood.Cave; indoor = true;
            }
            else
            {
                mood = night ? MusicMood.Night : MusicMood.Day;
                amb = night ? AmbientMood.SteppeNight : AmbientMood.SteppeDay;
            }

            // War music overrides the mood only on map 1, outdoors, while the war HUD is active;
            // the ambient stays unchanged.
            if (_warHud.Active && Net.I.MapId == 1 && !indoor) mood = MusicMood.War;

            a.SetMusic(mood, fade);
            a.SetAmbient(amb, fade);
            a.SetIndoor(indoor);
            // The combat layer is on while alive and within CombatLinger of the last combat. For
            // example, with _combatAt 100 it is on at Clock 106.5 and off at 107.
            a.SetCombat(!_dead && (Clock - _combatAt) < CombatLinger);
        }

        private void MarkCombat()
        {
            // SetCombat(true) is sent only on the transition into combat, and later hits just push
            // _combatAt forward. Switching the layer off is left to UpdateMood.
            bool already = Clock - _combatAt < CombatLinger;
            _combatAt = Clock;
            if (!already) Audio.I?.SetCombat(true);
        }

        /// <summary>
        /// Sounds sit at 60% of the avatar's height, capped at 2.5 m. A height of 2 gives 1.2 m,
        /// and a height of 5 gives 2.5 m.
        /// </summary>
        private Vector3 SoundPos(Avatar a) =>
            a.GlobalPosition + Vector3.Up * Mathf.Min(a.Height * 0.6f, 2.5f);

        /// <summary>
        /// Sounds from the local player's own entity play 3 dB louder than anyone else's.
        /// </summary>
        private float OwnerDb(long casterId) => casterId == _enter.EntityId ? 0f : -3f;

        private void AudioCastStart(CastStart cs)
        {
            var caster = Find(cs.CasterId);
            if (caster == null) return;
            var sound = SoundMap.Skill(cs.SkillId);
            var clip = sound?.Cast;
            if (string.IsNullOrEmpty(clip)) return;
            // Volume is -4 plus the skill's Vol plus the owner offset; for example, Vol 2 from
            // another caster gives -5 dB. With no Audio the ?? false skips the count.
            if (Audio.I?.PlayAt(SoundPos(caster), clip, -4f + sound.Vol + OwnerDb(cs.CasterId), PitchOf(caster), 0.05f) ?? false)
                _skillSounds++;
        }

        private void AudioSkillUsed(SkillUsed su)
        {
            // The timestamp is written before any early return, so CombatSound can classify direct
            // hits even for skills with no sound entry.
            _skillUsedAt[(su.CasterId, su.SkillId)] = Clock;
            // Combat is marked only when the local player is the caster or the target, and
            // MarkCombatIfHostile still requires the other side to be hostile.
            if (su.CasterId == _enter.EntityId || su.TargetId == _enter.EntityId)
                MarkCombatIfHostile(su);

            var sound = SoundMap.Skill(su.SkillId);
            var audio = Audio.I;
            if (sound == null || audio == null) return;

            var caster = Find(su.CasterId);
            float db = -3f + sound.Vol + OwnerDb(su.CasterId);
            if (caster != null)
            {
                var use = sound.Use;
                if (!string.IsNullOrEmpty(use) && audio.PlayAt(SoundPos(caster), use, db, PitchOf(caster), 0.05f))
                    _skillSounds++;
            }

            var impact = sound.Impact;
            if (string.IsNullOrEmpty(impact)) return;

            // The impact point is chosen in this order: the target, then a ground point if it is
            // not at X 0, Z 0, then the caster, else nothing. A ground point exactly at the XZ
            // origin counts as absent.
            var target = su.TargetId != 0 ? Find(su.TargetId) : null;
            Vector3? at;
            if (target != null) at = SoundPos(target);
            else if (su.GroundPos.X != 0f || su.GroundPos.Z != 0f) at = Ground(su.GroundPos) + Vector3.Up * 0.5f;
            else at = caster != null ? SoundPos(caster) : (Vector3?)null;

            // Impacts play at pitch 1, not at the caster's monster pitch.
            if (at.HasValue && audio.PlayAt(at.Value, impact, db, 1f, 0.05f))
                _skillSounds++;
        }

        private void MarkCombatIfHostile(SkillUsed su)
        {
            // When the local player cast the skill, the other side is the target; otherwise it is
            // the caster.
            var other = Find(su.CasterId == _enter.EntityId ? su.TargetId : su.CasterId);
            if (other != null && IsHostile(other)) MarkCombat();
        }

        private void CombatSound(CombatEvent ce, Avatar target)
        {
            long me = _enter.EntityId;
            // Heals, self-inflicted events and events that do not involve the local player never
            // mark combat.
            if (ce.Kind != CombatEventKind.Heal && ce.SourceId != ce.TargetId && (ce.SourceId == me || ce.TargetId == me))
                MarkCombat();

            var audio = Audio.I;
            if (audio == null) return;

            var source = Find(ce.SourceId);
            var at = SoundPos(target);
            // Unlike OwnerDb, this also counts events where the local player is the target as the
            // player's own.
            float own = ce.SourceId == me || ce.TargetId == me ? 0f : -3f;

            // A miss or dodge plays only a quiet cloth clip and skips every other sound.
            if (ce.Kind == CombatEventKind.Miss || ce.Kind == CombatEventKind.Dodge)
            {
                audio.PlayAt(at, "cloth1", -10f + own, 1f, 0.05f);
                return;
            }

            // For auto attacks, player sources look up their class name in lowercase and all other
            // sources use "npc".
            if (ce.SkillId == "attack")
            {
                var auto = SoundMap.AutoAttack(source != null && source.Kind == EntityKind.Player
                    ? source.Class.ToString().ToLowerInvariant() : "npc");
                if (source != null)
                {
                    var use = auto?.Use;
                    if (!string.IsNullOrEmpty(use))
                        audio.PlayAt(SoundPos(source), use, -8f + auto.Vol + own, 1f, 0.05f);
                }
                // A crit plays the heavy punch instead of the hit clip; other kinds, such as
                // heals, get no impact here.
                if (ce.Kind == CombatEventKind.Crit)
                    audio.PlayAt(at, "impactPunch_heavy_000", -4f + own, 1f, 0.05f);
                else if (ce.Kind == CombatEventKind.Hit)
                {
                    var hit = auto?.Hit;
                    audio.PlayAt(at, !string.IsNullOrEmpty(hit) ? hit : Sfx.Pick(Sfx.Hits), -7f + own, 1f, 0.05f);
                }
                // A monster attacker grunts with a 30% chance, at most once every 4 seconds per
                // entity.
                if (source != null && source.Kind == EntityKind.Monster)
                    MonsterVocal(source, v => v.Attack, 0.3, 4d, -6f);
                return;
            }

            var sound = SoundMap.Skill(ce.SkillId);
            // An event is direct when the same source used the same skill within HitWindow;
            // otherwise it is treated as a periodic tick.
            bool direct = _skillUsedAt.TryGetValue((ce.SourceId, ce.SkillId), out var usedAt) && Clock - usedAt < HitWindow;
            float vol = sound?.Vol ?? 0f;
            string clip;
            float db;
            if (direct)
            {
                // A direct hit falls back to "heal" or a random hit clip. A tick falls back to a
                // random hit, but a heal tick with no Tick clip stays silent because the clip is
                // null.
                clip = sound?.Hit ?? (ce.Kind == CombatEventKind.Heal ? "heal" : Sfx.Pick(Sfx.Hits));
                db = ce.Kind == CombatEventKind.Heal ? -8f : -6f;
            }
            else
            {
                clip = sound?.Tick ?? (ce.Kind == CombatEventKind.Heal ? null : Sfx.Pick(Sfx.Hits));
                // Ticks play at -14 dB, so periodic effects stay well under direct hits.
                db = -14f;
            }
            if (!string.IsNullOrEmpty(clip) && audio.PlayAt(at, clip, db + vol + own, 1f, 0.05f))
                _skillSounds++;
            // The heavy punch is layered on top of the skill clip for crits and is not counted in
            // _skillSounds.
            if (ce.Kind == CombatEventKind.Crit)
                audio.PlayAt(at, "impactPunch_heavy_000", -5f + own, 1f, 0.05f);
        }

        private void AudioAura(AuraApplied aa)
        {
            var target = Find(aa.TargetId);
            var audio = Audio.I;
            if (target == null || audio == null) return;
            var sound = SoundMap.Skill(aa.SkillId);
            // The skill's own Aura clip wins; otherwise a default for the aura type is used, if
            // any.
            var clip = sound?.Aura ?? SoundMap.AuraDefault(aa.AuraType);
            if (!string.IsNullOrEmpty(clip)
                && audio.PlayAt(SoundPos(target), clip, -8f + (sound?.Vol ?? 0f) + OwnerDb(aa.TargetId), 1f, 0.05f))
                _skillSounds++;
        }

        private static float PitchOf(Avatar a)
        {
            // Only monsters change pitch: the entry's Pitch times 1.1, clamped to 0.85–1.15. For
            // example, 1.2 becomes 1.32 and is clamped to 1.15, and 0.7 becomes 0.77 and is raised
            // to 0.85.
            if (a.Kind != EntityKind.Monster) return 1f;
            var sound = SoundMap.Monster(a.TemplateId);
            return sound == null ? 1f : Mathf.Clamp(sound.Pitch * 1.1f, 0.85f, 1.15f);
        }

        private void MonsterVocal(Avatar a, Func<MonsterSound, string> pick, double chance, double cooldown, float db, bool death = false)
        {
            var sound = SoundMap.Monster(a.TemplateId);
            if (sound == null) return;
            var clip = pick(sound);
            if (string.IsNullOrEmpty(clip)) return;
            var audio = Audio.I;
            if (audio == null) return;

            // Death calls skip both the cooldown and the chance roll, but they still write the
            // timestamp below.
            if (!death)
            {
                // One cooldown per entity covers every vocal kind, so a recent aggro call also
                // blocks an attack grunt.
                if (_vocalAt.TryGetValue(a.EntityId, out var last) && Clock - last < cooldown) return;
                // Chance is the probability of playing: with 0.3, about 30% of rolls pass.
                if (Random.Shared.NextDouble() > chance) return;
            }
            _vocalAt[a.EntityId] = Clock;
            // Bosses are pushed 3 dB louder than other monsters.
            float boss = a.IsBoss ? 3f : 0f;
            if (audio.PlayAt(SoundPos(a), clip, db + boss, death ? sound.DeathPitch : sound.Pitch, 0.06f))
                _monsterSounds++;
        }

        private void AudioTargetUpdate(TargetUpdate tu)
        {
            var a = Find(tu.EntityId);
            // Only monsters that gain a non-zero target are considered.
            if (a == null || a.Kind != EntityKind.Monster || tu.TargetId == 0) return;
            if (tu.TargetId == _enter.EntityId) MarkCombat();
            // The aggro call plays only when the entity had no known earlier target or that target
            // was 0, so switching targets stays quiet. This relies on _targetOf still holding the
            // previous value when this runs.
            if (_targetOf.TryGetValue(tu.EntityId, out var previous) && previous != 0) return;
            MonsterVocal(a, v => v.Aggro, 0.8, 12d, -9f);
        }

        private void AudioDeath(Death d, Avatar a)
        {
            if (d.EntityId == _enter.EntityId)
            {
                Audio.I?.Play("death", -7f, "SFX", 1f, 0f);
                Audio.I?.Duck(0.3f);
                Audio.I?.SetCombat(false);
                // Pushing _combatAt far into the past keeps UpdateMood from turning the combat
                // layer back on after death.
                _combatAt = -100d;
                return;
            }
            if (a != null && a.Kind == EntityKind.Monster)
                MonsterVocal(a, v => v.Death, 1d, 0d, -5f, true);
        }

        private void AudioRespawn(long entityId)
        {
            if (entityId != _enter.EntityId) return;
            Audio.I?.Play("respawn", -6f, "SFX", 1f, 0f);
            Audio.I?.Duck(1f);
        }

        private string AudioStatus()
        {
            var a = Audio.I;
            // Without Audio only "Ses: yok" is reported; otherwise mood, ambient, engine counters
            // and the local counts are combined into one line.
            if (a == null) return "Ses: yok";
            return $"Ses: {a.Mood}/{a.Ambient}{(a.CombatLayer ? "+savaş" : "")}, çalınan {a.Played}, kesilen {a.Stolen}, uzak {a.Culled}, yetenek {_skillSounds}, canavar {_monsterSounds}";
        }

        private void OnTelegraphCast(CastStart cs)
        {
            // Casts without a positive radius get no ground warning.
            if (cs.Radius <= 0f) return;
            var caster = Find(cs.CasterId);
            // A ground point at X 0, Z 0 counts as unset, so the warning falls back to the target,
            // then the caster. If the position is still zero, nothing is drawn.
            var at = cs.GroundPos.X == 0f && cs.GroundPos.Z == 0f ? Vector3.Zero : Ground(cs.GroundPos);
            if (at == Vector3.Zero)
            {
                var target = cs.TargetId != 0 ? Find(cs.TargetId) : null;
                if (target != null) at = target.Position;
                else at = caster != null ? caster.Position : Vector3.Zero;
            }
            if (at == Vector3.Zero) return;

            // Any open warning from the same caster is closed at once with no fade, so a caster
            // keeps at most one live warning from here.
            EndTelegraph(cs.CasterId, 0d);
            // An unknown caster counts as hostile, and the local player's own casts never do.
            // Hostile warnings are opaque red; the rest are blue at 0.7 alpha.
            bool hostile = caster == null || (caster != _player && IsHostile(caster));
            var mesh = GroundDecal.Telegraph(at, cs.Radius,
                hostile ? new Color(1f, 0.16f, 0.08f, 1f) : new Color(0.35f, 0.7f, 1f, 0.7f), out var mat);
            mesh.Name = $"Uyari_{cs.CasterId}";
            AddChild(mesh);
            // Duration is at least 0.2 seconds, so the progress division in ProcessTelegraphs
            // never divides by zero. A CastTime of 0 becomes 0.2.
            _telegraphs.Add(new Telegraph
            {
                Mesh = mesh,
                Mat = mat,
                Caster = cs.CasterId,
                Skill = cs.SkillId,
                Start = Clock,
                Duration = Math.Max(0.2, (double)cs.CastTime),
                NextDust = Clock,
            });
            _telegraphsShown++;
            SmokeLog($"Alan uyarısı: {SkillName(cs.SkillId)} r={cs.Radius:0.#} m, {cs.CastTime:0.#} sn");
        }

        private void EndTelegraph(long caster, double fade, string skill = null)
        {
            foreach (var t in _telegraphs)
            {
                // Skips other casters and warnings already ending; an open warning is one whose
                // EndAt is below zero.
                if (t.Caster != caster || t.EndAt >= 0d) continue;
                // With a skill given, only that skill's warnings from this caster are closed.
                if (skill != null && t.Skill != skill) continue;
                t.EndAt = Clock;
                t.EndLength = fade;
                // A fading warning snaps to full progress so it shows as complete while it fades.
                if (fade > 0d) t.Mat.SetShaderParameter("progress", 1f);
            }
        }

        private void ProcessTelegraphs()
        {
            double now = Clock;
            // Walks backwards, so RemoveAt does not shift entries that have not been visited yet.
            for (int i = _telegraphs.Count - 1; i >= 0; i--)
            {
                var t = _telegraphs[i];
                if (t.EndAt < 0d)
                {
                    // Progress is the elapsed fraction of the cast. With Start 10, Duration 2 and
                    // now 11, it is 0.5.
                    float progress = (float)Math.Clamp((now - t.Start) / t.Duration, 0d, 1d);
                    t.Mat.SetShaderParameter("progress", progress);
                    // Dust bursts appear only under boss casters, at most every 0.45 seconds, and
                    // never in LowCost mode.
                    if (!GameSettings.LowCost && now >= t.NextDust)
                    {
                        var caster = Find(t.Caster);
                        if (caster != null && caster.IsBoss)
                        {
                            t.NextDust = now + 0.45;
                            Vfx.Cloud(caster.Position, Vfx.Dust, 1.7f, 9);
                        }
                    }
                    // A warning nobody ended closes itself 1.5 seconds after its duration and then
                    // fades by its current EndLength.
                    if (now - t.Start > t.Duration + 1.5) t.EndAt = now;
                }
                else
                {
                    // An EndLength of zero or less makes gone 1, so the warning is removed on this
                    // pass. With EndLength 0.5 and 0.25 seconds elapsed, fade is 0.5.
                    double gone = t.EndLength <= 0d ? 1d : (now - t.EndAt) / t.EndLength;
                    if (gone >= 1d)
                    {
                        t.Mesh.QueueFree();
                        _telegraphs.RemoveAt(i);
                    }
                    else
                    {
                        t.Mat.SetShaderParameter("fade", (float)(1d - gone));
                    }
                }
            }
        }

        private void OnBossEvent(BossEvent be)
        {
            _bossEvents++;
            var boss = Find(be.EntityId);
            // Every boss event makes this entity the tracked boss and cancels any pending hide.
            _bossId = be.EntityId;
            _bossHideAt = -1d;
            switch (be.Kind)
            {
                case BossEventKind.Engaged:
                    _bossPhase = 0;
                    _bossEnraged = false;
                    break;
                case BossEventKind.Phase:
                    // A Phase event marks the boss enraged and keeps the highest phase seen, so a
                    // late lower phase cannot reduce it.
                    _bossPhase = Math.Max(_bossPhase, be.Phase);
                    _bossEnraged = true;
                    break;
                case BossEventKind.Reset:
                    _bossPhase = 0;
                    _bossEnraged = false;
                    // A reset hides the boss after 4 seconds and a defeat after 7; Summon and any
                    // other kinds leave phase and enrage unchanged.
                    _bossHideAt = Clock + 4d;
                    break;
                case BossEventKind.Defeated:
                    _bossEnraged = false;
                    _bossHideAt = Clock + 7d;
                    break;
            }
            // The boss may not be loaded; its state is still recorded even though nothing is
            // updated on screen.
            boss?.SetEnraged(_bossEnraged);

            if (be.Text.Length > 0)
            {
                // Defeat text stays for 7 seconds and other boss lines for 6.
                _hud.Emote(be.Text, be.Kind == BossEventKind.Defeated ? 7 : 6);
                Chat.Add(ChatChannel.Npc, $"[color=#ffb27a][b]{ChatUi.Escape(boss?.DisplayName ?? "Patron")}:[/b] {ChatUi.Escape(be.Text)}[/color]");
            }
            if (be.Kind == BossEventKind.Summon && boss != null)
                PlayEvent("boss_summon", SoundPos(boss));
            // The death flag forces this vocal past both the cooldown and the chance roll. Defeat
            // plays the death cry and every other kind plays aggro, at -1 dB plus the boss boost.
            if (boss != null)
                MonsterVocal(boss, be.Kind == BossEventKind.Defeated
                    ? (Func<MonsterSound, string>)(v => v.Death)
                    : v => v.Aggro, 1d, 0d, -1f, true);

            SmokeLog($"Patron olayı: {Texts.BossKind(be.Kind)} (aşama {be.Phase}) {be.Text}");
        }
    }
}
