/*
 * Draws one trader's state bar in the trade window. State 0 means editing, 1 means locked and 2
 * means confirmed, and any other value is treated as editing. Set changes the state and redraws
 * the bar, while FlashReset starts a half-second red blink. During the blink, _Process counts the
 * time down and redraws every frame, then turns itself off.
 */
using Godot;

namespace Evvelia.Client;

/// <summary>Takas penceresinde bir tarafın durum çubuğu: teklifi düzenliyor mu, kilitledi mi, onayladı mı.
/// Onaylar sıfırlanınca kısa bir süre kırmızı yanıp söner.</summary>
public partial class TradeStatusStrip : Control
{
    private static readonly Color Editing = new("8d8778");
    private static readonly Color LockedCol = new("e6b450");
    private static readonly Color ConfirmedCol = new("7fdc8a");
    private static readonly Color Reset = new("d8453a");

    /// <summary>
    /// Set is the only writer; the constructor starts at 0 (editing).
    /// </summary>
    public int State { get; private set; }
    private float _flash;

    public TradeStatusStrip()
    {
        CustomMinimumSize = new Vector2(HudStyle.Px(260f), HudStyle.Px(32f));
        MouseFilter = MouseFilterEnum.Pass;
        // Called here so the tooltip is set before any state arrives.
        Set(0);
    }

    public void Set(int state)
    {
        State = state;
        string label = state switch
        {
            1 => "Kilitledi: teklifi değişmezse onaylayabilir.",
            2 => "Onayladı: takas iki onayla yapılır.",
            _ => "Düzenliyor: teklif değişebilir.",
        };
        TooltipText = label;
        QueueRedraw();
    }

    public void FlashReset()
    {
        _flash = 0.5f;
        // Per-frame processing runs only while a flash is active and stops itself in _Process.
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        _flash -= (float)delta;
        if (_flash <= 0f)
        {
            _flash = 0f;
            SetProcess(false);
        }

        // Redraws every active frame so the blink animates, including the final frame that clears
        // it.
        QueueRedraw();
    }

    public override void _Draw()
    {
        Color c = State switch { 1 => LockedCol, 2 => ConfirmedCol, _ => Editing };
        // The flash alternates every eighth of a second: with 0.3 s left, 2.4 truncates to 2
        // (even), so it draws red; with 0.2 s left, 1.6 gives 1 (odd), so it draws the normal
        // colour.
        bool blink = _flash > 0f && (int)(_flash * 8) % 2 == 0;
        var area = new Rect2(Vector2.Zero, Size);
        // The fill is a faint tint of the state colour, or a stronger red while blinking; the idle
        // editing state passes 1 instead of 2.
        DrawStyleBox(HudStyle.Flat(blink ? Reset with { A = 0.55f } : c with { A = 0.16f },
            blink ? Reset : c, State == 0 && !blink ? 1 : 2, 4, 0, 0), area);
        // A solid 4px accent bar on the left edge.
        DrawRect(new Rect2(0, 0, 4, Size.Y), blink ? Reset : c);

        float h = Size.Y;
        // Icon geometry scales with the bar height: at h = 32 the centre is at x 21.6 and s is
        // about 7.7.
        var iconCenter = new Vector2(h * 0.55f + 4f, h / 2f);
        float s = h * 0.24f;
        Color ink = blink ? Colors.White : c;
        switch (State)
        {
            case 1:
                DrawRect(new Rect2(iconCenter.X - s, iconCenter.Y - s * 0.1f, s * 2, s * 1.3f), ink);
                // Pi to Tau is the upper half circle in Godot's downward y axis, giving the
                // padlock shackle above the body.
                DrawArc(iconCenter + new Vector2(0, -s * 0.1f), s * 0.65f, Mathf.Pi, Mathf.Tau, 10, ink, 2f);
                break;
            case 2:
                var pts = new[]
                {
                    iconCenter + new Vector2(-s, 0), iconCenter + new Vector2(-s * 0.3f, s * 0.75f),
                    iconCenter + new Vector2(s, -s * 0.8f),
                };
                DrawPolyline(pts, ink, 2.5f, true);
                break;
            default:
                // The default icon is a pencil: a thick shaft with a thin tip line.
                DrawLine(iconCenter + new Vector2(-s, s), iconCenter + new Vector2(s * 0.8f, -s * 0.8f), ink, 3f, true);
                DrawLine(iconCenter + new Vector2(-s, s), iconCenter + new Vector2(-s * 1.2f, s * 1.2f), ink, 1.5f, true);
                break;
        }

        string label = blink ? "Onaylar sıfırlandı" : State switch
        {
            1 => "Kilitledi",
            2 => "Onayladı",
            _ => "Düzenliyor",
        };
        var font = Ui.BoldFont ?? ThemeDB.FallbackFont;
        const int size = 12;
        // The text starts to the right of the icon, and adding 0.36 of the font size to the
        // mid-height roughly centres the baseline vertically.
        DrawString(font, new Vector2(h * 1.15f + 6f, h / 2f + size * 0.36f), label,
            HorizontalAlignment.Left, -1f, size, blink ? Colors.White : State == 0 ? HudStyle.TextLight : c);
    }
}
