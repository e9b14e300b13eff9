// Stand-in for the Godot engine API (Godot 4 C#): ConfigFile, reading and writing Godot's INI-like text format for real.
using System.Globalization;
using System.Text;

namespace Godot;

/// <summary>Sections of key/value pairs saved as Godot's text format:
/// <code>
/// [section]
///
/// name="text"
/// count=3
/// scale=1.5
/// </code>
/// Values are written as Godot's VariantWriter does (ints bare, floats always with a decimal point,
/// 6 significant digits as in Godot 4.4; strings quoted and escaped), so ints read back as ints and
/// floats as floats. Order of sections and keys is kept.</summary>
public partial class ConfigFile : RefCounted
{
    readonly OrderedDictionary<string, OrderedDictionary<string, Variant>> _values = new();

    public ConfigFile() { }

    // ---- values ----

    /// <summary>Sets a value; a Nil value erases the key (and the section once it is empty).</summary>
    public void SetValue(string section, string key, Variant value)
    {
        if (value.VariantType == Variant.Type.Nil)
        {
            if (!_values.TryGetValue(section, out var keys)) return;
            keys.Remove(key);
            if (keys.Count == 0) _values.Remove(section);
            return;
        }
        if (!_values.TryGetValue(section, out var s)) _values[section] = s = new();
        s[key] = value;
    }

    public Variant GetValue(string section, string key, Variant @default = default)
    {
        if (_values.TryGetValue(section, out var s) && s.TryGetValue(key, out var v)) return v;
        if (@default.VariantType == Variant.Type.Nil)
            GD.PushError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
        return @default;
    }

    public bool HasSection(string section) => _values.ContainsKey(section);
    public bool HasSectionKey(string section, string key) => _values.TryGetValue(section, out var s) && s.ContainsKey(key);

    public string[] GetSectionKeys(string section)
    {
        if (_values.TryGetValue(section, out var s)) return s.Keys.ToArray();
        GD.PushError($"Cannot get keys from nonexistent section \"{section}\".");
        return System.Array.Empty<string>();
    }

    public void EraseSection(string section)
    {
        if (!_values.Remove(section)) GD.PushError($"Cannot erase nonexistent section \"{section}\".");
    }

    public void Clear() => _values.Clear();

    // ---- files ----

    /// <summary>Reads the file into this object (keys already set are kept unless the file sets them).</summary>
    public Error Load(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(full)) return Error.FileNotFound;
        string text;
        try { text = File.ReadAllText(full, Encoding.UTF8); }
        catch (Exception) { return Error.FileCantOpen; }
        return ParseText(text, path);
    }

    public Error Parse(string data) => ParseText(data, "");

    public Error Save(string path)
    {
        var full = ProjectSettings.GlobalizePath(path);
        try
        {
            var dir = Path.GetDirectoryName(full);
            // This stub creates any missing folders before writing, unlike Godot, whose save fails
            // to open the file when its folder does not exist.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(full, EncodeToText(), new UTF8Encoding(false));
            return Error.Ok;
        }
        catch (Exception)
        {
            return Error.FileCantWrite;
        }
    }

    public string EncodeToText()
    {
        var sb = new StringBuilder();
        bool first = true;
        foreach (var (section, keys) in _values)
        {
            if (!first) sb.Append('\n');
            first = false;
            if (section.Length > 0) sb.Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in keys)
                sb.Append(EncodeKey(key)).Append('=').Append(Write(value)).Append('\n');
        }
        return sb.ToString();
    }

    // ---- writing values (Godot's VariantWriter) ----

    static string EncodeKey(string key)
    {
        foreach (char c in key)
            if (c is '=' or '"' or ';' or '[' or ']' || c < 33 || c > 126)
                return "\"" + Escape(key) + "\"";
        return key;
    }

    static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>Godot 4.4's rtos_fix: "%lg" (6 significant digits), no negative zero.</summary>
    static string Num(double d)
    {
        if (d == 0) return "0";
        if (double.IsNaN(d)) return "nan";
        if (double.IsInfinity(d)) return d > 0 ? "inf" : "inf_neg";
        return d.ToString("G6", CultureInfo.InvariantCulture).Replace("E", "e");
    }

    static string Float(double d)
    {
        var s = Num(d);
        if (s is "inf" or "inf_neg" or "nan") return s;
        return s.Contains('.') || s.Contains('e') ? s : s + ".0";
    }

    static string Str(string s) => "\"" + Escape(s) + "\"";

    static string Packed<T>(string name, IEnumerable<T> items, Func<T, string> one) =>
        name + "(" + string.Join(", ", items.Select(one)) + ")";

    internal static string Write(Variant v)
    {
        var o = v.Obj;
        switch (v.VariantType)
        {
            case Variant.Type.Nil: return "null";
            case Variant.Type.Bool: return v.AsBool() ? "true" : "false";
            case Variant.Type.Int: return v.AsInt64().ToString(CultureInfo.InvariantCulture);
            case Variant.Type.Float: return Float(v.AsDouble());
            case Variant.Type.String: return Str(v.AsString());
            case Variant.Type.StringName: return "&" + Str(v.AsString());
            case Variant.Type.NodePath: return "NodePath(" + Str(v.AsString()) + ")";
        }
        switch (o)
        {
            case Vector2 a: return $"Vector2({Num(a.X)}, {Num(a.Y)})";
            case Vector2I a: return $"Vector2i({a.X}, {a.Y})";
            case Vector3 a: return $"Vector3({Num(a.X)}, {Num(a.Y)}, {Num(a.Z)})";
            case Vector4 a: return $"Vector4({Num(a.X)}, {Num(a.Y)}, {Num(a.Z)}, {Num(a.W)})";
            case Rect2 a: return $"Rect2({Num(a.Position.X)}, {Num(a.Position.Y)}, {Num(a.Size.X)}, {Num(a.Size.Y)})";
            case Rect2I a: return $"Rect2i({a.Position.X}, {a.Position.Y}, {a.Size.X}, {a.Size.Y})";
            case Quaternion a: return $"Quaternion({Num(a.X)}, {Num(a.Y)}, {Num(a.Z)}, {Num(a.W)})";
            case Color a: return $"Color({Num(a.R)}, {Num(a.G)}, {Num(a.B)}, {Num(a.A)})";
            case Collections.Array a: return "[" + string.Join(", ", a.Select(Write)) + "]";
            case Collections.Dictionary a:
                return a.Count == 0 ? "{}" : "{\n" + string.Join(",\n", a.Select(kv => Write(kv.Key) + ": " + Write(kv.Value))) + "\n}";
            case byte[] a: return Packed("PackedByteArray", a, x => x.ToString(CultureInfo.InvariantCulture));
            case int[] a: return Packed("PackedInt32Array", a, x => x.ToString(CultureInfo.InvariantCulture));
            case long[] a: return Packed("PackedInt64Array", a, x => x.ToString(CultureInfo.InvariantCulture));
            case float[] a: return Packed("PackedFloat32Array", a, x => Num(x));
            case double[] a: return Packed("PackedFloat64Array", a, Num);
            case string[] a: return Packed("PackedStringArray", a, Str);
            case Vector2[] a: return Packed("PackedVector2Array", a, x => $"{Num(x.X)}, {Num(x.Y)}");
            case Vector3[] a: return Packed("PackedVector3Array", a, x => $"{Num(x.X)}, {Num(x.Y)}, {Num(x.Z)}");
            case Color[] a: return Packed("PackedColorArray", a, x => $"{Num(x.R)}, {Num(x.G)}, {Num(x.B)}, {Num(x.A)}");
        }
        // Godot's writer also encodes types such as Transform2D, Transform3D, Basis, AABB, Plane
        // and Projection. This stub saves any type not matched above as null.
        GD.PushError($"ConfigFile: cannot write a value of type {v.VariantType}; writing null.");
        return "null";
    }

    // ---- reading ----

    Error ParseText(string text, string path)
    {
        var r = new Reader(text);
        string section = "";
        try
        {
            while (true)
            {
                r.SkipSpaceAndComments(topLevel: true);
                if (r.End) return Error.Ok;
                if (r.Peek == '[')
                {
                    r.Pos++;
                    int start = r.Pos;
                    while (!r.End && r.Peek != ']' && r.Peek != '\n') r.Pos++;
                    if (r.End || r.Peek != ']') throw r.Fail("Unterminated section header");
                    section = text[start..r.Pos].Trim();
                    r.Pos++;
                    continue;
                }
                string key;
                if (r.Peek == '"')
                {
                    key = r.ReadString();
                    r.SkipInlineSpace();
                    if (r.End || r.Peek != '=') throw r.Fail("Expected '=' after key");
                }
                else
                {
                    var sb = new StringBuilder();
                    while (!r.End && r.Peek != '=')
                    {
                        if (r.Peek == '\n') throw r.Fail("Expected '=' after key");
                        if (r.Peek > ' ') sb.Append(r.Peek);
                        r.Pos++;
                    }
                    if (r.End) throw r.Fail("Expected '=' after key");
                    key = sb.ToString();
                }
                r.Pos++; // '='
                var value = r.ReadValue();
                if (key.Length > 0) SetValue(section, key, value);
            }
        }
        catch (FormatException e)
        {
            GD.PushError($"ConfigFile parse error at {(path.Length > 0 ? path + ":" : "line ")}{r.Line}: {e.Message}.");
            return Error.ParseError;
        }
    }

    /// <summary>A small reader for Godot's VariantParser text.</summary>
    sealed class Reader
    {
        readonly string _s;
        public int Pos;
        public Reader(string s) => _s = s.Length > 0 && s[0] == '\uFEFF' ? s[1..] : s;
        public bool End => Pos >= _s.Length;
        public char Peek => _s[Pos];
        public int Line => _s.AsSpan(0, Math.Min(Pos, _s.Length)).Count('\n') + 1;
        public FormatException Fail(string what) => new(what);

        public void SkipInlineSpace()
        {
            while (!End && Peek is ' ' or '\t' or '\r') Pos++;
        }

        public void SkipSpaceAndComments(bool topLevel = false)
        {
            while (!End)
            {
                char c = Peek;
                if (char.IsWhiteSpace(c)) { Pos++; continue; }
                if (c == ';' || (topLevel && c == '#'))
                {
                    while (!End && Peek != '\n') Pos++;
                    continue;
                }
                break;
            }
        }

        void Expect(char c)
        {
            SkipSpaceAndComments();
            if (End || Peek != c) throw Fail($"Expected '{c}'");
            Pos++;
        }

        bool TryTake(char c)
        {
            SkipSpaceAndComments();
            if (!End && Peek == c) { Pos++; return true; }
            return false;
        }

        public string ReadString()
        {
            if (End || Peek != '"') throw Fail("Expected string");
            Pos++;
            var sb = new StringBuilder();
            while (true)
            {
                if (End) throw Fail("Unterminated string");
                char c = _s[Pos++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (End) throw Fail("Unterminated string");
                char e = _s[Pos++];
                switch (e)
                {
                    case 'b': sb.Append('\b'); break;
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'u':
                    case 'U':
                    {
                        int len = e == 'u' ? 4 : 6;
                        if (Pos + len > _s.Length) throw Fail("Malformed escape");
                        int code = int.Parse(_s.AsSpan(Pos, len), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        sb.Append(char.ConvertFromUtf32(code));
                        Pos += len;
                        break;
                    }
                    default: sb.Append(e); break;
                }
            }
        }

        string ReadIdent()
        {
            int start = Pos;
            while (!End && (char.IsLetterOrDigit(Peek) || Peek == '_')) Pos++;
            return _s[start..Pos];
        }

        public Variant ReadValue()
        {
            SkipSpaceAndComments();
            if (End) throw Fail("Expected value");
            char c = Peek;
            if (c == '"') return ReadString();
            if (c == '&') { Pos++; return new StringName(ReadString()); }
            if (c == '^') { Pos++; return new NodePath(ReadString()); }
            if (c == '[') return ReadArray();
            if (c == '{') return ReadDictionary();
            if (c == '#')
            {
                Pos++;
                int start = Pos;
                while (!End && Uri.IsHexDigit(Peek)) Pos++;
                return new Color(_s[start..Pos]);
            }
            if (char.IsDigit(c) || c is '-' or '+' or '.') return ReadNumber();
            if (char.IsLetter(c) || c == '_') return ReadConstruct(ReadIdent());
            throw Fail($"Unexpected character '{c}'");
        }

        Variant ReadNumber()
        {
            int start = Pos;
            if (Peek is '-' or '+') Pos++;
            if (!End && char.IsLetter(Peek))
            {
                // "-inf" and friends.
                var word = ReadIdent();
                double inf = word == "inf" ? double.PositiveInfinity : word == "nan" ? double.NaN : throw Fail("Malformed number");
                return _s[start] == '-' ? -inf : inf;
            }
            bool isFloat = false;
            while (!End)
            {
                char c = Peek;
                if (char.IsDigit(c)) { Pos++; continue; }
                if (c is '.' or 'e' or 'E') { isFloat = true; Pos++; if (c is 'e' or 'E' && !End && Peek is '-' or '+') Pos++; continue; }
                break;
            }
            var text = _s[start..Pos];
            if (!isFloat && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l)) return l;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            throw Fail($"Malformed number '{text}'");
        }

        Variant ReadArray()
        {
            Expect('[');
            var a = new Collections.Array();
            if (TryTake(']')) return a;
            while (true)
            {
                a.Add(ReadValue());
                if (TryTake(']')) return a;
                Expect(',');
                if (TryTake(']')) return a;
            }
        }

        Variant ReadDictionary()
        {
            Expect('{');
            var d = new Collections.Dictionary();
            if (TryTake('}')) return d;
            while (true)
            {
                var k = ReadValue();
                Expect(':');
                d[k] = ReadValue();
                if (TryTake('}')) return d;
                Expect(',');
                if (TryTake('}')) return d;
            }
        }

        List<Variant> ReadArgs()
        {
            Expect('(');
            var args = new List<Variant>();
            if (TryTake(')')) return args;
            while (true)
            {
                args.Add(ReadValue());
                if (TryTake(')')) return args;
                Expect(',');
            }
        }

        Variant ReadConstruct(string name)
        {
            switch (name)
            {
                case "true": return true;
                case "false": return false;
                case "null": case "nil": return default;
                case "inf": return double.PositiveInfinity;
                case "inf_neg": return double.NegativeInfinity;
                case "nan": return double.NaN;
            }
            if (name is "Array" or "Dictionary")
            {
                SkipSpaceAndComments();
                if (!End && Peek == '[')
                {
                    // Typed container: Array[int]([1, 2]) or Dictionary[String, int]({...}).
                    int depth = 0;
                    do
                    {
                        if (Peek == '[') depth++;
                        else if (Peek == ']') depth--;
                        Pos++;
                    } while (!End && depth > 0);
                }
                Expect('(');
                var inner = name == "Array" ? ReadArray() : ReadDictionary();
                Expect(')');
                return inner;
            }
            var args = ReadArgs();
            float F(int i) => i < args.Count ? args[i].AsSingle() : 0f;
            int I(int i) => i < args.Count ? args[i].AsInt32() : 0;
            switch (name)
            {
                case "Vector2": return new Vector2(F(0), F(1));
                case "Vector2i": return new Vector2I(I(0), I(1));
                case "Vector3": return new Vector3(F(0), F(1), F(2));
                case "Vector4": return new Vector4(F(0), F(1), F(2), F(3));
                case "Rect2": return new Rect2(F(0), F(1), F(2), F(3));
                case "Rect2i": return new Rect2I(I(0), I(1), I(2), I(3));
                case "Quaternion": return new Quaternion(F(0), F(1), F(2), F(3));
                case "Color": return new Color(F(0), F(1), F(2), args.Count > 3 ? F(3) : 1f);
                case "NodePath": return new NodePath(args.Count > 0 ? args[0].AsString() : "");
                case "StringName": return new StringName(args.Count > 0 ? args[0].AsString() : "");
                case "PackedByteArray": return args.Select(a => (byte)a.AsInt64()).ToArray();
                case "PackedInt32Array": return args.Select(a => a.AsInt32()).ToArray();
                case "PackedInt64Array": return args.Select(a => a.AsInt64()).ToArray();
                case "PackedFloat32Array": return args.Select(a => a.AsSingle()).ToArray();
                case "PackedFloat64Array": return args.Select(a => a.AsDouble()).ToArray();
                case "PackedStringArray": return args.Select(a => a.AsString()).ToArray();
                case "PackedVector2Array":
                    return Enumerable.Range(0, args.Count / 2).Select(i => new Vector2(F(2 * i), F(2 * i + 1))).ToArray();
                case "PackedVector3Array":
                    return Enumerable.Range(0, args.Count / 3).Select(i => new Vector3(F(3 * i), F(3 * i + 1), F(3 * i + 2))).ToArray();
                case "PackedColorArray":
                    return Enumerable.Range(0, args.Count / 4).Select(i => new Color(F(4 * i), F(4 * i + 1), F(4 * i + 2), F(4 * i + 3))).ToArray();
            }
            // Godot's parser also reads constructors such as Transform2D, Transform3D, Basis,
            // AABB, Plane and Projection. In this stub any name not listed above fails the whole
            // parse.
            throw Fail($"Unknown value type '{name}'");
        }
    }
}
