// Stand-in for the Godot engine API (Godot 4 C#): the 3D side of Viewport (its World3D and the
// cameras registered with it, for the current-camera rules) and Node3D.GetWorld3D.
namespace Godot;

public partial class Viewport
{
    readonly List<Camera3D> _cameras3D = new();
    World3D? _world3D;

    /// <summary>The viewport's 3D world (one per viewport, made on first use).</summary>
    public World3D World3D
    {
        get => _world3D ??= new World3D();
        set => _world3D = value;
    }

    public World3D GetWorld3D() => World3D;
    public World3D FindWorld3D() => World3D;

    /// <summary>Registers a camera entering this viewport; true when it is the first one.</summary>
    internal bool AddCamera3D(Camera3D cam)
    {
        bool first = _cameras3D.Count == 0;
        if (!_cameras3D.Contains(cam)) _cameras3D.Add(cam);
        return first;
    }

    internal void RemoveCamera3D(Camera3D cam) => _cameras3D.Remove(cam);

    internal void SetCamera3D(Camera3D? cam)
    {
        if (CurrentCamera == cam) return;
        var old = CurrentCamera;
        CurrentCamera = cam;
        if (old != null && GodotObject.IsInstanceValid(old)) old._Notification((int)Camera3D.NotificationLostCurrent);
        cam?._Notification((int)Camera3D.NotificationBecameCurrent);
    }

    internal void MakeNextCamera3DCurrent(Camera3D exclude)
    {
        foreach (var c in _cameras3D.ToArray())
        {
            if (c == exclude || !c.IsInsideTree()) continue;
            if (CurrentCamera != null) return;
            c.MakeCurrent();
        }
    }
}

public partial class Node3D
{
    /// <summary>The 3D world of the viewport this node is in (null outside the tree).</summary>
    public World3D GetWorld3D()
    {
        if (!IsInsideTree()) { GD.PushError("get_world_3d: the node is not inside the tree."); return null!; }
        return GetViewport()?.FindWorld3D()!;
    }
}
