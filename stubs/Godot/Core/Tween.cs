// Stand-in for the Godot engine API (Godot 4 C#): Tween and its tweeners, stepped every frame.
namespace Godot;

public partial class Tween : RefCounted
{
    public enum TransitionType : long { Linear = 0, Sine = 1, Quint = 2, Quart = 3, Quad = 4, Expo = 5, Elastic = 6, Cubic = 7, Circ = 8, Bounce = 9, Back = 10, Spring = 11 }
    public enum EaseType : long { In = 0, Out = 1, InOut = 2, OutIn = 3 }
    public enum TweenPauseMode : long { Bound = 0, Stop = 1, Process = 2 }

    public event Action? Finished;
    public event Action<long>? StepFinished;
    public event Action<long>? LoopFinished;

    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Finished = "Finished";
        public static readonly StringName StepFinished = "StepFinished";
        public static readonly StringName LoopFinished = "LoopFinished";
    }

    readonly List<List<Tweener>> _steps = new();
    Node? _bound;
    bool _boundSet, _parallel, _nextParallel, _running = true, _killed, _started;
    int _current, _loops = 1, _loopsDone;
    double _speed = 1;
    internal TransitionType DefaultTrans = TransitionType.Linear;
    internal EaseType DefaultEase = EaseType.InOut;

    public Tween BindNode(Node node) { _bound = node; _boundSet = true; return this; }
    public Tween SetParallel(bool parallel = true) { _parallel = parallel; return this; }
    public Tween Chain() { _nextParallel = false; _chainNext = true; return this; }
    public Tween SetTrans(TransitionType trans) { DefaultTrans = trans; return this; }
    public Tween SetEase(EaseType ease) { DefaultEase = ease; return this; }
    /// <summary>
    /// The pause mode is ignored in this stub, so a tween pauses only when its bound node is
    /// outside the tree; Godot applies the chosen mode.
    /// </summary>
    public Tween SetPauseMode(TweenPauseMode mode) => this;
    bool _chainNext;

    public void Kill() { _killed = true; _running = false; }
    public void Stop() { _running = false; _current = 0; _started = false; }
    public void Pause() => _running = false;
    public void Play() { if (!_killed) { _running = true; if (!SceneTree.AllTweens.Contains(this)) SceneTree.AllTweens.Add(this); } }
    public bool IsRunning() => _running && !_killed;
    public bool IsValid() => !_killed;

    T Append<T>(T tweener) where T : Tweener
    {
        tweener.Owner = this;
        bool together = _steps.Count > 0 && !_chainNext && (_parallel || _nextParallel);
        if (together) _steps[^1].Add(tweener);
        else _steps.Add(new List<Tweener> { tweener });
        _nextParallel = false;
        _chainNext = false;
        return tweener;
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(@object, property, finalVal, duration));
    public IntervalTweener TweenInterval(double time) => Append(new IntervalTweener(time));
    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));
    public MethodTweener TweenMethod(Callable method, Variant from, Variant to, double duration) =>
        Append(new MethodTweener(method, from, to, duration));

    /// <summary>Advances the tween; false once it is over (finished, killed, or its node is gone).</summary>
    internal bool Step(double delta)
    {
        if (_killed) return false;
        if (_boundSet && !IsInstanceValid(_bound)) { _killed = true; return false; }
        if (!_running) return true;
        if (_boundSet && _bound != null && !_bound.IsInsideTree()) return true;
        // A tween with no tweeners is dropped silently here, whereas Godot reports an error for a
        // tween started without commands.
        if (_steps.Count == 0) { _killed = true; return false; }
        double left = delta * _speed;
        while (left >= 0 && !_killed)
        {
            var step = _steps[_current];
            if (!_started) { foreach (var t in step) t.Start(); _started = true; }
            double used = 0;
            bool done = true;
            foreach (var t in step)
            {
                double u = t.Advance(left);
                used = Math.Max(used, u);
                done &= t.Done;
            }
            if (_killed) return false;
            if (!done) return true;
            EmitSignal(nameof(StepFinished), (long)_current);
            left -= used;
            _started = false;
            _current++;
            if (_current < _steps.Count) { if (left <= 0) return true; continue; }
            _current = 0;
            _loopsDone++;
            EmitSignal(nameof(LoopFinished), (long)_loopsDone);
            if (_loops > 0 && _loopsDone >= _loops)
            {
                _running = false;
                _killed = true;
                EmitSignal(nameof(Finished));
                return false;
            }
            if (left <= 0) return true;
        }
        return true;
    }

    internal static double Ease(TransitionType trans, EaseType ease, double t)
    {
        // Spring falls through to a linear curve in this stub, unlike Godot, which gives it its
        // own spring-shaped curve.
        double In(double x) => trans switch
        {
            TransitionType.Linear => x,
            TransitionType.Sine => 1 - Math.Cos(x * Math.PI / 2),
            TransitionType.Quad => x * x,
            TransitionType.Cubic => x * x * x,
            TransitionType.Quart => x * x * x * x,
            TransitionType.Quint => x * x * x * x * x,
            TransitionType.Expo => x <= 0 ? 0 : Math.Pow(2, 10 * (x - 1)),
            TransitionType.Circ => 1 - Math.Sqrt(1 - x * x),
            TransitionType.Back => x * x * (2.70158 * x - 1.70158),
            TransitionType.Elastic => x <= 0 || x >= 1 ? x : -Math.Pow(2, 10 * (x - 1)) * Math.Sin((x - 1.075) * 2 * Math.PI / 0.3),
            TransitionType.Bounce => 1 - BounceOut(1 - x),
            TransitionType.Spring => x,
            _ => x,
        };
        static double BounceOut(double x)
        {
            if (x < 1 / 2.75) return 7.5625 * x * x;
            if (x < 2 / 2.75) { x -= 1.5 / 2.75; return 7.5625 * x * x + 0.75; }
            if (x < 2.5 / 2.75) { x -= 2.25 / 2.75; return 7.5625 * x * x + 0.9375; }
            x -= 2.625 / 2.75; return 7.5625 * x * x + 0.984375;
        }
        t = Math.Clamp(t, 0, 1);
        return ease switch
        {
            EaseType.In => In(t),
            EaseType.Out => 1 - In(1 - t),
            EaseType.InOut => t < 0.5 ? In(t * 2) / 2 : 1 - In((1 - t) * 2) / 2,
            _ => t < 0.5 ? (1 - In(1 - t * 2)) / 2 : 0.5 + In(t * 2 - 1) / 2,
        };
    }

    /// <summary>Interpolates numbers, vectors and colours; other values jump at the end.</summary>
    internal static Variant Interpolate(Variant a, Variant b, double w)
    {
        float f = (float)w;
        return b.Obj switch
        {
            double or float or long or int when a.VariantType is Variant.Type.Int or Variant.Type.Float =>
                b.VariantType == Variant.Type.Int && a.VariantType == Variant.Type.Int
                    ? (Variant)(long)Math.Round(a.AsDouble() + (b.AsDouble() - a.AsDouble()) * w)
                    : a.AsDouble() + (b.AsDouble() - a.AsDouble()) * w,
            Vector2 vb when a.Obj is Vector2 va => va.Lerp(vb, f),
            Vector3 vb when a.Obj is Vector3 va => va.Lerp(vb, f),
            Color cb when a.Obj is Color ca => ca.Lerp(cb, f),
            Quaternion qb when a.Obj is Quaternion qa => qa.Slerp(qb, f),
            _ => w >= 1 ? b : a,
        };
    }
}

public abstract partial class Tweener : RefCounted
{
    public event Action? Finished;
    internal Tween? Owner;
    internal bool Done;
    internal abstract void Start();
    /// <summary>Advances by up to <paramref name="delta"/>; returns the time used.</summary>
    internal abstract double Advance(double delta);
    internal void Finish() { Done = true; EmitSignal(nameof(Finished)); }
}

public partial class PropertyTweener : Tweener
{
    readonly GodotObject _obj;
    readonly string _path;
    readonly Variant _final;
    readonly double _duration;
    Variant _from, _start;
    bool _hasFrom, _relative, _fromCurrent;
    double _t, _delay;
    Tween.TransitionType? _trans;
    Tween.EaseType? _ease;

    internal PropertyTweener(GodotObject obj, NodePath property, Variant final, double duration)
    {
        _obj = obj;
        _path = property;
        _final = final;
        _duration = duration;
    }

    public PropertyTweener From(Variant value) { _from = value; _hasFrom = true; return this; }
    public PropertyTweener SetTrans(Tween.TransitionType trans) { _trans = trans; return this; }
    public PropertyTweener SetEase(Tween.EaseType ease) { _ease = ease; return this; }

    Variant Target => !_relative ? _final : _start.Obj switch
    {
        Vector3 v3 => v3 + _final.AsVector3(),
        Vector2 v2 => v2 + _final.AsVector2(),
        _ when _start.VariantType is Variant.Type.Float or Variant.Type.Int => _start.AsDouble() + _final.AsDouble(),
        _ => _final,
    };

    internal override void Start()
    {
        Done = false;
        _t = 0;
        if (!IsInstanceValid(_obj)) return;
        _start = _hasFrom && !_fromCurrent ? _from : _obj.Get(_path);
        if (_hasFrom && !_fromCurrent) _obj.Set(_path, _from);
    }

    internal override double Advance(double delta)
    {
        if (Done) return 0;
        if (!IsInstanceValid(_obj)) { Finish(); return 0; }
        double before = _t;
        _t += delta;
        if (_t < _delay) return delta;
        double span = _duration <= 0 ? 0 : Math.Min(1, (_t - _delay) / _duration);
        var trans = _trans ?? Owner?.DefaultTrans ?? Tween.TransitionType.Linear;
        var ease = _ease ?? Owner?.DefaultEase ?? Tween.EaseType.InOut;
        _obj.Set(_path, Tween.Interpolate(_start, Target, _duration <= 0 ? 1 : Tween.Ease(trans, ease, span)));
        if (_duration <= 0 || _t - _delay >= _duration)
        {
            Finish();
            return Math.Max(0, _delay + _duration - before);
        }
        return delta;
    }
}

public partial class IntervalTweener : Tweener
{
    readonly double _time;
    double _t;
    internal IntervalTweener(double time) => _time = time;
    internal override void Start() { Done = false; _t = 0; }
    internal override double Advance(double delta)
    {
        if (Done) return 0;
        double before = _t;
        _t += delta;
        if (_t < _time) return delta;
        Finish();
        return Math.Max(0, _time - before);
    }
}

public partial class CallbackTweener : Tweener
{
    readonly Callable _callback;
    double _delay, _t;
    internal CallbackTweener(Callable callback) => _callback = callback;
    internal override void Start() { Done = false; _t = 0; }
    internal override double Advance(double delta)
    {
        if (Done) return 0;
        double before = _t;
        _t += delta;
        if (_t < _delay) return delta;
        Finish();
        // Finish runs before the callback, so Finished is emitted before the callable is invoked;
        // Godot invokes the callback first and then finishes the tweener.
        _callback.Call();
        return Math.Max(0, _delay - before);
    }
}

public partial class MethodTweener : Tweener
{
    readonly Callable _method;
    readonly Variant _from, _to;
    readonly double _duration;
    double _t, _delay;
    Tween.TransitionType? _trans;
    Tween.EaseType? _ease;

    internal MethodTweener(Callable method, Variant from, Variant to, double duration)
    {
        _method = method;
        _from = from;
        _to = to;
        _duration = duration;
    }

    public MethodTweener SetTrans(Tween.TransitionType trans) { _trans = trans; return this; }
    public MethodTweener SetEase(Tween.EaseType ease) { _ease = ease; return this; }

    internal override void Start() { Done = false; _t = 0; }
    internal override double Advance(double delta)
    {
        if (Done) return 0;
        double before = _t;
        _t += delta;
        if (_t < _delay) return delta;
        double span = _duration <= 0 ? 1 : Math.Min(1, (_t - _delay) / _duration);
        var w = Tween.Ease(_trans ?? Owner?.DefaultTrans ?? Tween.TransitionType.Linear, _ease ?? Owner?.DefaultEase ?? Tween.EaseType.InOut, span);
        bool last = span >= 1;
        // On the last step Finish runs before the method receives its final value, so Finished
        // fires before that call, whereas Godot makes the call first and then finishes the
        // tweener.
        if (last) Finish();
        _method.Call(Tween.Interpolate(_from, _to, w));
        return last ? Math.Max(0, _delay + _duration - before) : delta;
    }
}
