/*
 * Omni light that starts at BaseEnergy, keeps its starting colour in Base, stops its own
 * processing and stays registered with FlickerHub while in the tree.
 */
using Godot;

namespace Evvelia.Client;

public partial class FlickerLight : OmniLight3D
{
    public float BaseEnergy { get; set; } = 1.5f;
    public float Amount { get; set; } = 0.20f;
    internal float Seed = GD.RandRange(0, 100);
    internal Color Base;
    internal double Next;

    public override void _Ready()
    {
        LightEnergy = BaseEnergy; Base = LightColor; SetProcess(false);
        FlickerHub.Add(this);
        TreeExiting += () => FlickerHub.Remove(this);
    }
}
