// Stand-in for the Godot engine API (Godot 4 C#): Animation (tracks and keys, interpolated as in
// Godot), AnimationLibrary, AnimationMixer (library table) and AnimationPlayer (playback state:
// the clock runs and AnimationFinished fires, but no track is applied to any node).
using Godot.Collections;

namespace Godot;

public partial class Animation : Resource
{
    public enum TrackType : long
    {
        Value = 0, Position3D = 1, Rotation3D = 2, Scale3D = 3, BlendShape = 4, Method = 5, Bezier = 6, Audio = 7, Animation = 8,
    }
    public enum InterpolationType : long { Nearest = 0, Linear = 1, Cubic = 2, LinearAngle = 3, CubicAngle = 4 }
    public enum LoopModeEnum : long { None = 0, Linear = 1, Pingpong = 2 }

    sealed class Key
    {
        public double Time;
        public Variant Value;
        public float Transition = 1;
    }

    sealed class Track
    {
        public TrackType Type;
        public NodePath Path = new();
        public InterpolationType Interpolation = InterpolationType.Linear;
        public bool LoopWrap = true;
        public List<Key> Keys = new();

        public Track Clone() => new()
        {
            Type = Type, Path = Path, Interpolation = Interpolation, LoopWrap = LoopWrap,
            Keys = Keys.Select(k => new Key { Time = k.Time, Value = k.Value, Transition = k.Transition }).ToList(),
        };
    }

    List<Track> _tracks = new();

    public Animation() { }

    public float Length { get; set; } = 1;
    public LoopModeEnum LoopMode { get; set; }
    public float Step { get; set; } = 1f / 30;

    Track? Get(int trackIdx, string what)
    {
        if (trackIdx >= 0 && trackIdx < _tracks.Count) return _tracks[trackIdx];
        GD.PushError($"{what}: track index {trackIdx} out of range ({_tracks.Count} tracks).");
        return null;
    }

    public int AddTrack(TrackType type, int atPosition = -1)
    {
        if (atPosition < 0 || atPosition >= _tracks.Count) atPosition = _tracks.Count;
        _tracks.Insert(atPosition, new Track { Type = type });
        EmitChanged();
        return atPosition;
    }

    public void Clear()
    {
        _tracks.Clear();
        LoopMode = LoopModeEnum.None;
        Length = 1;
        EmitChanged();
    }

    public int GetTrackCount() => _tracks.Count;
    public TrackType TrackGetType(int trackIdx) => Get(trackIdx, "track_get_type")?.Type ?? TrackType.Value;
    public NodePath TrackGetPath(int trackIdx) => Get(trackIdx, "track_get_path")?.Path ?? new NodePath();
    public void TrackSetPath(int trackIdx, NodePath path) { if (Get(trackIdx, "track_set_path") is { } t) t.Path = path; }

    // ---- keys ----

    /// <summary>Inserts a key in time order; a key at the same time is replaced, as in Godot.</summary>
    int Insert(Track t, double time, Variant value, float transition)
    {
        int i = 0;
        while (i < t.Keys.Count && t.Keys[i].Time < time - 1e-9) i++;
        if (i < t.Keys.Count && Math.Abs(t.Keys[i].Time - time) <= 1e-9)
        {
            t.Keys[i].Value = value;
            t.Keys[i].Transition = transition;
        }
        else t.Keys.Insert(i, new Key { Time = time, Value = value, Transition = transition });
        EmitChanged();
        return i;
    }

    Track? Typed(int trackIdx, TrackType type, string what)
    {
        var t = Get(trackIdx, what);
        if (t != null && t.Type != type) { GD.PushError($"{what}: track {trackIdx} is not a {type} track."); return null; }
        return t;
    }

    public int RotationTrackInsertKey(int trackIdx, double time, Quaternion rotation) =>
        Typed(trackIdx, TrackType.Rotation3D, "rotation_track_insert_key") is { } t ? Insert(t, time, rotation, 1) : -1;

    public int TrackGetKeyCount(int trackIdx) => Get(trackIdx, "track_get_key_count")?.Keys.Count ?? -1;

    Key? KeyAt(int trackIdx, int keyIdx, string what)
    {
        var t = Get(trackIdx, what);
        if (t == null) return null;
        if (keyIdx >= 0 && keyIdx < t.Keys.Count) return t.Keys[keyIdx];
        GD.PushError($"{what}: key index {keyIdx} out of range.");
        return null;
    }

    public Variant TrackGetKeyValue(int trackIdx, int keyIdx) => KeyAt(trackIdx, keyIdx, "track_get_key_value")?.Value ?? default;
    public void TrackSetKeyValue(int trackIdx, int key, Variant value) { if (KeyAt(trackIdx, key, "track_set_key_value") is { } k) k.Value = value; }

    static int Find(List<Key> keys, double time)
    {
        int lo = 0, hi = keys.Count - 1, found = -1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (keys[mid].Time <= time) { found = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return found;
    }

    static float Ease(float x, float c)
    {
        x = Math.Clamp(x, 0f, 1f);
        if (c > 0) return c < 1 ? 1 - MathF.Pow(1 - x, 1 / c) : MathF.Pow(x, c);
        if (c < 0) return x < 0.5f ? MathF.Pow(x * 2, -c) * 0.5f : (1 - MathF.Pow(1 - (x - 0.5f) * 2, -c)) * 0.5f + 0.5f;
        return 0;
    }

    /// <summary>Godot's key lookup: the key before the time, the one after it (wrapping around the
    /// animation's length when it loops) and the weight between them. False when there are no keys.</summary>
    bool Bracket(Track t, double time, out Key a, out Key b, out float weight)
    {
        a = b = null!;
        weight = 0;
        int len = Find(t.Keys, Length) + 1;
        if (len <= 0) return false;
        if (len == 1) { a = b = t.Keys[0]; return true; }
        int idx = Find(t.Keys, time), next;
        double c = 0;
        if (LoopMode != LoopModeEnum.None && t.LoopWrap)
        {
            if (idx >= 0)
            {
                double delta, from = time - t.Keys[idx].Time;
                if (idx < len - 1) { next = idx + 1; delta = t.Keys[next].Time - t.Keys[idx].Time; }
                else { next = 0; delta = Length - t.Keys[idx].Time + t.Keys[next].Time; }
                c = delta != 0 ? from / delta : 0;
            }
            else
            {
                idx = len - 1;
                next = 0;
                double endTime = Math.Max(0, Length - t.Keys[idx].Time);
                double delta = endTime + t.Keys[next].Time;
                c = delta != 0 ? (endTime + time) / delta : 0;
            }
        }
        else if (idx >= 0)
        {
            if (idx < len - 1)
            {
                next = idx + 1;
                double delta = t.Keys[next].Time - t.Keys[idx].Time;
                c = delta != 0 ? (time - t.Keys[idx].Time) / delta : 0;
            }
            else next = idx;
        }
        else idx = next = 0;
        a = t.Keys[idx];
        b = t.Keys[next];
        weight = a.Transition != 1 ? Ease((float)c, a.Transition) : (float)c;
        // Only Nearest changes the result in this stub. Cubic, LinearAngle and CubicAngle tracks
        // fall through to the plain linear weight, whereas Godot applies cubic or angle-aware
        // interpolation for those types.
        if (t.Interpolation == InterpolationType.Nearest) b = a;
        return true;
    }

    /// <summary>
    /// The backward argument is ignored here and in the rotation and scale versions below, while
    /// Godot passes it on to its key lookup.
    /// </summary>
    public Vector3 PositionTrackInterpolate(int trackIdx, double timeSec, bool backward = false)
    {
        var t = Typed(trackIdx, TrackType.Position3D, "position_track_interpolate");
        if (t == null || !Bracket(t, timeSec, out var a, out var b, out float w)) return Vector3.Zero;
        return a.Value.AsVector3().Lerp(b.Value.AsVector3(), w);
    }

    public Quaternion RotationTrackInterpolate(int trackIdx, double timeSec, bool backward = false)
    {
        var t = Typed(trackIdx, TrackType.Rotation3D, "rotation_track_interpolate");
        if (t == null || !Bracket(t, timeSec, out var a, out var b, out float w)) return Quaternion.Identity;
        var qa = a.Value.AsQuaternion();
        return ReferenceEquals(a, b) ? qa : qa.Slerp(b.Value.AsQuaternion(), w);
    }

    public Vector3 ScaleTrackInterpolate(int trackIdx, double timeSec, bool backward = false)
    {
        var t = Typed(trackIdx, TrackType.Scale3D, "scale_track_interpolate");
        if (t == null || !Bracket(t, timeSec, out var a, out var b, out float w)) return Vector3.One;
        return a.Value.AsVector3().Lerp(b.Value.AsVector3(), w);
    }

    public override Resource Duplicate(bool subresources = false)
    {
        var copy = (Animation)base.Duplicate(subresources);
        copy._tracks = _tracks.Select(t => t.Clone()).ToList();
        return copy;
    }
}

public partial class AnimationLibrary : Resource
{
    readonly System.Collections.Generic.Dictionary<string, Animation> _anims = new();

    public AnimationLibrary() { }

    internal static bool ValidName(string name) => !name.Contains('/') && !name.Contains(':') && !name.Contains(',') && !name.Contains('[');

    public Error AddAnimation(StringName name, Animation animation)
    {
        if (!ValidName(name)) { GD.PushError($"add_animation: invalid animation name '{name}'."); return Error.InvalidParameter; }
        if (animation == null) { GD.PushError("add_animation: the animation is null."); return Error.InvalidParameter; }
        _anims[name] = animation;
        return Error.Ok;
    }

    public void RemoveAnimation(StringName name)
    {
        if (!_anims.Remove(name)) GD.PushError($"remove_animation: animation '{name}' not found.");
    }

    public bool HasAnimation(StringName name) => _anims.ContainsKey(name);

    public Animation? GetAnimation(StringName name)
    {
        if (_anims.TryGetValue(name, out var a)) return a;
        GD.PushError($"get_animation: animation '{name}' not found.");
        return null;
    }

    public Array<StringName> GetAnimationList() =>
        new(_anims.Keys.OrderBy(k => k, StringComparer.Ordinal).Select(k => new StringName(k)));
}

public partial class AnimationMixer : Node
{
    public enum AnimationCallbackModeProcess : long { Physics = 0, Idle = 1, Manual = 2 }

    public delegate void AnimationFinishedEventHandler(StringName animName);
    public delegate void AnimationStartedEventHandler(StringName animName);

    public event AnimationFinishedEventHandler? AnimationFinished;
    public event AnimationStartedEventHandler? AnimationStarted;
    public event Action? AnimationLibrariesUpdated;
    public event Action? AnimationListChanged;

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName AnimationFinished = "AnimationFinished";
        public static readonly StringName AnimationStarted = "AnimationStarted";
        public static readonly StringName AnimationLibrariesUpdated = "AnimationLibrariesUpdated";
        public static readonly StringName AnimationListChanged = "AnimationListChanged";
    }

    private protected readonly List<(string Name, AnimationLibrary Library)> Libraries = new();

    public bool Active { get; set; } = true;
    public NodePath RootNode { get; set; } = new("..");
    public AnimationCallbackModeProcess CallbackModeProcess { get; set; } = AnimationCallbackModeProcess.Idle;

    public Error AddAnimationLibrary(StringName name, AnimationLibrary library)
    {
        if (library == null) { GD.PushError("add_animation_library: the library is null."); return Error.InvalidParameter; }
        if (!AnimationLibrary.ValidName(name)) { GD.PushError($"add_animation_library: invalid library name '{name}'."); return Error.InvalidParameter; }
        if (HasAnimationLibrary(name)) { GD.PushError($"add_animation_library: library '{name}' already exists."); return Error.AlreadyExists; }
        Libraries.Add((name, library));
        Libraries.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));
        EmitSignal(nameof(AnimationLibrariesUpdated));
        EmitSignal(nameof(AnimationListChanged));
        return Error.Ok;
    }

    public bool HasAnimationLibrary(StringName name) => Libraries.Exists(l => l.Name == name);

    public AnimationLibrary? GetAnimationLibrary(StringName name)
    {
        foreach (var l in Libraries) if (l.Name == name) return l.Library;
        GD.PushError($"get_animation_library: library '{name}' not found.");
        return null;
    }

    /// <summary>"lib/name" names an animation of library "lib"; a plain name is in library "".</summary>
    private protected Animation? Find(string name)
    {
        int slash = name.IndexOf('/');
        string lib = slash >= 0 ? name[..slash] : "", anim = slash >= 0 ? name[(slash + 1)..] : name;
        foreach (var l in Libraries)
            if (l.Name == lib)
                return l.Library.HasAnimation(anim) ? l.Library.GetAnimation(anim) : null;
        return null;
    }

    public bool HasAnimation(StringName name) => Find(name) != null;

    public Animation? GetAnimation(StringName name)
    {
        var a = Find(name);
        if (a == null) GD.PushError($"get_animation: animation '{name}' not found.");
        return a;
    }

    public string[] GetAnimationList()
    {
        var names = new List<string>();
        foreach (var l in Libraries)
            foreach (StringName a in l.Library.GetAnimationList())
                names.Add(l.Name.Length == 0 ? a : l.Name + "/" + a);
        names.Sort(StringComparer.Ordinal);
        return names.ToArray();
    }

    /// <summary>Advances the mixer's clock by <paramref name="delta"/> seconds.</summary>
    public void Advance(double delta) => AdvanceClock(delta);

    /// <summary>
    /// For a bare mixer this does nothing in the stub. In Godot, advancing a mixer processes and
    /// applies its tracks; only AnimationPlayer below overrides it, and only to move its clock.
    /// </summary>
    private protected virtual void AdvanceClock(double delta) { }

    internal override void EngineProcess(double delta)
    {
        base.EngineProcess(delta);
        // Physics and Idle are treated alike in this stub: both advance from EngineProcess. Godot
        // advances a Physics-mode mixer in physics frames and an Idle-mode one in process frames.
        if (Active && CallbackModeProcess != AnimationCallbackModeProcess.Manual) AdvanceClock(delta);
    }
}

/// <summary>Plays animations by name: the playback position advances with time (and loops or
/// ends as the animation says), but the tracks are not applied to the scene.</summary>
public partial class AnimationPlayer : AnimationMixer
{
    public delegate void CurrentAnimationChangedEventHandler(string name);
    public delegate void AnimationChangedEventHandler(StringName oldName, StringName newName);

    public event CurrentAnimationChangedEventHandler? CurrentAnimationChanged;
    public event AnimationChangedEventHandler? AnimationChanged;

    public new class SignalName : AnimationMixer.SignalName
    {
        public static readonly StringName CurrentAnimationChanged = "CurrentAnimationChanged";
        public static readonly StringName AnimationChanged = "AnimationChanged";
    }

    string _assigned = "";
    Animation? _from;
    double _pos;
    float _customSpeed = 1;
    bool _playing;
    readonly List<string> _queue = new();

    public AnimationPlayer() { }

    public string Autoplay { get; set; } = "";
    public float SpeedScale { get; set; } = 1;

    /// <summary>The playing animation's name, "" when stopped; setting it plays that animation.</summary>
    public string CurrentAnimation
    {
        get => _playing ? _assigned : "";
        set
        {
            if (string.IsNullOrEmpty(value) || value == "[stop]") Stop();
            else if (!_playing || _assigned != value) Play(value);
        }
    }

    /// <summary>The animation last played or assigned, also while paused or stopped.</summary>
    public string AssignedAnimation
    {
        get => _assigned;
        set
        {
            if (_playing) { Play(value); return; }
            var a = Find(value);
            if (a == null) { GD.PushError($"set_assigned_animation: animation '{value}' not found."); return; }
            _pos = 0;
            _from = a;
            _assigned = value;
        }
    }

    public double CurrentAnimationLength
    {
        get
        {
            if (_from == null) { GD.PushError("get_current_animation_length: no animation is playing."); return 0; }
            return _from.Length;
        }
    }

    public double CurrentAnimationPosition
    {
        get
        {
            if (_from == null) { GD.PushError("get_current_animation_position: no animation is playing."); return 0; }
            return _pos;
        }
    }

    public bool IsPlaying() => _playing;

    /// <summary>
    /// customBlend is ignored in this stub, so switching animations is always instant. Godot
    /// cross-fades over that many seconds, or over the default blend time when it is negative.
    /// </summary>
    public void Play(StringName? name = null, double customBlend = -1, float customSpeed = 1, bool fromEnd = false)
    {
        string n = name is null || name.IsEmpty ? _assigned : (string)name;
        var a = Find(n);
        if (a == null) { GD.PushError($"play: animation '{n}' not found."); return; }
        _from = a;
        _customSpeed = customSpeed;
        if (_assigned != n)
        {
            string old = _assigned;
            _pos = fromEnd ? a.Length : 0;
            _assigned = n;
            EmitSignal(nameof(CurrentAnimationChanged), n);
            if (old.Length > 0) EmitSignal(nameof(AnimationChanged), old, n);
        }
        else if (fromEnd && _pos == 0) _pos = a.Length;
        else if (!fromEnd && _pos >= a.Length) _pos = 0;
        else if (_playing) return;
        _playing = true;
        EmitSignal(nameof(AnimationStarted), (StringName)_assigned);
    }

    public void Pause() => _playing = false;

    public void Stop(bool keepState = false)
    {
        _pos = 0;
        _from = null;
        _customSpeed = 1;
        _queue.Clear();
        _playing = false;
        EmitSignal(nameof(CurrentAnimationChanged), "");
    }

    public void Queue(StringName name) => _queue.Add(name);

    /// <summary>
    /// The update and updateOnly flags are ignored here, so a seek only moves the position. In
    /// Godot, update set to true processes the tracks at the new position right away.
    /// </summary>
    public void Seek(double seconds, bool update = false, bool updateOnly = false)
    {
        if (_from == null)
        {
            if (_assigned.Length == 0) return;
            _from = Find(_assigned);
            if (_from == null) return;
        }
        _pos = seconds;
    }

    static double PingPong(double value, double length)
    {
        double x = (value - length) / (length * 2);
        return Math.Abs((x - Math.Floor(x)) * length * 2 - length);
    }

    private protected override void AdvanceClock(double delta)
    {
        if (!_playing || _from == null) return;
        double len = _from.Length;
        double speed = SpeedScale * _customSpeed;
        double next = _pos + delta * speed;
        switch (_from.LoopMode)
        {
            case Animation.LoopModeEnum.Linear:
                _pos = len > 0 ? Mathf.PosMod(next, len) : 0;
                return;
            case Animation.LoopModeEnum.Pingpong:
                _pos = len > 0 ? PingPong(next, len) : 0;
                return;
        }
        bool ended = speed >= 0 ? next >= len : next <= 0;
        _pos = Math.Clamp(next, 0, len);
        if (!ended) return;
        string finished = _assigned;
        if (_queue.Count > 0)
        {
            string n = _queue[0];
            _queue.RemoveAt(0);
            _playing = false;
            Play(n);
        }
        else _playing = false;
        EmitSignal(nameof(AnimationFinished), (StringName)finished);
    }
}
