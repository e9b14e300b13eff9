// Stand-in for the Godot engine API (Godot 4 C#): RandomNumberGenerator, a seedable PCG32 generator.
namespace Godot;

/// <summary>
/// A deterministic generator: the same <see cref="Seed"/> gives the same sequence. It is PCG32
/// (XSH-RR) with Godot's default stream, seeded and sampled the way Godot's RandomPCG does it.
/// </summary>
public partial class RandomNumberGenerator : RefCounted
{
    private const ulong Multiplier = 6364136223846793005UL;
    private const ulong DefaultIncrement = 1442695040888963407UL;

    private ulong _seed;
    private ulong _state;
    // pcg32_srandom turns the stream constant into an odd increment.
    private readonly ulong _inc = (DefaultIncrement << 1) | 1UL;

    /// <summary>A new generator starts from a random seed, as in Godot 4.</summary>
    public RandomNumberGenerator()
    {
        Randomize();
    }

    /// <summary>Setting the seed restarts the sequence.</summary>
    public ulong Seed
    {
        get => _seed;
        set
        {
            _seed = value;
            // pcg32_srandom: start from zero, step, add the seed, step again.
            _state = 0UL;
            NextUInt32();
            _state += value;
            NextUInt32();
        }
    }

    /// <summary>The current internal state; saving and restoring it resumes the sequence.</summary>
    public ulong State
    {
        get => _state;
        set => _state = value;
    }

    /// <summary>Seeds the generator from the clock and a process-wide random source.</summary>
    public void Randomize() => Seed = (ulong)System.Random.Shared.NextInt64() ^ (ulong)DateTime.UtcNow.Ticks;

    /// <summary>A random 32-bit unsigned integer.</summary>
    public uint Randi() => NextUInt32();

    /// <summary>A random float in 0..1.</summary>
    public float Randf()
    {
        // One number picks the binary exponent (each leading zero halves the range), a second one
        // the mantissa, with its top and bottom bits set.
        uint protoExpOffset = NextUInt32();
        if (protoExpOffset == 0) return 0f;
        int exponent = -32 - System.Numerics.BitOperations.LeadingZeroCount(protoExpOffset);
        return MathF.ScaleB((float)(NextUInt32() | 0x80000001u), exponent);
    }

    /// <summary>A random float between <paramref name="from"/> and <paramref name="to"/>.</summary>
    public float RandfRange(float from, float to) => Randf() * (to - from) + from;

    /// <summary>A normally distributed float (Box-Muller transform).</summary>
    public float Randfn(float mean = 0f, float deviation = 1f)
    {
        float temp = Randf();
        if (temp < 1e-5f) temp += 1e-5f; // Keeps the logarithm finite.
        return mean + deviation * (MathF.Cos(Mathf.Tau * Randf()) * MathF.Sqrt(-2f * MathF.Log(temp)));
    }

    /// <summary>A random integer between <paramref name="from"/> and <paramref name="to"/>, both included.</summary>
    public int RandiRange(int from, int to)
    {
        if (from == to) return from;
        long min = Math.Min(from, to);
        long max = Math.Max(from, to);
        ulong span = (ulong)(max - min) + 1UL;
        if (span > uint.MaxValue) return (int)(NextUInt32() + min);
        return (int)(Bounded((uint)span) + min);
    }

    /// <summary>A uniform integer in 0..bound-1 without modulo bias (PCG's bounded rand).</summary>
    private uint Bounded(uint bound)
    {
        uint threshold = (uint)(-bound) % bound;
        while (true)
        {
            uint r = NextUInt32();
            if (r >= threshold) return r % bound;
        }
    }

    /// <summary>One PCG32 (XSH-RR) step.</summary>
    private uint NextUInt32()
    {
        ulong oldState = _state;
        _state = unchecked(oldState * Multiplier + _inc);
        uint xorShifted = (uint)(((oldState >> 18) ^ oldState) >> 27);
        int rot = (int)(oldState >> 59);
        return (xorShifted >> rot) | (xorShifted << ((-rot) & 31));
    }
}
