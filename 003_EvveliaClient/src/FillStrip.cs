/*
 * Draws a bar filled to the ratio given to Set, which redraws only when the ratio changes; the
 * fill is gold, orange from 0.8 and red at 1.
 */
using Godot;

namespace Evvelia.Client;

/// <summary>Doluluk çubuğu — 0..1 oranını çizer; %80'den sonra turuncu, dolunca kırmızı.</summary>
public partial class FillStrip : Control
{
    private float _k;

    public FillStrip() => MouseFilter = MouseFilterEnum.Ignore;

    public void Set(float k)
    {
        if (Mathf.IsEqualApprox(k, _k)) return;
        _k = k;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        DrawRect(rect, HudStyle.WellBg);
        Color c = _k >= 1f ? HudStyle.Bad : _k >= 0.8f ? new Color("ffb347") : HudStyle.Gold;
        // Clamped, so 1.5 still fills only inside the 1-pixel border.
        if (_k > 0) DrawRect(new Rect2(1, 1, (Size.X - 2) * Mathf.Clamp(_k, 0f, 1f), Size.Y - 2), c);
        DrawRect(rect, HudStyle.BronzeDark, false, 1);
    }
}
