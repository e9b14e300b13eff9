// Stand-in for the Godot engine API (Godot 4 C#): World3D and the physics stand-ins. There is no
// physics: bodies and shapes store their settings and a ray query hits nothing.
using Godot.Collections;

namespace Godot;

public partial class World3D : Resource
{
    readonly PhysicsDirectSpaceState3D _space = new();
    readonly Rid _spaceRid = Rid.New(), _scenario = Rid.New(), _navigationMap = Rid.New();

    public World3D() { }

    public Environment? Environment { get; set; }
    public Environment? FallbackEnvironment { get; set; }
    public Rid Space => _spaceRid;
    public Rid Scenario => _scenario;
    public Rid NavigationMap => _navigationMap;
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
    public bool CollideWithBodies { get; set; } = true;
    public bool CollideWithAreas { get; set; }
    public bool HitFromInside { get; set; }
    public bool HitBackFaces { get; set; } = true;

    public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = 4294967295, Array<Rid>? exclude = null) =>
        new() { From = from, To = to, CollisionMask = collisionMask, Exclude = exclude ?? new Array<Rid>() };
}

public partial class CollisionObject3D : Node3D
{
    public enum DisableModeEnum : long { Remove = 0, MakeStatic = 1, KeepActive = 2 }

    readonly Rid _rid = Rid.New();

    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;
    public float CollisionPriority { get; set; } = 1;
    public DisableModeEnum DisableMode { get; set; }
    public bool InputRayPickable { get; set; } = true;
    public bool InputCaptureOnDrag { get; set; }

    public Rid GetRid() => _rid;

    public void SetCollisionLayerValue(int layerNumber, bool value) => CollisionLayer = SetBit(CollisionLayer, layerNumber, value);
    public bool GetCollisionLayerValue(int layerNumber) => GetBit(CollisionLayer, layerNumber);
    public void SetCollisionMaskValue(int layerNumber, bool value) => CollisionMask = SetBit(CollisionMask, layerNumber, value);
    public bool GetCollisionMaskValue(int layerNumber) => GetBit(CollisionMask, layerNumber);

    static uint SetBit(uint bits, int layer, bool on)
    {
        if (layer < 1 || layer > 32) { GD.PushError("Collision layer number must be between 1 and 32."); return bits; }
        return on ? bits | (1u << (layer - 1)) : bits & ~(1u << (layer - 1));
    }

    static bool GetBit(uint bits, int layer) => layer >= 1 && layer <= 32 && (bits & (1u << (layer - 1))) != 0;
}

public partial class PhysicsBody3D : CollisionObject3D { }

public partial class StaticBody3D : PhysicsBody3D
{
    public StaticBody3D() { }
    public Vector3 ConstantLinearVelocity { get; set; }
    public Vector3 ConstantAngularVelocity { get; set; }
}

public partial class CollisionShape3D : Node3D
{
    public CollisionShape3D() { }
    public Shape3D? Shape { get; set; }
    public bool Disabled { get; set; }
    public Color DebugColor { get; set; } = new(0, 0.6f, 0.7f, 0.42f);
    public bool DebugFill { get; set; } = true;
}

public partial class Shape3D : Resource
{
    public float CustomSolverBias { get; set; }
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
