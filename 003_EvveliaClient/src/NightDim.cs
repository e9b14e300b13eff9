using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Darkens a prop as the night deepens, so pale cloth (the white tug) does not glow in the dark:
/// at full night its colours are <c>amount</c> of the way to black.
/// </summary>
public static class NightDim
{
    public static void Apply(Node3D node, float amount)
    {
        var surfaces = new List<(StandardMaterial3D Mat, Color Day)>();
        foreach (MeshInstance3D mi in node.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                if (mi.GetActiveMaterial(s) is StandardMaterial3D std)
                {
                    // Each prop gets its own copies, so dimming one never touches the shared kit material.
                    var own = (StandardMaterial3D)std.Duplicate();
                    mi.SetSurfaceOverrideMaterial(s, own);
                    surfaces.Add((own, own.AlbedoColor));
                }
        if (surfaces.Count > 0)
            node.AddChild(new Dimmer { Name = "GeceKarartma", Amount = amount, Surfaces = surfaces });
    }

    private partial class Dimmer : Node
    {
        public float Amount;
        public List<(StandardMaterial3D Mat, Color Day)> Surfaces = new();
        private float _last = -1f;

        public override void _Process(double delta)
        {
            float k = DayNight.Night01 * Amount;
            // Rewritten only when the dimming has moved by a step worth seeing.
            if (Mathf.Abs(k - _last) < 0.01f) return;
            _last = k;
            foreach (var (mat, day) in Surfaces) mat.AlbedoColor = day.Darkened(k);
        }
    }
}
