/*
 * Draws a 16-pixel party-member status icon. A glyph built with dead set to true paints a closed
 * circle with a diagonal cross; otherwise it paints a dashed ring crossed by a horizontal bar. The
 * state is readonly, so a different state needs a new glyph.
 */
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Parti listesinde üyenin durumunu gösteren küçük simge: ölüyse kırmızı çarpı, değilse kesikli mavi halka.
/// </summary>
public partial class PartyStateGlyph : Control
{
    private readonly bool _dead;

    public PartyStateGlyph(bool dead)
    {
        _dead = dead;
        // The 16x16 minimum matches the fixed center (8,8) and radius 6.5 used in _Draw, leaving
        // 1.5 px of margin, so change them together.
        CustomMinimumSize = new Vector2(16f, 16f);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // Pass lets the glyph receive mouse events while still forwarding them to its parent.
        MouseFilter = MouseFilterEnum.Pass;
    }

    public override void _Draw()
    {
        var center = new Vector2(8f, 8f);
        if (_dead)
        {
            var red = new Color("ff6a5a");
            DrawArc(center, 6.5f, 0f, Mathf.Tau, 24, red, 1.8f, true);
            DrawLine(center + new Vector2(-3f, -3f), center + new Vector2(3f, 3f), red, 2f, true);
            DrawLine(center + new Vector2(3f, -3f), center + new Vector2(-3f, 3f), red, 2f, true);
            return;
        }

        var blue = new Color("9fd8ff");
        // Eight dashes start 45° apart (i·τ/8) and each spans π/8 (22.5°), so half the ring is
        // drawn; i=1 covers 45° to 67.5°.
        for (int i = 0; i < 8; i++)
        {
            float start = i * Mathf.Tau / 8f;
            DrawArc(center, 6.5f, start, start + Mathf.Pi / 8f, 4, blue, 1.8f, true);
        }
        DrawLine(center + new Vector2(-4f, 0f), center + new Vector2(4f, 0f), blue, 1.6f, true);
    }
}
