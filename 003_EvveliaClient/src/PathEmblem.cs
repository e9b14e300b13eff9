/*
 * Draws a round emblem for a path inside this control. Set stores the path, looks up its icon and
 * tooltip, and queues a redraw. _Draw then picks one of three looks: a question-mark disk when
 * there is no path, the icon stretched over the whole control when one exists, or a layered disk
 * in the path's colour with its tamga drawn over it.
 */
using System;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Yolun amblemi: ikonu varsa ikon, yoksa yolun rengi ve damgasıyla çizilen daire.
/// </summary>
public partial class PathEmblem : Control
{
    private PathInfo? _path;
    private Texture2D? _tex;
    /// <summary>
    /// A null path clears the icon and the tooltip, so _Draw falls into its question-mark branch.
    /// </summary>
    public void Set(PathInfo? p) { _path = p; _tex = p == null ? null : Icons.Path(p.Id); TooltipText = p == null ? "" : $"{p.Name} · {p.Role}"; QueueRedraw(); }

    /// <summary>
    /// Six known path ids get fixed colours, and any other id falls back to bronze. The method is
    /// public so other code can reuse the same colour for a path.
    /// </summary>
    public static Color RoleColor(PathInfo p) => p.Id switch
    {
        "alp_demirdag" => new Color("5b7fa6"),
        "alp_bozkurt" => new Color("b5473a"),
        "mergen_yelatli" => new Color("c9953a"),
        "mergen_agu" => new Color("5e9a4a"),
        "kam_ak" => new Color("d9cf9a"),
        "kam_kara" => new Color("7d4fa0"),
        _ => HudStyle.Bronze,
    };

    /// <summary>
    /// Six known path ids get fixed tamga indices. Any other id takes its string hash modulo the
    /// table size, which keeps the index inside TamgaDraw.Names.
    /// </summary>
    private static int TamgaOf(PathInfo p) => p.Id switch
    {
        "alp_demirdag" => 4,
        "alp_bozkurt" => 3,
        "mergen_yelatli" => 1,
        "mergen_agu" => 11,
        "kam_ak" => 6,
        "kam_kara" => 0,
        _ => Math.Abs(p.Id.GetHashCode()) % TamgaDraw.Names.Length
    };

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        var c = r.GetCenter();
        // The radius is half the shorter side minus 1 px, so a circle drawn on a non-square
        // control is not clipped.
        float rad = Mathf.Min(Size.X, Size.Y) / 2f - 1f;

        if (_path == null)
        {
            DrawCircle(c, rad, HudStyle.Ink);
            DrawArc(c, rad - 1, 0, Mathf.Tau, 40, HudStyle.BronzeDark, 2, true);
            var f = ThemeDB.FallbackFont;
            int fs = (int)(rad * 0.9f);
            DrawString(f, c + new Vector2(-fs * 0.2f, fs * 0.35f), "?", fontSize: fs, modulate: HudStyle.Muted);
            return;
        }
        if (_tex != null)
        {
            // The icon fills the whole rectangle and replaces the drawn emblem entirely.
            DrawTextureRect(_tex, r, false);
            return;
        }
        var col = RoleColor(_path);
        DrawCircle(c, rad, HudStyle.Ink);
        DrawCircle(c, rad - 3, col.Darkened(0.55f));
        DrawArc(c, rad - 1.5f, 0, Mathf.Tau, 48, HudStyle.Gold, 2.5f, true);
        DrawArc(c, rad - 6, 0, Mathf.Tau, 48, new Color(col, 0.6f), 1.5f, true);
        // Yolun damgası.
        TamgaDraw.Draw(this, new Rect2(c - new Vector2(rad, rad) * 0.62f, new Vector2(rad, rad) * 1.24f),
            TamgaOf(_path), col.Lightened(0.45f), Mathf.Max(2f, rad * 0.1f));
    }
}
