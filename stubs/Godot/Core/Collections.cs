// Stand-in for the Godot engine API (Godot 4 C#): Godot.Collections.Array, Array<T>, Dictionary.
using System.Collections;

namespace Godot.Collections;

public sealed partial class Array : IList<Variant>, IReadOnlyList<Variant>
{
    readonly List<Variant> _items;
    public Array() => _items = new();
    public Array(IEnumerable<Variant> items) => _items = new(items);
    public Array(Variant[] items) => _items = new(items);

    public Variant this[int index]
    {
        // In this stub an out-of-range index reads as a default Variant and writes to it are
        // ignored, unlike Godot, which throws ArgumentOutOfRangeException.
        get => index >= 0 && index < _items.Count ? _items[index] : default;
        set { if (index >= 0 && index < _items.Count) _items[index] = value; }
    }
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public void Add(Variant item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(Variant item) => _items.Contains(item);
    public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(Variant item) => _items.IndexOf(item);
    public void Insert(int index, Variant item) => _items.Insert(index, item);
    public bool Remove(Variant item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public Error Resize(int newSize)
    {
        if (newSize < 0) return Error.InvalidParameter;
        while (_items.Count > newSize) _items.RemoveAt(_items.Count - 1);
        while (_items.Count < newSize) _items.Add(default);
        return Error.Ok;
    }
}

public sealed partial class Array<T> : IList<T>, IReadOnlyList<T>
{
    readonly List<T> _items;
    public Array() => _items = new();
    public Array(IEnumerable<T> items) => _items = new(items);

    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public bool Remove(T item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static implicit operator Variant(Array<T> a) => new Array(a._items.Select(x => Variant.FromObject(x)));
}

public sealed partial class Dictionary : IDictionary<Variant, Variant>
{
    readonly Dictionary<Variant, Variant> _d = new();
    public Dictionary() { }

    /// <summary>
    /// A missing key reads as a default Variant in this stub, unlike Godot's Dictionary, which
    /// throws KeyNotFoundException.
    /// </summary>
    public Variant this[Variant key] { get => _d.TryGetValue(key, out var v) ? v : default; set => _d[key] = value; }
    public ICollection<Variant> Keys => _d.Keys;
    public ICollection<Variant> Values => _d.Values;
    public int Count => _d.Count;
    public bool IsReadOnly => false;
    public void Add(Variant key, Variant value) => _d.Add(key, value);
    public void Add(KeyValuePair<Variant, Variant> item) => _d.Add(item.Key, item.Value);
    public void Clear() => _d.Clear();
    public bool Contains(KeyValuePair<Variant, Variant> item) => _d.Contains(item);
    public bool ContainsKey(Variant key) => _d.ContainsKey(key);
    public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => ((ICollection<KeyValuePair<Variant, Variant>>)_d).CopyTo(array, arrayIndex);
    public bool Remove(Variant key) => _d.Remove(key);
    public bool Remove(KeyValuePair<Variant, Variant> item) => ((ICollection<KeyValuePair<Variant, Variant>>)_d).Remove(item);
    public bool TryGetValue(Variant key, out Variant value) => _d.TryGetValue(key, out value);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _d.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
