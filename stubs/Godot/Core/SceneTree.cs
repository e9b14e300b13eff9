// Stand-in for the Godot engine API (Godot 4 C#): MainLoop, SceneTree and its frame loop in
// Godot's order, SceneTreeTimer, Timer, and the main-thread SynchronizationContext.
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Godot;

public delegate void NodeAddedEventHandler(Node node);
public delegate void NodeRemovedEventHandler(Node node);

public partial class MainLoop : GodotObject { }

public partial class SceneTree : MainLoop
{
    internal static readonly List<Node> DeleteQueue = new();
    internal static readonly List<Tween> AllTweens = new();
    readonly List<SceneTreeTimer> _timers = new();
    readonly List<CanvasItem> _redraws = new();
    readonly HashSet<CanvasItem> _redrawSet = new();
    Node? _pendingScene;
    bool _quit;

    public event Action? ProcessFrame;
    public event Action? PhysicsFrame;
    public event Action? TreeChanged;
    public event NodeAddedEventHandler? NodeAdded;
    public event NodeRemovedEventHandler? NodeRemoved;
    public event Action? SceneChanged;

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName ProcessFrame = "ProcessFrame";
        public static readonly StringName PhysicsFrame = "PhysicsFrame";
        public static readonly StringName NodeAdded = "NodeAdded";
        public static readonly StringName TreeChanged = "TreeChanged";
    }

    /// <summary>Maps a scene path (res://scenes/X.tscn) to a new root node; set by the host.</summary>
    public static Func<string, Node?>? SceneFactory { get; set; }

    public SceneTree()
    {
        Root = new Window { Name = "root" };
        Root.Visible = true;
        Engine.MainLoop = this;
    }

    public Window Root { get; }
    public Node? CurrentScene { get; set; }
    public bool AutoAcceptQuit { get; set; } = true;
    public bool Paused { get; set; }
    public bool QuitRequested => _quit;
    public int ExitCode { get; private set; }
    internal double LastDelta { get; private set; }

    /// <summary>Puts the root in the tree; autoloads and the main scene are added after this.</summary>
    public void Initialize()
    {
        Root.PropagateEnterTree(this);
        Root.PropagateReady();
    }

    internal void OnNodeAdded(Node n)
    {
        EmitSignal(nameof(NodeAdded), n);
        EmitSignal(nameof(TreeChanged));
    }

    internal void OnNodeRemoved(Node n)
    {
        if (n == CurrentScene) CurrentScene = null;
        EmitSignal(nameof(NodeRemoved), n);
        EmitSignal(nameof(TreeChanged));
    }

    public Error ChangeSceneToFile(string path)
    {
        var scene = SceneFactory?.Invoke(path);
        if (scene == null)
        {
            GD.PushError($"change_scene_to_file: cannot open scene '{path}'.");
            return Error.CantOpen;
        }
        return ChangeSceneToNode(scene);
    }

    /// <summary>As in Godot 4: the old scene leaves the tree now; at the end of the frame it is
    /// freed and the new scene is added and made current.</summary>
    Error ChangeSceneToNode(Node scene)
    {
        if (_pendingScene != null) DeleteQueue.Add(_pendingScene);
        _pendingScene = scene;
        var old = CurrentScene;
        if (old != null)
        {
            if (old.GetParent() == Root) Root.RemoveChild(old);
            CurrentScene = null;
        }
        MessageQueue.Push(() =>
        {
            if (old != null && !old.Freed) old.FreeNow();
            if (_pendingScene != scene) return;
            _pendingScene = null;
            Root.AddChild(scene);
            CurrentScene = scene;
            EmitSignal(nameof(SceneChanged));
        });
        return Error.Ok;
    }

    /// <summary>
    /// All three options are ignored in this stub, so every timer counts down by the raw frame
    /// delta even while the tree is paused, unlike Godot, which honours processAlways,
    /// processInPhysics and ignoreTimeScale.
    /// </summary>
    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(t);
        return t;
    }

    public Tween CreateTween()
    {
        var t = new Tween();
        AllTweens.Add(t);
        return t;
    }

    public Godot.Collections.Array<Node> GetNodesInGroup(StringName group) =>
        new(Root.Subtree().Where(n => n.IsInGroup(group)));

    public int GetNodeCount() => Root.Subtree().Count();

    public void Quit(int exitCode = 0)
    {
        _quit = true;
        ExitCode = exitCode;
    }

    internal void QueueRedraw(CanvasItem item)
    {
        if (_redrawSet.Add(item)) _redraws.Add(item);
    }

    /// <summary>One frame, in the order of Godot's SceneTree::process.</summary>
    public void Iterate(double delta)
    {
        // This frame loop has no physics step, so PhysicsFrame is never emitted and
        // _PhysicsProcess never runs, unlike Godot's main loop.
        LastDelta = delta;
        Engine.FrameStarted(delta);
        EmitSignal(nameof(ProcessFrame));
        Flush();
        foreach (var n in Root.Subtree().ToList())
        {
            if (n.Freed || n.TreeRef != this || !n.CanProcess()) continue;
            n.EngineProcess(delta);
            if (n.WantsProcess && !n.Freed && n.TreeRef == this) Guard(() => n._Process(delta));
        }
        Flush();
        ProcessTimers(delta);
        ProcessTweens(delta);
        FlushDeleteQueue();
        Flush();
        FrameSync.Drain();
        if (DisplayServer.Drawing)
        {
            RenderingServer.Instance.EmitSignal(nameof(RenderingServerInstance.FramePreDraw));
            RenderingServer.Instance.EmitSignal(nameof(RenderingServerInstance.FramePostDraw));
        }
    }

    static void Guard(Action a)
    {
        try { a(); }
        catch (Exception e) { GD.PushError(e.ToString()); }
    }

    void Flush()
    {
        MessageQueue.Flush();
        while (_redraws.Count > 0)
        {
            var items = _redraws.ToArray();
            _redraws.Clear();
            _redrawSet.Clear();
            foreach (var c in items)
                if (!c.Freed && c.IsInsideTree()) Guard(c.RunDraw);
            MessageQueue.Flush();
        }
    }

    void ProcessTimers(double delta)
    {
        foreach (var t in _timers.ToArray())
        {
            t.TimeLeft -= delta;
            if (t.TimeLeft > 0) continue;
            _timers.Remove(t);
            Guard(() => t.EmitSignal(nameof(SceneTreeTimer.Timeout)));
        }
    }

    static void ProcessTweens(double delta)
    {
        foreach (var t in AllTweens.ToArray())
            if (!t.Step(delta)) AllTweens.Remove(t);
    }

    static void FlushDeleteQueue()
    {
        while (DeleteQueue.Count > 0)
        {
            var items = DeleteQueue.ToArray();
            DeleteQueue.Clear();
            foreach (var n in items)
                if (!n.Freed) Guard(n.FreeNow);
        }
    }

    /// <summary>Frees the whole tree the way Godot does at exit (Predelete reaches every node).</summary>
    public void Finish()
    {
        FlushDeleteQueue();
        if (!Root.Freed)
        {
            Root.PropagateExitTree();
            Guard(Root.FreeNow);
        }
    }
}

public partial class SceneTreeTimer : RefCounted
{
    public event Action? Timeout;
    public double TimeLeft { get; set; }

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Timeout = "Timeout";
    }
}

/// <summary>Timer node: counts down while processing and emits Timeout.</summary>
public partial class Timer : Node
{
    public event Action? Timeout;
    public double WaitTime { get; set; } = 1;
    public bool OneShot { get; set; }
    public bool Autostart { get; set; }
    public bool Paused { get; set; }
    public double TimeLeft { get; private set; }
    bool _running;

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Timeout = "Timeout";
    }

    public void Start(double timeSec = -1)
    {
        if (timeSec > 0) WaitTime = timeSec;
        TimeLeft = WaitTime;
        _running = true;
    }

    public void Stop() { _running = false; TimeLeft = 0; }

    private protected override void OnEnterTree()
    {
        if (Autostart && !_running) Start();
    }

    internal override void EngineProcess(double delta)
    {
        if (!_running || Paused) return;
        TimeLeft -= delta;
        if (TimeLeft > 0) return;
        if (OneShot) { _running = false; TimeLeft = 0; }
        else TimeLeft += WaitTime;
        EmitSignal(nameof(Timeout));
    }
}

/// <summary>Work posted from other threads (await continuations) runs on the main thread,
/// once per frame, as Godot's GodotSynchronizationContext does.</summary>
public sealed class FrameSync : SynchronizationContext
{
    static readonly ConcurrentQueue<(SendOrPostCallback, object?)> Queue = new();
    static int _mainThread;

    public static void Install()
    {
        _mainThread = System.Environment.CurrentManagedThreadId;
        SetSynchronizationContext(new FrameSync());
    }

    public override void Post(SendOrPostCallback d, object? state) => Queue.Enqueue((d, state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (System.Environment.CurrentManagedThreadId == _mainThread) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
        done.Wait();
    }

    public static void Drain()
    {
        int n = Queue.Count;
        while (n-- > 0 && Queue.TryDequeue(out var item))
        {
            try { item.Item1(item.Item2); }
            catch (Exception e) { GD.PushError(e.ToString()); }
        }
    }
}

public static partial class Engine
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static ulong _frames;
    static double _fps, _fpsWindow;
    static int _fpsFrames;

    public static MainLoop? MainLoop { get; internal set; }
    public static MainLoop GetMainLoop() => MainLoop!;
    public static int MaxFps { get; set; }
    /// <summary>
    /// Iterate passes delta through unscaled, so TimeScale has no effect on processing, timers or
    /// tweens here, unlike Godot, which scales the process delta by it.
    /// </summary>
    public static double TimeScale { get; set; } = 1;
    public static ulong GetProcessFrames() => _frames;
    public static double GetFramesPerSecond() => _fps;
    /// <summary>
    /// This stub returns a fixed dictionary holding only the major, minor and patch keys, while
    /// Godot's version info also carries entries such as status, build, hex and string.
    /// </summary>
    public static Godot.Collections.Dictionary GetVersionInfo() => new() { ["major"] = 4, ["minor"] = 4, ["patch"] = 1 };
    internal static double Seconds => Clock.Elapsed.TotalSeconds;

    internal static void FrameStarted(double delta)
    {
        _frames++;
        _fpsWindow += delta;
        _fpsFrames++;
        if (_fpsWindow >= 1)
        {
            _fps = _fpsFrames / _fpsWindow;
            _fpsWindow = 0;
            _fpsFrames = 0;
        }
    }
}
