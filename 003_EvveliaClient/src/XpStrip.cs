using System;
using System.Globalization;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Bilgi çizgisindeki ince deneyim şeridi. Koyu zemin üstünde XP rengiyle dolar ve
/// üç ince çizgiyle 4 dilime bölünür. İpucu seviyeyi, yüzdeyi ve değerleri gösterir.
/// Her karede değil, yalnızca değerler değişince yeniden çizilir.
/// </summary>
public partial class XpStrip : Control
{
    private int _level = 0;
    /// <summary>
    /// The -1 starting values make the first real Set call differ, so it always fills the tooltip
    /// and redraws.
    /// </summary>
    private long _xp = -1;
    private long _next = -1;

    public XpStrip()
    {
        CustomMinimumSize = new Vector2(0, (float)HudStyle.Px(8));
        MouseFilter = MouseFilterEnum.Pass;
        TooltipText = "Deneyim";
    }

    /// <summary>Değerler değiştiyse ipucunu günceller ve şeridi yeniden çizdirir.</summary>
    public void Set(long xp, long next, int level)
    {
        if (xp == _xp && next == _next && level == _level)
            return;
        _xp = xp; _next = next; _level = level;
        // A next of zero or below counts as the top level and shows a full bar; xp 250 of 1000
        // gives 25.
        double leg = next > 0 ? Math.Clamp(xp * 100.0 / next, 0, 100) : 100;
        TooltipText = next > 0
            ? $"Sv {level} · %{leg:0} · {Group(xp)} / {Group(next)} deneyim"
            : $"Sv {level} · en yüksek seviye";
        QueueRedraw();
    }

    /// <summary>
    /// Turkish grouping uses dots, so 12500 shows as 12.500.
    /// </summary>
    private static string Group(long v) => v.ToString("#,0", CultureInfo.GetCultureInfo("tr-TR"));

    public override void _Draw()
    {
        var bg = new Rect2(Vector2.Zero, Size);
        DrawRect(bg, new Color(0.04f, 0.03f, 0.03f, 0.92f));
        float leg = _next > 0 ? Mathf.Clamp((float)_xp / _next, 0f, 1f) : 1f;
        if (leg > 0f) // boşsa dolu kısım çizilmez
            DrawRect(new Rect2(1, 1, (Size.X - 2) * leg, Size.Y - 2), Ui.XpColor);
        for (int i = 1; i < 4; i++) // üç ince çizgiyle 4 dilim
        {
            // Rounding puts dividers on whole pixels; a width of 100 gives 25, 50 and 75.
            float x = Mathf.Round(Size.X * i / 4f);
            DrawLine(new Vector2(x, 0), new Vector2(x, Size.Y), new Color(0, 0, 0, 0.7f), 1f);
        }
        // çerçeve
        DrawRect(bg, HudStyle.BronzeDark, false, 1f);
    }
}
