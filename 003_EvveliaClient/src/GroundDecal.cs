using Godot;

namespace Evvelia.Client;

/// <summary>
/// Marks laid on the ground: the area-skill aiming disc and the telegraph rings that fill up
/// while a ground attack charges. The decal shader drapes the disc over the terrain and draws the
/// ring from "color", "progress" (0..1 fill) and "fade" (1..0 on the way out).
/// </summary>
public static class GroundDecal
{
    private const string ShaderPath = "res://shaders/zemin_isareti.gdshader";

    /// <summary>A decal material in the given colour, at no progress and fully shown.</summary>
    public static ShaderMaterial Material(Color color, bool transparent)
    {
        var m = new ShaderMaterial { Shader = ResourceLoader.Exists(ShaderPath) ? GD.Load<Shader>(ShaderPath) : null };
        m.SetShaderParameter("color", color);
        m.SetShaderParameter("progress", 0f);
        m.SetShaderParameter("fade", 1f);
        m.SetShaderParameter("transparent", transparent);
        // Drawn after the ground it lies on.
        m.RenderPriority = 1;
        return m;
    }

    /// <summary>A disc of unit radius (scale it by the radius), cut into a grid of
    /// <paramref name="cells"/> a side so it can follow the ground.</summary>
    public static Mesh Grid(float cells)
        => new PlaneMesh { Size = new Vector2(2f, 2f), SubdivideWidth = (int)cells, SubdivideDepth = (int)cells };

    /// <summary>A warning ring of <paramref name="radius"/> at <paramref name="at"/>; its material is
    /// handed back so the caller can drive progress and fade.</summary>
    public static MeshInstance3D Telegraph(Vector3 at, float radius, Color color, out ShaderMaterial material)
    {
        material = Material(color, true);
        material.SetShaderParameter("radius", radius);
        WorldBuilder.BindTerrain(material);
        return new MeshInstance3D
        {
            Name = "Uyari",
            // About one grid cell per metre across, 8 at least and 48 at most.
            Mesh = Grid(Mathf.Clamp(Mathf.Ceil(radius * 2f), 8f, 48f)),
            MaterialOverride = material,
            Position = at + new Vector3(0f, 0.06f, 0f),
            Scale = new Vector3(radius, 1f, radius),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    /// <summary>The most sloped ground between <paramref name="from"/> and <paramref name="to"/> for a
    /// ring of <paramref name="radius"/>: the spot along the line whose ring rim is steepest on
    /// average, on the ground. The middle of the line when it is all flat.</summary>
    public static Vector3 CurvySpot(Vector2 from, Vector2 to, float radius)
    {
        Vector2 best = (from + to) / 2f;
        float bestSlope = RimSlope(best, radius);
        for (int i = 0; i <= 32; i++)
        {
            Vector2 p = from.Lerp(to, i / 32f);
            float slope = RimSlope(p, radius);
            if (slope > bestSlope) { bestSlope = slope; best = p; }
        }
        return WorldBuilder.OnGround(new Vector3(best.X, 0f, best.Y));
    }

    private static float RimSlope(Vector2 c, float radius)
    {
        float sum = 0f;
        for (int k = 0; k < 8; k++)
        {
            float a = Mathf.Tau * k / 8f;
            sum += WorldBuilder.Gradient(c.X + Mathf.Cos(a) * radius, c.Y + Mathf.Sin(a) * radius);
        }
        return sum / 8f;
    }
}
