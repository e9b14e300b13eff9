// Stand-in for the Godot engine API (Godot 4 C#): Color, an RGBA color of floats (0..1, may exceed 1).
using System.Globalization;

namespace Godot;

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public Color(Color c, float a = 1f)
    {
        R = c.R;
        G = c.G;
        B = c.B;
        A = a;
    }

    /// <summary>From a 32-bit RGBA value, 8 bits per channel, red in the highest byte.</summary>
    public Color(uint rgba)
    {
        A = (rgba & 0xFF) / 255f;
        rgba >>= 8;
        B = (rgba & 0xFF) / 255f;
        rgba >>= 8;
        G = (rgba & 0xFF) / 255f;
        rgba >>= 8;
        R = (rgba & 0xFF) / 255f;
    }

    /// <summary>From a 64-bit RGBA value, 16 bits per channel, red in the highest bits.</summary>
    public Color(ulong rgba)
    {
        A = (rgba & 0xFFFF) / 65535f;
        rgba >>= 16;
        B = (rgba & 0xFFFF) / 65535f;
        rgba >>= 16;
        G = (rgba & 0xFFFF) / 65535f;
        rgba >>= 16;
        R = (rgba & 0xFFFF) / 65535f;
    }

    /// <summary>From an HTML hex code ("rgb", "rgba", "rrggbb" or "rrggbbaa", with or without '#') or a color name.</summary>
    public Color(string code)
    {
        this = HtmlIsValid(code) ? FromHtml(code) : Named(code);
    }

    public Color(string code, float alpha)
        : this(code)
    {
        A = alpha;
    }

    /// <summary>The HSV hue, 0..1.</summary>
    public float H
    {
        readonly get
        {
            float max = Math.Max(R, Math.Max(G, B));
            float min = Math.Min(R, Math.Min(G, B));
            float delta = max - min;
            if (delta == 0f) return 0f;
            float h;
            if (R == max) h = (G - B) / delta; // Between yellow and magenta.
            else if (G == max) h = 2f + (B - R) / delta; // Between cyan and yellow.
            else h = 4f + (R - G) / delta; // Between magenta and cyan.
            h /= 6f;
            if (h < 0f) h += 1f;
            return h;
        }
        set => this = FromHsv(value, S, V, A);
    }

    /// <summary>The HSV saturation, 0..1.</summary>
    public float S
    {
        readonly get
        {
            float max = Math.Max(R, Math.Max(G, B));
            float min = Math.Min(R, Math.Min(G, B));
            return max != 0f ? (max - min) / max : 0f;
        }
        set => this = FromHsv(H, value, V, A);
    }

    /// <summary>The HSV value (brightness): the largest of R, G and B.</summary>
    public float V
    {
        readonly get => Math.Max(R, Math.Max(G, B));
        set => this = FromHsv(H, S, value, A);
    }

    /// <summary>Relative luminance (Rec. 709 weights); meaningful for linear colors.</summary>
    public readonly float Luminance => 0.2126f * R + 0.7152f * G + 0.0722f * B;

    public static Color FromHsv(float hue, float saturation, float value, float alpha = 1f)
    {
        if (saturation == 0f) return new Color(value, value, value, alpha); // Achromatic (gray).
        hue *= 6f;
        hue %= 6f;
        int i = (int)hue;
        float f = hue - i;
        float p = value * (1f - saturation);
        float q = value * (1f - saturation * f);
        float t = value * (1f - saturation * (1f - f));
        return i switch
        {
            0 => new Color(value, t, p, alpha),
            1 => new Color(q, value, p, alpha),
            2 => new Color(p, value, t, alpha),
            3 => new Color(p, q, value, alpha),
            4 => new Color(t, p, value, alpha),
            _ => new Color(value, p, q, alpha),
        };
    }

    /// <summary>Parses an HTML hex code ("rgb", "rgba", "rrggbb" or "rrggbbaa", with or without '#').</summary>
    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        if (rgba.IsEmpty) throw new ArgumentOutOfRangeException(nameof(rgba), "Invalid color code. Length is 0.");
        if (rgba[0] == '#') rgba = rgba[1..];

        bool shorthand = rgba.Length is 3 or 4;
        bool alpha = rgba.Length is 4 or 8;
        if (rgba.Length is not (3 or 4 or 6 or 8))
            throw new ArgumentOutOfRangeException(nameof(rgba),
                $"Invalid color code. Length is {rgba.Length}, but a length of 6 or 8 is expected: {rgba}");

        int width = shorthand ? 1 : 2;
        float r = HexChannel(rgba, 0, width, "Red");
        float g = HexChannel(rgba, 1, width, "Green");
        float b = HexChannel(rgba, 2, width, "Blue");
        float a = alpha ? HexChannel(rgba, 3, width, "Alpha") : 1f;
        return new Color(r, g, b, a);
    }

    /// <summary>Channel <paramref name="index"/> of a hex code with <paramref name="width"/> digits per channel.</summary>
    private static float HexChannel(ReadOnlySpan<char> rgba, int index, int width, string name)
    {
        ReadOnlySpan<char> digits = rgba.Slice(index * width, width);
        if (!int.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int value))
            throw new ArgumentOutOfRangeException(nameof(rgba), $"Invalid color code. {name} part is not valid hexadecimal: {rgba}");
        return width == 1 ? value * 17 / 255f : value / 255f;
    }

    public static bool HtmlIsValid(ReadOnlySpan<char> color)
    {
        if (color.IsEmpty) return false;
        if (color[0] == '#') color = color[1..];
        if (color.Length is not (3 or 4 or 6 or 8)) return false;
        foreach (char c in color)
            if (!char.IsAsciiHexDigit(c)) return false;
        return true;
    }

    /// <summary>An HTML hex code or a color name; <paramref name="default"/> if it is neither.</summary>
    public static Color FromString(string str, Color @default)
    {
        if (HtmlIsValid(str)) return FromHtml(str);
        return Named(str, @default);
    }

    /// <summary>A color by name as in <see cref="Colors"/> (case, spaces, '-', '_', '\'' and '.' are ignored).</summary>
    public static Color Named(string name)
    {
        if (!Colors.TryGetNamed(name, out Color color))
            throw new ArgumentOutOfRangeException(nameof(name), $"Invalid Color Name: {name}");
        return color;
    }

    public static Color Named(string name, Color @default) => Colors.TryGetNamed(name, out Color color) ? color : @default;

    /// <summary>Moves R, G and B towards black by <paramref name="amount"/> (0..1); alpha is kept.</summary>
    public readonly Color Darkened(float amount)
        => new(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);

    /// <summary>Moves R, G and B towards white by <paramref name="amount"/> (0..1); alpha is kept.</summary>
    public readonly Color Lightened(float amount)
        => new(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);

    public readonly bool IsEqualApprox(Color other)
        => Mathf.IsEqualApprox(R, other.R) && Mathf.IsEqualApprox(G, other.G)
           && Mathf.IsEqualApprox(B, other.B) && Mathf.IsEqualApprox(A, other.A);

    public readonly Color Lerp(Color to, float weight)
        => new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

    /// <summary>The 8-bit channels packed as 0xRRGGBBAA.</summary>
    public readonly uint ToRgba32() => (Byte8(R) << 24) | (Byte8(G) << 16) | (Byte8(B) << 8) | Byte8(A);

    /// <summary>Lowercase hex "rrggbbaa" (or "rrggbb"), without '#'.</summary>
    public readonly string ToHtml(bool includeAlpha = true)
    {
        string html = $"{Byte8(R):x2}{Byte8(G):x2}{Byte8(B):x2}";
        return includeAlpha ? html + $"{Byte8(A):x2}" : html;
    }

    private static uint Byte8(float channel) => (uint)Math.Round(Math.Clamp(channel * 255f, 0f, 255f));

    public static Color operator +(Color left, Color right) => new(left.R + right.R, left.G + right.G, left.B + right.B, left.A + right.A);
    public static Color operator -(Color left, Color right) => new(left.R - right.R, left.G - right.G, left.B - right.B, left.A - right.A);
    /// <summary>As in Godot, unary minus inverts every channel, alpha included.</summary>
    public static Color operator -(Color color) => new(1f - color.R, 1f - color.G, 1f - color.B, 1f - color.A);
    public static Color operator *(Color color, float scale) => new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);
    public static Color operator *(float scale, Color color) => color * scale;
    public static Color operator *(Color left, Color right) => new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);
    public static Color operator /(Color color, float scale) => new(color.R / scale, color.G / scale, color.B / scale, color.A / scale);
    public static Color operator /(Color left, Color right) => new(left.R / right.R, left.G / right.G, left.B / right.B, left.A / right.A);

    public static bool operator ==(Color left, Color right) => left.Equals(right);
    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);

    public override readonly string ToString() => ToString(null);

    public readonly string ToString(string? format)
        => $"({R.ToString(format, CultureInfo.InvariantCulture)}, {G.ToString(format, CultureInfo.InvariantCulture)}, {B.ToString(format, CultureInfo.InvariantCulture)}, {A.ToString(format, CultureInfo.InvariantCulture)})";
}
