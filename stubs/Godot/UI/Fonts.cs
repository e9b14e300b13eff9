// Stand-in for the Godot engine API (Godot 4 C#): Font, FontFile, FontVariation with
// approximate metrics (0.55 x size per character, 1.2 x size line height), TextServer and its enums,
// TextServerManager, and the global HorizontalAlignment / VerticalAlignment enums.
using System.Text;

namespace Godot;

public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2, Fill = 3 }
public enum VerticalAlignment : long { Top = 0, Center = 1, Bottom = 2, Fill = 3 }

public partial class Font : Resource
{
    /// <summary>Advance of one character, as a share of the font size.</summary>
    internal const float CharWidth = 0.55f;
    /// <summary>Line height (ascent + descent), as a share of the font size.</summary>
    internal const float LineHeight = 1.2f;

    /// <summary>Extra spacing (glyph, space, top, bottom); only a FontVariation sets it.</summary>
    private protected virtual int Spacing(TextServer.SpacingType spacing) => 0;

    /// <summary>Ascent plus descent: about 1.2 x size, in whole pixels as a real font's metrics are.</summary>
    public float GetHeight(int fontSize = 16) => GetAscent(fontSize) + GetDescent(fontSize);

    public float GetAscent(int fontSize = 16) => MathF.Round(0.9f * fontSize) + Spacing(TextServer.SpacingType.Top);
    public float GetDescent(int fontSize = 16) => MathF.Round((LineHeight - 0.9f) * fontSize) + Spacing(TextServer.SpacingType.Bottom);

    /// <summary>Width of one line of text: each character advances 0.55 x size, plus the
    /// variation's glyph and space spacing.</summary>
    internal float LineWidth(string text, int fontSize)
    {
        int chars = 0, spaces = 0;
        foreach (var r in text.EnumerateRunes())
        {
            if (r.Value is '\n' or '\r') continue;
            chars++;
            if (r.Value == ' ') spaces++;
        }
        return chars * (CharWidth * fontSize + Spacing(TextServer.SpacingType.Glyph)) + spaces * Spacing(TextServer.SpacingType.Space);
    }

    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16,
        TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal)
    {
        float w = LineWidth(text ?? "", fontSize);
        if (alignment == HorizontalAlignment.Fill && width > 0) w = width;
        var size = new Vector2(w, GetHeight(fontSize));
        return orientation == TextServer.Orientation.Vertical ? new Vector2(size.Y, size.X) : size;
    }

    public Vector2 GetCharSize(long @char, int fontSize) =>
        new(@char is '\n' or '\r' ? 0 : CharWidth * fontSize, GetHeight(fontSize));

    public bool HasChar(long @char) => true;

    /// <summary>Breaks text into lines: at every newline, and (unless wrapping is off or the width
    /// is not positive) where the next word would pass <paramref name="width"/>. Word modes break
    /// between words (WordSmart also splits a word longer than the line); Arbitrary breaks anywhere.</summary>
    internal List<string> WrapLines(string text, int fontSize, float width, TextServer.AutowrapMode mode)
    {
        var result = new List<string>();
        foreach (var para in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (mode == TextServer.AutowrapMode.Off || width <= 0 || LineWidth(para, fontSize) <= width)
            {
                result.Add(para);
                continue;
            }
            if (mode == TextServer.AutowrapMode.Arbitrary)
            {
                var sb = new StringBuilder();
                foreach (char ch in para)
                {
                    if (sb.Length > 0 && LineWidth(sb.ToString() + ch, fontSize) > width)
                    {
                        result.Add(sb.ToString());
                        sb.Clear();
                    }
                    sb.Append(ch);
                }
                result.Add(sb.ToString());
                continue;
            }
            var line = new StringBuilder();
            foreach (var word in para.Split(' '))
            {
                string candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && LineWidth(candidate, fontSize) > width)
                {
                    result.Add(line.ToString());
                    line.Clear();
                    candidate = word;
                }
                if (mode == TextServer.AutowrapMode.WordSmart && LineWidth(candidate, fontSize) > width)
                {
                    var piece = new StringBuilder();
                    foreach (char ch in candidate)
                    {
                        if (piece.Length > 0 && LineWidth(piece.ToString() + ch, fontSize) > width)
                        {
                            result.Add(piece.ToString());
                            piece.Clear();
                        }
                        piece.Append(ch);
                    }
                    line.Append(piece);
                    continue;
                }
                line.Clear().Append(candidate);
            }
            result.Add(line.ToString());
        }
        return result;
    }
}

public partial class FontFile : Font
{
    public byte[] Data { get; set; } = System.Array.Empty<byte>();
    public bool GenerateMipmaps { get; set; }
    public TextServer.Hinting Hinting { get; set; } = TextServer.Hinting.Light;
    public TextServer.SubpixelPositioning SubpixelPositioning { get; set; } = TextServer.SubpixelPositioning.Auto;
}

public partial class FontVariation : Font
{
    public Font? BaseFont { get; set; }
    public Godot.Collections.Dictionary VariationOpentype { get; set; } = new();
    public Transform2D VariationTransform { get; set; } = Transform2D.Identity;
    int _sg, _ss, _st, _sb;

    public int SpacingGlyph { get => _sg; set { _sg = value; UiCache.Bump(); } }
    public int SpacingSpace { get => _ss; set { _ss = value; UiCache.Bump(); } }
    public int SpacingTop { get => _st; set { _st = value; UiCache.Bump(); } }
    public int SpacingBottom { get => _sb; set { _sb = value; UiCache.Bump(); } }

    private protected override int Spacing(TextServer.SpacingType spacing) => spacing switch
    {
        TextServer.SpacingType.Glyph => SpacingGlyph,
        TextServer.SpacingType.Space => SpacingSpace,
        TextServer.SpacingType.Top => SpacingTop,
        TextServer.SpacingType.Bottom => SpacingBottom,
        _ => 0,
    };
}

/// <summary>The text server: only its enums and the OpenType tag helper are used.</summary>
public partial class TextServer : RefCounted
{
    public enum Direction : long { Auto = 0, Ltr = 1, Rtl = 2, Inherited = 3 }
    public enum Orientation : long { Horizontal = 0, Vertical = 1 }

    [Flags]
    public enum JustificationFlag : long
    {
        None = 0, Kashida = 1, WordBound = 2, TrimEdgeSpaces = 4, AfterLastTab = 8, ConstrainEllipsis = 16,
        SkipLastLine = 32, SkipLastLineWithVisibleChars = 64, DoNotSkipSingleLine = 128,
    }

    public enum AutowrapMode : long { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }

    public enum OverrunBehavior : long { NoTrimming = 0, TrimChar = 1, TrimWord = 2, TrimEllipsis = 3, TrimWordEllipsis = 4 }

    public enum SpacingType : long { Glyph = 0, Space = 1, Top = 2, Bottom = 3, Max = 4 }

    public enum Hinting : long { None = 0, Light = 1, Normal = 2 }
    public enum SubpixelPositioning : long { Disabled = 0, Auto = 1, OneHalf = 2, OneQuarter = 3, OneHalfMaxSize = 20, OneQuarterMaxSize = 16 }

    /// <summary>Readable names Godot maps to OpenType tags (variation axes and common features).</summary>
    static readonly Dictionary<string, string> Named = new()
    {
        ["weight"] = "wght", ["width"] = "wdth", ["italic"] = "ital", ["slant"] = "slnt", ["optical_size"] = "opsz",
        ["kerning"] = "kern", ["ligatures"] = "liga", ["contextual_alternates"] = "calt", ["small_caps"] = "smcp",
        ["tabular_figures"] = "tnum", ["stylistic_alternates"] = "salt", ["fractions"] = "frac",
    };

    /// <summary>An OpenType tag packed big-endian into 32 bits ('wght' for "weight"); other names
    /// are taken as the tag itself, padded with spaces to four characters.</summary>
    public long NameToTag(string name)
    {
        string tag = Named.TryGetValue(name ?? "", out var t) ? t : (name ?? "").Replace("custom_", "");
        tag = (tag + "    ")[..4];
        long v = 0;
        foreach (char c in tag) v = (v << 8) | ((byte)c);
        return v;
    }
}

public static partial class TextServerManager
{
    static readonly TextServer Primary = new();
    public static TextServer GetPrimaryInterface() => Primary;
}
