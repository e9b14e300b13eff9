/*
 * Builds a hidden window frame for the caller to fill. A column inside a TrimWindow holds two
 * rows: a header with a clipped, expanding title and a close button that calls onClose, and a body
 * below it. The header, title and body are returned through out parameters.
 */
using Godot;

namespace Evvelia.Client;

/// <summary>İç pencerelerin ortak iskeleti: koyu çerçeve (TrimWindow), başlık satırı,
/// sağda kapama düğmesi ve altında içerik sütunu.</summary>
public static class GameWindow
{
    public static TrimWindow Create(string title, out VBoxContainer body, out HBoxContainer header, out Label titleLabel, System.Action onClose)
    {
        // Starts hidden, so the caller decides when to show it.
        var window = new TrimWindow { Visible = false };
        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 6);
        window.AddChild(column);

        // Stop makes the header take mouse events itself rather than passing them through.
        header = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        header.AddThemeConstantOverride("separation", 6);

        titleLabel = Ui.Title(title, HudStyle.Px(24), HudStyle.GoldBright);
        titleLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        titleLabel.VerticalAlignment = VerticalAlignment.Center;
        titleLabel.ClipText = true; // Dar pencerede başlık Kapat'ın üstüne taşmasın
        header.AddChild(titleLabel);

        var close = new Button { Text = "×", FocusMode = Control.FocusModeEnum.None,
            TooltipText = "Kapat (Esc)", Name = "Kapat",
            CustomMinimumSize = new Vector2(HudStyle.Px(32), HudStyle.Px(32)) };
        close.AddThemeFontSizeOverride("font_size", 15);
        // The button only raises onClose and does not hide the window itself.
        close.Pressed += onClose;
        header.AddChild(close);

        column.AddChild(header);

        // ExpandFill lets the body take the column's leftover height below the header.
        body = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 6);
        column.AddChild(body);

        return window;
    }
}
