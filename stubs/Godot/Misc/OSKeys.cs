// Stand-in for the Godot engine API (Godot 4 C#): OS.GetKeycodeString, Godot's key names (Linux spelling).
using System.Text;

namespace Godot;

public static partial class OS
{
    static readonly Dictionary<Key, string> KeyNames = BuildKeyNames();

    static Dictionary<Key, string> BuildKeyNames()
    {
        var d = new Dictionary<Key, string>
        {
            [Key.Escape] = "Escape", [Key.Tab] = "Tab", [Key.Backtab] = "Backtab", [Key.Backspace] = "Backspace",
            [Key.Enter] = "Enter", [Key.KpEnter] = "Kp Enter", [Key.Insert] = "Insert", [Key.Delete] = "Delete",
            [Key.Pause] = "Pause", [Key.Print] = "Print", [Key.Sysreq] = "SysReq", [Key.Clear] = "Clear",
            [Key.Home] = "Home", [Key.End] = "End", [Key.Left] = "Left", [Key.Up] = "Up", [Key.Right] = "Right",
            [Key.Down] = "Down", [Key.Pageup] = "PageUp", [Key.Pagedown] = "PageDown", [Key.Shift] = "Shift",
            [Key.Ctrl] = "Ctrl", [Key.Meta] = "Meta", [Key.Alt] = "Alt", [Key.Capslock] = "CapsLock",
            [Key.Numlock] = "NumLock", [Key.Scrolllock] = "ScrollLock",
            [Key.KpMultiply] = "Kp Multiply", [Key.KpDivide] = "Kp Divide", [Key.KpSubtract] = "Kp Subtract",
            [Key.KpPeriod] = "Kp Period", [Key.KpAdd] = "Kp Add",
            [Key.Menu] = "Menu", [Key.Hyper] = "Hyper", [Key.Help] = "Help", [Key.Back] = "Back",
            [Key.Forward] = "Forward", [Key.Stop] = "Stop", [Key.Refresh] = "Refresh",
            [Key.Volumedown] = "VolumeDown", [Key.Volumemute] = "VolumeMute", [Key.Volumeup] = "VolumeUp",
            [Key.Mediaplay] = "MediaPlay", [Key.Mediastop] = "MediaStop", [Key.Mediaprevious] = "MediaPrevious",
            [Key.Medianext] = "MediaNext", [Key.Mediarecord] = "MediaRecord", [Key.Homepage] = "HomePage",
            [Key.Favorites] = "Favorites", [Key.Search] = "Search", [Key.Standby] = "StandBy",
            [Key.Openurl] = "OpenURL", [Key.Launchmail] = "LaunchMail", [Key.Launchmedia] = "LaunchMedia",
            [Key.Globe] = "Globe", [Key.Keyboard] = "On-screen keyboard", [Key.JisEisu] = "JIS Eisu",
            [Key.JisKana] = "JIS Kana", [Key.Unknown] = "Unknown",
            [Key.Space] = "Space", [Key.Exclam] = "Exclam", [Key.Quotedbl] = "QuoteDbl",
            [Key.Numbersign] = "NumberSign", [Key.Dollar] = "Dollar", [Key.Percent] = "Percent",
            [Key.Ampersand] = "Ampersand", [Key.Apostrophe] = "Apostrophe", [Key.Parenleft] = "ParenLeft",
            [Key.Parenright] = "ParenRight", [Key.Asterisk] = "Asterisk", [Key.Plus] = "Plus", [Key.Comma] = "Comma",
            [Key.Minus] = "Minus", [Key.Period] = "Period", [Key.Slash] = "Slash", [Key.Colon] = "Colon",
            [Key.Semicolon] = "Semicolon", [Key.Less] = "Less", [Key.Equal] = "Equal", [Key.Greater] = "Greater",
            [Key.Question] = "Question", [Key.At] = "At", [Key.Bracketleft] = "BracketLeft",
            [Key.Backslash] = "BackSlash", [Key.Bracketright] = "BracketRight", [Key.Asciicircum] = "AsciiCircum",
            [Key.Underscore] = "UnderScore", [Key.Quoteleft] = "QuoteLeft", [Key.Braceleft] = "BraceLeft",
            [Key.Bar] = "Bar", [Key.Braceright] = "BraceRight", [Key.Asciitilde] = "AsciiTilde",
            [Key.Yen] = "Yen", [Key.Section] = "Section",
        };
        for (int i = 0; i < 35; i++) d[Key.F1 + i] = "F" + (i + 1);
        for (int i = 0; i < 10; i++) d[Key.Kp0 + i] = "Kp " + i;
        for (int i = 0; i < 10; i++) d[Key.Key0 + i] = i.ToString();
        for (int i = 0; i < 16; i++) d[Key.Launch0 + i] = "Launch" + "0123456789ABCDEF"[i];
        for (int i = 0; i < 26; i++) d[Key.A + i] = ((char)('A' + i)).ToString();
        return d;
    }

    /// <summary>Godot's name of a key code, modifiers first: "A", "1", "F1", "Kp Enter", "Ctrl+A".</summary>
    public static string GetKeycodeString(Key code)
    {
        long c = (long)code;
        var parts = new List<string>();
        // CmdOrCtrl is always named "Ctrl" in this stub, as Godot does outside macOS. On macOS,
        // Godot names that bit after the Command key instead.
        if ((c & (long)(KeyModifierMask.MaskCmdOrCtrl | KeyModifierMask.MaskCtrl)) != 0) parts.Add("Ctrl");
        if ((c & (long)KeyModifierMask.MaskAlt) != 0) parts.Add("Alt");
        if ((c & (long)KeyModifierMask.MaskShift) != 0) parts.Add("Shift");
        if ((c & (long)KeyModifierMask.MaskMeta) != 0) parts.Add("Meta");
        var bare = (Key)(c & (long)KeyModifierMask.CodeMask);
        if (KeyNames.TryGetValue(bare, out var name)) parts.Add(name);
        else if (bare != Key.None && Rune.IsValid((int)bare)) parts.Add(new Rune((int)bare).ToString());
        return string.Join("+", parts);
    }
}
