// Stand-in for the Godot engine API (Godot 4 C#): GD, OS, Time, ProjectSettings, ResourceLoader,
// Performance, RenderingServer, DisplayServer and PackedScene. Nothing is rendered.
using System.Diagnostics;
using System.Globalization;

namespace Godot;

public static partial class GD
{
    static readonly RandomNumberGenerator Rng = new();
    static GD() => Rng.Randomize();

    public static void Print(string what) => Console.WriteLine(what);
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what.Select(Str)));
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushError(params object[] what) => PushError(string.Concat(what.Select(Str)));
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static void PushWarning(params object[] what) => PushWarning(string.Concat(what.Select(Str)));

    static string Str(object? o) => o switch
    {
        null => "<null>",
        float f => f.ToString(CultureInfo.InvariantCulture),
        double d => d.ToString(CultureInfo.InvariantCulture),
        _ => Convert.ToString(o, CultureInfo.InvariantCulture) ?? "",
    };

    public static uint Randi() => Rng.Randi();
    public static float Randf() => Rng.Randf();
    /// <summary>
    /// The bounds are narrowed to float before drawing, so the result has only float precision,
    /// unlike Godot, whose GD.RandRange for doubles works in double precision.
    /// </summary>
    public static double RandRange(double from, double to) => Rng.RandfRange((float)from, (float)to);
    public static int RandRange(int from, int to) => Rng.RandiRange(from, to);
    public static double Randfn(double mean, double deviation) => Rng.Randfn((float)mean, (float)deviation);
    public static void Randomize() => Rng.Randomize();
    public static void Seed(ulong seed) => Rng.Seed = seed;

    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path)!;
    public static Resource Load(string path) => ResourceLoader.Load(path)!;
}

public static partial class OS
{
    /// <summary>All command-line arguments, and those after "--" for the game; set by the host.</summary>
    public static string[] CmdlineArgs { get; set; } = System.Array.Empty<string>();
    public static string[] UserArgs { get; set; } = System.Array.Empty<string>();

    public static string[] GetCmdlineUserArgs() => UserArgs;
    /// <summary>
    /// This stub always reports "Linux", whatever the host system is; Godot returns the name of the
    /// system it actually runs on.
    /// </summary>
    public static string GetName() => "Linux";
    public static string GetExecutablePath() => System.Environment.ProcessPath ?? "";
    public static bool HasEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) != null;

    /// <summary>A headless debug run: no export template, so the client reads its files from res://.</summary>
    public static bool HasFeature(string tagName) => tagName is "linux" or "pc" or "64" or "x86_64" or "debug" or "editor_runtime";
}

public static partial class Time
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// The clock starts the first time Time is used, not at engine start as in Godot, so early
    /// ticks read lower than Godot's would.
    /// </summary>
    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
    public static ulong GetTicksUsec() => (ulong)(Clock.ElapsedTicks * 1_000_000.0 / Stopwatch.Frequency);
    public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
}

public static partial class ProjectSettings
{
    /// <summary>The folder res:// points at (the one holding project.godot); set by the host.</summary>
    public static string ResPath { get; set; } = Directory.GetCurrentDirectory();
    /// <summary>The folder user:// points at; set by the host.</summary>
    public static string UserPath { get; set; } = Path.Combine(Path.GetTempPath(), "godot-user");
    static readonly Dictionary<string, Variant> Settings = new();

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.GetFullPath(Path.Combine(ResPath, path["res://".Length..]));
        if (path.StartsWith("user://")) return Path.GetFullPath(Path.Combine(UserPath, path["user://".Length..]));
        return path;
    }

    public static void SetSetting(string name, Variant value) => Settings[name] = value;
}

/// <summary>Loads resources from res:// (the project folder). A missing file gives null, as in
/// Godot; an existing one gives a stand-in of the requested type (nothing is decoded).</summary>
public static partial class ResourceLoader
{
    public enum CacheMode : long { Ignore = 0, Reuse = 1, Replace = 2, IgnoreDeep = 3, ReplaceDeep = 4 }

    static readonly Dictionary<string, Resource> Cache = new();

    public static bool Exists(string path, string typeHint = "") =>
        !string.IsNullOrEmpty(path) && File.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>
    /// The type hint is ignored here; the type asked for alone decides what is created.
    /// </summary>
    public static T? Load<T>(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
        Load(path, typeHint, cacheMode, typeof(T)) as T;

    public static Resource? Load(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) =>
        Load(path, typeHint, cacheMode, typeof(Resource));

    static Resource? Load(string path, string? typeHint, CacheMode cacheMode, Type want)
    {
        if (!Exists(path))
        {
            GD.PushError($"Cannot open file '{path}'.");
            return null;
        }
        if (cacheMode == CacheMode.Reuse && Cache.TryGetValue(path, out var hit) && want.IsInstanceOfType(hit)) return hit;
        var res = Create(path, want);
        if (res == null) return null;
        res.ResourcePath = path;
        // IgnoreDeep stores the result in the cache here, just as Reuse and Replace do, whereas in
        // Godot both ignore modes leave the cache alone.
        if (cacheMode != CacheMode.Ignore) Cache[path] = res;
        return res;
    }

    public static Func<string, Type, Resource?>? Factory { get; set; }

    static Resource? Create(string path, Type want)
    {
        if (Factory?.Invoke(path, want) is { } made) return made;
        if (!want.IsAbstract && want.GetConstructor(Type.EmptyTypes) != null) return (Resource)Activator.CreateInstance(want)!;
        return null;
    }
}

public partial class PackedScene : Resource
{
    public Func<Node?>? Make { get; set; }
    /// <summary>
    /// The node comes only from Make, never from the file, and the edit state is ignored; with Make
    /// unset this gives null.
    /// </summary>
    public Node? Instantiate(GenEditState editState = GenEditState.Disabled) => Make?.Invoke();
    public T? Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => Instantiate() as T;

    public enum GenEditState : long { Disabled = 0, Instance = 1, Main = 2, MainInherited = 3 }
}

public static partial class Performance
{
    public enum Monitor : long
    {
        TimeFps = 0, TimeProcess = 1, TimePhysicsProcess = 2, TimeNavigationProcess = 3, MemoryStatic = 4,
        MemoryStaticMax = 5, MemoryMessageBufferMax = 6, ObjectCount = 7, ObjectResourceCount = 8,
        ObjectNodeCount = 9, ObjectOrphanNodeCount = 10, RenderTotalObjectsInFrame = 11,
        RenderTotalPrimitivesInFrame = 12, RenderTotalDrawCallsInFrame = 13, RenderVideoMemUsed = 14,
        RenderTextureMemUsed = 15, RenderBufferMemUsed = 16,
    }

    /// <summary>
    /// Only these four monitors carry a value; every other monitor reads 0. MemoryStatic reports
    /// the managed heap, not the engine's static memory.
    /// </summary>
    public static double GetMonitor(Monitor monitor) => monitor switch
    {
        Monitor.TimeFps => Engine.GetFramesPerSecond(),
        Monitor.TimeProcess => Engine.Mainloop?.LastDelta ?? 0,
        Monitor.ObjectNodeCount => Engine.Mainloop?.GetNodeCount() ?? 0,
        Monitor.MemoryStatic => GC.GetTotalMemory(false),
        _ => 0,
    };
}

public static partial class Engine
{
    internal static SceneTree? Mainloop => MainLoop as SceneTree;
}

/// <summary>The rendering server's signals; the frame-draw signals fire only in display mode.</summary>
public partial class RenderingServerInstance : GodotObject
{
    public event Action? FramePreDraw;
    public event Action? FramePostDraw;
}

public static partial class RenderingServer
{
    public enum ShadowQuality : long { Hard = 0, SoftVeryLow = 1, SoftLow = 2, SoftMedium = 3, SoftHigh = 4, SoftUltra = 5, Max = 6 }
    public enum RenderingInfo : long { TotalObjectsInFrame = 0, TotalPrimitivesInFrame = 1, TotalDrawCallsInFrame = 2, TextureMemUsed = 3, BufferMemUsed = 4, VideoMemUsed = 5 }

    internal static readonly RenderingServerInstance Instance = new();
    public static GodotObject Singleton => Instance;

    public static event Action FramePreDraw { add => Instance.FramePreDraw += value; remove => Instance.FramePreDraw -= value; }
    public static event Action FramePostDraw { add => Instance.FramePostDraw += value; remove => Instance.FramePostDraw -= value; }

    public class SignalName
    {
        public static readonly StringName FramePreDraw = "FramePreDraw";
        public static readonly StringName FramePostDraw = "FramePostDraw";
    }

    static readonly Dictionary<string, Variant> Globals = new();
    public static void GlobalShaderParameterSet(StringName name, Variant value) => Globals[name] = value;
    /// <summary>
    /// The rendering info always reads 0, and the viewport and shadow setters below do nothing.
    /// </summary>
    public static ulong GetRenderingInfo(RenderingInfo info) => 0;
    public static string GetVideoAdapterName() => "Headless stand-in";
    public static string GetVideoAdapterVendor() => "none";
    public static string GetCurrentRenderingDriverName() => "dummy";
    public static void ViewportSetMeasureRenderTime(Rid viewport, bool enable) { }
    public static double ViewportGetMeasuredRenderTimeCpu(Rid viewport) => 0;
    public static double ViewportGetMeasuredRenderTimeGpu(Rid viewport) => 0;
    public static void DirectionalSoftShadowFilterSetQuality(ShadowQuality quality) { }
    public static void DirectionalShadowAtlasSetSize(int size, bool is16Bits) { }
}

/// <summary>The display server. By default it is Godot's "headless" one (no window, no frames
/// drawn); the host's display mode gives a window whose frames are "drawn" blank.</summary>
public static partial class DisplayServer
{
    public enum WindowMode : long { Windowed = 0, Minimized = 1, Maximized = 2, Fullscreen = 3, ExclusiveFullscreen = 4 }
    public enum VSyncMode : long { Disabled = 0, Enabled = 1, Adaptive = 2, Mailbox = 3 }

    /// <summary>True in the host's display mode: frames are drawn and the window has a size.</summary>
    public static bool Drawing { get; set; }
    static WindowMode _mode = WindowMode.Windowed;

    public static string GetName() => Drawing ? "x11" : "headless";
    public static Vector2I WindowGetSize(int windowId = 0) =>
        Drawing ? Engine.Mainloop?.Root.Size ?? Vector2I.Zero : Vector2I.Zero;
    public static void WindowSetSize(Vector2I size, int windowId = 0)
    {
        if (Drawing && Engine.Mainloop is { } t) t.Root.Size = size;
    }
    public static WindowMode WindowGetMode(int windowId = 0) => Drawing ? _mode : WindowMode.Minimized;
    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;
    public static void WindowSetPosition(Vector2I position, int windowId = 0) { }
    public static void WindowSetVsyncMode(VSyncMode vsyncMode, int windowId = 0) { }
    /// <summary>
    /// The usable rect is a fixed 1920 by 1040 at the origin, not the real screen that Godot would
    /// report.
    /// </summary>
    public static Rect2I ScreenGetUsableRect(int screen = -1) => Drawing ? new Rect2I(0, 0, 1920, 1040) : new Rect2I();
    /// <summary>
    /// The key comes back unchanged; Godot maps a physical key through the active keyboard layout.
    /// </summary>
    public static Key KeyboardGetKeycodeFromPhysical(Key keycode) => keycode;
}
