/*
 * Drives one Godot AnimationPlayer from the game's movement. Locomotion picks an idle, walk or run
 * gait from speed, with hysteresis, and plays the matching looped clip with a speed scale fitted
 * to the motion. OneShot clips take over the player until OnFinished, wired to AnimationFinished,
 * clears them and re-enters Locomotion. Tick runs each frame: it tracks stride phase, raises
 * FootDown, runs idle variants and head looks, and drives the AnimRig lower-body layer, foot
 * planting and activity. Gait speeds come from measuring the Walk and Run clips on first need,
 * then a per-file table, SetGait or Calibrate; jump, death, hit-stop and throttling keep their own
 * state that Locomotion and Tick respect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Tek bir AnimationPlayer için hareket sürücüsü. GLB içindeki isimlendirilmiş
/// klipleri oyunun kendi hareketine göre çalar.
/// </summary>
public sealed class ModelAnimator
{
    // Klipler arası karışım süresi. Karakterin ritmi bir bütün olsun diye
    // kısa tutuluyor; yavaş blend koşarken bile ayağın kayıp gelmesine yol
    // açıyordu.
    private const float Blend = 0.18f;

    /// <summary>
    /// Blend used when switching between Walk and Run; StrideTime also seeks the new clip so the
    /// feet stay in step across the change.
    /// </summary>
    private const float GaitBlend = 0.25f;

    /// <summary>
    /// Slower blend used when entering or leaving an idle variant clip.
    /// </summary>
    private const float VariantBlend = 0.4f;

    private enum Gaits { Idle, Walk, Run }

    /// <summary>
    /// Depth passed to Rig.Stomp on each footfall taken from a step table while the model is near.
    /// </summary>
    public float StompDepth { get; set; }

    /// <summary>Model üzerindeki AnimationPlayer.</summary>
    private readonly AnimationPlayer _ap;
    private readonly ModelKind _kind;
    private readonly Node3D _root;

    /// <summary>
    /// Locomotion clip last requested; setting it to "" makes the next Locomotion call restart
    /// playback even if it wants the same clip.
    /// </summary>
    private string _loco;
    /// <summary>
    /// Non-null while a one-shot clip owns the player; Locomotion still updates gait and scale but
    /// does not call Play.
    /// </summary>
    private string _oneShot;
    private bool _dead;

    public AnimRig Rig { get; }

    /// <summary>
    /// World speeds at which Walk and Run play at scale 1; defaults per kind, replaced by
    /// measurement, the calibration table, SetGait or Calibrate.
    /// </summary>
    private float _walkSpeed;
    private float _runSpeed;
    /// <summary>
    /// Once true, SetGait is ignored.
    /// </summary>
    private bool _gaitMeasured;
    /// <summary>
    /// Normalised phase of the left foot contact in Walk and Run; used to align stride on a gait
    /// change and to place footfalls when no step table exists.
    /// </summary>
    private float _walkContact;
    private float _runContact;
    /// <summary>
    /// Filled only for Giant models by MeasureClips.
    /// </summary>
    private Gait.Step[] _walkSteps;
    private Gait.Step[] _runSteps;
    /// <summary>
    /// Baked "sinif/" clips other than the main idle, offered as idle variants.
    /// </summary>
    private string[] _styleVariants = System.Array.Empty<string>();

    private readonly Skeleton3D _skel;
    /// <summary>
    /// Makes clip measurement run at most once.
    /// </summary>
    private bool _gaitDone;

    /// <summary>
    /// Cache of clip existence and length by name; cleared after baking because new library names
    /// become playable.
    /// </summary>
    private readonly Dictionary<string, (bool ok, float len)> _clips = new();

    private Gaits _gait;
    private float _lastSpeed;
    private MoveState _lastState;

    /// <summary>
    /// Normalised stride phase in [0,1), read from the player while the loop plays and advanced by
    /// time otherwise.
    /// </summary>
    private float _phase;

    /// <summary>
    /// Speed scale chosen by the last Locomotion call; advances _phase while the loop clip is not
    /// the one playing.
    /// </summary>
    private float _locoScale;

    /// <summary>
    /// Clip set by Calibrate; while it is set, any speed above 0.05 picks Run if it is "Run" and
    /// Walk otherwise.
    /// </summary>
    private string _forced;

    /// <summary>
    /// Set after the idle loop has been moved once to a random start point.
    /// </summary>
    private bool _idleSeeded;

    private float _layerWeight;

    /// <summary>
    /// Seconds of turn-in-place stepping left; refilled to 0.35 while idle and turning faster than
    /// 2.5.
    /// </summary>
    private float _turnStep;

    /// <summary>
    /// Ramps toward 0.85 while _turnStep is running and back to 0 at 6 per second.
    /// </summary>
    private float _turnWeight;

    private readonly RandomNumberGenerator _idleRng;

    /// <summary>
    /// Seconds spent in plain idle since the last variant or head look; compared with _nextVariant.
    /// </summary>
    private float _idleFor;

    private float _nextVariant = 8f;

    /// <summary>
    /// Seconds the current idle variant still has to play.
    /// </summary>
    private float _variantLeft;

    private float _idleSpeedJitter = 1f;

    /// <summary>
    /// Idle variant clip now playing, or null; cleared whenever the gait leaves idle.
    /// </summary>
    private string _variant;

    /// <summary>
    /// Variant that was active at the last clip change; lets the clip that follows a variant use
    /// VariantBlend too.
    /// </summary>
    private string _variantPrev;

    /// <summary>
    /// Flipped on every StartVariant so clip variants and head looks alternate.
    /// </summary>
    private bool _lookFirst;

    /// <summary>
    /// Seconds into the head look, or -1 when none is running.
    /// </summary>
    private float _lookT = -1f;
    private float _lookAmp;
    private const float LookSeconds = 3.2f;

    /// <summary>
    /// Phase seen by the previous EmitFootDown; footfalls are those crossed between it and the new
    /// phase.
    /// </summary>
    private float _prevPhase;

    private bool _near;

    /// <summary>
    /// True while Throttle has the player in manual process mode.
    /// </summary>
    private bool _manual;

    /// <summary>
    /// Time owed to the player in manual mode, capped at 0.5 seconds.
    /// </summary>
    private float _pending;

    /// <summary>
    /// Mirrors Rig.Active so it is written only on change.
    /// </summary>
    private bool _rigActive = true;

    private string _lowerName;

    public const float JumpStartSpeed = 2f;

    public const string JumpLoopClip = "Jump";

    /// <summary>
    /// Hit-stop state: _stopLeft is the freeze time left, _stopDesired the speed to restore, and
    /// _stopWritten the speed this class last wrote during the stop.
    /// </summary>
    private bool _stopping;

    private float _stopLeft;

    private float _stopDesired;

    private float _stopWritten;

    /// <summary>
    /// Cached result of DeathImpactTime; -1 means not computed.
    /// </summary>
    private float _deathImpact = -1f;

    /// <summary>
    /// Bone index cache for TorsoWorld: -2 means not searched yet, -1 means no candidate bone was
    /// found.
    /// </summary>
    private int _torso = -2;

    /// <summary>
    /// Full name of the baked combat idle, or null; used instead of IdleClip while Combat is set.
    /// </summary>
    private string _combatIdle;
    private const float StanceBlend = 0.25f;

    public string IdleClip { get; set; } = "Idle";

    public bool Riding { get; set; }

    public bool Airborne { get; private set; }

    public float IdleSpeed { get; set; } = 1f;

    public void SetClassIdle(CharacterClass cls)
    {
        SetIdleStyle(ClassIdle.StyleOf(cls));
    }

    /// <summary>
    /// Bakes style-specific copies of idle clips into the "sinif" library and makes them the idle
    /// and its variants. It returns false when the style is None, the skeleton or root is missing,
    /// main does not exist, the model is not humanoid, or main fails to bake. With handsBusy only
    /// main is baked; otherwise every ClassIdle clip plus main is baked, with duplicates removed.
    /// </summary>
    public bool SetIdleStyle(IdleStyle style, string main = "Idle", bool handsBusy = false)
    {
        if (style == IdleStyle.None || _skel == null || _root == null || !Has(main) || _kind != ModelKind.Humanoid)
            return false;

        if (!_ap.HasAnimationLibrary("sinif"))
            _ap.AddAnimationLibrary("sinif", new AnimationLibrary());
        var lib = _ap.GetAnimationLibrary("sinif");

        // Existing entries are removed before adding, so calling this again replaces the earlier
        // bake.
        var baked = new List<string>();
        IEnumerable<string> sources = handsBusy
            ? new[] { main }
            : ClassIdle.Clips.Append(main).Distinct();
        foreach (var clip in sources)
        {
            if (!_ap.HasAnimation(clip)) continue;
            var anim = ClassIdle.Bake(_skel, _root, _ap.GetAnimation(clip), style, clip, false);
            if (anim == null) continue;
            if (lib.HasAnimation(clip)) lib.RemoveAnimation(clip);
            lib.AddAnimation(clip, anim);
            baked.Add(clip);
        }

        // Reset on each call so a non-fighter style drops a combat idle left by an earlier style.
        _combatIdle = null;
        bool fighter = style is IdleStyle.Alp or IdleStyle.Mergen or IdleStyle.Kam;
        if (fighter && !handsBusy && main == "Idle")
        {
            var combat = ClassIdle.Bake(_skel, _root, _ap.GetAnimation(main), style, main, true);
            if (combat != null)
            {
                if (lib.HasAnimation("Idle_Savas")) lib.RemoveAnimation("Idle_Savas");
                lib.AddAnimation("Idle_Savas", combat);
                _combatIdle = "sinif/Idle_Savas";
            }
        }

        // Runs before the failure return, so the cache is cleared even when main did not bake.
        _clips.Clear();
        if (!baked.Contains(main)) return false;

        // When main is not upright for this style, the first other baked clip that is upright
        // becomes the idle; if none is, main stays.
        if (!ClassIdle.Upright(style, main))
        {
            var upright = baked.FirstOrDefault(c => c != main && ClassIdle.Upright(style, c));
            if (upright != null) main = upright;
        }

        IdleClip = "sinif/" + main;
        _styleVariants = baked
            .Where(c => c != main && ClassIdle.Upright(style, c))
            .Select(c => "sinif/" + c)
            .ToArray();

        // Style-specific idle speed; Locomotion multiplies it with the per-instance jitter.
        IdleSpeed = style switch
        {
            IdleStyle.Alp => 0.92f,
            IdleStyle.Mergen => 1.12f,
            IdleStyle.Kam => 0.82f,
            IdleStyle.Demirci => 0.9f,
            IdleStyle.Tuccar => 1.05f,
            _ => 1f,
        };
        // IdleClip has changed, so an idle model starts the new clip here.
        Locomotion(_lastSpeed, _lastState);
        return true;
    }

    /// <summary>
    /// Sets default gait speeds per kind, makes the base loops loop, finds the scene root and its
    /// first Skeleton3D, and attaches a rig only when a skeleton is found. The idle RNG gives each
    /// instance its own variant timing, look order and idle speed jitter; the first variant comes
    /// after 2 to 8 seconds.
    /// </summary>
    public ModelAnimator(AnimationPlayer ap, ModelKind kind)
    {
        _ap = ap;
        _kind = kind;
        (_walkSpeed, _runSpeed) = kind switch
        {
            ModelKind.Wolf => (1.6f, 6.5f),
            ModelKind.Ghost => (2.5f, 5f),
            ModelKind.Demon => (1.8f, 5.5f),
            ModelKind.Giant => (1.6f, 4.2f),
            _ => (1.5f, 4.3f),
        };
        _ap.AnimationFinished += OnFinished;
        foreach (var name in new[] { "Idle", "Walk", "Run", JumpLoopClip })
            if (_ap.HasAnimation(name))
                _ap.GetAnimation(name).LoopMode = Animation.LoopModeEnum.Linear;

        _root = _ap.GetNodeOrNull<Node3D>(_ap.RootNode);
        if (_root?.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault() is Skeleton3D skel)
        {
            _skel = skel;
            Rig = AnimRig.Attach(skel, _root, kind == ModelKind.Humanoid, kind == ModelKind.Giant);
        }

        _idleRng = new RandomNumberGenerator { Seed = GD.Randi() };
        _nextVariant = _idleRng.RandfRange(2f, 8f);
        _lookFirst = _idleRng.Randf() < 0.5f;
        _idleSpeedJitter = _idleRng.RandfRange(0.94f, 1.06f);
        Locomotion(0f, MoveState.Walk);
    }

    private bool Glides => _kind == ModelKind.Ghost;

    /// <summary>
    /// Measurement is lazy and runs once, and only when a skeleton and root exist; otherwise the
    /// default or externally set speeds stay.
    /// </summary>
    private void EnsureGait()
    {
        if (_gaitDone || _skel == null || _root == null) return;
        _gaitDone = true;
        MeasureClips(_skel, _root);
    }

    /// <summary>
    /// Measured Walk and Run speeds are multiplied by the root's X scale and kept only inside sane
    /// ranges: Walk between 0.3 and 6, Run between 1 and 14. Ghost models keep their defaults.
    /// Entries in CalibratedGait are applied afterwards and win over the measurement, for example a
    /// walk of 3 with root scale 1.2 gives 3.6. A zero entry keeps the measured or default value.
    /// </summary>
    private void MeasureClips(Skeleton3D skel, Node3D root)
    {
        foreach (string name in _ap.GetAnimationList())
        {
            if (name is not ("Walk" or "Run")) continue;
            var info = Gait.Measure(skel, root, _ap.GetAnimation(name));
            if (_kind == ModelKind.Giant)
            {
                var steps = Gait.Steps(skel, root, _ap.GetAnimation(name));
                if (name == "Walk") _walkSteps = steps;
                else _runSteps = steps;
            }
            if (Glides || info.Speed <= 0f) continue;

            float scale = root.Scale.X;
            if (name == "Walk")
            {
                float v = info.Speed * scale;
                if (v > 0.3f && v < 6f)
                {
                    _walkSpeed = v;
                    _walkContact = info.LeftContact;
                    _gaitMeasured = true;
                }
            }
            if (name == "Run")
            {
                float v = info.Speed * scale;
                if (v > 1f && v < 14f)
                {
                    _runSpeed = v;
                    _runContact = info.LeftContact;
                }
            }
        }

        if (CalibratedGait.TryGetValue(ClipSource, out var cal))
        {
            if (cal.walk > 0f)
            {
                _walkSpeed = cal.walk * root.Scale.X;
                _gaitMeasured = true;
            }
            if (cal.run > 0f)
                _runSpeed = cal.run * root.Scale.X;
        }
    }

    /// <summary>
    /// Resource path of the Walk clip, or of Run when there is no Walk, up to the "::" sub-resource
    /// marker; "" when neither exists. It is the key into CalibratedGait.
    /// </summary>
    public string ClipSource
    {
        get
        {
            var clip = Has("Walk") ? _ap.GetAnimation("Walk")
                : Has("Run") ? _ap.GetAnimation("Run")
                : null;
            return clip?.ResourcePath.Split("::")[0] ?? "";
        }
    }

    private static bool IsStrike(string clip) =>
        clip.StartsWith("Attack", StringComparison.Ordinal)
        || clip.StartsWith("Cast_", StringComparison.Ordinal)
        || clip is "Slam" or "Shout" or "Block";

    /// <summary>
    /// Normalised time of the hit in a strike clip, measured by Gait; 0.45 is returned for
    /// non-strikes, missing clips or a missing skeleton.
    /// </summary>
    public float ImpactFraction(string clip)
    {
        if (_skel == null || _root == null || !IsStrike(clip) || !Has(clip)) return 0.45f;
        return Gait.Measure(_skel, _root, _ap.GetAnimation(clip)).Impact;
    }

    /// <summary>
    /// Walk and Run step tables are only filled for Giant models; other clip names give an empty
    /// array.
    /// </summary>
    public Gait.Step[] StepsOf(string clip)
    {
        EnsureGait();
        return clip == "Run" ? _runSteps
            : clip == "Walk" ? _walkSteps
            : System.Array.Empty<Gait.Step>();
    }

    public (float walk, float run) NaturalGait
    {
        get
        {
            EnsureGait();
            return (_walkSpeed, _runSpeed);
        }
    }

    public bool Has(string clip) => Clip(clip).ok;

    /// <summary>
    /// Looks each name up on the player once and caches whether it exists and its length; a missing
    /// clip caches length 0.
    /// </summary>
    private (bool ok, float len) Clip(string name)
    {
        if (_clips.TryGetValue(name, out var info))
            return info;
        info = _ap.HasAnimation(name)
            ? (true, (float)_ap.GetAnimation(name).Length)
            : (false, 0f);
        return _clips[name] = info;
    }

    /// <summary>
    /// Ignored once a Walk measurement or calibration succeeded; a later first measurement can
    /// still overwrite these values.
    /// </summary>
    public void SetGait(float walk, float run)
    {
        if (_gaitMeasured) return;
        _walkSpeed = walk;
        _runSpeed = run;
    }

    /// <summary>
    /// Stops the given one-shot, if it is the current one, and restarts locomotion from the last
    /// speed and state.
    /// </summary>
    public void Cancel(string clip)
    {
        if (_dead || _oneShot != clip) return;
        _oneShot = null;
        _loco = "";
        Locomotion(_lastSpeed, _lastState);
    }

    /// <summary>
    /// Holds the clip paused at the given time. It stays the one-shot until Cancel, OneShot, death
    /// or a jump clears it, because a paused clip never raises AnimationFinished.
    /// </summary>
    public void Freeze(string clip, float time)
    {
        if (!Has(clip)) return;
        _oneShot = clip;
        _ap.Play(clip, 0d, 1f, false);
        _ap.Seek(time, true);
        _ap.Pause();
    }

    public float Length(string clip) => Clip(clip).len;

    /// <summary>
    /// Walk-to-run switch speed as the geometric mean of the two gait speeds; with the defaults 1.5
    /// and 4.3 it is about 2.54.
    /// </summary>
    public float RunFrom
    {
        get
        {
            EnsureGait();
            return Mathf.Sqrt(_walkSpeed * _runSpeed);
        }
    }

    /// <summary>
    /// Non-positive values keep the current speed; _gaitMeasured is not set here.
    /// </summary>
    public void Calibrate(string clip, float walk, float run)
    {
        _forced = clip;
        if (walk > 0f) _walkSpeed = walk;
        if (run > 0f) _runSpeed = run;
    }

    /// <summary>
    /// Starting from idle, movement begins at speed 0.25, or 0.1 when the state is not Walk. Once
    /// moving, the gait drops to idle below 0.16 in Walk state, and below 0.06 in other states. Run
    /// starts at RunFrom and only falls back to walk below 85 percent of it; with a boundary of
    /// 2.54 that is about 2.16. Without a Walk clip every moving gait is Run.
    /// </summary>
    private Gaits PickGait(float speed, MoveState state)
    {
        if (_forced != null && speed > 0.05f)
            return _forced == "Run" ? Gaits.Run : Gaits.Walk;

        bool mover = _gait == Gaits.Idle
                     ? speed >= 0.25f || (state != MoveState.Walk && speed >= 0.1f)
                     : (speed >= 0.16f || state != MoveState.Walk) && speed >= 0.06f;
        if (!mover) return Gaits.Idle;

        EnsureGait();
        if (!Has("Walk")) return Gaits.Run;
        float boundary = RunFrom;
        if (_gait == Gaits.Run) // histerezis
            return speed < boundary * 0.85f ? Gaits.Walk : Gaits.Run;
        return speed >= boundary ? Gaits.Run : Gaits.Walk;
    }

    /// <summary>
    /// Picks the clip and speed scale for the current motion; riding, then airborne, then the gait
    /// decide the clip. Walk scale is speed over walk speed, clamped to 0.3 to 2.2, so 3 m/s
    /// against a walk speed of 1.5 plays at 2.0.
    /// </summary>
    public void Locomotion(float speed, MoveState state)
    {
        if (_dead) return;
        _lastSpeed = speed;
        _lastState = state;
        _gait = PickGait(speed, state);
        if (_gait != Gaits.Idle) _variant = null;

        string want;
        float scale;
        if (Riding && Has("Ride_Idle"))
        {
            want = "Ride_Idle"; scale = 1f;
        }
        else if (Airborne && Has(JumpLoopClip))
        {
            want = JumpLoopClip; scale = 1f;
        }
        else if (_gait == Gaits.Idle)
        {
            want = _variant ?? (Combat && _combatIdle != null ? _combatIdle : IdleClip);
            // IdleSpeed applies to the main idle and to style variants; generic variants get only
            // the jitter.
            scale = _variant == null || _styleVariants.Contains(_variant)
                ? IdleSpeed * _idleSpeedJitter
                : _idleSpeedJitter;
        }
        else if (_gait == Gaits.Walk)
        {
            want = "Walk"; scale = Mathf.Clamp(speed / _walkSpeed, 0.3f, 2.2f);
        }
        else
        {
            bool hasRun = Has("Run");
            want = hasRun ? "Run" : "Walk";
            // Without a Run clip, Walk is played against the walk speed, up to the 2.2 clamp.
            scale = Mathf.Clamp(speed / (hasRun ? _runSpeed : _walkSpeed), 0.45f, 2.2f);
        }
        _locoScale = scale;

        if (_oneShot != null) return;

        // Playback also restarts when the player has stopped, for example after a clip ended.
        if (want != _loco || !_ap.IsPlaying())
        {
            string from = _loco;
            _loco = want;
            if (Has(want))
            {
                bool moving = from is "Walk" or "Run" && want is "Walk" or "Run";
                bool idlePair = from == _combatIdle && want == IdleClip || from == IdleClip && want == _combatIdle;
                // Blend order: walk/run switch, then idle/combat idle swap, then variant entry or
                // exit, then the default.
                _ap.Play(want, moving ? GaitBlend : idlePair ? StanceBlend : _variant != null || from == _variantPrev ? VariantBlend : Blend, 1f, false);
                // Walk-to-run switches keep stride phase; entering a gait from elsewhere resumes
                // at the stored phase.
                if (moving) _ap.Seek(StrideTime(from, want), false);
                else if (want is "Walk" or "Run" && _phase > 0f) _ap.Seek(_phase * Length(want), false);
            }
            _variantPrev = _variant;
        }
        _ap.SpeedScale = scale;
    }

    /// <summary>
    /// Maps the position in the old gait to the same foot contact in the new one. For example,
    /// leaving Walk at phase 0.3 with walk contact 0.1 and run contact 0.25 gives 0.45 of the Run
    /// length. When the player is not on the old clip, the stored phase is used instead.
    /// </summary>
    private float StrideTime(string from, string to)
    {
        float flen = Length(from);
        float ft = flen > 0f ? (float)_ap.CurrentAnimationPosition / flen : 0f;
        if (_ap.CurrentAnimation != from) ft = _phase;
        float fc = from == "Walk" ? _walkContact : _runContact;
        float tc = to == "Walk" ? _walkContact : _runContact;
        float p = Mathf.PosMod(ft - fc + tc, 1f);
        _phase = p;
        return p * Length(to);
    }

    public int VariantCount { get; private set; }

    public float LayerWeight => Rig?.LowerWeight ?? 0f;

    public string IdleVariant => _variant ?? (_lookT >= 0f ? "bakinma" : "");

    /// <summary>
    /// Per-frame update; Locomotion runs first so TickStop sees the speed scale it wrote. A dead
    /// model or a non-positive delta only turns the rig off.
    /// </summary>
    public void Tick(float delta, float speed, MoveState state, float yawRate, bool near)
    {
        Locomotion(speed, state);
        _near = near;
        TickStop(delta);
        if (_dead || delta <= 0f)
        {
            SetRigActive(false);
            return;
        }

        // The first time plain idle plays, the loop jumps to a random point.
        if (!_idleSeeded && _oneShot == null && _loco == IdleClip && Length(IdleClip) > 0f)
        {
            _idleSeeded = true;
            _ap.Seek(_idleRng.Randf() * Length(IdleClip), true);
        }

        string active = _gait == Gaits.Run && Has("Run") ? "Run" : "Walk";
        float alen = Length(active);
        // While the loop clip plays, the phase is read from the player; otherwise it advances by
        // time, at 0.9 in idle or at the last loop scale.
        if (_oneShot == null && _loco == active && alen > 0f)
        {
            _phase = (float)_ap.CurrentAnimationPosition / alen;
        }
        else if (alen > 0f)
        {
            _phase = Mathf.PosMod(_phase + delta * (_gait == Gaits.Idle ? 0.9f : _locoScale) / alen, 1f);
        }
        EmitFootDown(alen > 0f ? _phase : _prevPhase);

        // Variants and head looks only run in plain idle: no one-shot, not riding, not airborne
        // and no combat idle.
        if (_gait == Gaits.Idle && _oneShot == null && !Riding && !Airborne
            && !(Combat && _combatIdle != null))
        {
            _idleFor += delta;
            if (_variant != null && (_variantLeft -= delta) <= 0f)
            {
                _variant = null;
                Locomotion(speed, state);
            }
            if (_variant == null && _lookT < 0f && _idleFor >= _nextVariant)
                StartVariant();
        }
        else
        {
            _idleFor = 0f;
            _lookT = -1f;
            if (_variant != null)
            {
                _variant = null;
                Locomotion(speed, state);
            }
        }

        if (_lookT >= 0f && (_lookT += delta) > LookSeconds)
            _lookT = -1f;

        if (Rig == null) return;

        // The lower-body layer is only used while a one-shot that LayerOk accepts is playing, so
        // legs keep walking under upper-body clips.
        bool ok = _oneShot != null && LayerOk(_oneShot);

        float w = 0f;
        string layer = null;
        if (ok && Riding && Has("Ride_Idle"))
        {
            layer = "Ride_Idle";
            w = 1f;
        }
        else if (ok && _gait != Gaits.Idle)
        {
            // Layer weight ramps with speed from 0 at 0.3 to 1 at 1.5; at 0.9 it is 0.5.
            float f = Mathf.Clamp((speed - 0.3f) / 1.2f, 0f, 1f);
            layer = active;
            w = f;
        }

        // A fast turn while idle plays a short Walk layer so the feet step in place.
        if (_gait == Gaits.Idle && !Riding && !Airborne
            && Mathf.Abs(yawRate) > 2.5f && (_oneShot == null || ok))
            _turnStep = 0.35f;

        _turnStep = Mathf.Max(0f, _turnStep - delta);
        _turnWeight = Mathf.MoveToward(_turnWeight, _turnStep > 0f ? 0.85f : 0f, delta * 6f);

        if (layer == null && _turnWeight > 0.001f && Has("Walk"))
        {
            layer = "Walk";
            w = _turnWeight;
        }

        // The weight jumps up at once during an accepted one-shot; otherwise it moves at 8 per
        // second rising and 5 per second falling.
        _layerWeight = w > _layerWeight && ok ? w
            : Mathf.MoveToward(_layerWeight, w, delta * (w > _layerWeight ? 8f : 5f));

        if (layer != null && (Rig.LowerClip == null || _lowerName != layer))
        {
            Rig.LowerClip = _ap.GetAnimation(layer);
            _lowerName = layer;
        }
        var li = Rig.LowerClip;
        if (li != null)
            Rig.LowerTime = layer == "Ride_Idle" ? 0f : _phase * (float)li.Length;
        Rig.LowerWeight = _layerWeight;

        if (_layerWeight <= 0.001f)
        {
            Rig.LowerClip = null;
            _lowerName = null;
        }

        Rig.HeadYaw = LookYaw();
        // Cleared when the model is not near; this line never turns it on.
        Rig.SlopeFeet = Rig.SlopeFeet && near;

        // Feet are planted from the step table only while the loop clip is actually playing and
        // the model is near.
        if (Rig.HasFeet)
        {
            var ss = CurrentSteps;
            bool on = ss.Length > 0 && _gait != Gaits.Idle && _oneShot == null && !Riding && !Airborne
                      && near && _loco == active;
            Rig.FootLock = on;
            for (int side = 0; side < 2; side++)
            {
                bool d = false;
                if (on)
                    foreach (var st in ss)
                        if (st.Side == side && st.Contains(_phase))
                        { d = true; break; }
                Rig.Planted[side] = d;
            }
        }

        if (!near) Rig.StopFlinch();
        SetRigActive(near && Rig.Needed && !AnimRig.Disabled);
    }

    /// <summary>Bir ayak yere bastığında bir kez yayar. side: 0 sol, 1 sağ.</summary>
    public event Action<int> FootDown;

    public ModelKind Kind => _kind;

    /// <summary>
    /// Fires FootDown for every contact crossed between the previous and the current phase. A zero
    /// step, or a step of half a cycle or more (a seek or jump), fires nothing. For example, from
    /// 0.9 to 0.05 the step is 0.15, and a contact at 0.95 lies 0.05 ahead, so it fires. Without
    /// step tables the two feet land at the contact phase and half a cycle later.
    /// </summary>
    private void EmitFootDown(float phase)
    {
        float d0 = _prevPhase;
        _prevPhase = phase;
        if (FootDown == null || _gait == Gaits.Idle || Riding || Airborne || _dead || Glides) return;
        if (_oneShot != null && !LayerOk(_oneShot)) return;

        float seg = Mathf.PosMod(phase - d0, 1f);
        if (seg <= 0f || seg >= 0.5f) return;

        var ss = CurrentSteps;
        if (ss != null && ss.Length > 0)
        {
            foreach (var s in ss)
            {
                float a = Mathf.PosMod(s.Down - d0, 1f);
                if (a > 0f && a <= seg)
                {
                    if (_near) Rig?.Stomp(StompDepth);
                    FootDown(s.Side);
                }
            }
            return;
        }

        float c = _gait == Gaits.Run && Has("Run") ? _runContact : _walkContact;
        for (int s = 0; s < 2; s++)
        {
            float de = Mathf.PosMod(c + 0.5f * s - d0, 1f);
            if (de > 0f && de <= seg) FootDown(s);
        }
    }

    private Gait.Step[] CurrentSteps =>
        _gait == Gaits.Run && Has("Run") ? _runSteps : _gait != Gaits.Idle ? _walkSteps : System.Array.Empty<Gait.Step>();

    /// <summary>
    /// every == 1 returns the player to Idle process mode and flushes the owed time. Larger values
    /// switch it to manual mode and advance only on frames where the frame count plus slot divides
    /// evenly, so every 3 with slot 1 advances on frames 2, 5, 8. every &lt;= 0 keeps accumulating
    /// without advancing.
    /// </summary>
    public void Throttle(int every, int slot, float delta)
    {
        if (every == 1) { if (_manual) { _manual = false; _ap.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Idle; if (_pending > 0f) _ap.Advance(_pending); _pending = 0f; } return; }
        if (!_manual) { _manual = true; _pending = 0f; _ap.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual; }
        _pending = Mathf.Min(_pending + delta, 0.5f);
        if (every <= 0 || (ulong)((long)Engine.GetProcessFrames() + slot) % (ulong)every != 0) return;
        _ap.Advance(_pending); _pending = 0f;
    }

    public bool Throttled => _manual;

    private void SetRigActive(bool on)
    {
        if (Rig == null || on == _rigActive) return;
        _rigActive = on; Rig.Active = on;
    }

    /// <summary>
    /// Humanoid one-shots that leave the legs free; whole-body clips such as lunges, dodges, jumps,
    /// death and gathering are excluded.
    /// </summary>
    private bool LayerOk(string clip) =>
        _kind == ModelKind.Humanoid
        && clip != "Attack_Lunge" && clip != "Attack_Slam" && clip != "Respawn" && clip != "Death"
        && !clip.StartsWith("Dodge", StringComparison.Ordinal)
        && !clip.StartsWith(JumpLoopClip, StringComparison.Ordinal)
        && !clip.StartsWith("Gather", StringComparison.Ordinal);

    public void ScheduleIdleVariant(float seconds)
    {
        _idleFor = 0f;
        _nextVariant = seconds;
    }

    /// <summary>
    /// Schedules the next idle event 8 to 16 seconds ahead, then plays either a variant clip or a
    /// head look, alternating between them. A variant lasts one or two clip lengths at its playback
    /// speed, but at least 2.4 seconds; a 3 second clip played twice at 0.92 lasts about 6.5
    /// seconds. With no candidate clips a head look is used.
    /// </summary>
    private void StartVariant()
    {
        _idleFor = 0f;
        _nextVariant = _idleRng.RandfRange(8f, 16f);
        VariantCount++;
        var vs = _styleVariants.Length != 0 || IdleClip.StartsWith("sinif/", StringComparison.Ordinal)
            ? _styleVariants
            : new[] { "Idle_B", "Idle_FoldArms", "Idle" }
                .Where(c => c != IdleClip && Has(c) && _kind == ModelKind.Humanoid)
                .ToArray();
        _lookFirst = !_lookFirst;
        if (vs.Length != 0 && !_lookFirst)
        {
            _variant = vs[_idleRng.RandiRange(0, vs.Length - 1)];
            _variantLeft = Mathf.Max(2.4f,
                Length(_variant) * _idleRng.RandiRange(1, 2) / Mathf.Max(0.5f, IdleSpeed * _idleSpeedJitter));
            Locomotion(_lastSpeed, _lastState);
        }
        else
        {
            _lookT = 0f;
            _lookAmp = (_kind == ModelKind.Humanoid ? 0.6f : 0.4f) * (_idleRng.Randf() < 0.5f ? 1 : -1);
        }
    }

    /// <summary>
    /// Head yaw over the 3.2 second look: it rises to the amplitude by 22 percent, swings to -0.6
    /// of it between 38 and 63 percent, and returns to zero between 75 and 100 percent.
    /// </summary>
    private float LookYaw()
    {
        if (_lookT < 0f) return 0f;
        float p = _lookT / LookSeconds;
        const float hold = 0.38f, wind = 0.75f;
        static float S(float x) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp(x, 0f, 1f));
        return _lookAmp * (S(p / 0.22f) - 1.6f * S((p - hold) / 0.25f) + 0.6f * S((p - wind) / 0.25f));
    }

    /// <summary>
    /// Plays a non-looping clip that owns the player until it finishes or is cancelled; from is a
    /// start time in seconds. It also ends any idle variant or head look.
    /// </summary>
    public void OneShot(string clip, float speed = 1f, float from = 0f)
    {
        if (_dead || !Has(clip)) return;
        _variant = null;
        _lookT   = -1f;
        _oneShot = clip;
        _ap.SpeedScale = speed;
        _ap.Play(clip, 0.08f, 1f, false);
        _ap.Seek(from, true);
    }

    public bool Busy => _oneShot != null;

    public float ClipPhase
    {
        get
        {
            string a = _ap.CurrentAnimation;
            return a != null && a.Length > 0 && Length(a) > 0f
                ? (float)_ap.CurrentAnimationPosition / Length(a)
                : 0f;
        }
    }

    /// <summary>
    /// Signed distance of the pelvis ahead of the feet midpoint along the model's forward axis; NaN
    /// when the skeleton or any of the three bones is missing.
    /// </summary>
    public float PelvisForward()
    {
        if (_skel == null || _root == null) return float.NaN;
        int pelvis = _skel.FindBone("pelvis");
        int foot_l = _skel.FindBone("foot_l");
        int foot_r = _skel.FindBone("foot_r");
        if (pelvis < 0 || foot_l < 0 || foot_r < 0) return float.NaN;
        var ts = _skel.GlobalTransform;
        Vector3 feet = (ts * _skel.GetBoneGlobalPose(foot_l).Origin
                      + ts * _skel.GetBoneGlobalPose(foot_r).Origin) * 0.5f;
        Vector3 fwd = (_root.GlobalBasis * Vector3.Back).Normalized();
        return (ts * _skel.GetBoneGlobalPose(pelvis).Origin - feet).Dot(fwd);
    }

    public string CurrentClip => _ap.CurrentAnimation;

    public string AssignedClip => _ap.AssignedAnimation;

    /// <summary>
    /// Airborne is set even while riding. Without a Jump_Start clip, Locomotion falls through to
    /// the jump loop clip if the model has one.
    /// </summary>
    public void JumpStart()
    {
        if (_dead) return;
        Airborne = true;
        if (Riding) return;
        if (Has("Jump_Start")) OneShot("Jump_Start", JumpStartSpeed);
        else Locomotion(0f, MoveState.Walk);
    }

    /// <summary>
    /// Replaces Jump_Start with the looping clip; any other one-shot keeps the player. Setting
    /// _loco keeps Locomotion from restarting the loop.
    /// </summary>
    public void JumpLoop()
    {
        if (_dead || Riding || !Airborne || !Has(JumpLoopClip)) return;
        if (_oneShot == "Jump_Start") _oneShot = null;
        if (_oneShot != null) return;
        _loco = JumpLoopClip;
        _ap.SpeedScale = 1f;
        _ap.Play(JumpLoopClip, 0.12f, 1f, false);
    }

    /// <summary>
    /// Lands with a small rig crouch and a faster landing clip when moving; without a Jump_Land
    /// clip, locomotion restarts at once.
    /// </summary>
    public void JumpLand(bool moving)
    {
        if (!Airborne) return;
        Airborne = false;
        if (_dead || Riding) return;
        Rig?.Crouch(moving ? 0.08f : 0.1f);
        if (Has("Jump_Land")) OneShot("Jump_Land", moving ? 2.6f : 1.5f, 0f);
        else { _oneShot = null; _loco = ""; Locomotion(0f, MoveState.Walk); }
    }

    /// <summary>
    /// Ends the airborne state without a landing; _loco is cleared so the next Locomotion call
    /// restarts the right clip.
    /// </summary>
    public void JumpCancel()
    {
        if (!Airborne) return;
        Airborne = false;
        if (_oneShot is "Jump_Start" or "Jump_Land") _oneShot = null;
        _loco = "";
    }

    /// <summary>
    /// Death plays the Death clip, or jumps to its end when instant, and pauses when there is none.
    /// Leaving death plays Respawn as a one-shot when it exists.
    /// </summary>
    public void SetDead(bool dead, bool instant = false)
    {
        if (dead == _dead) return;
        _dead    = dead;
        _oneShot = null;
        _variant = null;
        _lookT   = -1f;
        if (dead)
        {
            SetRigActive(false);
            if (!Has("Death")) { _ap.Pause(); return; }
            _ap.SpeedScale = 1f;
            _ap.Play("Death", instant ? 0f : 0.1f, 1f, false);
            if (instant) _ap.Seek(_ap.GetAnimation("Death").Length, true);
            return;
        }
        _loco = "";
        if (Has("Respawn")) OneShot("Respawn", 1.3f, 0f);
        else Locomotion(0f, MoveState.Walk);
    }

    /// <summary>
    /// Only the current one-shot ending hands control back to locomotion.
    /// </summary>
    private void OnFinished(StringName name)
    {
        if (_dead || _oneShot == null || name != _oneShot) return;
        _oneShot = null;
        _loco = "";
        Locomotion(_lastSpeed, _lastState);
    }

    /// <summary>
    /// Freezes playback while remembering the speed to restore; overlapping calls keep the longer
    /// remaining time.
    /// </summary>
    public void HitStop(float seconds)
    {
        if (_dead || seconds <= 0f) return;
        if (!_stopping)
        {
            _stopping = true;
            _stopDesired = _ap.SpeedScale;
            _stopWritten = 0f;
            _ap.SpeedScale = 0f;
        }
        _stopLeft = Mathf.Max(_stopLeft, seconds);
    }

    public bool Stopped => _stopping;

    private void TickStop(float delta)
    {
        if (!_stopping) return;
        // A speed written by someone else during the stop, such as Locomotion each Tick, becomes
        // the new speed to restore.
        if (_ap.SpeedScale != _stopWritten) _stopDesired = _ap.SpeedScale;

        if (_stopLeft <= 0f || _dead || delta <= 0f)
        {
            _ap.SpeedScale = _stopDesired;
            _stopping = false;
            _stopLeft = 0f;
            return;
        }

        // On the last frame only the part of delta past the stop plays: delta 0.016 with 0.01 left
        // writes 0.375 of the desired speed; the next tick restores it.
        float d = Mathf.Min(delta, _stopLeft);
        _stopLeft -= d;
        if (_stopLeft < 1e-5f) _stopLeft = 0f;
        _ap.SpeedScale = _stopWritten = _stopDesired * (delta - d) / delta;
    }

    public (float position, float scale) Playback =>
        ((float)_ap.CurrentAnimationPosition, _ap.SpeedScale);

    public float DeathRemaining =>
        !_dead || _ap.CurrentAnimation != "Death" || !_ap.IsPlaying()
            ? 0f
            : Mathf.Max(0f, Length("Death") - (float)_ap.CurrentAnimationPosition);

    /// <summary>
    /// Estimates when the body hits the ground in the Death clip, defaulting to 60 percent of its
    /// length. For the first candidate node with a position track that moves, 61 samples measure
    /// distance from the final pose; the first sample within 8 percent of the largest distance is
    /// used. With length 2 and sample 45 that is 1.5 seconds. The result is cached.
    /// </summary>
    public float DeathImpactTime()
    {
        if (_deathImpact >= 0f) return _deathImpact;
        if (!Has("Death")) return _deathImpact = 0f;
        var a = _ap.GetAnimation("Death");
        float len = (float)a.Length;
        _deathImpact = len * 0.6f;

        string[] cands = { "Body", "Hips", "pelvis", "Torso", "Back" };
        foreach (var name in cands)
        {
            int t = -1;
            for (int i = 0; i < a.GetTrackCount(); i++)
                if (a.TrackGetType(i) == Animation.TrackType.Position3D
                    && a.TrackGetPath(i).GetConcatenatedSubNames() == name) { t = i; break; }
            if (t < 0) continue;
            var bind = a.PositionTrackInterpolate(t, len);
            var d = new float[61];
            for (int i = 0; i <= 60; i++)
                d[i] = (a.PositionTrackInterpolate(t, len * i / 60f) - bind).Length();
            float mx = d.Max();
            if (mx < 1e-4f) continue;
            for (int i = 0; i <= 60; i++)
                if (d[i] <= mx * 0.08f) { _deathImpact = len * i / 60f; return _deathImpact; }
            break;
        }
        return _deathImpact;
    }

    /// <summary>
    /// Bone lookup runs once; the result is the world position of the first candidate bone found.
    /// </summary>
    public Vector3? TorsoWorld()
    {
        if (_skel == null) return null;
        if (_torso == -2)
        {
            _torso = -1;
            foreach (var n in new[] { "pelvis", "Body", "Hips", "Torso", "Back" })
            {
                int b = _skel.FindBone(n);
                if (b >= 0) { _torso = b; break; }
            }
        }
        return _torso < 0 ? (Vector3?)null : _skel.GlobalTransform * _skel.GetBoneGlobalPose(_torso).Origin;
    }

    public bool Combat { get; set; }

    /// <summary>
    /// The first value is the forward distance of the Head bone from the posed feet midpoint; dip
    /// is how much lower the pelvis sits over the feet than in the rest pose. Null when any bone or
    /// the skeleton is missing.
    /// </summary>
    public System.Nullable<(float pelvisZ, float dip)> Posture()
    {
        if (_skel == null || _root == null) return null;
        int pelvis = _skel.FindBone("pelvis");
        int hd = _skel.FindBone("Head");
        int foot_l = _skel.FindBone("foot_l");
        int foot_r = _skel.FindBone("foot_r");
        if (pelvis < 0 || hd < 0 || foot_l < 0 || foot_r < 0) return null;
        var ts = _skel.GlobalTransform;
        Vector3 posedFeet = (ts * _skel.GetBoneGlobalPose(foot_l).Origin + ts * _skel.GetBoneGlobalPose(foot_r).Origin) * 0.5f;
        Vector3 restFeet = (ts * _skel.GetBoneGlobalRest(foot_l).Origin + ts * _skel.GetBoneGlobalRest(foot_r).Origin) * 0.5f;
        Vector3 fwd = (_root.GlobalBasis * Vector3.Back).Normalized();
        Vector3 up = (_root.GlobalBasis * Vector3.Up).Normalized();
        float dip = (ts * _skel.GetBoneGlobalRest(pelvis).Origin - restFeet).Dot(up)
                  - (ts * _skel.GetBoneGlobalPose(pelvis).Origin - posedFeet).Dot(up);
        return ((ts * _skel.GetBoneGlobalPose(hd).Origin - posedFeet).Dot(fwd), dip);
    }

    /// <summary>
    /// Walk and run speeds per clip file, keyed by ClipSource and multiplied by root scale; a zero
    /// keeps the measured value.
    /// </summary>
    private static readonly Dictionary<string, (float walk, float run)> CalibratedGait = new()
    {
        ["res://assets/monsters/wolf.glb"]        = (3f, 0f),
        ["res://assets/monsters/wolf_dusuk.glb"]  = (3f, 0f),
        ["res://assets/monsters/blue_demon.glb"]  = (3.6f, 0f),
        ["res://assets/monsters/giant.glb"]       = (2.75f, 0f),
        ["res://assets/custom/balbal_bekcisi.glb"] = (2.79f, 8.94f),
    };
}
