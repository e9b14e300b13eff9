/*
 * Renders one fire as a toggle-button row in a list. The constructor fixes the row's state. It
 * disables undiscovered fires and the fire the player stands at, and gives each button state its
 * own style box. _Draw then paints an icon and two text lines, choosing among the same three
 * cases: current fire, undiscovered, or discovered.
 */
using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// Tek Yol Ateşi satırı: keşfedilmişse ikon + ad ve ücret, keşfedilmemişse gri ikon ve soru işaretleri.
public partial class FireRow : Button
{
    readonly FireInfo _f;
    readonly bool _here, _poor;

    public FireRow(FireInfo f, bool here, bool selected, bool poor)
    {
        _f = f; _here = here; _poor = poor;
        ToggleMode = true;
        FocusMode = FocusModeEnum.None;
        CustomMinimumSize = new Vector2(0, HudStyle.Px(46));
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Rows can't be pressed for the current fire or for unknown ones; the disabled style then
        // tints the current fire green and unknown fires dark.
        Disabled = !f.Discovered || here;
        AddThemeStyleboxOverride("normal", HudStyle.Flat(f.Discovered ? new Color("241b13") : new Color("171210"), HudStyle.BronzeDark, 1, 4));
        AddThemeStyleboxOverride("hover", HudStyle.Flat(HudStyle.Leather, HudStyle.Bronze, 1, 4));
        AddThemeStyleboxOverride("pressed", HudStyle.Flat(new Color("4a3620"), HudStyle.GoldBright, 2, 4));
        AddThemeStyleboxOverride("hover_pressed", HudStyle.Flat(new Color("55402a"), HudStyle.GoldBright, 2, 4));
        AddThemeStyleboxOverride("disabled", HudStyle.Flat(here ? new Color("1b2a1c") : new Color("171210"), here ? new Color("3c6a40") : new Color("2e2418"), 1, 4));
        AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        TooltipText = f.Discovered ? f.Name : "Keşfedilmedi: ateşin 10 m yakınına git";
    }

    public override void _Draw()
    {
        var size = Size;
        // The current fire uses the unlit icon even when discovered, so only selectable rows look
        // lit.
        bool lit = _f.Discovered && !_here;
        var ic = UlakIcons.Get(lit ? "fire_lit" : "fire_unlit");
        int s = HudStyle.Px(30);
        int left = HudStyle.Px(10);
        if (ic != null)
            DrawTextureRect(ic, new Rect2(new Vector2(left, (size.Y - s) / 2), new Vector2(s, s)), false,
                lit ? Colors.White : new Color(1, 1, 1, 0.6f));
        else DrawCircle(new Vector2(left + s / 2, size.Y / 2), s / 2 - 3, lit ? HudStyle.GoldBright : HudStyle.Muted, false, 2);
        var font = GetThemeFont("font");
        int fs = HudStyle.Px(15);
        // This baseline roughly centres the first line vertically: for a 46 px row and a 12 px
        // ascent, (46 + 12) / 2 - 3 = 26; the second line sits 14 scaled pixels lower.
        float ty = (size.Y + font.GetAscent(fs)) / 2 - 3;
        int x = left + s + HudStyle.Px(8);
        if (_here)
        {
            DrawString(font, new Vector2(x, ty), _f.Name, HorizontalAlignment.Left, -1, fs, HudStyle.GoldBright);
            DrawString(font, new Vector2(x, ty + HudStyle.Px(14)), "Bulunduğun Yol Ateşi", HorizontalAlignment.Left, -1, HudStyle.Px(11), new Color("8fbf8c"));
        }
        else if (!_f.Discovered)
        {
            DrawString(font, new Vector2(x, ty), "???", HorizontalAlignment.Left, -1, fs, HudStyle.Muted);
            DrawString(font, new Vector2(x, ty + HudStyle.Px(14)), "Keşfedilmedi", HorizontalAlignment.Left, -1, HudStyle.Px(11), HudStyle.Muted);
        }
        else
        {
            DrawString(font, new Vector2(x, ty), _f.Name, HorizontalAlignment.Left, -1, fs, HudStyle.TextLight);
            // When poor is set, a warning replaces the price, although the row itself stays
            // enabled.
            DrawString(font, new Vector2(x, ty + HudStyle.Px(14)), _poor ? "Akçen yetersiz!" : $"{_f.Cost} akçe (Seç)",
                HorizontalAlignment.Left, -1, HudStyle.Px(11), _poor ? new Color("c66d55") : new Color("cdb080"));
        }
        // With DevConfig.HudDebug on, discovered rows also show their id in small text along the
        // bottom edge.
        if (_f.Discovered && DevConfig.HudDebug) DrawString(font, new Vector2(x, size.Y - HudStyle.Px(6)), _f.Id, HorizontalAlignment.Left, -1, HudStyle.Px(9), HudStyle.Muted);
    }
}
