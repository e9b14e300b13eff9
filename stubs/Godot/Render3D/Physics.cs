// Stand-in for the Godot engine API (Godot 4 C#): World3D and the physics stand-ins. There is no
// physics: bodies and shapes store their settings and a ray query hits nothing.
using Godot.Collections;

namespace Godot;

public partial class World3D : Resource
{
    readonly PhysicsDirectSpaceState3D _space = new();
    readonly Rid _spaceRid = Rid.New();

    public World3D() { }

    public Environment? Environment { get; set; }
    public Rid Space => _spaceRid;
    public PhysicsDirectSpaceState3D DirectSpaceState => _space;
}

/// <summary>Queries against an empty physics space.</summary>
public partial class PhysicsDirectSpaceState3D : GodotObject
{
    /// <summary>No colliders exist, so the result is Godot's "no hit": an empty dictionary.</summary>
    public Dictionary IntersectRay(PhysicsRayQueryParameters3D parameters) => new();
}

public partial class PhysicsRayQueryParameters3D : RefCounted
{
    public PhysicsRayQueryParameters3D() { }

    public Vector3 From { get; set; }
    public Vector3 To { get; set; }
    public uint CollisionMask { get; set; } = 4294967295;
    public Array<Rid> Exclude { get; set; } = new();

    public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = 4294967295, Array<Rid>? exclude = null) =>
        new() { From = from, To = to, CollisionMask = collisionMask, Exclude = exclude ?? new Array<Rid>() };
}

public partial class CollisionObject3D : Node3D
{

    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;

}

public partial class PhysicsBody3D : CollisionObject3D { }

public partial class StaticBody3D : PhysicsBody3D
{
    public StaticBody3D() { }
}

public partial class CollisionShape3D : Node3D
{
    public CollisionShape3D() { }
    public Shape3D? Shape { get; set; }
    public bool Disabled { get; set; }
}

public partial class Shape3D : Resource
{
    public float Margin { get; set; } = 0.04f;
}

public partial class CapsuleShape3D : Shape3D
{
    public CapsuleShape3D() { }
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 2;
}

public partial class BoxShape3D : Shape3D
{
    public BoxShape3D() { }
    public Vector3 Size { get; set; } = Vector3.One;
}

public partial class SphereShape3D : Shape3D
{
    public SphereShape3D() { }
    public float Radius { get; set; } = 0.5f;
}

public partial class CylinderShape3D : Shape3D
{
    public CylinderShape3D() { }
    public float Height { get; set; } = 2;
    public float Radius { get; set; } = 0.5f;
}
