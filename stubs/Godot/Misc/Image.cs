// Stand-in for the Godot engine API (Godot 4 C#): Image, a real pixel buffer in Godot's byte layouts, with PNG/JPG saving.
using StbImageWriteSharp;

namespace Godot;

/// <summary>An image held in memory in its format's byte layout, as Godot does: 8-bit formats
/// quantize what is set (by truncation, like Godot's <c>set_pixel</c>), float formats keep floats.
/// Uncompressed formats only; a compressed format is refused and the image is made RGBA8.</summary>
public partial class Image : Resource
{
    public enum Format : long
    {
        L8 = 0, La8 = 1, R8 = 2, Rg8 = 3, Rgb8 = 4, Rgba8 = 5, Rgba4444 = 6, Rgb565 = 7,
        Rf = 8, Rgf = 9, Rgbf = 10, Rgbaf = 11, Rh = 12, Rgh = 13, Rgbh = 14, Rgbah = 15, Rgbe9995 = 16,
        Dxt1 = 17, Dxt3 = 18, Dxt5 = 19, RgtcR = 20, RgtcRg = 21, BptcRgba = 22, BptcRgbf = 23, BptcRgbfu = 24,
        Etc = 25, Etc2R11 = 26, Etc2R11S = 27, Etc2Rg11 = 28, Etc2Rg11S = 29, Etc2Rgb8 = 30, Etc2Rgba8 = 31,
        Etc2Rgb8A1 = 32, Etc2RaAsRg = 33, Dxt5RaAsRg = 34, Astc4X4 = 35, Astc4X4Hdr = 36, Astc8X8 = 37,
        Astc8X8Hdr = 38, Max = 39,
    }

    public enum Interpolation : long { Nearest = 0, Bilinear = 1, Cubic = 2, Trilinear = 3, Lanczos = 4 }

    public const long MaxWidth = 16777216;
    public const long MaxHeight = 16777216;

    int _width, _height;
    Format _format = Format.L8;
    bool _mipmaps;
    byte[] _data = System.Array.Empty<byte>();

    public Image() { }

    // ---- creation ----

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
    {
        var img = new Image();
        img.Initialize(width, height, useMipmaps, format);
        return img;
    }

    /// <summary>Godot's older name of <see cref="CreateEmpty"/>.</summary>
    public static Image Create(int width, int height, bool useMipmaps, Format format) =>
        CreateEmpty(width, height, useMipmaps, format);

    void Initialize(int width, int height, bool mipmaps, Format format)
    {
        // Godot also refuses a size whose total pixel count exceeds its Image.MaxPixels limit.
        // This stub checks only the width and the height.
        if (width <= 0 || height <= 0 || width > MaxWidth || height > MaxHeight)
        {
            GD.PushError($"Image size {width}x{height} is invalid.");
            return;
        }
        // Only L8 through Rgbah count as supported, so Rgbe9995 is also replaced by Rgba8 here,
        // although Godot treats it as an uncompressed format it can create.
        if (!Supported(format))
        {
            GD.PushError($"Image format {format} is not supported by the stand-in (compressed); using Rgba8.");
            format = Format.Rgba8;
        }
        _width = width;
        _height = height;
        _format = format;
        _mipmaps = mipmaps;
        // Godot also allocates room for every mip level when useMipmaps is set. This stub
        // allocates only the base level, so the buffer size ignores the mipmaps flag.
        _data = new byte[width * height * PixelSize(format)];
    }

    public override Resource Duplicate(bool subresources = false)
    {
        var copy = (Image)base.Duplicate(subresources);
        copy._data = (byte[])_data.Clone();
        return copy;
    }

    // ---- queries ----

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public Vector2I GetSize() => new(_width, _height);
    public Format GetFormat() => _format;
    public bool IsEmpty() => _width == 0 || _height == 0;

    /// <summary>Mipmaps are not kept (nothing samples them); this only records that they exist.</summary>
    public Error GenerateMipmaps(bool renormalize = false)
    {
        if (IsEmpty()) return Error.Unavailable;
        _mipmaps = true;
        return Error.Ok;
    }

    // ---- pixels ----

    public Color GetPixel(int x, int y)
    {
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height)
        {
            GD.PushError($"Image.GetPixel: ({x}, {y}) is out of bounds ({_width}x{_height}).");
            return new Color(0, 0, 0, 0);
        }
        return Decode(y * _width + x);
    }

    public void SetPixel(int x, int y, Color color)
    {
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height)
        {
            GD.PushError($"Image.SetPixel: ({x}, {y}) is out of bounds ({_width}x{_height}).");
            return;
        }
        Encode(y * _width + x, color);
    }

    public void Fill(Color color)
    {
        if (IsEmpty()) return;
        FillSpan(0, 0, _width, _height, color);
    }

    void FillSpan(int x0, int y0, int w, int h, Color color)
    {
        int ps = PixelSize(_format);
        Encode(y0 * _width + x0, color);
        var pixel = _data.AsSpan((y0 * _width + x0) * ps, ps).ToArray();
        for (int y = y0; y < y0 + h; y++)
            for (int x = x0; x < x0 + w; x++)
                pixel.CopyTo(_data, (y * _width + x) * ps);
    }

    // ---- regions ----

    public Image GetRegion(Rect2I region)
    {
        var img = CreateEmpty(Math.Max(region.Size.X, 0), Math.Max(region.Size.Y, 0), false, _format);
        if (!img.IsEmpty()) img.BlitRect(this, region, Vector2I.Zero);
        return img;
    }

    /// <summary>Copies <paramref name="srcRect"/> of <paramref name="src"/> to <paramref name="dst"/>,
    /// clipped to both images. Both must have the same format, as in Godot.</summary>
    public void BlitRect(Image src, Rect2I srcRect, Vector2I dst)
    {
        // A null or empty image makes this stub return without a message, whereas Godot reports an
        // error in these cases.
        if (src == null || src.IsEmpty() || IsEmpty()) return;
        if (src._format != _format)
        {
            GD.PushError("Image.BlitRect: source image has a different format.");
            return;
        }
        int ps = PixelSize(_format);
        int sx0 = Math.Max(srcRect.Position.X, 0), sy0 = Math.Max(srcRect.Position.Y, 0);
        int sx1 = Math.Min(srcRect.Position.X + srcRect.Size.X, src._width);
        int sy1 = Math.Min(srcRect.Position.Y + srcRect.Size.Y, src._height);
        for (int sy = sy0; sy < sy1; sy++)
        {
            int dy = dst.Y + sy - srcRect.Position.Y;
            if ((uint)dy >= (uint)_height) continue;
            for (int sx = sx0; sx < sx1; sx++)
            {
                int dx = dst.X + sx - srcRect.Position.X;
                if ((uint)dx >= (uint)_width) continue;
                System.Array.Copy(src._data, (sy * src._width + sx) * ps, _data, (dy * _width + dx) * ps, ps);
            }
        }
    }

    /// <summary>Keeps the top-left part; new area is transparent black.</summary>
    public void Crop(int width, int height)
    {
        if (width <= 0 || height <= 0) { GD.PushError("Image.Crop: invalid size."); return; }
        var old = (Image)Duplicate();
        Initialize(width, height, _mipmaps, _format);
        BlitRect(old, new Rect2I(0, 0, width, height), Vector2I.Zero);
    }

    public void Convert(Format format)
    {
        if (format == _format || IsEmpty()) { if (IsEmpty()) _format = format; return; }
        if (!Supported(format))
        {
            GD.PushError($"Image.Convert: format {format} is not supported by the stand-in.");
            return;
        }
        int n = _width * _height;
        var colors = new Color[n];
        for (int i = 0; i < n; i++) colors[i] = Decode(i);
        var from = _format;
        _format = format;
        _data = new byte[n * PixelSize(format)];
        bool toGray = format is Format.L8 or Format.La8 && from is not (Format.L8 or Format.La8);
        for (int i = 0; i < n; i++)
        {
            var c = colors[i];
            // Godot's convert averages RGB into grey (set_pixel instead takes the max).
            if (toGray) { float l = (c.R + c.G + c.B) / 3f; c = new Color(l, l, l, c.A); }
            Encode(i, c);
        }
    }

    // ---- resizing ----

    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        if (IsEmpty()) { GD.PushError("Image.Resize: the image is empty."); return; }
        if (width <= 0 || height <= 0 || width > MaxWidth || height > MaxHeight)
        {
            GD.PushError($"Image.Resize: invalid size {width}x{height}.");
            return;
        }
        if (width == _width && height == _height) return;

        float[] src = ToFloats();
        float[] dst = interpolation switch
        {
            Interpolation.Nearest => ScaleNearest(src, _width, _height, width, height),
            Interpolation.Cubic => Resample(src, _width, _height, width, height, Cubic, 2, widen: false),
            Interpolation.Lanczos => Resample(src, _width, _height, width, height, Lanczos3, 3, widen: true),
            Interpolation.Trilinear => ScaleTrilinear(src, _width, _height, width, height),
            _ => Resample(src, _width, _height, width, height, Triangle, 1, widen: false),
        };
        var format = _format;
        Initialize(width, height, _mipmaps, format);
        FromFloats(dst);
    }

    static double Triangle(double x) { x = Math.Abs(x); return x < 1 ? 1 - x : 0; }

    // Godot's bicubic kernel (Catmull-Rom, a = -0.5).
    static double Cubic(double x)
    {
        x = Math.Abs(x);
        if (x <= 1) return (1.5 * x - 2.5) * x * x + 1;
        if (x < 2) return ((-0.5 * x + 2.5) * x - 4) * x + 2;
        return 0;
    }

    static double Lanczos3(double x)
    {
        x = Math.Abs(x);
        if (x < 1e-9) return 1;
        if (x >= 3) return 0;
        double px = Math.PI * x;
        return 3 * Math.Sin(px) * Math.Sin(px / 3) / (px * px);
    }

    static float[] ScaleNearest(float[] src, int sw, int sh, int dw, int dh)
    {
        var dst = new float[dw * dh * 4];
        for (int y = 0; y < dh; y++)
        {
            int sy = (int)((long)y * sh / dh);
            for (int x = 0; x < dw; x++)
            {
                int sx = (int)((long)x * sw / dw);
                System.Array.Copy(src, (sy * sw + sx) * 4, dst, (y * dw + x) * 4, 4);
            }
        }
        return dst;
    }

    /// <summary>Separable resampling with pixel centres aligned; with <paramref name="widen"/> the
    /// kernel is stretched when shrinking (as Godot's Lanczos does).</summary>
    static float[] Resample(float[] src, int sw, int sh, int dw, int dh, Func<double, double> kernel, double support, bool widen)
    {
        var tmp = new float[dw * sh * 4];
        var wx = Weights(sw, dw, kernel, support, widen);
        for (int y = 0; y < sh; y++)
            for (int x = 0; x < dw; x++)
            {
                var (first, w) = wx[x];
                for (int c = 0; c < 4; c++)
                {
                    double acc = 0;
                    for (int k = 0; k < w.Length; k++) acc += w[k] * src[(y * sw + first + k) * 4 + c];
                    tmp[(y * dw + x) * 4 + c] = (float)acc;
                }
            }
        var dst = new float[dw * dh * 4];
        var wy = Weights(sh, dh, kernel, support, widen);
        for (int y = 0; y < dh; y++)
        {
            var (first, w) = wy[y];
            for (int x = 0; x < dw; x++)
                for (int c = 0; c < 4; c++)
                {
                    double acc = 0;
                    for (int k = 0; k < w.Length; k++) acc += w[k] * tmp[((first + k) * dw + x) * 4 + c];
                    dst[(y * dw + x) * 4 + c] = (float)acc;
                }
        }
        return dst;
    }

    static (int First, double[] W)[] Weights(int srcLen, int dstLen, Func<double, double> kernel, double support, bool widen)
    {
        double scale = (double)srcLen / dstLen;
        double stretch = widen && scale > 1 ? scale : 1;
        double radius = support * stretch;
        var result = new (int, double[])[dstLen];
        for (int i = 0; i < dstLen; i++)
        {
            double center = (i + 0.5) * scale - 0.5;
            int lo = (int)Math.Floor(center - radius) + 1, hi = (int)Math.Ceiling(center + radius) - 1;
            lo = Math.Max(lo, 0);
            hi = Math.Min(hi, srcLen - 1);
            if (hi < lo) { lo = hi = Math.Clamp((int)Math.Round(center), 0, srcLen - 1); }
            var w = new double[hi - lo + 1];
            double sum = 0;
            for (int k = lo; k <= hi; k++) sum += w[k - lo] = kernel((k - center) / stretch);
            if (Math.Abs(sum) < 1e-12) { System.Array.Clear(w); w[Math.Clamp((int)Math.Round(center) - lo, 0, w.Length - 1)] = 1; }
            else for (int k = 0; k < w.Length; k++) w[k] /= sum;
            result[i] = (lo, w);
        }
        return result;
    }

    /// <summary>Bilinear sampling of the two mipmap levels around the shrink factor, blended.</summary>
    static float[] ScaleTrilinear(float[] src, int sw, int sh, int dw, int dh)
    {
        double level = Math.Max(0, Math.Log2(Math.Max((double)sw / dw, (double)sh / dh)));
        int l0 = (int)Math.Floor(level);
        double t = level - l0;
        var (m0, w0, h0) = Mip(src, sw, sh, l0);
        var a = Resample(m0, w0, h0, dw, dh, Triangle, 1, false);
        if (t < 1e-6) return a;
        var (m1, w1, h1) = Mip(m0, w0, h0, 1);
        var b = Resample(m1, w1, h1, dw, dh, Triangle, 1, false);
        for (int i = 0; i < a.Length; i++) a[i] = (float)(a[i] * (1 - t) + b[i] * t);
        return a;
    }

    static (float[] Px, int W, int H) Mip(float[] px, int w, int h, int levels)
    {
        for (int l = 0; l < levels && (w > 1 || h > 1); l++)
        {
            int nw = Math.Max(w / 2, 1), nh = Math.Max(h / 2, 1);
            var next = new float[nw * nh * 4];
            for (int y = 0; y < nh; y++)
                for (int x = 0; x < nw; x++)
                {
                    int x0 = Math.Min(x * 2, w - 1), x1 = Math.Min(x * 2 + 1, w - 1);
                    int y0 = Math.Min(y * 2, h - 1), y1 = Math.Min(y * 2 + 1, h - 1);
                    for (int c = 0; c < 4; c++)
                        next[(y * nw + x) * 4 + c] = (px[(y0 * w + x0) * 4 + c] + px[(y0 * w + x1) * 4 + c]
                            + px[(y1 * w + x0) * 4 + c] + px[(y1 * w + x1) * 4 + c]) * 0.25f;
                }
            px = next; w = nw; h = nh;
        }
        return (px, w, h);
    }

    float[] ToFloats()
    {
        int n = _width * _height;
        var f = new float[n * 4];
        for (int i = 0; i < n; i++)
        {
            var c = Decode(i);
            f[i * 4] = c.R; f[i * 4 + 1] = c.G; f[i * 4 + 2] = c.B; f[i * 4 + 3] = c.A;
        }
        return f;
    }

    void FromFloats(float[] f)
    {
        int n = _width * _height;
        bool gray = _format is Format.L8 or Format.La8;
        for (int i = 0; i < n; i++)
        {
            // Grey formats decode to equal RGB, so the max taken on encode is the grey value.
            var c = new Color(f[i * 4], f[i * 4 + 1], f[i * 4 + 2], f[i * 4 + 3]);
            if (gray) c = new Color(c.R, c.R, c.R, c.A);
            Encode(i, c);
        }
    }

    // ---- saving ----

    /// <summary>Writes a real PNG file (res:// and user:// paths are resolved; the folder is created).</summary>
    public Error SavePng(string path)
    {
        if (IsEmpty()) return Error.InvalidParameter;
        var (bytes, comp) = To8Bit(allowAlpha: true);
        return Write(path, s => new ImageWriter().WritePng(bytes, _width, _height, comp, s));
    }

    /// <summary>Writes a real baseline JPEG file (alpha is dropped); quality is 0..1.</summary>
    public Error SaveJpg(string path, float quality = 0.75f)
    {
        if (IsEmpty()) return Error.InvalidParameter;
        var (bytes, comp) = To8Bit(allowAlpha: false);
        int q = Math.Clamp((int)Math.Round(quality * 100), 1, 100);
        return Write(path, s => new ImageWriter().WriteJpg(bytes, _width, _height, comp, s, q));
    }

    static Error Write(string path, Action<Stream> write)
    {
        try
        {
            var full = ProjectSettings.GlobalizePath(path);
            var dir = Path.GetDirectoryName(full);
            // Godot's savers do not create folders and return CantOpen when the folder is missing.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using var fs = File.Create(full);
            write(fs);
            return Error.Ok;
        }
        catch (Exception e)
        {
            GD.PushError($"Can't save image to '{path}': {e.Message}");
            return Error.CantOpen;
        }
    }

    /// <summary>8-bit pixels for the writers: grey stays grey, alpha kept only where the format has it.</summary>
    (byte[] Bytes, ColorComponents Comp) To8Bit(bool allowAlpha)
    {
        bool alpha = allowAlpha && HasAlphaChannel(_format);
        bool gray = _format is Format.L8 or Format.La8;
        int ch = gray ? (alpha ? 2 : 1) : (alpha ? 4 : 3);
        var comp = ch switch
        {
            1 => ColorComponents.Grey,
            2 => ColorComponents.GreyAlpha,
            3 => ColorComponents.RedGreenBlue,
            _ => ColorComponents.RedGreenBlueAlpha,
        };
        int n = _width * _height;
        if ((_format == Format.Rgba8 && ch == 4) || (_format == Format.Rgb8 && ch == 3)
            || (_format == Format.L8 && ch == 1) || (_format == Format.La8 && ch == 2))
            return ((byte[])_data.Clone(), comp);
        var bytes = new byte[n * ch];
        for (int i = 0; i < n; i++)
        {
            var c = Decode(i);
            if (gray)
            {
                bytes[i * ch] = To8(c.R);
                if (alpha) bytes[i * ch + 1] = To8(c.A);
            }
            else
            {
                bytes[i * ch] = To8(c.R);
                bytes[i * ch + 1] = To8(c.G);
                bytes[i * ch + 2] = To8(c.B);
                if (alpha) bytes[i * ch + 3] = To8(c.A);
            }
        }
        return (bytes, comp);
    }

    // ---- format layouts ----

    static bool Supported(Format f) => f is >= Format.L8 and <= Format.Rgbah;

    static bool HasAlphaChannel(Format f) =>
        f is Format.La8 or Format.Rgba8 or Format.Rgba4444 or Format.Rgbaf or Format.Rgbah;

    static int PixelSize(Format f) => f switch
    {
        Format.L8 or Format.R8 => 1,
        Format.La8 or Format.Rg8 or Format.Rgba4444 or Format.Rgb565 or Format.Rh => 2,
        Format.Rgb8 => 3,
        Format.Rgba8 or Format.Rf or Format.Rgh => 4,
        Format.Rgbh => 6,
        Format.Rgf or Format.Rgbah => 8,
        Format.Rgbf => 12,
        Format.Rgbaf => 16,
        _ => 4,
    };

    static byte To8(float v) => (byte)Math.Clamp(v * 255.0, 0, 255);
    static float From8(byte b) => b / 255f;
    static int ToBits(float v, int max) => (int)Math.Clamp(v * (double)max, 0, max);

    Color Decode(int i)
    {
        var d = _data;
        int o = i * PixelSize(_format);
        switch (_format)
        {
            case Format.L8: { float l = From8(d[o]); return new Color(l, l, l, 1); }
            case Format.La8: { float l = From8(d[o]); return new Color(l, l, l, From8(d[o + 1])); }
            case Format.R8: return new Color(From8(d[o]), 0, 0, 1);
            case Format.Rg8: return new Color(From8(d[o]), From8(d[o + 1]), 0, 1);
            case Format.Rgb8: return new Color(From8(d[o]), From8(d[o + 1]), From8(d[o + 2]), 1);
            case Format.Rgba8: return new Color(From8(d[o]), From8(d[o + 1]), From8(d[o + 2]), From8(d[o + 3]));
            case Format.Rgba4444:
            {
                int u = BitConverter.ToUInt16(d, o);
                return new Color(((u >> 12) & 15) / 15f, ((u >> 8) & 15) / 15f, ((u >> 4) & 15) / 15f, (u & 15) / 15f);
            }
            case Format.Rgb565:
            {
                int u = BitConverter.ToUInt16(d, o);
                return new Color((u & 31) / 31f, ((u >> 5) & 63) / 63f, ((u >> 11) & 31) / 31f, 1);
            }
            case Format.Rf: return new Color(F(o), 0, 0, 1);
            case Format.Rgf: return new Color(F(o), F(o + 4), 0, 1);
            case Format.Rgbf: return new Color(F(o), F(o + 4), F(o + 8), 1);
            case Format.Rgbaf: return new Color(F(o), F(o + 4), F(o + 8), F(o + 12));
            case Format.Rh: return new Color(H(o), 0, 0, 1);
            case Format.Rgh: return new Color(H(o), H(o + 2), 0, 1);
            case Format.Rgbh: return new Color(H(o), H(o + 2), H(o + 4), 1);
            case Format.Rgbah: return new Color(H(o), H(o + 2), H(o + 4), H(o + 6));
            default: return new Color(0, 0, 0, 0);
        }
        float F(int at) => BitConverter.ToSingle(d, at);
        float H(int at) => (float)BitConverter.ToHalf(d, at);
    }

    void Encode(int i, Color c)
    {
        var d = _data;
        int o = i * PixelSize(_format);
        switch (_format)
        {
            case Format.L8: d[o] = To8(Math.Max(c.R, Math.Max(c.G, c.B))); break;
            case Format.La8: d[o] = To8(Math.Max(c.R, Math.Max(c.G, c.B))); d[o + 1] = To8(c.A); break;
            case Format.R8: d[o] = To8(c.R); break;
            case Format.Rg8: d[o] = To8(c.R); d[o + 1] = To8(c.G); break;
            case Format.Rgb8: d[o] = To8(c.R); d[o + 1] = To8(c.G); d[o + 2] = To8(c.B); break;
            case Format.Rgba8: d[o] = To8(c.R); d[o + 1] = To8(c.G); d[o + 2] = To8(c.B); d[o + 3] = To8(c.A); break;
            case Format.Rgba4444:
                U16((ToBits(c.R, 15) << 12) | (ToBits(c.G, 15) << 8) | (ToBits(c.B, 15) << 4) | ToBits(c.A, 15));
                break;
            case Format.Rgb565:
                U16(ToBits(c.R, 31) | (ToBits(c.G, 63) << 5) | (ToBits(c.B, 31) << 11));
                break;
            case Format.Rf: F(o, c.R); break;
            case Format.Rgf: F(o, c.R); F(o + 4, c.G); break;
            case Format.Rgbf: F(o, c.R); F(o + 4, c.G); F(o + 8, c.B); break;
            case Format.Rgbaf: F(o, c.R); F(o + 4, c.G); F(o + 8, c.B); F(o + 12, c.A); break;
            case Format.Rh: H(o, c.R); break;
            case Format.Rgh: H(o, c.R); H(o + 2, c.G); break;
            case Format.Rgbh: H(o, c.R); H(o + 2, c.G); H(o + 4, c.B); break;
            case Format.Rgbah: H(o, c.R); H(o + 2, c.G); H(o + 4, c.B); H(o + 6, c.A); break;
        }
        void U16(int v) => BitConverter.TryWriteBytes(d.AsSpan(o, 2), (ushort)v);
        void F(int at, float v) => BitConverter.TryWriteBytes(d.AsSpan(at, 4), v);
        void H(int at, float v) => BitConverter.TryWriteBytes(d.AsSpan(at, 2), (Half)v);
    }
}
