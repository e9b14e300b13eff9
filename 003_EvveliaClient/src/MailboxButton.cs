using System.Globalization;
using Godot;

namespace Evvelia.Client;

/// <summary>The Ulak button on the HUD: a letter icon with a red badge counting unread mail.</summary>
public partial class MailboxButton : Button
{
    private int _unread = -1;

    public MailboxButton()
    {
        Name = "UlakDugmesi";
        FocusMode = FocusModeEnum.None;
        CustomMinimumSize = new Vector2(36, 28);
        AddThemeFontSizeOverride("font_size", 14);
        ExpandIcon = true;
        // Without the icon art the word "Ulak" must not widen the HUD's top-right panel past the
        // 36 px the icon takes (it then overlaps a boss's health panel at 1280 px).
        ClipText = true;
        SetUnread(0);
    }

    public int Unread => _unread;

    public void SetUnread(int count)
    {
        // Negative counts are clamped to zero, so the badge and tooltip never show a negative
        // number.
        count = Mathf.Max(0, count);
        if (count == _unread) return;
        _unread = count;
        // A closed letter while something is unread, an open one otherwise; without the icon
        // art the button says "Ulak".
        Icon = UlakIcons.Get(_unread > 0 ? "mail_closed" : "mail_open");
        Text = Icon == null ? "Ulak" : "";
        TooltipText = _unread > 0 ? $"Ulak: {_unread} okunmamış mektup" : "Ulak: yeni mektup yok";
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (_unread <= 0) return;
        var c = new Vector2(Size.X - 2f, 3f);
        DrawCircle(c, 8f, HudStyle.Ember);
        DrawArc(c, 8f, 0f, Mathf.Tau, 20, HudStyle.GoldBright, 1.2f, true);
        var font = ThemeDB.FallbackFont;
        // Two digits would overflow the 8 px badge, so counts of 10 and more are shown as "9+".
        string s = _unread > 9 ? "9+" : _unread.ToString(CultureInfo.InvariantCulture);
        float w = font.GetStringSize(s, fontSize: 11).X;
        DrawString(font, c + new Vector2(-w / 2f, 4f), s, fontSize: 11, modulate: Colors.White);
    }
}
