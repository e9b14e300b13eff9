using System.Collections.Generic;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// The painterly look ("Boyama hissi" in the settings): global shader keys for the light and shade
/// colours the painted materials lean toward (DayNight sets them by the hour), the switch and
/// quality of the effect, and the card materials of far trees. The shaders are art files; without
/// them the globals are still kept, so the materials pick them up once the art is there.
/// </summary>
public static class Painted
{
    private const string CardShader = "res://shaders/agac_kart.gdshader";

    private static readonly Dictionary<(ulong, bool), ShaderMaterial> Cards = new();

    public static bool Enabled { get; private set; } = true;
    public static Color KeyLight { get; private set; } = Colors.White;
    public static Color KeyShade { get; private set; } = new(0.55f, 0.62f, 0.8f);

    /// <summary>Sets the globals from the saved setting before the first scene is built.</summary>
    public static void Init(SceneTree tree)
    {
        SetEnabled(tree, GameSettings.Painting);
        SetKeys(KeyLight, KeyShade, 1f, 0.3f);
    }

    /// <summary>The light and shade colours of the hour, the strength of the paint and how much
    /// the shadows are lifted toward the shade colour.</summary>
    public static void SetKeys(Color light, Color shade, float strength, float shadeLift)
    {
        KeyLight = light;
        KeyShade = shade;
        RenderingServer.GlobalShaderParameterSet("boya_isik", light);
        RenderingServer.GlobalShaderParameterSet("boya_golge", shade);
        RenderingServer.GlobalShaderParameterSet("boya_guc", strength);
        RenderingServer.GlobalShaderParameterSet("boya_golge_kaldir", shadeLift);
    }

    /// <summary>Turns the effect on or off, and re-marks every mesh already in the tree.</summary>
    public static void SetEnabled(SceneTree tree, bool on)
    {
        Enabled = on;
        RenderingServer.GlobalShaderParameterSet("boya_acik", on ? 1f : 0f);
        foreach (Node n in tree.Root.FindChildren("*", "MeshInstance3D", true, false))
            if (n is MeshInstance3D mi) Refresh(mi);
    }

    /// <summary>The quality of the effect: fine brush detail only above the lowest preset.</summary>
    public static void ApplyQuality(int quality, bool on)
    {
        RenderingServer.GlobalShaderParameterSet("boya_kalite", (float)quality);
        RenderingServer.GlobalShaderParameterSet("boya_ayrinti", on && quality > (int)QualityTier.Low ? 1f : 0f);
    }

    /// <summary>Marks one mesh with the current switch again (its materials were swapped, e.g. a
    /// body back from the grey of death).</summary>
    public static void Refresh(MeshInstance3D mesh)
        => mesh.SetInstanceShaderParameter("boya", Enabled ? 1f : 0f);

    /// <summary>The far-tree card material made from a tree's own material (with its vertex
    /// colours when the mesh has them); null without the card shader.</summary>
    public static ShaderMaterial? TreeLod(StandardMaterial3D source, bool vertexColor)
    {
        if (!ResourceLoader.Exists(CardShader)) return null;
        var key = (source.GetInstanceId(), vertexColor);
        if (Cards.TryGetValue(key, out var card)) return card;
        card = new ShaderMaterial { Shader = GD.Load<Shader>(CardShader) };
        card.SetShaderParameter("albedo_tex", source.AlbedoTexture);
        card.SetShaderParameter("albedo", source.AlbedoColor);
        card.SetShaderParameter("use_vertex_color", vertexColor);
        return Cards[key] = card;
    }

    /// <summary>Whether a mesh surface carries vertex colours.</summary>
    public static bool SurfaceHasColor(Mesh mesh, int surface)
        => mesh is ArrayMesh am && (am.SurfaceGetFormat(surface) & Mesh.ArrayFormat.FormatColor) != 0;
}
