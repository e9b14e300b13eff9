/*
 * Draws a small vector icon for a character class entirely in _Draw, with every shape scaled from
 * the control's shorter side and centered on it. Setting Class queues a redraw. Color is read at
 * draw time, but changing it does not request one. Class values other than the three handled cases
 * draw nothing.
 */
using Godot;
using Evvelia.Shared;
using static Evvelia.Client.Ui;

namespace Evvelia.Client;

/// <summary>Rol simgesi — kalkan silüeti (savaşçı) / yay ve ok (okçu) / daire, artı ve altı nokta (büyücü).</summary>
public partial class RoleIcon : Control
{
    CharacterClass _cls;
    /// <summary>
    /// Queuing a redraw here makes the icon repaint as soon as the class changes, without the owner
    /// calling QueueRedraw.
    /// </summary>
    public CharacterClass Class { get => _cls; set { _cls = value; QueueRedraw(); } }
    public Color Color { get; set; } = Accent;

    /// <summary>
    /// Ignoring the mouse lets clicks fall through to whatever control lies beneath the icon.
    /// </summary>
    public RoleIcon() { CustomMinimumSize = new Vector2(36, 36); MouseFilter = MouseFilterEnum.Ignore; }

    public override void _Draw()
    {
        // Using the shorter side keeps every shape inside a centered square; on a 36×48 control, s
        // is 36.
        float s = Mathf.Min(Size.X, Size.Y);
        var c = Size / 2f;
        var col = Color;
        var dark = new Color(0, 0, 0, 0.6f);
        switch (_cls)
        {
            case CharacterClass.Alp:
            {
                // kalkan silüeti: düz üst kenar, sivri alt, ortada koyu artı
                var card = new[] { c + new Vector2(-0.36f, -0.40f) * s, c + new Vector2(0.36f, -0.40f) * s,
                    c + new Vector2(0.34f, 0.05f) * s, c + new Vector2(0f, 0.44f) * s, c + new Vector2(-0.34f, 0.05f) * s };
                DrawColoredPolygon(card, col);
                // Repeating card[0] at the end closes the outline back to the first corner.
                DrawPolyline(new[] { card[0], card[1], card[2], card[3], card[4], card[0] }, dark, 2f);
                DrawLine(c + new Vector2(0, -0.30f) * s, c + new Vector2(0, 0.30f) * s, dark, 2f);
                DrawLine(c + new Vector2(-0.24f, -0.08f) * s, c + new Vector2(0.24f, -0.08f) * s, dark, 2f);
                break;
            }
            case CharacterClass.Mergen:
            {
                // yay + gerili tel + ok
                DrawArc(c + new Vector2(-0.12f, 0f) * s, 0.40f * s, -1.2f, 1.2f, 20, col, 3f);
                // The string ends sit on the arc's own circle (center 0.12s left of c, radius
                // 0.4s, angles ±1.2 rad), so x ≈ (−0.12 + 0.4·0.362)s ≈ 0.025s and y ≈ ∓0.373s.
                var tipa = c + new Vector2(-0.12f + 0.40f * Mathf.Cos(-1.2f), 0.40f * Mathf.Sin(-1.2f)) * s;
                var tipb = c + new Vector2(-0.12f + 0.40f * Mathf.Cos(1.2f), 0.40f * Mathf.Sin(1.2f)) * s;
                DrawLine(tipa, tipb, col, 1.2f);
                DrawLine(c + new Vector2(-0.42f, 0) * s, c + new Vector2(0.42f, 0) * s, col, 2f); // ok sapı
                DrawColoredPolygon(new[] { c + new Vector2(0.46f, 0) * s, c + new Vector2(0.32f, -0.08f) * s,
                    c + new Vector2(0.32f, 0.08f) * s }, col); // ok başı
                break;
            }
            case CharacterClass.Kam:
            {
                DrawCircle(c, 0.40f * s, new Color(col, 0.35f));
                DrawArc(c, 0.40f * s, 0, Mathf.Tau, 32, col, 2.5f);
                DrawLine(c + new Vector2(-0.40f, 0) * s, c + new Vector2(0.40f, 0) * s, col, 1.5f);
                DrawLine(c + new Vector2(0, -0.40f) * s, c + new Vector2(0, 0.40f) * s, col, 1.5f);
                for (int i = 0; i < 6; i++)
                {
                    // The six dots are 60° apart, rotated by 0.5 rad and placed at radius 0.24s,
                    // inside the 0.4s circle.
                    float a = i * Mathf.Tau / 6f + 0.5f;
                    DrawCircle(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.24f * s, 0.045f * s, col);
                }
                break;
            }
        }
    }
}
