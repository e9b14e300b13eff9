using Godot;

namespace Evvelia.Client;

public partial class Avatar
{
    /// <summary>A model's animation rig for gait measuring: its player, skeleton and root.</summary>
    private struct Rig
    {
        public AnimationPlayer ap;
        public Skeleton3D skel;
        public Node3D root;
    }
}
