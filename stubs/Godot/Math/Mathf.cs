// Stand-in for the Godot engine API (Godot 4 C#): Mathf, the scalar math helpers.
namespace Godot;

public static partial class Mathf
{
    public const float Tau = 6.2831855f;
    public const float Pi = 3.1415927f;
    public const float Inf = float.PositiveInfinity;
    public const float Sqrt2 = 1.4142135f;
    public const float Epsilon = 1e-06f;

    private const float DegToRadConst = Pi / 180f;
    private const float RadToDegConst = 180f / Pi;
    private const double DbToNeperConst = 0.1151292546497022842;
    private const double NeperToDbConst = 8.6858896380650365530;

    // --- Absolute value, sign, rounding ---

    public static int Abs(int s) => Math.Abs(s);
    public static float Abs(float s) => Math.Abs(s);
    public static double Abs(double s) => Math.Abs(s);

    public static int Sign(int s) => Math.Sign(s);
    /// <summary>
    /// Math.Sign throws ArithmeticException for NaN, so these float and double overloads throw
    /// where Godot's Mathf.Sign, which only compares with zero, does not.
    /// </summary>
    public static int Sign(float s) => Math.Sign(s);
    public static int Sign(double s) => Math.Sign(s);

    public static float Ceil(float s) => MathF.Ceiling(s);
    public static double Ceil(double s) => Math.Ceiling(s);
    public static float Floor(float s) => MathF.Floor(s);
    public static double Floor(double s) => Math.Floor(s);
    // Like Godot's C# Mathf, these use .NET rounding (halfway cases go to the even number).
    public static float Round(float s) => MathF.Round(s);
    public static double Round(double s) => Math.Round(s);

    public static int CeilToInt(float s) => (int)MathF.Ceiling(s);
    public static int CeilToInt(double s) => (int)Math.Ceiling(s);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int FloorToInt(double s) => (int)Math.Floor(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static int RoundToInt(double s) => (int)Math.Round(s);

    // --- Min, max, clamp ---

    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;

    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

    // --- Trigonometry, powers, logarithms ---

    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static float Tan(float s) => MathF.Tan(s);
    public static double Tan(double s) => Math.Tan(s);
    public static float Tanh(float s) => MathF.Tanh(s);
    public static double Tanh(double s) => Math.Tanh(s);
    public static float Asin(float s) => MathF.Asin(s);
    public static double Asin(double s) => Math.Asin(s);
    public static float Acos(float s) => MathF.Acos(s);
    public static double Acos(double s) => Math.Acos(s);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static double Atan2(double y, double x) => Math.Atan2(y, x);

    public static float Sqrt(float s) => MathF.Sqrt(s);
    public static double Sqrt(double s) => Math.Sqrt(s);
    public static float Pow(float x, float y) => MathF.Pow(x, y);
    public static double Pow(double x, double y) => Math.Pow(x, y);
    public static float Exp(float s) => MathF.Exp(s);
    public static double Exp(double s) => Math.Exp(s);
    public static float Log(float s) => MathF.Log(s);
    public static double Log(double s) => Math.Log(s);

    public static float DegToRad(float deg) => deg * DegToRadConst;
    public static double DegToRad(double deg) => deg * (Math.PI / 180.0);
    public static float RadToDeg(float rad) => rad * RadToDegConst;
    public static double RadToDeg(double rad) => rad * (180.0 / Math.PI);

    public static float LinearToDb(float linear) => (float)(Math.Log(linear) * NeperToDbConst);
    public static double LinearToDb(double linear) => Math.Log(linear) * NeperToDbConst;
    public static float DbToLinear(float db) => (float)Math.Exp(db * DbToNeperConst);
    public static double DbToLinear(double db) => Math.Exp(db * DbToNeperConst);

    // --- Comparisons ---

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true; // Also catches equal infinities.
        float tolerance = Epsilon * Math.Abs(a);
        if (tolerance < Epsilon) tolerance = Epsilon;
        return Math.Abs(a - b) < tolerance;
    }

    public static bool IsEqualApprox(double a, double b)
    {
        if (a == b) return true;
        double tolerance = 1e-14 * Math.Abs(a);
        if (tolerance < 1e-14) tolerance = 1e-14;
        return Math.Abs(a - b) < tolerance;
    }

    public static bool IsZeroApprox(float s) => Math.Abs(s) < Epsilon;
    public static bool IsZeroApprox(double s) => Math.Abs(s) < 1e-14;

    // --- Interpolation ---

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static double Lerp(double from, double to, double weight) => from + (to - from) * weight;

    public static float InverseLerp(float from, float to, float weight) => (weight - from) / (to - from);
    public static double InverseLerp(double from, double to, double weight) => (weight - from) / (to - from);

    /// <summary>The shortest signed angle from <paramref name="from"/> to <paramref name="to"/>, in -Pi..Pi.</summary>
    public static float AngleDifference(float from, float to)
    {
        float difference = (to - from) % Tau;
        return ((2f * difference) % Tau) - difference;
    }

    public static double AngleDifference(double from, double to)
    {
        double difference = (to - from) % (Math.PI * 2);
        return ((2.0 * difference) % (Math.PI * 2)) - difference;
    }

    public static float LerpAngle(float from, float to, float weight) => from + AngleDifference(from, to) * weight;
    public static double LerpAngle(double from, double to, double weight) => from + AngleDifference(from, to) * weight;

    public static float SmoothStep(float from, float to, float weight)
    {
        if (IsEqualApprox(from, to))
        {
            if (from <= to) return weight <= from ? 0f : 1f;
            return weight <= to ? 1f : 0f;
        }
        float x = Clamp((weight - from) / (to - from), 0f, 1f);
        return x * x * (3f - 2f * x);
    }

    public static double SmoothStep(double from, double to, double weight)
    {
        if (IsEqualApprox(from, to))
        {
            if (from <= to) return weight <= from ? 0.0 : 1.0;
            return weight <= to ? 1.0 : 0.0;
        }
        double x = Clamp((weight - from) / (to - from), 0.0, 1.0);
        return x * x * (3.0 - 2.0 * x);
    }

    public static float MoveToward(float from, float to, float delta)
    {
        if (Math.Abs(to - from) <= delta) return to;
        return from + Math.Sign(to - from) * delta;
    }

    public static double MoveToward(double from, double to, double delta)
    {
        if (Math.Abs(to - from) <= delta) return to;
        return from + Math.Sign(to - from) * delta;
    }

    // --- Modulo, wrapping, snapping ---

    /// <summary>Modulo whose result has the sign of <paramref name="b"/>.</summary>
    public static int PosMod(int a, int b)
    {
        int c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }

    public static float PosMod(float a, float b)
    {
        float c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }

    public static double PosMod(double a, double b)
    {
        double c = a % b;
        if ((c < 0 && b > 0) || (c > 0 && b < 0)) c += b;
        return c;
    }

    public static int Wrap(int value, int min, int max)
    {
        int range = max - min;
        if (range == 0) return min;
        return min + ((value - min) % range + range) % range;
    }

    public static float Wrap(float value, float min, float max)
    {
        float range = max - min;
        if (IsZeroApprox(range)) return min;
        return min + ((value - min) % range + range) % range;
    }

    public static double Wrap(double value, double min, double max)
    {
        double range = max - min;
        if (IsZeroApprox(range)) return min;
        return min + ((value - min) % range + range) % range;
    }

    public static float Snapped(float s, float step) => step != 0f ? MathF.Floor(s / step + 0.5f) * step : s;
    public static double Snapped(double s, double step) => step != 0.0 ? Math.Floor(s / step + 0.5) * step : s;
}
