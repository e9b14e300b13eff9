using Godot;

namespace Evvelia.Client;

/// <summary>Evvelia para parçası ikonu. San parçası ayrı renkle çizilir.
/// Vektör olarak çizilir; ölçek ne olursa olsun net.</summary>
public partial class CoinIcon : Control
{
    private readonly Color _color;
    private readonly bool _san;

    public CoinIcon() : this(HudStyle.GoldText) { }
    public CoinIcon(Color c, bool san = false)
    {
        _color = c;
        _san = san;
        CustomMinimumSize = new Vector2(18, 18);
        MouseFilter = MouseFilterEnum.Pass;
        // Satırda dikey olarak ortalanır.
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
    }

    /// <summary>San parçası ikonu.</summary>
    public static CoinIcon San() => new CoinIcon(ItemsUi.SanColor, san: true);

    public override void _Draw()
    {
        if (_san)
        {
            // The san coin shrinks only sideways by 10% of the width on each side; an 18x18
            // control gives a 14.4x18 rect.
            var r = new Rect2(Vector2.Zero, Size).GrowIndividual(-Size.X * 0.1f, 0, -Size.X * 0.1f, 0);
            var cx = r.Position + r.Size / 2;
            // Disk gövde ve koyu örtü.
            DrawCircle(cx, r.Size.X / 2 * 0.8f, _color);
            // Drawn over the same radius as the body, so this darkens the whole disk by 30% rather
            // than adding an outline.
            DrawCircle(cx, r.Size.X / 2 * 0.8f, new Color(0f, 0f, 0f, 0.3f), antialiased: true);
            DrawCircle(cx, r.Size.X / 2 * 0.72f, new Color(0f, 0f, 0f, 0.04f), antialiased: true);
            var w = r.Size.X * 0.1f;
            // These two arcs are sized from the height, unlike the disks; with the 14.4x18 rect
            // that is a radius of 6.84 against a disk radius of 5.76.
            DrawArc(cx, r.Size.Y / 2 * 0.76f, Mathf.Pi * 0.85f, Mathf.Pi * 0.15f, 16,
                new Color(0f, 0f, 0f, 0.25f), w);
            DrawArc(cx, r.Size.Y / 2 * 0.76f, Mathf.Pi * 0.35f, Mathf.Pi * 0.65f, 16,
                new Color(0f, 0f, 0f, 0.25f), w);
        }
        else
        {
            // The plain coin shrinks 10% on all sides, so an 18x18 control gives a 14.4x14.4 rect
            // and a disk radius of 5.76.
            var r = new Rect2(Vector2.Zero, Size).Grow(-Size.X * 0.1f);
            var cx = r.Position + r.Size / 2;
            // Düz disk + tek koyu kontur halka.
            DrawCircle(cx, r.Size.X / 2 * 0.8f, _color);
            // Passing false draws this circle as an outline 1.6 wide instead of filling it.
            DrawCircle(cx, r.Size.X / 2 * 0.8f, new Color(0f, 0f, 0f, 0.45f), false, 1.6f, antialiased: true);
            // Kenarda kısa altın çentik.
            DrawArc(cx, r.Size.X / 2 * 1.12f, -0.25f, 0.25f, 5, HudStyle.GoldText, 1.4f, antialiased: true);
        }
    }
}
