using Godot;

namespace Evvelia.Client;

public partial class Avatar
{
    /// <summary>Method names for callables (Godot's source generator makes these; declared by hand
    /// for builds without it).</summary>
    public new class MethodName : Node3D.MethodName
    {
        public static readonly StringName SetReviveProgress = "SetReviveProgress", EndRevive = "EndRevive", SetFlash = "SetFlash";
    }
}
