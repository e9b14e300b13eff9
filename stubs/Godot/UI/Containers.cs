// Stand-in for the Godot engine API (Godot 4 C#): Container and the containers the client uses
// (box, grid, margin, center, panel, scroll, flow, tab), which lay out their children as Godot does:
// on resize, child add/remove/reorder, child minimum-size, size-flag or visibility change, through
// the message queue. Hidden children take no space.
namespace Godot;

public partial class Container : Control
{
    public const long NotificationPreSortChildren = 50;
    public const long NotificationSortChildren = 51;

    public event Action? PreSortChildren;
    public event Action? SortChildren;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName PreSortChildren = "PreSortChildren";
        public static readonly StringName SortChildren = "SortChildren";
    }

    public new class MethodName : Control.MethodName
    {
        public static readonly StringName QueueSort = "QueueSort";
    }

    bool _sortPending;

    public Container()
    {
        MouseFilter = MouseFilterEnum.Pass;
        ChildOrderChanged += QueueSort;
    }

    /// <summary>Lays the children out once, later in this frame (from the message queue).</summary>
    public void QueueSort()
    {
        if (!IsInsideTree() || _sortPending) return;
        _sortPending = true;
        MessageQueue.Push(SortNow);
    }

    void SortNow()
    {
        _sortPending = false;
        if (Freed || !IsInsideTree()) return;
        _Notification((int)NotificationPreSortChildren);
        EmitSignal(nameof(PreSortChildren));
        _Notification((int)NotificationSortChildren);
        Resort();
        EmitSignal(nameof(SortChildren));
    }

    /// <summary>The container's layout (Godot's NOTIFICATION_SORT_CHILDREN handler).</summary>
    private protected virtual void Resort() { }

    /// <summary>Children the container lays out: visible controls that are not top-level and not
    /// the container's own internal parts.</summary>
    private protected IEnumerable<Control> Sortable(bool visibleOnly = true)
    {
        foreach (var n in ChildList.ToArray())
            if (n is Control c && !c.TopLevel && !IsInternalPart(c) && (!visibleOnly || c.Visible))
                yield return c;
    }

    private protected virtual bool IsInternalPart(Control c) => false;

    /// <summary>Godot's fit_child_in_rect: a child without the Fill flag keeps its minimum size on
    /// that axis, placed by ShrinkBegin/Center/End; rotation and scale are reset.</summary>
    public void FitChildInRect(Control child, Rect2 rect)
    {
        // A child with another parent is skipped without any message, unlike Godot, which reports
        // an error. Shrink placement also ignores right-to-left layout, which Godot mirrors.
        if (child?.GetParentOrNull<Node>() != this) return;
        var min = child.GetCombinedMinimumSize();
        var r = rect;
        if ((child.SizeFlagsHorizontal & SizeFlags.Fill) == 0)
        {
            r.Size = new Vector2(min.X, r.Size.Y);
            if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkEnd) != 0) r.Position += new Vector2(rect.Size.X - min.X, 0);
            else if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkCenter) != 0) r.Position += new Vector2(MathF.Floor((rect.Size.X - min.X) / 2), 0);
        }
        if ((child.SizeFlagsVertical & SizeFlags.Fill) == 0)
        {
            r.Size = new Vector2(r.Size.X, min.Y);
            if ((child.SizeFlagsVertical & SizeFlags.ShrinkEnd) != 0) r.Position += new Vector2(0, rect.Size.Y - min.Y);
            else if ((child.SizeFlagsVertical & SizeFlags.ShrinkCenter) != 0) r.Position += new Vector2(0, MathF.Floor((rect.Size.Y - min.Y) / 2));
        }
        child.SetRect(r);
        child.Rotation = 0;
        child.Scale = Vector2.One;
    }

    internal void ChildMinimumSizeChanged()
    {
        UpdateMinimumSize();
        QueueSort();
    }

    internal void ChildLayoutChanged()
    {
        UpdateMinimumSize();
        QueueSort();
    }

    private protected override void OnChildAdded(Node child)
    {
        base.OnChildAdded(child);
        if (child is not Control) return;
        UpdateMinimumSize();
        QueueSort();
    }

    private protected override void OnChildRemoved(Node child)
    {
        base.OnChildRemoved(child);
        if (child is not Control) return;
        UpdateMinimumSize();
        QueueSort();
    }

    private protected override void OnEnterTree()
    {
        base.OnEnterTree();
        QueueSort();
    }

    private protected override void OnResizedInternal() => QueueSort();
    private protected override void OnThemeChangedInternal() => QueueSort();

    private protected static Vector2 MaxMin(IEnumerable<Control> children)
    {
        var ms = Vector2.Zero;
        foreach (var c in children)
        {
            var m = c.GetCombinedMinimumSize();
            ms = new Vector2(Math.Max(ms.X, m.X), Math.Max(ms.Y, m.Y));
        }
        return ms;
    }
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }

    AlignmentMode _alignment;
    bool _vertical;

    public AlignmentMode Alignment
    {
        get => _alignment;
        set { _alignment = value; QueueSort(); }
    }

    public bool Vertical
    {
        get => _vertical;
        set { _vertical = value; UpdateMinimumSize(); QueueSort(); }
    }

    private protected override Vector2 BuiltinMinimumSize()
    {
        int sep = GetThemeConstant("separation");
        int w = 0, h = 0;
        bool first = true;
        foreach (var c in Sortable())
        {
            var m = c.GetCombinedMinimumSize();
            int mw = (int)m.X, mh = (int)m.Y;
            if (_vertical)
            {
                w = Math.Max(w, mw);
                h += mh + (first ? 0 : sep);
            }
            else
            {
                h = Math.Max(h, mh);
                w += mw + (first ? 0 : sep);
            }
            first = false;
        }
        return new Vector2(w, h);
    }

    /// <summary>Godot's BoxContainer::_resort: minimum sizes first, the rest of the length shared
    /// among expanding children by stretch ratio (children that would get less than their minimum
    /// drop out of the share), alignment only when nothing expands.</summary>
    private protected override void Resort()
    {
        int sep = GetThemeConstant("separation");
        int width = (int)Size.X, height = (int)Size.Y;
        var kids = Sortable().ToList();
        if (kids.Count == 0) return;
        var minSize = new int[kids.Count];
        var finalSize = new int[kids.Count];
        var stretch = new bool[kids.Count];
        int stretchMin = 0, stretchAvail = 0;
        float ratioTotal = 0;
        for (int i = 0; i < kids.Count; i++)
        {
            var m = kids[i].GetCombinedMinimumSize();
            minSize[i] = _vertical ? (int)m.Y : (int)m.X;
            stretch[i] = ((_vertical ? kids[i].SizeFlagsVertical : kids[i].SizeFlagsHorizontal) & SizeFlags.Expand) != 0;
            stretchMin += minSize[i];
            if (stretch[i])
            {
                stretchAvail += minSize[i];
                ratioTotal += kids[i].SizeFlagsStretchRatio;
            }
            finalSize[i] = minSize[i];
        }
        int stretchMax = (_vertical ? height : width) - (kids.Count - 1) * sep;
        int stretchDiff = Math.Max(0, stretchMax - stretchMin);
        stretchAvail += stretchDiff;

        bool hasStretched = false;
        while (ratioTotal > 0)
        {
            hasStretched = true;
            bool refitOk = true;
            float error = 0;
            for (int i = 0; i < kids.Count; i++)
            {
                if (!stretch[i]) continue;
                float finalPixel = stretchAvail * kids[i].SizeFlagsStretchRatio / ratioTotal;
                error += finalPixel - (int)finalPixel;
                if (finalPixel < minSize[i])
                {
                    stretch[i] = false;
                    ratioTotal -= kids[i].SizeFlagsStretchRatio;
                    refitOk = false;
                    stretchAvail -= minSize[i];
                    finalSize[i] = minSize[i];
                    break;
                }
                finalSize[i] = (int)finalPixel;
                if (error >= 1)
                {
                    finalSize[i] += 1;
                    error -= 1;
                }
            }
            if (refitOk) break;
        }

        int ofs = 0;
        if (!hasStretched)
        {
            if (_alignment == AlignmentMode.Center) ofs = stretchDiff / 2;
            else if (_alignment == AlignmentMode.End) ofs = stretchDiff;
        }
        for (int i = 0; i < kids.Count; i++)
        {
            if (i > 0) ofs += sep;
            int from = ofs;
            int to = ofs + finalSize[i];
            if (stretch[i] && i == kids.Count - 1) to = _vertical ? height : width;
            int size = to - from;
            // Children always run left to right on a horizontal box, unlike Godot, which reverses
            // their order when the layout direction is right-to-left.
            var rect = _vertical ? new Rect2(0, from, width, size) : new Rect2(from, 0, size, height);
            FitChildInRect(kids[i], rect);
            ofs = to;
        }
    }
}

public partial class VBoxContainer : BoxContainer
{
    public VBoxContainer() => Vertical = true;
}

public partial class HBoxContainer : BoxContainer
{
    public HBoxContainer() => Vertical = false;
}

public partial class GridContainer : Container
{
    int _columns = 1;

    public int Columns
    {
        get => _columns;
        set
        {
            // A value below 1 is raised to 1 here, unlike Godot, which rejects it with an error
            // and keeps the old column count.
            _columns = Math.Max(1, value);
            UpdateMinimumSize();
            QueueSort();
        }
    }

    private protected override Vector2 BuiltinMinimumSize()
    {
        int hsep = GetThemeConstant("h_separation"), vsep = GetThemeConstant("v_separation");
        var colMin = new Dictionary<int, int>();
        var rowMin = new Dictionary<int, int>();
        int idx = 0;
        foreach (var c in Sortable())
        {
            int row = idx / _columns, col = idx % _columns;
            idx++;
            var m = c.GetCombinedMinimumSize();
            colMin[col] = Math.Max(colMin.GetValueOrDefault(col), (int)m.X);
            rowMin[row] = Math.Max(rowMin.GetValueOrDefault(row), (int)m.Y);
        }
        int w = colMin.Values.Sum(), h = rowMin.Values.Sum();
        int maxCol = Math.Min(idx, _columns);
        int maxRow = (int)Math.Ceiling(idx / (float)_columns);
        if (maxCol > 0) w += hsep * (maxCol - 1);
        if (maxRow > 0) h += vsep * (maxRow - 1);
        return new Vector2(w, h);
    }

    /// <summary>Godot's GridContainer::_resort: columns and rows get their largest minimum; those
    /// with an expanding child share what is left (dropping the widest minimum until all fit).</summary>
    private protected override void Resort()
    {
        int hsep = GetThemeConstant("h_separation"), vsep = GetThemeConstant("v_separation");
        var kids = Sortable().ToList();
        var colMin = new SortedDictionary<int, int>();
        var rowMin = new SortedDictionary<int, int>();
        var colExp = new SortedSet<int>();
        var rowExp = new SortedSet<int>();
        for (int i = 0; i < kids.Count; i++)
        {
            int row = i / _columns, col = i % _columns;
            var m = kids[i].GetCombinedMinimumSize();
            colMin[col] = Math.Max(colMin.GetValueOrDefault(col), (int)m.X);
            rowMin[row] = Math.Max(rowMin.GetValueOrDefault(row), (int)m.Y);
            if ((kids[i].SizeFlagsHorizontal & SizeFlags.Expand) != 0) colExp.Add(col);
            if ((kids[i].SizeFlagsVertical & SizeFlags.Expand) != 0) rowExp.Add(row);
        }
        for (int i = kids.Count; i < _columns; i++) colExp.Add(i);
        int maxCol = Math.Min(kids.Count, _columns);
        int maxRow = (int)Math.Ceiling(kids.Count / (float)_columns);

        float remW = Size.X, remH = Size.Y;
        foreach (var (k, v) in colMin) if (!colExp.Contains(k)) remW -= v;
        foreach (var (k, v) in rowMin) if (!rowExp.Contains(k)) remH -= v;
        remH -= vsep * Math.Max(maxRow - 1, 0);
        remW -= hsep * Math.Max(maxCol - 1, 0);

        static void Fit(SortedSet<int> expanded, SortedDictionary<int, int> mins, ref float remaining)
        {
            bool canFit = false;
            while (!canFit && expanded.Count > 0)
            {
                canFit = true;
                int maxIndex = expanded.Min;
                foreach (int e in expanded)
                {
                    if (mins.GetValueOrDefault(e) > mins.GetValueOrDefault(maxIndex)) maxIndex = e;
                    if (canFit && remaining / expanded.Count < mins.GetValueOrDefault(e)) canFit = false;
                }
                if (!canFit)
                {
                    expanded.Remove(maxIndex);
                    remaining -= mins.GetValueOrDefault(maxIndex);
                }
            }
        }
        Fit(colExp, colMin, ref remW);
        Fit(rowExp, rowMin, ref remH);

        int colExpand = 0, colRemPixel = 0, rowExpand = 0, rowRemPixel = 0;
        if (colExp.Count > 0)
        {
            colExpand = (int)(remW / colExp.Count);
            colRemPixel = (int)(remW - colExp.Count * colExpand);
        }
        if (rowExp.Count > 0)
        {
            rowExpand = (int)(remH / rowExp.Count);
            rowRemPixel = (int)(remH - rowExp.Count * rowExpand);
        }

        float colOfs = 0, rowOfs = 0;
        for (int i = 0; i < kids.Count; i++)
        {
            int row = i / _columns, col = i % _columns;
            if (col == 0)
            {
                colOfs = 0;
                if (row > 0)
                {
                    rowOfs += (rowExp.Contains(row - 1) ? rowExpand : rowMin.GetValueOrDefault(row - 1)) + vsep;
                    if (rowExp.Contains(row - 1) && row - 1 < rowRemPixel) rowOfs++;
                }
            }
            var s = new Vector2(colExp.Contains(col) ? colExpand : colMin.GetValueOrDefault(col),
                rowExp.Contains(row) ? rowExpand : rowMin.GetValueOrDefault(row));
            if (colExp.Contains(col) && col < colRemPixel) s.X++;
            if (rowExp.Contains(row) && row < rowRemPixel) s.Y++;
            // Columns are always placed from the left, unlike Godot, which mirrors the column
            // order in a right-to-left layout.
            FitChildInRect(kids[i], new Rect2(new Vector2(colOfs, rowOfs), s));
            colOfs += s.X + hsep;
        }
    }
}

public partial class MarginContainer : Container
{
    (int L, int T, int R, int B) Margins() => (GetThemeConstant("margin_left"), GetThemeConstant("margin_top"),
        GetThemeConstant("margin_right"), GetThemeConstant("margin_bottom"));

    private protected override Vector2 BuiltinMinimumSize()
    {
        var (l, t, r, b) = Margins();
        var ms = MaxMin(Sortable());
        return new Vector2(ms.X + l + r, ms.Y + t + b);
    }

    private protected override void Resort()
    {
        var (l, t, r, b) = Margins();
        var inner = new Rect2(l, t, Size.X - (l + r), Size.Y - (t + b));
        foreach (var c in Sortable()) FitChildInRect(c, inner);
    }
}

public partial class CenterContainer : Container
{
    bool _useTopLeft;

    public bool UseTopLeft
    {
        get => _useTopLeft;
        set { _useTopLeft = value; UpdateMinimumSize(); QueueSort(); }
    }

    private protected override Vector2 BuiltinMinimumSize() => _useTopLeft ? Vector2.Zero : MaxMin(Sortable());

    private protected override void Resort()
    {
        foreach (var c in Sortable())
        {
            var min = c.GetCombinedMinimumSize();
            var ofs = _useTopLeft ? UiMath.Floor(-min * 0.5f) : UiMath.Floor((Size - min) / 2);
            FitChildInRect(c, new Rect2(ofs, min));
        }
    }
}

public partial class PanelContainer : Container
{
    public PanelContainer() => MouseFilter = MouseFilterEnum.Stop;

    private protected override Vector2 BuiltinMinimumSize() =>
        MaxMin(Sortable()) + GetThemeStylebox("panel").GetMinimumSize();

    private protected override void Resort()
    {
        var style = GetThemeStylebox("panel");
        var rect = new Rect2(style.GetOffset(), Size - style.GetMinimumSize());
        foreach (var c in Sortable()) FitChildInRect(c, rect);
    }
}

public partial class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3, Reserve = 4 }

    /// <summary>
    /// Nothing in this class creates scroll bars, reads scroll input or raises these events.
    /// Godot's ScrollContainer owns internal scroll bars and emits scroll_started and scroll_ended
    /// when a drag scroll begins and ends.
    /// </summary>
    public event Action? ScrollStarted;
    public event Action? ScrollEnded;

    int _scrollH, _scrollV;
    ScrollMode _hMode = ScrollMode.Auto, _vMode = ScrollMode.Auto;

    public ScrollContainer()
    {
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;
    }

    public ScrollMode HorizontalScrollMode
    {
        get => _hMode;
        set { _hMode = value; UpdateMinimumSize(); QueueSort(); }
    }

    public ScrollMode VerticalScrollMode
    {
        get => _vMode;
        set { _vMode = value; UpdateMinimumSize(); QueueSort(); }
    }

    Vector2 ViewSize() => Size - GetThemeStylebox("panel").GetMinimumSize();

    Vector2 ContentSize()
    {
        var s = Vector2.Zero;
        foreach (var c in Sortable())
        {
            var m = c.GetCombinedMinimumSize();
            s = new Vector2(Math.Max(s.X, Math.Max(m.X, c.Size.X)), Math.Max(s.Y, Math.Max(m.Y, c.Size.Y)));
        }
        return s;
    }

    Vector2I MaxScroll()
    {
        var over = ContentSize() - ViewSize();
        return new Vector2I(Math.Max(0, (int)over.X), Math.Max(0, (int)over.Y));
    }

    /// <summary>Godot's ScrollContainer minimum size: only axes whose scrolling is disabled need
    /// the content's size (scroll bars take no space here).</summary>
    private protected override Vector2 BuiltinMinimumSize()
    {
        var largest = MaxMin(Sortable());
        var min = Vector2.Zero;
        if (_hMode == ScrollMode.Disabled) min.X = largest.X;
        if (_vMode == ScrollMode.Disabled) min.Y = largest.Y;
        return min + GetThemeStylebox("panel").GetMinimumSize();
    }

    /// <summary>Each child keeps its minimum size (grown to the view on an expanding axis) and is
    /// shifted by the scroll offsets.</summary>
    private protected override void Resort()
    {
        var style = GetThemeStylebox("panel");
        var size = Size - style.GetMinimumSize();
        var max = MaxScroll();
        _scrollH = Math.Clamp(_scrollH, 0, max.X);
        _scrollV = Math.Clamp(_scrollV, 0, max.Y);
        foreach (var c in Sortable())
        {
            var min = c.GetCombinedMinimumSize();
            var r = new Rect2(-new Vector2(_scrollH, _scrollV), min);
            if ((c.SizeFlagsHorizontal & SizeFlags.Expand) != 0) r.Size = new Vector2(Math.Max(size.X, min.X), r.Size.Y);
            if ((c.SizeFlagsVertical & SizeFlags.Expand) != 0) r.Size = new Vector2(r.Size.X, Math.Max(size.Y, min.Y));
            r.Position = UiMath.Floor(r.Position + style.GetOffset());
            FitChildInRect(c, r);
        }
        var newMax = MaxScroll();
        _scrollH = Math.Clamp(_scrollH, 0, newMax.X);
        _scrollV = Math.Clamp(_scrollV, 0, newMax.Y);
    }
}

public partial class FlowContainer : Container
{
    public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }

    AlignmentMode _alignment;
    int _cachedSize, _lineCount;

    public AlignmentMode Alignment
    {
        get => _alignment;
        set { _alignment = value; QueueSort(); }
    }

    /// <summary>
    /// Setting this only stores the value: no re-sort is queued, and Resort always flows
    /// horizontally. In Godot, a vertical FlowContainer wraps its children into columns.
    /// </summary>
    public bool Vertical { get; set; }

    public int GetLineCount() => _lineCount;

    private protected override Vector2 BuiltinMinimumSize()
    {
        int w = 0;
        foreach (var c in Sortable()) w = Math.Max(w, (int)c.GetCombinedMinimumSize().X);
        return new Vector2(w, _cachedSize);
    }

    /// <summary>Godot's FlowContainer::_resort (horizontal): children run left to right and wrap
    /// to a new line when the next one does not fit; expanding children share a line's spare
    /// width; the minimum height is what the lines took.</summary>
    private protected override void Resort()
    {
        int hsep = GetThemeConstant("h_separation"), vsep = GetThemeConstant("v_separation");
        var kids = Sortable().ToList();
        var mins = kids.Select(c => c.GetCombinedMinimumSize()).Select(m => ((int)m.X, (int)m.Y)).ToList();
        int containerW = (int)Size.X;
        var lines = new List<(int Count, int Height, int Avail, float Ratio)>();
        int x = 0, y = 0, lineH = 0, inLine = 0;
        float ratio = 0;
        for (int i = 0; i < kids.Count; i++)
        {
            if (inLine > 0) x += hsep;
            if (inLine > 0 && x + mins[i].Item1 > containerW)
            {
                int lineLen = x - hsep;
                lines.Add((inLine, lineH, containerW - lineLen, ratio));
                y += lineH + vsep;
                lineH = 0;
                ratio = 0;
                x = 0;
                inLine = 0;
            }
            lineH = Math.Max(lineH, mins[i].Item2);
            if ((kids[i].SizeFlagsHorizontal & SizeFlags.Expand) != 0) ratio += kids[i].SizeFlagsStretchRatio;
            x += mins[i].Item1;
            inLine++;
        }
        if (kids.Count > 0) lines.Add((inLine, lineH, containerW - x, ratio));

        int lineIdx = 0, idxInLine = 0;
        int ox = 0, oy = 0;
        for (int i = 0; i < kids.Count; i++)
        {
            var line = lines[lineIdx];
            if (idxInLine >= line.Count)
            {
                lineIdx++;
                idxInLine = 0;
                ox = 0;
                oy += line.Height + vsep;
                line = lines[lineIdx];
            }
            if (idxInLine == 0 && line.Ratio == 0)
            {
                if (_alignment == AlignmentMode.Center) ox += line.Avail / 2;
                else if (_alignment == AlignmentMode.End) ox += line.Avail;
            }
            var (w, h) = mins[i];
            if ((kids[i].SizeFlagsVertical & SizeFlags.Fill) != 0) h = line.Height;
            if ((kids[i].SizeFlagsHorizontal & SizeFlags.Expand) != 0 && line.Ratio > 0)
                w += (int)(line.Avail * kids[i].SizeFlagsStretchRatio / line.Ratio);
            FitChildInRect(kids[i], new Rect2(ox, oy, w, h));
            ox += w + hsep;
            idxInLine++;
        }
        int newCached = kids.Count > 0 ? y + lineH : 0;
        _lineCount = lines.Count;
        if (newCached != _cachedSize)
        {
            _cachedSize = newCached;
            UpdateMinimumSize();
        }
    }
}

public partial class HFlowContainer : FlowContainer
{
    public HFlowContainer() => Vertical = false;
}

public partial class TabContainer : Container
{
    public delegate void TabChangedEventHandler(long tab);
    public delegate void TabSelectedEventHandler(long tab);

    public event TabChangedEventHandler? TabChanged;
    public event TabSelectedEventHandler? TabSelected;

    public new class SignalName : Container.SignalName
    {
        public static readonly StringName TabChanged = "TabChanged";
        public static readonly StringName TabSelected = "TabSelected";
    }

    readonly TabBar _tabBar = new() { Name = "TabBar" };
    readonly List<Control> _tabs = new();
    bool _tabsVisible = true;

    public TabContainer()
    {
        _tabBar.TabChanged += OnTabBarChanged;
        _tabBar.TabSelected += t => EmitSignal(nameof(TabSelected), t);
        AddChild(_tabBar, false, InternalMode.Front);
    }

    public int CurrentTab
    {
        get => _tabBar.CurrentTab;
        set => _tabBar.CurrentTab = value;
    }

    public TabBar.AlignmentMode TabAlignment { get => _tabBar.TabAlignment; set => _tabBar.TabAlignment = value; }
    public bool ClipTabs { get => _tabBar.ClipTabs; set { _tabBar.ClipTabs = value; UpdateMinimumSize(); } }
    public bool TabsVisible
    {
        get => _tabsVisible;
        set { _tabsVisible = value; _tabBar.Visible = value; UpdateMinimumSize(); QueueSort(); }
    }
    /// <summary>
    /// Setting this queues no minimum-size update, unlike Godot, whose setter calls
    /// update_minimum_size. The new value is used only when the minimum size is next computed.
    /// </summary>
    public bool UseHiddenTabsForMinSize { get; set; }
    public bool DeselectEnabled { get => _tabBar.DeselectEnabled; set => _tabBar.DeselectEnabled = value; }

    public TabBar GetTabBar() => _tabBar;
    public int GetTabCount() => _tabs.Count;
    public int GetPreviousTab() => _tabBar.GetPreviousTab();
    public void SetTabTitle(int tabIdx, string title) { _tabBar.SetTabTitle(tabIdx, title); UpdateMinimumSize(); }
    public string GetTabTitle(int tabIdx) => _tabBar.GetTabTitle(tabIdx);
    public void SetTabDisabled(int tabIdx, bool disabled) => _tabBar.SetTabDisabled(tabIdx, disabled);
    public bool IsTabDisabled(int tabIdx) => _tabBar.IsTabDisabled(tabIdx);
    public void SetTabHidden(int tabIdx, bool hidden) => _tabBar.SetTabHidden(tabIdx, hidden);
    public bool IsTabHidden(int tabIdx) => _tabBar.IsTabHidden(tabIdx);

    private protected override bool IsInternalPart(Control c) => c == _tabBar;

    private protected override void OnChildAdded(Node child)
    {
        if (child is Control c && child != _tabBar && !c.TopLevel)
        {
            _tabs.Add(c);
            c.Visible = false;
            c.Renamed += () => SyncTitle(c);
            _tabBar.AddTab(c.Name);
            ShowCurrent();
        }
        base.OnChildAdded(child);
    }

    private protected override void OnChildRemoved(Node child)
    {
        if (child is Control c && _tabs.IndexOf(c) is var idx and >= 0)
        {
            _tabs.RemoveAt(idx);
            _tabBar.RemoveTab(idx);
            ShowCurrent();
        }
        base.OnChildRemoved(child);
    }

    void SyncTitle(Control c)
    {
        int i = _tabs.IndexOf(c);
        if (i >= 0 && !_tabBar.HasCustomTitle(i)) _tabBar.SetTabTitle(i, c.Name, custom: false);
    }

    void OnTabBarChanged(long tab)
    {
        ShowCurrent();
        EmitSignal(nameof(TabChanged), tab);
    }

    void ShowCurrent()
    {
        for (int i = 0; i < _tabs.Count; i++) _tabs[i].Visible = i == CurrentTab;
        UpdateMinimumSize();
        QueueSort();
    }

    float TabHeight() => _tabsVisible ? TabBarMinimumSize().Y : 0;

    /// <summary>The tab strip's size from this container's theme (the tab styleboxes and font).</summary>
    Vector2 TabBarMinimumSize()
    {
        var style = GetThemeStylebox("tab_selected").GetMinimumSize();
        var font = GetThemeFont("font");
        int fs = GetThemeFontSize("font_size");
        float h = font.GetHeight(fs) + style.Y;
        float sum = 0, widest = 0;
        for (int i = 0; i < _tabs.Count; i++)
        {
            if (_tabBar.IsTabHidden(i)) continue;
            float w = font.GetStringSize(_tabBar.GetTabTitle(i), HorizontalAlignment.Left, -1, fs).X + style.X;
            sum += w;
            widest = Math.Max(widest, w);
        }
        return new Vector2(ClipTabs ? widest : sum, _tabs.Count > 0 ? h : 0);
    }

    private protected override Vector2 BuiltinMinimumSize()
    {
        var ms = _tabsVisible ? TabBarMinimumSize() : Vector2.Zero;
        var largest = Vector2.Zero;
        foreach (var c in _tabs)
        {
            if (!c.Visible && !UseHiddenTabsForMinSize) continue;
            var m = c.GetCombinedMinimumSize();
            largest = new Vector2(Math.Max(largest.X, m.X), Math.Max(largest.Y, m.Y));
        }
        var panel = GetThemeStylebox("panel").GetMinimumSize();
        return new Vector2(Math.Max(ms.X, largest.X + panel.X), ms.Y + largest.Y + panel.Y);
    }

    private protected override void Resort()
    {
        float th = TabHeight();
        _tabBar.SetRect(new Rect2(0, 0, Size.X, th));
        var panel = GetThemeStylebox("panel");
        var rect = new Rect2(new Vector2(0, th) + panel.GetOffset(), new Vector2(Size.X, Size.Y - th) - panel.GetMinimumSize());
        foreach (var c in _tabs)
            if (c.Visible) FitChildInRect(c, rect);
    }
}
