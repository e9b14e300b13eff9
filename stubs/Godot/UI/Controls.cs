// Stand-in for the Godot engine API (Godot 4 C#): the simple controls: Panel, Separator/HSeparator/
// VSeparator, ColorRect, TextureRect (minimum size by expand mode), TabBar and ItemList.
namespace Godot;

public partial class Panel : Control
{
    public Panel() => MouseFilter = MouseFilterEnum.Stop;
}

public partial class Separator : Control
{
    private protected readonly bool VerticalSeparator;

    public Separator() : this(false) { }
    private protected Separator(bool vertical) => VerticalSeparator = vertical;

    private protected override Vector2 BuiltinMinimumSize()
    {
        int sep = GetThemeConstant("separation");
        return VerticalSeparator ? new Vector2(sep, 0) : new Vector2(0, sep);
    }
}

public partial class HSeparator : Separator
{
    public HSeparator() : base(false) { }
}

public partial class VSeparator : Separator
{
    public VSeparator() : base(true) { }
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = new(1, 1, 1, 1);
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long
    {
        KeepSize = 0, IgnoreSize = 1, FitWidth = 2, FitWidthProportional = 3, FitHeight = 4, FitHeightProportional = 5,
    }

    public enum StretchModeEnum : long
    {
        Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6,
    }

    Texture2D? _texture;
    ExpandModeEnum _expand;

    public TextureRect() => MouseFilter = MouseFilterEnum.Pass;

    public Texture2D? Texture
    {
        get => _texture;
        // Only swapping the texture updates the minimum size and redraws here. Godot also connects
        // to the texture's changed signal, so a texture whose size changes in place updates a real
        // TextureRect but not this one.
        set { if (_texture == value) return; _texture = value; UpdateMinimumSize(); QueueRedraw(); }
    }

    public ExpandModeEnum ExpandMode
    {
        get => _expand;
        set { _expand = value; UpdateMinimumSize(); }
    }

    public StretchModeEnum StretchMode { get; set; }

    /// <summary>Godot's TextureRect minimum size: the texture's size (KeepSize), nothing
    /// (IgnoreSize), or one side taken from the other side of the current size.</summary>
    private protected override Vector2 BuiltinMinimumSize()
    {
        if (_texture == null) return Vector2.Zero;
        float w = _texture.GetWidth(), h = _texture.GetHeight();
        return _expand switch
        {
            ExpandModeEnum.KeepSize => new Vector2(w, h),
            ExpandModeEnum.FitWidth => new Vector2(Size.Y, 0),
            ExpandModeEnum.FitWidthProportional => new Vector2(h > 0 ? Size.Y * w / h : 0, 0),
            ExpandModeEnum.FitHeight => new Vector2(0, Size.X),
            ExpandModeEnum.FitHeightProportional => new Vector2(0, w > 0 ? Size.X * h / w : 0),
            _ => Vector2.Zero,
        };
    }

    private protected override void OnResizedInternal()
    {
        if (_expand >= ExpandModeEnum.FitWidth) UpdateMinimumSize();
    }
}

public partial class TabBar : Control
{
    public enum AlignmentMode : long { Left = 0, Center = 1, Right = 2 }

    public delegate void TabChangedEventHandler(long tab);
    public delegate void TabSelectedEventHandler(long tab);

    public event TabChangedEventHandler? TabChanged;
    public event TabSelectedEventHandler? TabSelected;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TabChanged = "TabChanged";
        public static readonly StringName TabSelected = "TabSelected";
    }

    sealed class Tab
    {
        public string Title = "";
        public bool CustomTitle;
        public Texture2D? Icon;
        public bool Disabled, Hidden;
    }

    readonly List<Tab> _tabs = new();
    int _current = -1, _previous = -1;

    public TabBar() => FocusMode = FocusModeEnum.All;

    public AlignmentMode TabAlignment { get; set; }
    public bool ClipTabs { get; set; } = true;
    public bool DeselectEnabled { get; set; }

    public int TabCount
    {
        get => _tabs.Count;
        set
        {
            while (_tabs.Count > value) RemoveTab(_tabs.Count - 1);
            while (_tabs.Count < value) AddTab();
        }
    }

    /// <summary>Selecting another tab emits TabSelected and TabChanged.</summary>
    public int CurrentTab
    {
        get => _current;
        set
        {
            if (value < (DeselectEnabled ? -1 : 0) || value >= _tabs.Count)
            {
                GD.PushError($"set_current_tab: index {value} out of range ({_tabs.Count} tabs).");
                return;
            }
            if (value == _current) { EmitSignal(nameof(TabSelected), (long)value); return; }
            _previous = _current;
            _current = value;
            UpdateMinimumSize();
            QueueRedraw();
            EmitSignal(nameof(TabSelected), (long)value);
            EmitSignal(nameof(TabChanged), (long)value);
        }
    }

    public int GetPreviousTab() => _previous;
    public int GetTabCount() => _tabs.Count;

    public void AddTab(string title = "", Texture2D? icon = null)
    {
        _tabs.Add(new Tab { Title = title ?? "", Icon = icon });
        if (_tabs.Count == 1)
        {
            _previous = _current = 0;
            if (IsInsideTree()) EmitSignal(nameof(TabChanged), 0L);
        }
        UpdateMinimumSize();
        QueueRedraw();
    }

    public void RemoveTab(int tabIdx)
    {
        if (tabIdx < 0 || tabIdx >= _tabs.Count) return;
        _tabs.RemoveAt(tabIdx);
        if (_current >= _tabs.Count) _current = _tabs.Count - 1;
        else if (_current > tabIdx) _current--;
        if (_previous >= _tabs.Count) _previous = _tabs.Count - 1;
        if (_tabs.Count > 0 && _current >= 0 && IsInsideTree()) EmitSignal(nameof(TabChanged), (long)_current);
        UpdateMinimumSize();
        QueueRedraw();
    }

    Tab? At(int i) => i >= 0 && i < _tabs.Count ? _tabs[i] : null;

    internal void SetTabTitle(int tabIdx, string title, bool custom)
    {
        if (At(tabIdx) is not { } t) return;
        t.Title = title ?? "";
        t.CustomTitle = custom;
        UpdateMinimumSize();
    }

    internal bool HasCustomTitle(int tabIdx) => At(tabIdx)?.CustomTitle == true;

    public void SetTabTitle(int tabIdx, string title) => SetTabTitle(tabIdx, title, true);
    public string GetTabTitle(int tabIdx) => At(tabIdx)?.Title ?? "";
    public void SetTabDisabled(int tabIdx, bool disabled) { if (At(tabIdx) is { } t) t.Disabled = disabled; }
    public bool IsTabDisabled(int tabIdx) => At(tabIdx)?.Disabled == true;
    public void SetTabHidden(int tabIdx, bool hidden) { if (At(tabIdx) is { } t) t.Hidden = hidden; UpdateMinimumSize(); }
    public bool IsTabHidden(int tabIdx) => At(tabIdx)?.Hidden == true;

    /// <summary>Tabs side by side (only the widest when clipping), one font line plus the tab
    /// stylebox high.</summary>
    private protected override Vector2 BuiltinMinimumSize()
    {
        if (_tabs.Count == 0) return Vector2.Zero;
        var style = GetThemeStylebox("tab_selected").GetMinimumSize();
        var font = GetThemeFont("font");
        int fs = GetThemeFontSize("font_size");
        float sum = 0, widest = 0;
        foreach (var t in _tabs)
        {
            if (t.Hidden) continue;
            // The width counts only the title and the selected-tab stylebox. Godot also adds the
            // tab's icon and any close or right button, and uses the stylebox for each tab's own
            // state, so tabs with icons measure narrower here than in Godot.
            float w = font.GetStringSize(t.Title, HorizontalAlignment.Left, -1, fs).X + style.X;
            sum += w;
            widest = Math.Max(widest, w);
        }
        return new Vector2(ClipTabs ? widest : sum, font.GetHeight(fs) + style.Y);
    }
}

public partial class ItemList : Control
{
    public enum SelectModeEnum : long { Single = 0, Multi = 1, Toggle = 2 }

    public delegate void ItemSelectedEventHandler(long index);
    public delegate void ItemActivatedEventHandler(long index);

    public event ItemSelectedEventHandler? ItemSelected;
    public event ItemActivatedEventHandler? ItemActivated;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ItemSelected = "ItemSelected";
        public static readonly StringName ItemActivated = "ItemActivated";
    }

    sealed class Item
    {
        public string Text = "";
        public Texture2D? Icon;
        public bool Selectable = true, Disabled, Selected;
        public Variant Metadata;
        public string Tooltip = "";
    }

    readonly List<Item> _items = new();
    int _current = -1;

    public ItemList()
    {
        FocusMode = FocusModeEnum.All;
        ClipContents = true;
    }

    public SelectModeEnum SelectMode { get; set; }
    public bool AllowReselect { get; set; }
    public bool AutoWidth { get; set; }
    public bool AutoHeight { get; set; }

    public int ItemCount
    {
        get => _items.Count;
        set
        {
            while (_items.Count > value) RemoveItem(_items.Count - 1);
            while (_items.Count < value) _items.Add(new Item());
            UpdateMinimumSize();
        }
    }

    Item? At(int i) => i >= 0 && i < _items.Count ? _items[i] : null;

    public int AddItem(string text, Texture2D? icon = null, bool selectable = true)
    {
        _items.Add(new Item { Text = text ?? "", Icon = icon, Selectable = selectable });
        Changed();
        return _items.Count - 1;
    }

    public void RemoveItem(int idx)
    {
        if (At(idx) == null) return;
        _items.RemoveAt(idx);
        if (_current == idx) _current = -1;
        else if (_current > idx) _current--;
        Changed();
    }

    public void Clear()
    {
        _items.Clear();
        _current = -1;
        Changed();
    }

    void Changed()
    {
        if (AutoHeight || AutoWidth) UpdateMinimumSize();
        QueueRedraw();
    }

    /// <summary>Selects from code (no signal, as in Godot); with <paramref name="single"/> or in
    /// single-select mode the others are deselected.</summary>
    public void Select(int idx, bool single = true)
    {
        if (At(idx) is not { } item) return;
        if (single || SelectMode == SelectModeEnum.Single)
        {
            if (!item.Selectable || item.Disabled) return;
            foreach (var it in _items) it.Selected = false;
            item.Selected = true;
            _current = idx;
        }
        else if (item.Selectable && !item.Disabled)
        {
            item.Selected = true;
            _current = idx;
        }
        QueueRedraw();
    }

    public void Deselect(int idx)
    {
        if (At(idx) is { } item) item.Selected = false;
        QueueRedraw();
    }

    public int[] GetSelectedItems()
    {
        var list = new List<int>();
        for (int i = 0; i < _items.Count; i++)
            if (_items[i].Selected) list.Add(i);
        return list.ToArray();
    }

    public string GetItemText(int idx) => At(idx)?.Text ?? "";
    public void SetItemText(int idx, string text) { if (At(idx) is { } it) { it.Text = text ?? ""; Changed(); } }
    public Texture2D? GetItemIcon(int idx) => At(idx)?.Icon;
    public void SetItemIcon(int idx, Texture2D icon) { if (At(idx) is { } it) { it.Icon = icon; Changed(); } }
    public bool IsItemDisabled(int idx) => At(idx)?.Disabled == true;
    public void SetItemDisabled(int idx, bool disabled) { if (At(idx) is { } it) it.Disabled = disabled; }
    public Variant GetItemMetadata(int idx) => At(idx)?.Metadata ?? default;
    public void SetItemMetadata(int idx, Variant metadata) { if (At(idx) is { } it) it.Metadata = metadata; }

    /// <summary>The panel stylebox, plus the items' height (and widest text) when AutoHeight /
    /// AutoWidth.</summary>
    private protected override Vector2 BuiltinMinimumSize()
    {
        var style = GetThemeStylebox("panel").GetMinimumSize();
        if (!AutoHeight && !AutoWidth) return style;
        var font = GetThemeFont("font");
        int fs = GetThemeFontSize("font_size");
        float w = AutoWidth && _items.Count > 0 ? _items.Max(i => font.LineWidth(i.Text, fs)) : 0;
        float h = AutoHeight ? _items.Count * (font.GetHeight(fs) + GetThemeConstant("v_separation")) : 0;
        return style + new Vector2(w, h);
    }
}
