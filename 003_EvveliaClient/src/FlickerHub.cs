using System.Collections.Generic;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Titreyen ışıkların tek saati: her ışık kendi _Process'i yerine buradan, saniyede yaklaşık 20
/// kez ve yalnız görünürken güncellenir.
/// </summary>
public static class FlickerHub
{
    private const double Step = 0.05;
    private static readonly List<FlickerLight> Lights = new();
    private static bool _hooked;

    public static void Add(FlickerLight light)
    {
        if (!Lights.Contains(light)) Lights.Add(light);
        // The hub hooks the tree's frame signal once, on the first light.
        if (!_hooked && Engine.GetMainLoop() is SceneTree st)
        {
            _hooked = true;
            st.ProcessFrame += Tick;
        }
    }

    public static void Remove(FlickerLight light) => Lights.Remove(light);

    private static void Tick()
    {
        double now = Time.GetTicksMsec() / 1000.0;
        for (int i = Lights.Count - 1; i >= 0; i--)
        {
            var l = Lights[i];
            if (!GodotObject.IsInstanceValid(l)) { Lights.RemoveAt(i); continue; }
            if (now < l.Next || !l.IsVisibleInTree()) continue;
            l.Next = now + Step;
            // Three sines at unrelated rates give an irregular flame; the seed puts each light at
            // its own place in it.
            float t = (float)now + l.Seed;
            float n = 0.6f * Mathf.Sin(t * 7.3f) + 0.3f * Mathf.Sin(t * 13.1f + 1.7f) + 0.1f * Mathf.Sin(t * 23.9f + 0.4f);
            l.LightEnergy = l.BaseEnergy * (1f + l.Amount * n);
            // Dips redden the light a little, as a flame does when it sinks.
            l.LightColor = l.Base.Lerp(new Color(1f, 0.5f, 0.22f), Mathf.Max(0f, -n) * l.Amount * 0.5f);
        }
    }
}
