using Godot;

namespace Evvelia.Client;

/// <summary>
/// A warm lamp (a doorway lantern, the glow of a camp fire) that comes up at dusk and goes down at
/// dawn with <see cref="DayNight.Night01"/>. AlwaysLight keeps it burning by day at DayEnergy;
/// Flicker wobbles it by that fraction like a flame.
/// </summary>
public partial class NightLamp : Node3D
{
    public float Range { get; set; } = 6f;
    public float NightEnergy { get; set; } = 1.5f;
    public float DayEnergy { get; set; }
    /// <summary>Height of the light above this node.</summary>
    public float Height { get; set; } = 1.2f;
    public Color Tint { get; set; } = Colors.White;
    public bool AlwaysLight { get; set; }
    public float Flicker { get; set; }

    private OmniLight3D _light = null!;
    private float _t;
    private float _phase;

    public override void _Ready()
    {
        _light = new OmniLight3D
        {
            Name = "Isik", LightColor = Tint, OmniRange = Range, Position = new Vector3(0, Height, 0),
            ShadowEnabled = false,
        };
        AddChild(_light);
        // Lamps built side by side do not flicker in step.
        _phase = GetInstanceId() % 997 * 0.37f;
        Refresh(0f);
    }

    public override void _Process(double delta) => Refresh((float)delta);

    private void Refresh(float delta)
    {
        _t += delta;
        float energy = Mathf.Lerp(AlwaysLight ? DayEnergy : 0f, NightEnergy, DayNight.Night01);
        if (Flicker > 0f)
            energy *= 1f + Flicker * (0.6f * Mathf.Sin(_t * 9.1f + _phase) + 0.4f * Mathf.Sin(_t * 23.7f + _phase * 2f));
        _light.LightEnergy = energy;
        _light.Visible = energy > 0.02f;
    }
}
