// Stand-in for the Godot engine API (Godot 4 C#): Callable, the deferred-call queue, and
// property access by Godot's snake_case paths ("modulate:a", "instance_shader_parameters/x").
using System.Reflection;

namespace Godot;

public readonly partial struct Callable
{
    readonly Delegate? _delegate;
    readonly GodotObject? _target;
    readonly StringName? _method;

    public Callable(GodotObject target, StringName method)
    {
        _target = target;
        _method = method;
        _delegate = null;
    }

    Callable(Delegate d)
    {
        _delegate = d;
        _target = d.Target as GodotObject;
        _method = d.Method.Name;
    }

    public GodotObject? Target => _target;
    public StringName Method => _method ?? new StringName();
    public Delegate? Delegate => _delegate;
    public bool IsValid() => _delegate != null || (_target != null && GodotObject.IsInstanceValid(_target) && FindMethod(_target.GetType(), _method!, -1) != null);

    public static Callable From(Action action) => new(action);
    public static Callable From<T0>(Action<T0> action) => new(action);
    public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
    public static Callable From<T0, T1, T2>(Action<T0, T1, T2> action) => new(action);
    public static Callable From<TResult>(Func<TResult> func) => new(func);
    public static Callable From<T0, TResult>(Func<T0, TResult> func) => new(func);
    public static Callable From<T0, T1, TResult>(Func<T0, T1, TResult> func) => new(func);

    public Variant Call(params Variant[] args)
    {
        if (_delegate != null) return Invoke(_delegate.Method, _delegate.Target, _delegate, args);
        if (_target == null || _method == null || !GodotObject.IsInstanceValid(_target))
        {
            GD.PushError($"Callable.call: invalid target for '{_method}'.");
            return default;
        }
        var m = FindMethod(_target.GetType(), _method, args.Length);
        if (m == null)
        {
            GD.PushError($"Callable.call: method '{_method}' not found on {_target}.");
            return default;
        }
        return Invoke(m, _target, null, args);
    }

    public void CallDeferred(params Variant[] args)
    {
        var self = this;
        MessageQueue.Push(() => self.Call(args));
    }

    static Variant Invoke(MethodInfo m, object? target, Delegate? d, Variant[] args)
    {
        var ps = m.GetParameters();
        var call = new object?[ps.Length];
        // Missing arguments take the parameter's default or the type's default in this stub.
        // Godot's Callable.From trampolines instead throw on an argument count mismatch.
        for (int i = 0; i < ps.Length; i++)
            call[i] = i < args.Length ? args[i].As(ps[i].ParameterType)
                : ps[i].HasDefaultValue ? ps[i].DefaultValue : Variant.DefaultOf(ps[i].ParameterType);
        try
        {
            object? r = d != null ? d.DynamicInvoke(call) : m.Invoke(target, call);
            return Variant.FromObject(r);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    /// <summary>A method by its C# name or Godot's snake_case name, taking <paramref name="argc"/>
    /// arguments (any count when -1).</summary>
    internal static MethodInfo? FindMethod(Type type, string name, int argc)
    {
        string pascal = PropertyPath.Pascal(name);
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        for (var t = type; t != null; t = t.BaseType)
            foreach (var m in t.GetMethods(all | BindingFlags.DeclaredOnly))
            {
                if (m.Name != name && m.Name != pascal) continue;
                var ps = m.GetParameters();
                if (argc < 0 || ps.Length == argc || (argc < ps.Length && ps.Skip(argc).All(p => p.HasDefaultValue)))
                    return m;
            }
        return null;
    }
}

/// <summary>Godot's message queue: calls deferred to the end of the current frame step.</summary>
public static class MessageQueue
{
    static readonly Queue<Action> Queue = new();
    public static void Push(Action a) { lock (Queue) Queue.Enqueue(a); }

    /// <summary>Runs every queued call, including calls queued while flushing.</summary>
    public static void Flush()
    {
        while (true)
        {
            Action a;
            lock (Queue) { if (Queue.Count == 0) return; a = Queue.Dequeue(); }
            try { a(); }
            catch (Exception e) { GD.PushError("Deferred call failed: " + e); }
        }
    }
}

/// <summary>Reads and writes properties by Godot paths: "position:y", "modulate:a", "self_modulate",
/// "instance_shader_parameters/progress".</summary>
internal static class PropertyPath
{
    internal static string Pascal(string snake)
    {
        if (!snake.Contains('_') && snake.Length > 0 && char.IsUpper(snake[0])) return snake;
        var parts = snake.Split('_', StringSplitOptions.RemoveEmptyEntries);
        return string.Concat(parts.Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }

    static PropertyInfo? Prop(object o, string name) =>
        o.GetType().GetProperty(Pascal(name), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    public static Variant Get(GodotObject o, string path)
    {
        var parts = path.Split(':');
        object? value;
        if (parts[0].StartsWith("instance_shader_parameters/"))
            value = o.Call("GetInstanceShaderParameter", parts[0]["instance_shader_parameters/".Length..]).Obj;
        else if (parts[0].StartsWith("shader_parameter/"))
            value = o.Call("GetShaderParameter", parts[0]["shader_parameter/".Length..]).Obj;
        else if (Prop(o, parts[0]) is { CanRead: true } p) value = p.GetValue(o);
        else { GD.PushError($"Property '{path}' not found on {o}."); return default; }
        foreach (var sub in parts.Skip(1)) value = GetComponent(value, sub);
        return Variant.FromObject(value);
    }

    public static void Set(GodotObject o, string path, Variant value)
    {
        var parts = path.Split(':');
        if (parts[0].StartsWith("instance_shader_parameters/"))
        {
            o.Call("SetInstanceShaderParameter", parts[0]["instance_shader_parameters/".Length..], value);
            return;
        }
        if (parts[0].StartsWith("shader_parameter/"))
        {
            o.Call("SetShaderParameter", parts[0]["shader_parameter/".Length..], value);
            return;
        }
        var p = Prop(o, parts[0]);
        if (p == null || !p.CanWrite) { GD.PushError($"Property '{path}' not found on {o}."); return; }
        if (parts.Length == 1) { p.SetValue(o, value.As(p.PropertyType)); return; }
        // One level of sub-name is what the client uses ("color:a", "position:y").
        object? whole = p.GetValue(o);
        whole = SetComponent(whole, parts[1], value);
        p.SetValue(o, whole);
    }

    static FieldInfo? Component(Type t, string sub) =>
        t.GetField(sub.ToUpperInvariant(), BindingFlags.Instance | BindingFlags.Public)
        ?? t.GetField(Pascal(sub), BindingFlags.Instance | BindingFlags.Public);

    static object? GetComponent(object? v, string sub)
    {
        if (v == null) return null;
        if (Component(v.GetType(), sub) is { } f) return f.GetValue(v);
        return v.GetType().GetProperty(Pascal(sub))?.GetValue(v);
    }

    static object? SetComponent(object? v, string sub, Variant value)
    {
        if (v == null) return null;
        if (Component(v.GetType(), sub) is { } f) f.SetValue(v, value.As(f.FieldType));
        else if (v.GetType().GetProperty(Pascal(sub)) is { CanWrite: true } p) p.SetValue(v, value.As(p.PropertyType));
        return v;
    }
}
