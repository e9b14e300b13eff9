using Godot;

namespace Evvelia.Client;

/// <summary>
/// Employing mons' party diodes. Drawn from scratch — seven DESIGN colors can't
/// carry being a discipline color, and Denetim is cream (nearly Ink). A full run
/// sits lit; the empty chambers show too, because a thin diode reads as dirt.
/// </summary>
public partial class PartyPips : Control
{
    private readonly int _n;

    public PartyPips() : this(1) { }

    public PartyPips(int n)
    {
        _n = n;
        CustomMinimumSize = new Vector2(68, 12);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        MouseFilter = MouseFilterEnum.Pass;
    }

    public override void _Draw()
    {
        // Squares are 9 px on an 11 px pitch, so six of them end at x=65 inside the 68 px minimum
        // width.
        const int size = 9, total = 6;
        for (int i = 0; i < total; i++)
        {
            var r = new Rect2(1 + i * 11, 1, size, size);
            // Ink outline is the room color on a light bed, as it is everywhere else.
            if (i < _n)
                DrawRect(r, HudStyle.GoldBright, filled: true);
            // The outline is drawn after the fill so it stays on top of the gold.
            DrawRect(r, i < _n ? HudStyle.Ink : HudStyle.Muted, filled: false, width: 1f);
        }
    }
}
