/*
 * Draws a horizontal compass strip centred on Heading, placing the eight compass points within 90
 * degrees either side across its width and marking an optional Goal bearing with a gold triangle.
 */
using Godot;

namespace Evvelia.Client;

public partial class Compass : Control
{
    private static readonly (float Angle, string Label)[] Points =
    {
        (0, "K"), (45, "KD"), (90, "D"), (135, "GD"), (180, "G"), (225, "GB"), (270, "B"), (315, "KB"),
    };

    public float Heading { get; set; }
    public float? Goal { get; set; }

    public Compass()
    {
        // The strip receives no mouse events, so clicks reach whatever lies beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Up (negative Y) gives 0 degrees and +X gives 90; PosMod keeps results in [0, 360).
    /// </summary>
    public static float Bearing(Vector2 dir) => Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(dir.X, -dir.Y)), 360);

    public override void _Draw()
    {
        var size = Size;
        DrawRect(new Rect2(Vector2.Zero, size), new Color(0.05f, 0.06f, 0.05f, 0.7f));

        var font = Ui.BoldFont;
        foreach (var (angle, label) in Points)
        {
            var diff = Mathf.Wrap(angle - Heading, -180, 180);
            if (Mathf.Abs(diff) > 90)
                continue;
            // For a width of 200, a diff of 90 gives x = 100 + 0.5 × 200 = 200, the right edge.
            var x = size.X / 2 + diff / 180 * size.X;
            // Single-letter labels are the main points and get taller ticks and larger text.
            var main = label.Length == 1;
            var color = label == "K" ? new Color("ffd75e") : main ? Ui.TextColor : Ui.Muted;
            DrawLine(new Vector2(x, size.Y - (main ? 7 : 4)), new Vector2(x, size.Y), color, 1.5f);
            if (font != null)
            {
                var fs = main ? 13 : 10;
                var w = font.GetStringSize(label, fontSize: fs).X;
                DrawString(font, new Vector2(x - w / 2, main ? 14 : 13), label, modulate: color, fontSize: fs);
            }
        }

        if (Goal is { } g)
        {
            // Clamping pins a goal behind the viewer to the nearest edge rather than hiding it.
            var diff = Mathf.Clamp(Mathf.Wrap(g - Heading, -180, 180), -90, 90);
            var x = size.X / 2 + diff / 180 * size.X;
            var gold = new Color("ffd75e");
            DrawColoredPolygon(new[] { new Vector2(x - 5, 0), new Vector2(x + 5, 0), new Vector2(x, 6) }, gold);
        }

        DrawLine(new Vector2(size.X / 2, 0), new Vector2(size.X / 2, size.Y), new Color(1, 1, 1, 0.5f), 1);
        DrawRect(new Rect2(Vector2.Zero, size), new Color(0.79f, 0.7f, 0.48f, 0.6f), false, 1);
    }
}
