// Stand-in for the Godot engine API (Godot 4 C#): GodotObject, RefCounted, Resource and the
// signal machinery (C# events raised by name, awaitable with ToSignal).
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

public partial class GodotObject : IDisposable
{
    public const long NotificationPredelete = 1;

    static ulong _nextId = 1;
    readonly ulong _id = _nextId++;
    Dictionary<string, Variant>? _meta;
    Dictionary<string, List<SignalAwaiter>>? _awaiters;
    internal bool Freed;

    public ulong GetInstanceId() => _id;

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance.Freed;

    public virtual bool IsQueuedForDeletion() => false;

    /// <summary>Frees the object now. Nodes leave the tree first (see Node).</summary>
    public void Free()
    {
        if (Freed) return;
        FreeNow();
    }

    internal virtual void FreeNow()
    {
        _Notification((int)NotificationPredelete);
        Freed = true;
    }

    public void Dispose() { GC.SuppressFinalize(this); }

    public virtual void _Notification(int what) { }

    public virtual string GetClass() => GodotClassName(GetType());

    /// <summary>
    /// Every C# type name up the chain counts here, script classes included; Godot's is_class
    /// checks engine class names only.
    /// </summary>
    public bool IsClass(string @class)
    {
        for (var t = GetType(); t != null && t != typeof(object); t = t.BaseType)
            if (t.Name == @class) return true;
        return false;
    }

    /// <summary>Godot's class name of a C# type: the nearest engine type above it.</summary>
    internal static string GodotClassName(Type t)
    {
        while (t.Assembly != typeof(GodotObject).Assembly && t.BaseType != null) t = t.BaseType;
        return t.Name;
    }

    // ---- meta ----
    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;
    public Variant GetMeta(StringName name, Variant @default = default) =>
        _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;
    public bool HasMeta(StringName name) => _meta?.ContainsKey(name) == true;
    public void RemoveMeta(StringName name) => _meta?.Remove(name);

    // ---- properties by name (snake_case as in Godot, or the C# name) ----
    public void Set(StringName property, Variant value) => PropertyPath.Set(this, property, value);
    public Variant Get(StringName property) => PropertyPath.Get(this, property);

    // ---- calls by name ----
    public Variant Call(StringName method, params Variant[] args) => new Callable(this, method).Call(args);
    public void CallDeferred(StringName method, params Variant[] args) => new Callable(this, method).CallDeferred(args);

    // ---- signals ----
    /// <summary>Raises the C# event of that name (the stand-in's signals are C# events) and
    /// resumes every <see cref="ToSignal"/> awaiter on it.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        string name = signal;
        if (FindSignalField(GetType(), name) is { } field && field.GetValue(this) is Delegate d)
        {
            var ps = d.Method.GetParameters();
            var call = new object?[ps.Length];
            for (int i = 0; i < ps.Length; i++)
                call[i] = i < args.Length ? args[i].As(ps[i].ParameterType) : Variant.DefaultOf(ps[i].ParameterType);
            foreach (var one in d.GetInvocationList())
            {
                try { one.DynamicInvoke(call); }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    GD.PushError($"emit_signal '{name}': {e.InnerException}");
                }
            }
        }
        ResumeAwaiters(name, args);
        return Error.Ok;
    }

    internal void ResumeAwaiters(string name, Variant[] args)
    {
        if (_awaiters == null || !_awaiters.TryGetValue(name, out var list) || list.Count == 0) return;
        var now = list.ToArray();
        list.Clear();
        foreach (var a in now) a.Complete(args);
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var a = new SignalAwaiter(this);
        var map = source._awaiters ??= new();
        if (!map.TryGetValue(signal, out var list)) map[signal] = list = new();
        list.Add(a);
        return a;
    }

    static readonly Dictionary<(Type, string), FieldInfo?> SignalFields = new();

    static FieldInfo? FindSignalField(Type type, string name)
    {
        lock (SignalFields)
        {
            if (SignalFields.TryGetValue((type, name), out var f)) return f;
            for (var t = type; t != null && f == null; t = t.BaseType)
            {
                f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null && !typeof(Delegate).IsAssignableFrom(f.FieldType)) f = null;
            }
            return SignalFields[(type, name)] = f;
        }
    }

    public class SignalName
    {
        public static readonly StringName ScriptChanged = "ScriptChanged";
    }

    public class MethodName
    {
        public static readonly StringName Free = "Free";
    }

    public override string ToString() => $"<{GetClass()}#{_id}>";
}

/// <summary>Awaits one emission of a signal; the continuation runs inline when it is emitted,
/// and is dropped if the object that awaits has been freed meanwhile.</summary>
public sealed class SignalAwaiter : INotifyCompletion
{
    readonly GodotObject _owner;
    Action? _continuation;
    Variant[] _result = System.Array.Empty<Variant>();

    internal SignalAwaiter(GodotObject owner) => _owner = owner;

    public bool IsCompleted { get; private set; }
    public SignalAwaiter GetAwaiter() => this;
    public Variant[] GetResult() => _result;

    public void OnCompleted(Action continuation)
    {
        if (IsCompleted) continuation();
        else _continuation = continuation;
    }

    internal void Complete(Variant[] args)
    {
        _result = args;
        IsCompleted = true;
        var c = _continuation;
        _continuation = null;
        if (c != null && GodotObject.IsInstanceValid(_owner)) c();
    }
}

public partial class RefCounted : GodotObject { }

public partial class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
    public string ResourceName { get; set; } = "";

    public event Action? Changed;

    public void EmitChanged() => EmitSignal("Changed");

    /// <summary>A shallow copy: the properties are copied, sub-resources are shared.</summary>
    public virtual Resource Duplicate(bool subresources = false)
    {
        var copy = (Resource)MemberwiseClone();
        copy.ResourcePath = "";
        return copy;
    }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptPathAttribute : Attribute
{
    public ScriptPathAttribute(string path) => Path = path;
    public string Path { get; }
}

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class ExportAttribute : Attribute
{
    /// <summary>
    /// The hint and hint string are discarded; Godot's attribute keeps them as Hint and HintString.
    /// </summary>
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}

public enum PropertyHint { None = 0, Range = 1 }
