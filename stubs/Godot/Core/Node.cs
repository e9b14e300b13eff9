// Stand-in for the Godot engine API (Godot 4 C#): Node, the scene-tree node with Godot's
// lifecycle order (_EnterTree pre-order, _Ready post-order, _ExitTree children first).
using System.Reflection;
using System.Text.RegularExpressions;
using Godot.Collections;

namespace Godot;

public delegate void ChildEnteredTreeEventHandler(Node node);
public delegate void ChildExitingTreeEventHandler(Node node);
public delegate void ChildOrderChangedEventHandler();

public partial class Node : GodotObject
{
    public const long NotificationEnterTree = 10;
    public const long NotificationExitTree = 11;
    public const long NotificationReady = 13;
    public const long NotificationParented = 18;
    public const long NotificationUnparented = 19;
    public const long NotificationDragBegin = 21;
    public const long NotificationDragEnd = 22;
    public const long NotificationWMCloseRequest = 1006;

    public enum ProcessModeEnum : long { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }
    public enum InternalMode : long { Disabled = 0, Front = 1, Back = 2 }

    StringName _name = new();
    Node? _parent;
    readonly List<Node> _children = new();
    HashSet<Node>? _internal;
    HashSet<string>? _groups;
    internal SceneTree? TreeRef;
    bool _readyDone, _queued;
    bool _processing;

    public event Action? Ready;
    public event Action? TreeEntered;
    public event Action? TreeExiting;
    public event Action? TreeExited;
    public event Action? Renamed;
    public event ChildEnteredTreeEventHandler? ChildEnteredTree;
    public event ChildExitingTreeEventHandler? ChildExitingTree;
    public event ChildOrderChangedEventHandler? ChildOrderChanged;

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName Ready = "Ready";
        public static readonly StringName TreeEntered = "TreeEntered";
        public static readonly StringName TreeExiting = "TreeExiting";
        public static readonly StringName TreeExited = "TreeExited";
        public static readonly StringName ChildEnteredTree = "ChildEnteredTree";
        public static readonly StringName ChildExitingTree = "ChildExitingTree";
    }

    public new class MethodName : GodotObject.MethodName
    {
        public static readonly StringName QueueFree = "QueueFree";
        public static readonly StringName AddChild = "AddChild";
        public static readonly StringName RemoveChild = "RemoveChild";
        public static readonly StringName SetProcess = "SetProcess";
    }

    public StringName Name
    {
        get => _name;
        set
        {
            _name = value ?? new StringName();
            if (_parent != null) _parent.MakeNameUnique(this);
            EmitSignal(nameof(Renamed));
        }
    }

    /// <summary>
    /// Any node can be set as Owner here; Godot refuses an owner that is not an ancestor.
    /// </summary>
    public Node? Owner { get; set; }
    public string SceneFilePath { get; set; } = "";
    public ProcessModeEnum ProcessMode { get; set; }

    // ---- virtuals ----
    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _ShortcutInput(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _UnhandledKeyInput(InputEvent @event) { }

    /// <summary>Engine-side per-frame work (timers and the like), before _Process.</summary>
    internal virtual void EngineProcess(double delta) { }

    // ---- tree ----
    public SceneTree GetTree()
    {
        if (TreeRef == null) GD.PushError($"get_tree: {this} is not inside the tree.");
        return TreeRef!;
    }

    public bool IsInsideTree() => TreeRef != null;
    public bool IsNodeReady() => _readyDone;
    public Node GetParent() => _parent!;
    public T GetParent<T>() where T : class => (_parent as T)!;
    public T? GetParentOrNull<T>() where T : class => _parent as T;

    public Viewport GetViewport()
    {
        // The walk follows parents even outside the tree, so a detached node under a Viewport
        // still finds it; Godot returns null when the node is not inside the tree. The same holds
        // for GetWindow below.
        for (Node? n = this; n != null; n = n._parent)
            if (n is Viewport v) return v;
        return null!;
    }

    public Window GetWindow()
    {
        for (Node? n = this; n != null; n = n._parent)
            if (n is Window w) return w;
        return null!;
    }

    /// <summary>The children as Godot lists them: internal ones (added with an InternalMode) only when asked.</summary>
    List<Node> Listed(bool includeInternal) =>
        includeInternal || _internal == null || _internal.Count == 0 ? _children : _children.Where(c => !_internal.Contains(c)).ToList();

    public Node GetChild(int idx, bool includeInternal = false)
    {
        var list = Listed(includeInternal);
        if (idx < 0) idx += list.Count;
        if (idx < 0 || idx >= list.Count) { GD.PushError($"get_child: index {idx} out of range."); return null!; }
        return list[idx];
    }
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (GetChild(idx, includeInternal) as T)!;
    public T? GetChildOrNull<T>(int idx, bool includeInternal = false) where T : class
    {
        var list = Listed(includeInternal);
        if (idx < 0) idx += list.Count;
        return idx >= 0 && idx < list.Count ? list[idx] as T : null;
    }
    public int GetChildCount(bool includeInternal = false) => Listed(includeInternal).Count;
    public Array<Node> GetChildren(bool includeInternal = false) => new(Listed(includeInternal));
    public int GetIndex(bool includeInternal = false) => _parent?.Listed(includeInternal).IndexOf(this) ?? -1;

    public bool IsAncestorOf(Node node)
    {
        for (var n = node?._parent; n != null; n = n._parent)
            if (n == this) return true;
        return false;
    }

    public NodePath GetPath()
    {
        var names = new List<string>();
        for (Node? n = this; n != null; n = n._parent) names.Add(n.Name);
        names.Reverse();
        // A path is built even outside the tree, starting from the topmost ancestor; Godot reports
        // an error there and returns an empty path. Inside the tree it gives, for example,
        // "/root/Main/Player".
        return "/" + string.Join('/', names);
    }

    public virtual void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null || node == this) { GD.PushError("add_child: invalid child."); return; }
        if (node._parent != null)
        {
            GD.PushError($"add_child: {node} already has a parent ({node._parent.Name}).");
            return;
        }
        node._parent = this;
        // Godot keeps front-internal children first and back-internal ones last.
        int backStart = _children.FindIndex(c => _internal?.Contains(c) == true && !IsFront(c));
        if (@internal == InternalMode.Front) _children.Insert(_children.Count(IsFront), node);
        else if (@internal == InternalMode.Back || backStart < 0) _children.Add(node);
        else _children.Insert(backStart, node);
        // forceReadableName is ignored, so a generated or clashing name always takes the "@...@id"
        // form that MakeNameUnique produces.
        if (@internal != InternalMode.Disabled) { (_internal ??= new()).Add(node); if (@internal == InternalMode.Front) (_front ??= new()).Add(node); }
        MakeNameUnique(node);
        node._Notification((int)NotificationParented);
        if (TreeRef != null)
        {
            node.PropagateEnterTree(TreeRef);
            node.PropagateReady();
        }
        // No ChildOrderChanged is raised on add here, although Godot emits child_order_changed
        // when a child is added as well as when one is moved or removed.
        OnChildAdded(node);
    }

    HashSet<Node>? _front;
    bool IsFront(Node c) => _front?.Contains(c) == true;

    private protected virtual void OnChildAdded(Node child) { }
    private protected virtual void OnChildRemoved(Node child) { }

    public virtual void RemoveChild(Node node)
    {
        if (node == null || node._parent != this) { GD.PushError("remove_child: not a child of this node."); return; }
        if (TreeRef != null) node.PropagateExitTree();
        _children.Remove(node);
        _internal?.Remove(node);
        _front?.Remove(node);
        node._parent = null;
        node._Notification((int)NotificationUnparented);
        OnChildRemoved(node);
        EmitSignal(nameof(ChildOrderChanged));
    }

    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode?._parent != this) { GD.PushError("move_child: not a child of this node."); return; }
        var listed = Listed(false);
        if (toIndex < 0) toIndex += listed.Count;
        toIndex = Math.Clamp(toIndex, 0, listed.Count - 1);
        _children.Remove(childNode);
        listed.Remove(childNode);
        int at = toIndex < listed.Count ? _children.IndexOf(listed[toIndex]) : (listed.Count > 0 ? _children.IndexOf(listed[^1]) + 1 : _children.Count(IsFront));
        _children.Insert(Math.Clamp(at, 0, _children.Count), childNode);
        EmitSignal(nameof(ChildOrderChanged));
    }

    public void Reparent(Node newParent, bool keepGlobalTransform = true)
    {
        object? saved = keepGlobalTransform ? SaveGlobalTransform() : null;
        _parent?.RemoveChild(this);
        newParent.AddChild(this);
        if (saved != null) RestoreGlobalTransform(saved);
    }

    private protected virtual object? SaveGlobalTransform() => null;
    private protected virtual void RestoreGlobalTransform(object saved) { }

    void MakeNameUnique(Node child)
    {
        if (child._name.IsEmpty) child._name = "@" + GodotClassName(child.GetType()) + "@" + child.GetInstanceId();
        foreach (var other in _children)
            if (other != child && other._name == child._name)
            {
                child._name = "@" + child._name + "@" + child.GetInstanceId();
                break;
            }
    }

    public Node GetNode(NodePath path)
    {
        var n = GetNodeOrNull(path);
        if (n == null) GD.PushError($"get_node: node not found: \"{path}\" (relative to {GetPath()}).");
        return n!;
    }
    public T GetNode<T>(NodePath path) where T : class => (GetNode(path) as T)!;
    public T? GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

    public Node? GetNodeOrNull(NodePath path)
    {
        // Only the node part before ':' is used. A "%" unique name is not resolved as in Godot; it
        // is matched literally against child names.
        string p = ((string)path).Split(':')[0];
        Node? cur = this;
        if (p.StartsWith('/'))
        {
            cur = TreeRef?.Root;
            if (cur == null) return null;
            var parts0 = p.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts0.Length == 0 || parts0[0] != cur.Name) return null;
            p = string.Join('/', parts0.Skip(1));
        }
        foreach (var part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (cur == null) return null;
            cur = part switch
            {
                "." => cur,
                ".." => cur._parent,
                _ => cur._children.FirstOrDefault(c => c._name == part),
            };
        }
        return cur;
    }

    public Node? FindChild(string pattern, bool recursive = true, bool owned = true) =>
        FindChildren(pattern, "", recursive, owned).FirstOrDefault();

    /// <summary>Matches names against a glob and the type against engine and script class names;
    /// with <paramref name="owned"/> only nodes that have an Owner count, as in Godot.</summary>
    public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
    {
        var found = new Array<Node>();
        var rx = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
        void Walk(Node n)
        {
            foreach (var c in n._children)
            {
                if ((!owned || c.Owner != null) && rx.IsMatch(c._name) && (type.Length == 0 || IsOfType(c, type)))
                    found.Add(c);
                if (recursive) Walk(c);
            }
        }
        Walk(this);
        return found;
    }

    static bool IsOfType(Node n, string type)
    {
        for (var t = n.GetType(); t != null && t != typeof(object); t = t.BaseType)
            if (t.Name == type) return true;
        return false;
    }

    // ---- groups ----
    public void AddToGroup(StringName group, bool persistent = false) => (_groups ??= new()).Add(group);
    public bool IsInGroup(StringName group) => _groups?.Contains(group) == true;

    // ---- processing ----
    public void SetProcess(bool enable) => _processing = enable;
    public bool IsProcessing() => _processing;
    public double GetProcessDeltaTime() => TreeRef?.LastDelta ?? 0;

    internal bool CanProcess()
    {
        // Only ProcessMode is consulted here, never the tree's pause state, whereas in Godot a
        // Pausable node stops processing while the tree is paused.
        for (Node? n = this; n != null; n = n._parent)
        {
            if (n.ProcessMode == ProcessModeEnum.Disabled) return false;
            if (n.ProcessMode != ProcessModeEnum.Inherit) return true;
        }
        return true;
    }

    static readonly Dictionary<Type, bool> Overrides = new();
    static bool Overrides_Process(Type t)
    {
        lock (Overrides)
        {
            if (Overrides.TryGetValue(t, out var b)) return b;
            var m = t.GetMethod(nameof(_Process), BindingFlags.Instance | BindingFlags.Public, new[] { typeof(double) });
            return Overrides[t] = m != null && m.DeclaringType != typeof(Node);
        }
    }

    // ---- lifecycle ----
    internal void PropagateEnterTree(SceneTree tree)
    {
        TreeRef = tree;
        _Notification((int)NotificationEnterTree);
        OnEnterTree();
        _EnterTree();
        EmitSignal(nameof(TreeEntered));
        tree.OnNodeAdded(this);
        _parent?.EmitSignal(nameof(ChildEnteredTree), this);
        foreach (var c in _children.ToArray())
            if (c._parent == this && c.TreeRef == null) c.PropagateEnterTree(tree);
    }

    internal void PropagateReady()
    {
        foreach (var c in _children.ToArray())
            if (c._parent == this && c.TreeRef != null) c.PropagateReady();
        if (TreeRef == null || _readyDone) return;
        _readyDone = true;
        // As in Godot, a node that overrides _Process starts processing when it becomes ready,
        // before its own _Ready runs (so SetProcess(false) there sticks).
        if (Overrides_Process(GetType())) _processing = true;
        _Notification((int)NotificationReady);
        _Ready();
        EmitSignal(nameof(Ready));
    }

    internal void PropagateExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--)
            if (i < _children.Count && _children[i].TreeRef != null) _children[i].PropagateExitTree();
        _ExitTree();
        EmitSignal(nameof(TreeExiting));
        _Notification((int)NotificationExitTree);
        OnExitTree();
        TreeRef?.OnNodeRemoved(this);
        _parent?.EmitSignal(nameof(ChildExitingTree), this);
        TreeRef = null;
        EmitSignal(nameof(TreeExited));
    }

    private protected virtual void OnEnterTree() { }
    private protected virtual void OnExitTree() { }

    internal bool WantsProcess => _processing;

    public void QueueFree()
    {
        if (Freed || _queued) return;
        _queued = true;
        SceneTree.DeleteQueue.Add(this);
    }

    public override bool IsQueuedForDeletion() => _queued;

    internal override void FreeNow()
    {
        // The script hears PREDELETE first, while the node is still in the tree; then the node
        // leaves its parent and its children are freed, last first.
        _Notification((int)NotificationPredelete);
        _parent?.RemoveChild(this);
        while (_children.Count > 0)
        {
            var c = _children[^1];
            if (c.Freed) { _children.RemoveAt(_children.Count - 1); continue; }
            c.FreeNow();
            _children.Remove(c);
        }
        Freed = true;
    }

    public void PropagateCall(StringName method, Godot.Collections.Array? args = null, bool parentFirst = false)
    {
        var a = args?.ToArray() ?? System.Array.Empty<Variant>();
        if (parentFirst && Callable.FindMethod(GetType(), method, a.Length) != null) Call(method, a);
        foreach (var c in _children.ToArray()) c.PropagateCall(method, args, parentFirst);
        if (!parentFirst && Callable.FindMethod(GetType(), method, a.Length) != null) Call(method, a);
    }

    public void PropagateNotification(int what)
    {
        _Notification(what);
        foreach (var c in _children.ToArray()) c.PropagateNotification(what);
    }

    public Tween CreateTween()
    {
        var t = new Tween();
        t.BindNode(this);
        SceneTree.AllTweens.Add(t);
        return t;
    }

    internal IEnumerable<Node> Subtree()
    {
        yield return this;
        foreach (var c in _children.ToArray())
            foreach (var d in c.Subtree()) yield return d;
    }

    internal List<Node> ChildList => _children;

    public override string ToString() => $"{Name}:<{GetClass()}#{GetInstanceId()}>";
}
