using System;
using System.Buffers.Binary;
using System.IO;

namespace Evvelia.Shared.Zone;

/// <summary>
/// Bölge arazisi: düzenli bir ızgarada 16 bitlik yükseklik örnekleri. Dosya, <see cref="HeaderSize"/> baytlık
/// bir başlık ve ardından küçük-sonlu (little-endian) örneklerden oluşur. Eğimi 40 dereceyi aşan hücreler dik sayılır.
/// </summary>
public sealed class ZoneTerrain
{
    /// <summary>Dosya imzası: "OTKT" (küçük-sonlu).</summary>
    public const uint Magic = 0x544B544F;
    /// <summary>
    /// Read accepts only this exact version; any layout change needs a new number and reading code
    /// for it.
    /// </summary>
    public const ushort Version = 1;
    /// <summary>
    /// Layout: magic at 0, version at 4, width at 6, depth at 8, bytes 10-11 unused, then spacing,
    /// base height and scale as floats at 12, 16 and 20.
    /// </summary>
    public const int HeaderSize = 24;

    private const float SteepDegrees = 40f;

    /// <summary>Yüksekliği her yerde sıfır olan düz zemin.</summary>
    public static readonly ZoneTerrain Flat = new();

    private readonly float[] _heights;
    private readonly bool[] _steep;
    private readonly ushort[] _samples;

    /// <summary>
    /// The flat ground uses a 2×2 grid with a single cell and SteepCells stays 0, so Locate always
    /// finds valid indices and steep checks return false early.
    /// </summary>
    private ZoneTerrain()
    {
        IsFlat = true;
        Width = Depth = 2;
        Spacing = 512f;
        HeightScale = 1f;
        _samples = new ushort[4];
        _heights = new float[4];
        _steep = new bool[1];
        MinHeight = MaxHeight = 0f;
    }

    private ZoneTerrain(int width, int depth, float spacing, float baseHeight, float heightScale, ushort[] samples)
    {
        Width = width;
        Depth = depth;
        Spacing = spacing;
        BaseHeight = baseHeight;
        HeightScale = heightScale;
        _samples = samples;
        _heights = new float[samples.Length];

        float min = float.MaxValue;
        float max = float.MinValue;
        for (int k = 0; k < samples.Length; k++)
        {
            // Each sample decodes as baseHeight + raw * heightScale; with base 100 and scale 0.01,
            // raw 2500 gives a height of 125.
            float h = baseHeight + samples[k] * heightScale;
            _heights[k] = h;
            min = MathF.Min(min, h);
            max = MathF.Max(max, h);
        }
        MinHeight = min;
        MaxHeight = max;

        // There is one flag per cell, not per sample, so this array holds (width-1)·(depth-1)
        // entries.
        _steep = new bool[(width - 1) * (depth - 1)];
        // The slope is compared as a tangent so the loop needs no arctangent per cell; tan 40° is
        // about 0.839.
        float limit = MathF.Tan(SteepDegrees * MathF.PI / 180f);
        for (int j = 0; j < depth - 1; j++)
        {
            for (int i = 0; i < width - 1; i++)
            {
                bool steep = CellSlopeTangent(i, j) > limit;
                _steep[j * (width - 1) + i] = steep;
                SteepCells += steep ? 1 : 0;
            }
        }
    }

    public bool IsFlat { get; }
    public int Width { get; }
    public int Depth { get; }
    public float Spacing { get; }
    public float BaseHeight { get; }
    public float HeightScale { get; }
    public float MinHeight { get; }
    public float MaxHeight { get; }
    public int SteepCells { get; }

    /// <summary>Arazinin X yönündeki kenar uzunluğu.</summary>
    public float Extent => (Width - 1) * Spacing;

    /// <summary>Izgara noktasındaki yükseklik; indeksler sınırlara kırpılır.</summary>
    public float Sample(int i, int j) => _heights[Math.Clamp(j, 0, Depth - 1) * Width + Math.Clamp(i, 0, Width - 1)];

    /// <summary>Ham 16 bitlik örnek.</summary>
    public ushort Raw(int i, int j) => _samples[j * Width + i];

    /// <summary>Dünya konumundaki yükseklik (çift doğrusal ara değer).</summary>
    public float HeightAt(float x, float z)
    {
        if (IsFlat) return 0f;
        var (i, j, fx, fz) = Locate(x, z);
        int k = j * Width + i;
        float h00 = _heights[k];
        float h10 = _heights[k + 1];
        float h01 = _heights[k + Width];
        float h11 = _heights[k + Width + 1];
        float near = h00 + (h10 - h00) * fx;
        float far = h01 + (h11 - h01) * fx;
        return near + (far - near) * fz;
    }

    /// <summary>Konumun bulunduğu hücrenin eğimi (derece).</summary>
    public float SlopeAt(float x, float z)
    {
        if (IsFlat) return 0f;
        var (i, j, _, _) = Locate(x, z);
        return MathF.Atan(CellSlopeTangent(i, j)) * 180f / MathF.PI;
    }

    public bool IsSteep(float x, float z)
    {
        // This guard also covers Flat, whose single flag is never set.
        if (SteepCells == 0) return false;
        var (i, j, _, _) = Locate(x, z);
        return _steep[j * (Width - 1) + i];
    }

    public bool IsSteepCell(int i, int j) =>
        SteepCells > 0 && i >= 0 && j >= 0 && i < Width - 1 && j < Depth - 1 && _steep[j * (Width - 1) + i];

    /// <summary>İki nokta arasındaki doğru parçası dik bir hücreden geçiyor mu.</summary>
    public bool SegmentSteep(float ax, float az, float bx, float bz)
    {
        if (SteepCells == 0) return false;
        float dx = bx - ax;
        float dz = bz - az;
        float length = MathF.Sqrt(dx * dx + dz * dz);
        // The segment is sampled every quarter cell, with at least 1 and at most 4096 steps; a
        // 10-unit segment at spacing 4 takes 10 steps. A step count of at least 1 also keeps t
        // from dividing by zero.
        int steps = Math.Clamp((int)MathF.Ceiling(length / (Spacing * 0.25f)), 1, 4096);
        for (int s = 0; s <= steps; s++)
        {
            float t = (float)s / steps;
            if (IsSteep(ax + dx * t, az + dz * t)) return true;
        }
        return false;
    }

    /// <summary>
    /// This checks both triangles of the cell and keeps the steeper gradient. Each gradient is the
    /// length of the height differences along x and z, divided by the spacing.
    /// </summary>
    private float CellSlopeTangent(int i, int j)
    {
        float h00 = Sample(i, j);
        float h10 = Sample(i + 1, j);
        float h01 = Sample(i, j + 1);
        float h11 = Sample(i + 1, j + 1);
        float dx1 = h10 - h00;
        float dz1 = h11 - h10;
        float dx2 = h11 - h01;
        float dz2 = h01 - h00;
        float a = MathF.Sqrt(dx1 * dx1 + dz1 * dz1);
        float b = MathF.Sqrt(dx2 * dx2 + dz2 * dz2);
        return MathF.Max(a, b) / Spacing;
    }

    private (int I, int J, float Fx, float Fz) Locate(float x, float z)
    {
        // NaN or infinite coordinates are mapped to the origin so the integer cast below stays
        // defined.
        if (!float.IsFinite(x)) x = 0f;
        if (!float.IsFinite(z)) z = 0f;
        float gx = Math.Clamp(x / Spacing, 0f, Width - 1);
        float gz = Math.Clamp(z / Spacing, 0f, Depth - 1);
        // The upper bound is Width-2 so that i+1 is always valid; a point on the far edge ends up
        // in the last cell with fx = 1.
        int i = Math.Min((int)gx, Width - 2);
        int j = Math.Min((int)gz, Depth - 2);
        return (i, j, gx - i, gz - j);
    }

    /// <summary>Bir yükseklik işlevinden arazi üretir; ölçek, aralık 16 bite sığana kadar büyütülür.</summary>
    public static ZoneTerrain FromHeights(int width, int depth, float spacing, Func<int, int, float> height, float heightScale = 0.01f)
    {
        // The limit of 65535 matches the 16-bit width and depth fields in the header.
        if (width < 2 || width > 65535 || depth < 2 || depth > 65535)
            throw new ArgumentOutOfRangeException(nameof(width));

        var values = new float[width * depth];
        float min = float.MaxValue;
        float max = float.MinValue;
        for (int j = 0; j < depth; j++)
        {
            for (int i = 0; i < width; i++)
            {
                float h = height(i, j);
                if (!float.IsFinite(h)) throw new ArgumentException($"Yükseklik ({i}, {j}) sayı değil.");
                values[j * width + i] = h;
                min = MathF.Min(min, h);
                max = MathF.Max(max, h);
            }
        }

        // Flooring the minimum keeps every sample at or above 0 after subtracting the base.
        float baseHeight = MathF.Floor(min);
        while ((max - baseHeight) / heightScale > 65535f) heightScale *= 2f;

        var samples = new ushort[values.Length];
        for (int k = 0; k < values.Length; k++)
            samples[k] = (ushort)Math.Clamp((int)MathF.Round((values[k] - baseHeight) / heightScale), 0, 65535);

        return new ZoneTerrain(width, depth, spacing, baseHeight, heightScale, samples);
    }

    public static ZoneTerrain Read(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize) throw new InvalidDataException("Arazi dosyası çok kısa.");
        if (BinaryPrimitives.ReadUInt32LittleEndian(data) != Magic)
            throw new InvalidDataException("Arazi dosyası değil (OTKT bekleniyordu).");

        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(4));
        if (version != Version)
            throw new InvalidDataException($"Arazi sürümü {version} desteklenmiyor ({Version} bekleniyordu).");

        int width = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(6));
        int depth = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(8));
        // Offsets 10-11 are skipped; Write leaves them zero.
        float spacing = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(12));
        float baseHeight = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(16));
        float heightScale = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(20));

        if (width < 2 || depth < 2) throw new InvalidDataException("Arazi en az 2×2 örnek olmalı.");
        if (!(spacing > 0f && float.IsFinite(spacing) && float.IsFinite(baseHeight) && heightScale > 0f && float.IsFinite(heightScale)))
            throw new InvalidDataException("Arazi başlığında geçersiz aralık/taban/ölçek.");

        int count = width * depth;
        // The file length must match exactly, so trailing bytes are rejected as well as short
        // files. The product of two 16-bit values cannot overflow int here.
        if (data.Length != HeaderSize + count * 2)
            throw new InvalidDataException($"Arazi boyu {data.Length}; {HeaderSize + count * 2} bekleniyordu.");

        var samples = new ushort[count];
        for (int k = 0; k < count; k++)
            samples[k] = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(HeaderSize + k * 2));

        return new ZoneTerrain(width, depth, spacing, baseHeight, heightScale, samples);
    }

    public byte[] Write()
    {
        if (IsFlat) throw new InvalidOperationException("Düz zemin dosyaya yazılmaz.");
        var buffer = new byte[HeaderSize + _samples.Length * 2];
        Span<byte> span = buffer;
        BinaryPrimitives.WriteUInt32LittleEndian(span, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(4), Version);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(6), (ushort)Width);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(8), (ushort)Depth);
        BinaryPrimitives.WriteSingleLittleEndian(span.Slice(12), Spacing);
        BinaryPrimitives.WriteSingleLittleEndian(span.Slice(16), BaseHeight);
        BinaryPrimitives.WriteSingleLittleEndian(span.Slice(20), HeightScale);
        for (int k = 0; k < _samples.Length; k++)
            BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(HeaderSize + k * 2), _samples[k]);
        return buffer;
    }

    /// <summary>Dosya içeriğinin 64 bitlik FNV-1a özeti; düz zemin için 0.</summary>
    public ulong Fingerprint()
    {
        if (IsFlat) return 0ul;
        // These are the 64-bit FNV-1a offset basis and prime. Because the hash runs over the bytes
        // from Write, equal files give equal fingerprints.
        ulong hash = 14695981039346656037ul;
        foreach (byte b in Write())
        {
            hash ^= b;
            hash *= 1099511628211ul;
        }
        return hash;
    }
}
