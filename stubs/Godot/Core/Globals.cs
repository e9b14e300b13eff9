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
    public static void PrintRich(params object[] what) => Print(what);
    public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what.Select(Str)));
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

    public static string[] GetCmdlineArgs() => CmdlineArgs;
    public static string[] GetCmdlineUserArgs() => UserArgs;
    public static string GetName() => "Linux";
    public static string GetExecutablePath() => System.Environment.ProcessPath ?? "";
    public static bool HasEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) != null;
    public static string GetEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) ?? "";
    public static void SetEnvironment(string variable, string value) => System.Environment.SetEnvironmentVariable(variable, value);
    public static string GetUserDataDir() => ProjectSettings.UserPath;
    public static int GetProcessorCount() => System.Environment.ProcessorCount;
    public static string GetLocale() => "tr_TR";
    public static string GetLocaleLanguage() => "tr";
    public static bool IsDebugBuild() => true;
    public static int GetProcessId() => System.Environment.ProcessId;
    public static ulong GetStaticMemoryUsage() => (ulong)GC.GetTotalMemory(false);
    public static void DelayMsec(int msec) => Thread.Sleep(msec);
    public static Error ShellOpen(string uri) => Error.Unavailable;

    /// <summary>A headless debug run: no export template, so the client reads its files from res://.</summary>
    public static bool HasFeature(string tagName) => tagName is "linux" or "pc" or "64" or "x86_64" or "debug" or "editor_runtime";
}

public static partial class Time
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
    public static ulong GetTicksUsec() => (ulong)(Clock.ElapsedTicks * 1_000_000.0 / Stopwatch.Frequency);
    public static double GetUnixTimeFromSystem() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false) =>
        (utc ? DateTime.UtcNow : DateTime.Now).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    public static string GetTimeStringFromSystem(bool utc = false) =>
        (utc ? DateTime.UtcNow : DateTime.Now).ToString("HH:mm:ss", CultureInfo.InvariantCulture);
    public static string GetDateStringFromSystem(bool utc = false) =>
        (utc ? DateTime.UtcNow : DateTime.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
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

    public static string LocalizePath(string path)
    {
        var full = Path.GetFullPath(path);
        var res = Path.GetFullPath(ResPath) + Path.DirectorySeparatorChar;
        return full.StartsWith(res) ? "res://" + full[res.Length..].Replace('\\', '/') : path;
    }

    public static Variant GetSetting(string name, Variant defaultValue = default) =>
        Settings.TryGetValue(name, out var v) ? v : defaultValue;
    public static void SetSetting(string name, Variant value) => Settings[name] = value;
    public static bool HasSetting(string name) => Settings.ContainsKey(name);
}

/// <summary>Loads resources from res:// (the project folder). A missing file gives null, as in
/// Godot; an existing one gives a stand-in of the requested type (nothing is decoded).</summary>
public static partial class ResourceLoader
{
    public enum CacheMode : long { Ignore = 0, Reuse = 1, Replace = 2, IgnoreDeep = 3, ReplaceDeep = 4 }

    static readonly Dictionary<string, Resource> Cache = new();

    public static bool Exists(string path, string typeHint = "") =>
        !string.IsNullOrEmpty(path) && File.Exists(ProjectSettings.GlobalizePath(path));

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
    public Node? Instantiate(GenEditState editState = GenEditState.Disabled) => Make?.Invoke();
    public T? Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => Instantiate() as T;
    public bool CanInstantiate() => Make != null;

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
    public enum GlobalShaderParameterType : long { Bool = 0, Float = 4, Vec2 = 5, Vec3 = 6, Vec4 = 7, Color = 14, Sampler2D = 24 }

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
    public static Variant GlobalShaderParameterGet(StringName name) => Globals.TryGetValue(name, out var v) ? v : default;
    public static void GlobalShaderParameterAdd(StringName name, GlobalShaderParameterType type, Variant defaultValue) => Globals[name] = defaultValue;
    public static ulong GetRenderingInfo(RenderingInfo info) => 0;
    public static string GetVideoAdapterName() => "Headless stand-in";
    public static string GetVideoAdapterVendor() => "none";
    public static string GetCurrentRenderingDriverName() => "dummy";
    public static void ViewportSetMeasureRenderTime(Rid viewport, bool enable) { }
    public static double ViewportGetMeasuredRenderTimeCpu(Rid viewport) => 0;
    public static double ViewportGetMeasuredRenderTimeGpu(Rid viewport) => 0;
    public static void DirectionalSoftShadowFilterSetQuality(ShadowQuality quality) { }
    public static void PositionalSoftShadowFilterSetQuality(ShadowQuality quality) { }
    public static void DirectionalShadowAtlasSetSize(int size, bool is16Bits) { }
    public static void ForceDraw(bool swapBuffers = true, double frameStep = 0) { }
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
    static VSyncMode _vsync = VSyncMode.Enabled;
    static Vector2I _position;

    public static string GetName() => Drawing ? "x11" : "headless";
    public static Vector2I WindowGetSize(int windowId = 0) =>
        Drawing ? Engine.Mainloop?.Root.Size ?? Vector2I.Zero : Vector2I.Zero;
    public static void WindowSetSize(Vector2I size, int windowId = 0)
    {
        if (Drawing && Engine.Mainloop is { } t) t.Root.Size = size;
    }
    public static WindowMode WindowGetMode(int windowId = 0) => Drawing ? _mode : WindowMode.Minimized;
    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;
    public static Vector2I WindowGetPosition(int windowId = 0) => _position;
    public static void WindowSetPosition(Vector2I position, int windowId = 0) => _position = position;
    public static void WindowSetVsyncMode(VSyncMode vsyncMode, int windowId = 0) => _vsync = vsyncMode;
    public static VSyncMode WindowGetVsyncMode(int windowId = 0) => _vsync;
    public static void WindowSetTitle(string title, int windowId = 0) { }
    public static void WindowSetMinSize(Vector2I minSize, int windowId = 0) { }
    public static Rect2I ScreenGetUsableRect(int screen = -1) => Drawing ? new Rect2I(0, 0, 1920, 1040) : new Rect2I();
    public static Vector2I ScreenGetSize(int screen = -1) => Drawing ? new Vector2I(1920, 1080) : Vector2I.Zero;
    public static float ScreenGetScale(int screen = -1) => 1;
    public static int GetScreenCount() => Drawing ? 1 : 0;
    public static Key KeyboardGetKeycodeFromPhysical(Key keycode) => keycode;
    public static void MouseSetMode(Input.MouseModeEnum mouseMode) { }
    public static string ClipboardGet() => _clipboard;
    public static void ClipboardSet(string clipboard) => _clipboard = clipboard;
    static string _clipboard = "";
}
