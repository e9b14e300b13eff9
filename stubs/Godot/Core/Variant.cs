// Stand-in for the Godot engine API (Godot 4 C#): Variant, StringName, NodePath, Rid, Error.
using System.Globalization;

namespace Godot;

/// <summary>Godot's dynamic value. Conversions follow Godot's lenient rules: int and float
/// convert into each other, and Nil converts to the default value or an empty array.</summary>
public readonly partial struct Variant : IEquatable<Variant>
{
    public enum Type
    {
        Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Rect2I, Vector3, Vector3I, Transform2D,
        Vector4, Vector4I, Plane, Quaternion, Aabb, Basis, Transform3D, Projection, Color, StringName,
        NodePath, Rid, Object, Callable, Signal, Dictionary, Array, PackedByteArray, PackedInt32Array,
        PackedInt64Array, PackedFloat32Array, PackedFloat64Array, PackedStringArray, PackedVector2Array,
        PackedVector3Array, PackedColorArray, PackedVector4Array, Max,
    }

    readonly object? _obj;

    Variant(object? obj) => _obj = obj;

    /// <summary>The boxed value (null for Nil).</summary>
    public object? Obj => _obj;

    /// <summary>
    /// Vector3I, Vector4I, Plane, Projection and Signal values have no case here and fall through
    /// to Type.Object, while Godot reports each of them as its own type.
    /// </summary>
    public Type VariantType => _obj switch
    {
        null => Type.Nil,
        bool => Type.Bool,
        int or long or uint or ulong or short or ushort or byte or sbyte or Enum => Type.Int,
        float or double => Type.Float,
        string => Type.String,
        Vector2 => Type.Vector2,
        Vector2I => Type.Vector2I,
        Rect2 => Type.Rect2,
        Rect2I => Type.Rect2I,
        Vector3 => Type.Vector3,
        Transform2D => Type.Transform2D,
        Vector4 => Type.Vector4,
        Quaternion => Type.Quaternion,
        Aabb => Type.Aabb,
        Basis => Type.Basis,
        Transform3D => Type.Transform3D,
        Color => Type.Color,
        StringName => Type.StringName,
        NodePath => Type.NodePath,
        Rid => Type.Rid,
        GodotObject => Type.Object,
        Callable => Type.Callable,
        Collections.Dictionary => Type.Dictionary,
        Collections.Array => Type.Array,
        byte[] => Type.PackedByteArray,
        int[] => Type.PackedInt32Array,
        long[] => Type.PackedInt64Array,
        float[] => Type.PackedFloat32Array,
        double[] => Type.PackedFloat64Array,
        string[] => Type.PackedStringArray,
        Vector2[] => Type.PackedVector2Array,
        Vector3[] => Type.PackedVector3Array,
        Color[] => Type.PackedColorArray,
        _ => Type.Object,
    };

    public static Variant From<T>(T value) => new(value);
    public static Variant CreateFrom<T>(T value) => new(value);
    internal static Variant FromObject(object? value) => value is Variant v ? v : new(value);

    public T As<T>() => (T)As(typeof(T))!;

    internal static object? DefaultOf(System.Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;

    /// <summary>Converts to a CLR type the way Godot's marshalling does.</summary>
    public object? As(System.Type t)
    {
        if (t == typeof(Variant)) return this;
        var o = _obj;
        if (o == null)
        {
            if (t.IsArray) return System.Array.CreateInstance(t.GetElementType()!, 0);
            if (t == typeof(string)) return "";
            return DefaultOf(t);
        }
        if (t.IsInstanceOfType(o)) return o;
        var u = Nullable.GetUnderlyingType(t) ?? t;
        if (u.IsEnum) return Enum.ToObject(u, Convert.ToInt64(o is Enum e ? Convert.ToInt64(e) : o, CultureInfo.InvariantCulture));
        if (u == typeof(string)) return AsString();
        if (u == typeof(StringName)) return new StringName(AsString());
        if (u == typeof(NodePath)) return new NodePath(AsString());
        if (u == typeof(bool)) return AsBool();
        if (u == typeof(Vector2) && o is Vector2I v2i) return new Vector2(v2i.X, v2i.Y);
        if (u == typeof(Vector2I) && o is Vector2 v2) return new Vector2I((int)v2.X, (int)v2.Y);
        if (u.IsPrimitive || u == typeof(decimal))
        {
            try { return Convert.ChangeType(o is Enum en ? Convert.ToInt64(en) : o, u, CultureInfo.InvariantCulture); }
            catch (Exception) { return DefaultOf(u); }
        }
        if (u.IsArray && o is System.Collections.IEnumerable seq)
        {
            var et = u.GetElementType()!;
            var items = seq.Cast<object?>().Select(x => FromObject(x).As(et)).ToArray();
            var arr = System.Array.CreateInstance(et, items.Length);
            for (int i = 0; i < items.Length; i++) arr.SetValue(items[i], i);
            return arr;
        }
        return DefaultOf(u);
    }

    public bool AsBool() => _obj switch
    {
        null => false,
        bool b => b,
        string s => s.Length > 0,
        float or double => AsDouble() != 0,
        GodotObject go => GodotObject.IsInstanceValid(go),
        _ when VariantType == Type.Int => AsInt64() != 0,
        _ => true,
    };
    public int AsInt32() => (int)AsInt64();
    /// <summary>
    /// Strings go through long.TryParse, so text it rejects, such as "12px" or "3.7", becomes 0
    /// here; Godot still reads a number out of such text.
    /// </summary>
    public long AsInt64() => _obj switch
    {
        null => 0,
        bool b => b ? 1 : 0,
        float f => (long)f,
        double d => (long)d,
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : 0,
        Enum e => Convert.ToInt64(e),
        IConvertible c => c.ToInt64(CultureInfo.InvariantCulture),
        _ => 0,
    };
    public uint AsUInt32() => (uint)AsInt64();
    public ulong AsUInt64() => (ulong)AsInt64();
    public byte AsByte() => (byte)AsInt64();
    /// <summary>
    /// Strings go through double.TryParse, so text with anything after the number, such as "1.5m",
    /// becomes 0 here; Godot still reads the leading number.
    /// </summary>
    public double AsDouble() => _obj switch
    {
        null => 0,
        bool b => b ? 1 : 0,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
        Enum e => Convert.ToInt64(e),
        IConvertible c => c.ToDouble(CultureInfo.InvariantCulture),
        _ => 0,
    };
    public float AsSingle() => (float)AsDouble();
    /// <summary>
    /// Floats use .NET formatting, so 1.0 becomes "1" here, where Godot 4 writes "1.0".
    /// </summary>
    public string AsString() => _obj switch
    {
        null => "",
        string s => s,
        bool b => b ? "true" : "false",
        float f => f.ToString(CultureInfo.InvariantCulture),
        double d => d.ToString(CultureInfo.InvariantCulture),
        _ => Convert.ToString(_obj, CultureInfo.InvariantCulture) ?? "",
    };
    public StringName AsStringName() => new(AsString());
    public Vector2 AsVector2() => (Vector2)As(typeof(Vector2))!;
    public Vector2I AsVector2I() => (Vector2I)As(typeof(Vector2I))!;
    public Vector3 AsVector3() => (Vector3)As(typeof(Vector3))!;
    public Vector4 AsVector4() => (Vector4)As(typeof(Vector4))!;
    public Color AsColor() => (Color)As(typeof(Color))!;
    public Quaternion AsQuaternion() => (Quaternion)As(typeof(Quaternion))!;
    public Basis AsBasis() => (Basis)As(typeof(Basis))!;
    public Transform3D AsTransform3D() => (Transform3D)As(typeof(Transform3D))!;
    public Rect2 AsRect2() => (Rect2)As(typeof(Rect2))!;
    public GodotObject AsGodotObject() => (_obj as GodotObject)!;
    public Collections.Array AsGodotArray() => _obj as Collections.Array ?? new Collections.Array();
    public Collections.Dictionary AsGodotDictionary() => _obj as Collections.Dictionary ?? new Collections.Dictionary();
    public byte[] AsByteArray() => (byte[])As(typeof(byte[]))!;
    public int[] AsInt32Array() => (int[])As(typeof(int[]))!;
    public float[] AsFloat32Array() => (float[])As(typeof(float[]))!;
    public string[] AsStringArray() => (string[])As(typeof(string[]))!;
    public Vector2[] AsVector2Array() => (Vector2[])As(typeof(Vector2[]))!;
    public Vector3[] AsVector3Array() => (Vector3[])As(typeof(Vector3[]))!;
    public Color[] AsColorArray() => (Color[])As(typeof(Color[]))!;

    public static implicit operator Variant(bool v) => new(v);
    public static implicit operator Variant(int v) => new((long)v);
    public static implicit operator Variant(long v) => new(v);
    public static implicit operator Variant(uint v) => new((long)v);
    public static implicit operator Variant(ulong v) => new((long)v);
    public static implicit operator Variant(byte v) => new((long)v);
    public static implicit operator Variant(float v) => new((double)v);
    public static implicit operator Variant(double v) => new(v);
    public static implicit operator Variant(string? v) => new(v);
    public static implicit operator Variant(StringName? v) => new(v);
    public static implicit operator Variant(NodePath? v) => new(v);
    public static implicit operator Variant(Vector2 v) => new(v);
    public static implicit operator Variant(Vector2I v) => new(v);
    public static implicit operator Variant(Vector3 v) => new(v);
    public static implicit operator Variant(Vector4 v) => new(v);
    public static implicit operator Variant(Rect2 v) => new(v);
    public static implicit operator Variant(Rect2I v) => new(v);
    public static implicit operator Variant(Quaternion v) => new(v);
    public static implicit operator Variant(Basis v) => new(v);
    public static implicit operator Variant(Transform2D v) => new(v);
    public static implicit operator Variant(Transform3D v) => new(v);
    public static implicit operator Variant(Aabb v) => new(v);
    public static implicit operator Variant(Color v) => new(v);
    public static implicit operator Variant(Rid v) => new(v);
    public static implicit operator Variant(Callable v) => new(v);
    public static implicit operator Variant(GodotObject? v) => new(v);
    public static implicit operator Variant(Collections.Array? v) => new(v);
    public static implicit operator Variant(Collections.Dictionary? v) => new(v);
    public static implicit operator Variant(byte[]? v) => new(v);
    public static implicit operator Variant(int[]? v) => new(v);
    public static implicit operator Variant(long[]? v) => new(v);
    public static implicit operator Variant(float[]? v) => new(v);
    public static implicit operator Variant(double[]? v) => new(v);
    public static implicit operator Variant(string[]? v) => new(v);
    public static implicit operator Variant(Vector2[]? v) => new(v);
    public static implicit operator Variant(Vector3[]? v) => new(v);
    public static implicit operator Variant(Color[]? v) => new(v);
    public static implicit operator Variant(StringName[]? v) => new(v);

    public static explicit operator bool(Variant v) => v.AsBool();
    public static explicit operator int(Variant v) => v.AsInt32();
    public static explicit operator long(Variant v) => v.AsInt64();
    public static explicit operator uint(Variant v) => v.AsUInt32();
    public static explicit operator ulong(Variant v) => v.AsUInt64();
    public static explicit operator byte(Variant v) => v.AsByte();
    public static explicit operator float(Variant v) => v.AsSingle();
    public static explicit operator double(Variant v) => v.AsDouble();
    public static explicit operator string(Variant v) => v.AsString();
    public static explicit operator StringName(Variant v) => v.AsStringName();
    public static explicit operator Vector2(Variant v) => v.AsVector2();
    public static explicit operator Vector2I(Variant v) => v.AsVector2I();
    public static explicit operator Vector3(Variant v) => v.AsVector3();
    public static explicit operator Vector4(Variant v) => v.AsVector4();
    public static explicit operator Color(Variant v) => v.AsColor();
    public static explicit operator Quaternion(Variant v) => v.AsQuaternion();
    public static explicit operator Basis(Variant v) => v.AsBasis();
    public static explicit operator Transform3D(Variant v) => v.AsTransform3D();
    public static explicit operator Rect2(Variant v) => v.AsRect2();
    public static explicit operator GodotObject(Variant v) => v.AsGodotObject();
    public static explicit operator Collections.Array(Variant v) => v.AsGodotArray();
    public static explicit operator Collections.Dictionary(Variant v) => v.AsGodotDictionary();
    public static explicit operator byte[](Variant v) => v.AsByteArray();
    public static explicit operator int[](Variant v) => v.AsInt32Array();
    public static explicit operator float[](Variant v) => v.AsFloat32Array();
    public static explicit operator string[](Variant v) => v.AsStringArray();
    public static explicit operator Vector2[](Variant v) => v.AsVector2Array();
    public static explicit operator Vector3[](Variant v) => v.AsVector3Array();
    public static explicit operator Color[](Variant v) => v.AsColorArray();

    public bool Equals(Variant other) => Equals(_obj, other._obj)
        || (VariantType is Type.Int or Type.Float && other.VariantType is Type.Int or Type.Float && AsDouble() == other.AsDouble())
        || (VariantType is Type.String or Type.StringName && other.VariantType is Type.String or Type.StringName && AsString() == other.AsString());
    public override bool Equals(object? obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => VariantType is Type.String or Type.StringName ? AsString().GetHashCode()
        : VariantType is Type.Int or Type.Float ? AsDouble().GetHashCode() : _obj?.GetHashCode() ?? 0;
    public static bool operator ==(Variant a, Variant b) => a.Equals(b);
    public static bool operator !=(Variant a, Variant b) => !a.Equals(b);
    public override string ToString() => AsString();
}

/// <summary>An interned name; compares by its text.</summary>
public sealed partial class StringName : IEquatable<StringName>
{
    readonly string _s;
    public StringName() => _s = "";
    public StringName(string name) => _s = name ?? "";
    public bool IsEmpty => _s.Length == 0;
    public static implicit operator StringName(string s) => new(s);
    public static implicit operator string(StringName? s) => s?._s ?? "";
    public bool Equals(StringName? other) => other is not null && other._s == _s;
    public override bool Equals(object? obj) => obj is StringName s ? Equals(s) : obj is string str && str == _s;
    public override int GetHashCode() => _s.GetHashCode();
    public static bool operator ==(StringName? a, StringName? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(StringName? a, StringName? b) => !(a == b);
    public override string ToString() => _s;
}

/// <summary>A path of node names ("a/b/../c") with optional ':'-separated property sub-names.</summary>
public sealed partial class NodePath : IEquatable<NodePath>
{
    readonly string _path;
    public NodePath() => _path = "";
    public NodePath(string path) => _path = path ?? "";
    public static implicit operator NodePath(string s) => new(s);
    public static implicit operator string(NodePath? p) => p?._path ?? "";
    public bool IsEmpty => _path.Length == 0;
    string NodePart => _path.Split(':')[0];
    /// <summary>
    /// An index past the last name throws IndexOutOfRangeException here; Godot logs an error and
    /// returns an empty name.
    /// </summary>
    public StringName GetName(int idx) => NodePart.Split('/', StringSplitOptions.RemoveEmptyEntries)[idx];
    public string GetConcatenatedSubNames() => string.Join(":", _path.Split(':').Skip(1));
    public bool Equals(NodePath? other) => other is not null && other._path == _path;
    public override bool Equals(object? obj) => obj is NodePath p && Equals(p);
    public override int GetHashCode() => _path.GetHashCode();
    public override string ToString() => _path;
}

public readonly partial struct Rid : IEquatable<Rid>
{
    static ulong _next = 1;
    /// <summary>
    /// The id is the object's instance id, so any non-null object gives a valid Rid; in Godot, RIDs
    /// are handed out by the engine's servers.
    /// </summary>
    public Rid(GodotObject? from) => Id = from?.GetInstanceId() ?? 0;
    internal Rid(ulong id) => Id = id;
    internal static Rid New() => new(Interlocked.Increment(ref _next));
    public ulong Id { get; }
    public bool IsValid => Id != 0;
    public bool Equals(Rid other) => Id == other.Id;
    public override bool Equals(object? obj) => obj is Rid r && Equals(r);
    public override int GetHashCode() => Id.GetHashCode();
    public static bool operator ==(Rid a, Rid b) => a.Equals(b);
    public static bool operator !=(Rid a, Rid b) => !a.Equals(b);
    public override string ToString() => $"RID({Id})";
}

/// <summary>Godot's error codes, with Godot's numeric values.</summary>
public enum Error : long
{
    Ok = 0, Failed = 1, Unavailable = 2, Unconfigured = 3, Unauthorized = 4, ParameterRangeError = 5,
    OutOfMemory = 6, FileNotFound = 7, FileBadDrive = 8, FileBadPath = 9, FileNoPermission = 10,
    FileAlreadyInUse = 11, FileCantOpen = 12, FileCantWrite = 13, FileCantRead = 14, FileUnrecognized = 15,
    FileCorrupt = 16, FileMissingDependencies = 17, FileEof = 18, CantOpen = 19, CantCreate = 20,
    QueryFailed = 21, AlreadyInUse = 22, Locked = 23, Timeout = 24, CantConnect = 25, CantResolve = 26,
    ConnectionError = 27, CantAcquireResource = 28, CantFork = 29, InvalidData = 30, InvalidParameter = 31,
    AlreadyExists = 32, DoesNotExist = 33, DatabaseCantRead = 34, DatabaseCantWrite = 35, CompilationFailed = 36,
    MethodNotFound = 37, LinkFailed = 38, ScriptFailed = 39, CyclicLink = 40, InvalidDeclaration = 41,
    DuplicateSymbol = 42, ParseError = 43, Busy = 44, Skip = 45, Help = 46, Bug = 47, PrinterOnFire = 48,
}
