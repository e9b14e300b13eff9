// Stand-in for the Godot engine API (Godot 4 C#): Control, the base of every GUI node: its rect from
// anchors and offsets, minimum size, focus, GUI input and tooltip/drag virtuals, theme overrides and
// theme lookup.
namespace Godot;

public partial class Control : CanvasItem
{
    public enum FocusModeEnum : long { None = 0, Click = 1, All = 2 }

    public enum CursorShape : long
    {
        Arrow = 0, Ibeam = 1, PointingHand = 2, Cross = 3, Wait = 4, Busy = 5, Drag = 6, CanDrop = 7,
        Forbidden = 8, Vsize = 9, Hsize = 10, Bdiagsize = 11, Fdiagsize = 12, Move = 13, Vsplit = 14,
        Hsplit = 15, Help = 16,
    }

    public enum LayoutPreset : long
    {
        TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5,
        CenterRight = 6, CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11,
        BottomWide = 12, VcenterWide = 13, HcenterWide = 14, FullRect = 15,
    }

    public enum LayoutPresetMode : long { Minsize = 0, KeepWidth = 1, KeepHeight = 2, KeepSize = 3 }

    [Flags]
    public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }
    public enum GrowDirection : long { Begin = 0, End = 1, Both = 2 }
    public enum TextDirection : long { Auto = 0, Ltr = 1, Rtl = 2, Inherited = 3 }

    public const long NotificationResized = 40;
    public const long NotificationThemeChanged = 45;

    public delegate void GuiInputEventHandler(InputEvent @event);

    public event Action? Resized;
    public event GuiInputEventHandler? GuiInput;
    public event Action? MouseEntered;
    public event Action? MouseExited;
    public event Action? FocusEntered;
    public event Action? FocusExited;
    public event Action? SizeFlagsChanged;
    public event Action? MinimumSizeChanged;
    public event Action? ThemeChanged;

    public new class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName Resized = "Resized";
        public static readonly StringName GuiInput = "GuiInput";
        public static readonly StringName MouseEntered = "MouseEntered";
        public static readonly StringName MouseExited = "MouseExited";
        public static readonly StringName FocusEntered = "FocusEntered";
        public static readonly StringName FocusExited = "FocusExited";
        public static readonly StringName SizeFlagsChanged = "SizeFlagsChanged";
        public static readonly StringName MinimumSizeChanged = "MinimumSizeChanged";
        public static readonly StringName ThemeChanged = "ThemeChanged";
    }

    public new class MethodName : CanvasItem.MethodName
    {
        public static readonly StringName GrabFocus = "GrabFocus";
        public static readonly StringName ReleaseFocus = "ReleaseFocus";
        public static readonly StringName ResetSize = "ResetSize";
        public static readonly StringName UpdateMinimumSize = "UpdateMinimumSize";
        public static readonly StringName SetAnchorsPreset = "SetAnchorsPreset";
        public static readonly StringName SetAnchorsAndOffsetsPreset = "SetAnchorsAndOffsetsPreset";
        public static readonly StringName SetOffsetsPreset = "SetOffsetsPreset";
        public static readonly StringName AcceptEvent = "AcceptEvent";
    }

    // Sides in Godot's order: left, top, right, bottom.
    const int L = 0, T = 1, R = 2, B = 3;
    readonly float[] _anchor = new float[4];
    readonly float[] _offset = new float[4];
    Vector2 _posCache, _sizeCache;
    Vector2 _customMinimumSize;
    Vector2 _lastMinimumSize;
    bool _minimumSizePending;
    Vector2 _minimumSizeCache;
    bool _minimumSizeValid;
    int _minimumSizeGeneration;
    SizeFlags _hFlags = SizeFlags.Fill, _vFlags = SizeFlags.Fill;
    float _stretchRatio = 1;
    Theme? _theme;
    StringName _themeTypeVariation = new();
    Viewport? _followedViewport;
    Vector2 _scale = Vector2.One;

    public Control()
    {
        // Engine-side reactions to visibility: hidden controls drop the focus, shown ones refresh
        // their minimum size and rect, and the parent container re-sorts (hidden children take no space).
        VisibilityChanged += OnVisibilityChangedInternal;
    }

    // ---------------------------------------------------------------- rect

    public Vector2 Position
    {
        get => _posCache;
        set => SetPosition(value);
    }

    public Vector2 Size
    {
        get => _sizeCache;
        set => SetSize(value);
    }

    public Vector2 GlobalPosition
    {
        get => GlobalXform().Origin;
        set => SetGlobalPosition(value);
    }

    public Vector2 CustomMinimumSize
    {
        get => _customMinimumSize;
        set
        {
            if (_customMinimumSize == value) return;
            _customMinimumSize = value;
            UpdateMinimumSize();
        }
    }

    public float AnchorLeft { get => _anchor[L]; set => SetAnchorSide(L, value, false, true); }
    public float AnchorTop { get => _anchor[T]; set => SetAnchorSide(T, value, false, true); }
    public float AnchorRight { get => _anchor[R]; set => SetAnchorSide(R, value, false, true); }
    public float AnchorBottom { get => _anchor[B]; set => SetAnchorSide(B, value, false, true); }

    public float OffsetLeft { get => _offset[L]; set => SetOffsetSide(L, value); }
    public float OffsetTop { get => _offset[T]; set => SetOffsetSide(T, value); }
    public float OffsetRight { get => _offset[R]; set => SetOffsetSide(R, value); }
    public float OffsetBottom { get => _offset[B]; set => SetOffsetSide(B, value); }

    /// <summary>
    /// Both grow directions are only stored in this stub, unlike Godot, which recomputes the rect
    /// as soon as either one is set. Here a new direction takes effect only at the next
    /// SizeChanged, for example after an offset, anchor or size change.
    /// </summary>
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;

    public float Rotation { get; set; }
    public float RotationDegrees { get => Mathf.RadToDeg(Rotation); set => Rotation = Mathf.DegToRad(value); }
    public Vector2 Scale { get => _scale; set => _scale = value; }
    public Vector2 PivotOffset { get; set; }
    public bool ClipContents { get; set; }

    public SizeFlags SizeFlagsHorizontal
    {
        get => _hFlags;
        set { if (_hFlags == value) return; _hFlags = value; OnSizeFlagsChanged(); }
    }

    public SizeFlags SizeFlagsVertical
    {
        get => _vFlags;
        set { if (_vFlags == value) return; _vFlags = value; OnSizeFlagsChanged(); }
    }

    public float SizeFlagsStretchRatio
    {
        get => _stretchRatio;
        set { if (_stretchRatio == value) return; _stretchRatio = value; OnSizeFlagsChanged(); }
    }

    // ---------------------------------------------------------------- input, focus, tooltip state

    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public CursorShape MouseDefaultCursorShape { get; set; }
    public FocusModeEnum FocusMode { get; set; }
    public string TooltipText { get; set; } = "";

    // ---------------------------------------------------------------- virtuals

    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
    public virtual Variant _GetDragData(Vector2 atPosition) => default;
    public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;
    public virtual void _DropData(Vector2 atPosition, Variant data) { }
    public virtual GodotObject _MakeCustomTooltip(string forText) => null!;
    public virtual void _GuiInput(InputEvent @event) { }

    /// <summary>The class's own minimum size (Godot's C++ get_minimum_size). Plain controls ask the
    /// script's _GetMinimumSize; engine controls compute theirs and, as in Godot, ignore it.</summary>
    private protected virtual Vector2 BuiltinMinimumSize() => _GetMinimumSize();

    /// <summary>Engine-side handling of a GUI event, after the GuiInput signal and _GuiInput.</summary>
    private protected virtual void GuiInputNative(InputEvent @event) { }

    /// <summary>Called by Viewport.PushInput for the focused control: the GuiInput signal first, then
    /// the script's _GuiInput, then the control's own handling, stopping once the event is handled.</summary>
    internal void GuiInputEvent(InputEvent e)
    {
        EmitSignal(nameof(GuiInput), e);
        if (!IsInsideTree() || GetViewport().IsInputHandled()) return;
        _GuiInput(e);
        if (!IsInsideTree() || GetViewport().IsInputHandled()) return;
        GuiInputNative(e);
    }

    public void AcceptEvent()
    {
        if (IsInsideTree()) GetViewport()?.SetInputAsHandled();
    }

    // ---------------------------------------------------------------- minimum size

    public Vector2 GetMinimumSize() => BuiltinMinimumSize();

    /// <summary>The larger of CustomMinimumSize and the control's own minimum size. The own size is
    /// cached as in Godot; UpdateMinimumSize and any theme, override or stylebox change drop it.</summary>
    public Vector2 GetCombinedMinimumSize()
    {
        if (!_minimumSizeValid || _minimumSizeGeneration != UiCache.Generation)
        {
            _minimumSizeCache = BuiltinMinimumSize();
            _minimumSizeValid = true;
            _minimumSizeGeneration = UiCache.Generation;
        }
        var own = _minimumSizeCache;
        return new Vector2(Math.Max(own.X, _customMinimumSize.X), Math.Max(own.Y, _customMinimumSize.Y));
    }

    /// <summary>Drops the cached minimum size here and in every parent control (their minimum sizes
    /// may depend on this one).</summary>
    void InvalidateMinimumSize()
    {
        for (Control? c = this; c != null; c = c.TopLevel ? null : c.GetParentOrNull<Control>())
            c._minimumSizeValid = false;
    }

    /// <summary>As in Godot: the check runs from the message queue; when the combined minimum size
    /// really changed the rect is refreshed, MinimumSizeChanged fires and a parent container re-sorts.</summary>
    public void UpdateMinimumSize()
    {
        InvalidateMinimumSize();
        if (!IsInsideTree() || _minimumSizePending) return;
        _minimumSizePending = true;
        MessageQueue.Push(UpdateMinimumSizeNow);
    }

    void UpdateMinimumSizeNow()
    {
        _minimumSizePending = false;
        if (Freed || !IsInsideTree()) return;
        var min = GetCombinedMinimumSize();
        if (min == _lastMinimumSize) return;
        _lastMinimumSize = min;
        SizeChanged();
        EmitSignal(nameof(MinimumSizeChanged));
        if (GetParentOrNull<Node>() is Container c && !TopLevel) c.ChildMinimumSizeChanged();
        else if (GetParentOrNull<Node>() is IWrapControls w) w.ChildControlsChanged();
    }

    // ---------------------------------------------------------------- anchors and offsets

    public Control? GetParentControl() => TopLevel ? null : GetParentOrNull<Control>();

    /// <summary>The rect anchors refer to: the parent control's size, a zero rect under another
    /// canvas item, otherwise the viewport's visible rect. Outside the tree it is empty.</summary>
    Rect2 GetParentAnchorableRect()
    {
        if (!IsInsideTree()) return new Rect2();
        var parent = GetParentOrNull<Node>();
        if (!TopLevel && parent is Control pc) return new Rect2(Vector2.Zero, pc._sizeCache);
        if (!TopLevel && parent is CanvasItem) return new Rect2();
        return GetViewport()?.GetVisibleRect() ?? new Rect2();
    }

    void SetAnchorSide(int side, float anchor, bool keepOffset, bool pushOpposite)
    {
        var parent = GetParentAnchorableRect();
        float range = side is L or R ? parent.Size.X : parent.Size.Y;
        int opp = (side + 2) % 4;
        float previousPos = _offset[side] + _anchor[side] * range;
        float previousOppositePos = _offset[opp] + _anchor[opp] * range;
        _anchor[side] = anchor;
        if ((side is L or T && _anchor[side] > _anchor[opp]) || (side is R or B && _anchor[side] < _anchor[opp]))
        {
            if (pushOpposite) _anchor[opp] = _anchor[side];
            else _anchor[side] = _anchor[opp];
        }
        if (!keepOffset)
        {
            _offset[side] = previousPos - _anchor[side] * range;
            if (pushOpposite) _offset[opp] = previousOppositePos - _anchor[opp] * range;
        }
        if (IsInsideTree()) SizeChanged();
        QueueRedraw();
    }

    void SetOffsetSide(int side, float value)
    {
        if (_offset[side] == value) return;
        _offset[side] = value;
        SizeChanged();
    }

    void ComputeOffsets(Rect2 rect)
    {
        var parent = GetParentAnchorableRect().Size;
        _offset[L] = rect.Position.X - _anchor[L] * parent.X;
        _offset[T] = rect.Position.Y - _anchor[T] * parent.Y;
        _offset[R] = rect.Position.X + rect.Size.X - _anchor[R] * parent.X;
        _offset[B] = rect.Position.Y + rect.Size.Y - _anchor[B] * parent.Y;
    }

    void ComputeAnchors(Rect2 rect)
    {
        var parent = GetParentAnchorableRect().Size;
        if (parent.X != 0)
        {
            _anchor[L] = (rect.Position.X - _offset[L]) / parent.X;
            _anchor[R] = (rect.Position.X + rect.Size.X - _offset[R]) / parent.X;
        }
        if (parent.Y != 0)
        {
            _anchor[T] = (rect.Position.Y - _offset[T]) / parent.Y;
            _anchor[B] = (rect.Position.Y + rect.Size.Y - _offset[B]) / parent.Y;
        }
    }

    public void SetPosition(Vector2 position, bool keepOffsets = false)
    {
        var r = new Rect2(position, _sizeCache);
        if (keepOffsets) ComputeAnchors(r); else ComputeOffsets(r);
        SizeChanged();
    }

    public void SetSize(Vector2 size, bool keepOffsets = false)
    {
        var min = GetCombinedMinimumSize();
        size = new Vector2(Math.Max(size.X, min.X), Math.Max(size.Y, min.Y));
        var r = new Rect2(_posCache, size);
        if (keepOffsets) ComputeAnchors(r); else ComputeOffsets(r);
        SizeChanged();
    }

    public void SetGlobalPosition(Vector2 position, bool keepOffsets = false)
    {
        var local = position;
        if (GetParentControl() is { } p)
        {
            var (o, s) = p.GlobalXform();
            local = new Vector2(s.X != 0 ? (position.X - o.X) / s.X : 0, s.Y != 0 ? (position.Y - o.Y) / s.Y : 0);
        }
        SetPosition(local, keepOffsets);
    }

    /// <summary>Sets position and size in the parent's space, with the anchors reset to the top-left
    /// (what containers do to their children).</summary>
    internal void SetRect(Rect2 rect)
    {
        for (int i = 0; i < 4; i++) _anchor[i] = 0;
        ComputeOffsets(rect);
        if (IsInsideTree()) SizeChanged();
    }

    public void ResetSize() => SetSize(Vector2.Zero);

    /// <summary>Godot's _size_changed: the rect from anchors and offsets against the parent rect,
    /// grown to the minimum size in the grow direction. A new size emits Resized and reaches the
    /// children's anchors.</summary>
    internal void SizeChanged()
    {
        var parent = GetParentAnchorableRect();
        float l = _offset[L] + _anchor[L] * parent.Size.X;
        float t = _offset[T] + _anchor[T] * parent.Size.Y;
        float r = _offset[R] + _anchor[R] * parent.Size.X;
        float b = _offset[B] + _anchor[B] * parent.Size.Y;
        var pos = new Vector2(l, t);
        var size = new Vector2(r - l, b - t);
        var min = GetCombinedMinimumSize();
        if (min.X > size.X)
        {
            if (GrowHorizontal == GrowDirection.Begin) pos.X += size.X - min.X;
            else if (GrowHorizontal == GrowDirection.Both) pos.X += 0.5f * (size.X - min.X);
            size.X = min.X;
        }
        if (min.Y > size.Y)
        {
            if (GrowVertical == GrowDirection.Begin) pos.Y += size.Y - min.Y;
            else if (GrowVertical == GrowDirection.Both) pos.Y += 0.5f * (size.Y - min.Y);
            size.Y = min.Y;
        }
        bool posChanged = !pos.IsEqualApprox(_posCache);
        bool sizeChanged = !size.IsEqualApprox(_sizeCache);
        if (posChanged) _posCache = pos;
        if (sizeChanged) _sizeCache = size;
        if (!IsInsideTree() || !(posChanged || sizeChanged)) return;
        // As in Godot: item_rect_changed first (the children's anchors follow it), then RESIZED.
        EmitSignal(nameof(ItemRectChanged));
        if (!sizeChanged) return;
        QueueRedraw();
        foreach (var c in ChildList.ToArray())
            if (c is Control cc && !cc.TopLevel && cc.IsInsideTree()) cc.SizeChanged();
        OnResizedInternal();
        _Notification((int)NotificationResized);
        EmitSignal(nameof(Resized));
    }

    /// <summary>Engine-side reaction to a new size (containers re-sort, wrapping text re-measures).</summary>
    private protected virtual void OnResizedInternal() { }

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        var (al, at, ar, ab) = PresetAnchors(preset);
        SetAnchorSide(L, al, keepOffsets, true);
        SetAnchorSide(T, at, keepOffsets, true);
        SetAnchorSide(R, ar, keepOffsets, true);
        SetAnchorSide(B, ab, keepOffsets, true);
    }

    static (float, float, float, float) PresetAnchors(LayoutPreset p)
    {
        float left = p switch
        {
            LayoutPreset.CenterTop or LayoutPreset.CenterBottom or LayoutPreset.Center or LayoutPreset.VcenterWide => 0.5f,
            LayoutPreset.TopRight or LayoutPreset.BottomRight or LayoutPreset.CenterRight or LayoutPreset.RightWide => 1f,
            _ => 0f,
        };
        float top = p switch
        {
            LayoutPreset.CenterLeft or LayoutPreset.CenterRight or LayoutPreset.Center or LayoutPreset.HcenterWide => 0.5f,
            LayoutPreset.BottomLeft or LayoutPreset.BottomRight or LayoutPreset.CenterBottom or LayoutPreset.BottomWide => 1f,
            _ => 0f,
        };
        float right = p switch
        {
            LayoutPreset.TopLeft or LayoutPreset.BottomLeft or LayoutPreset.CenterLeft or LayoutPreset.LeftWide => 0f,
            LayoutPreset.CenterTop or LayoutPreset.CenterBottom or LayoutPreset.Center or LayoutPreset.VcenterWide => 0.5f,
            _ => 1f,
        };
        float bottom = p switch
        {
            LayoutPreset.TopLeft or LayoutPreset.TopRight or LayoutPreset.CenterTop or LayoutPreset.TopWide => 0f,
            LayoutPreset.CenterLeft or LayoutPreset.CenterRight or LayoutPreset.Center or LayoutPreset.HcenterWide => 0.5f,
            _ => 1f,
        };
        return (left, top, right, bottom);
    }

    public void SetOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        var min = GetMinimumSize();
        var size = _sizeCache;
        if (resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepHeight) size.X = min.X;
        if (resizeMode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepWidth) size.Y = min.Y;
        var pr = GetParentAnchorableRect();
        var (al, at, ar, ab) = PresetAnchors(preset);
        // Each side sits where the preset puts it (begin, centre or end of the parent), expressed
        // relative to the current anchor of that side.
        _offset[L] = al switch
        {
            0f => pr.Size.X * (0f - _anchor[L]) + margin + pr.Position.X,
            0.5f => pr.Size.X * (0.5f - _anchor[L]) - size.X / 2 + pr.Position.X,
            _ => pr.Size.X * (1f - _anchor[L]) - size.X - margin + pr.Position.X,
        };
        _offset[T] = at switch
        {
            0f => pr.Size.Y * (0f - _anchor[T]) + margin + pr.Position.Y,
            0.5f => pr.Size.Y * (0.5f - _anchor[T]) - size.Y / 2 + pr.Position.Y,
            _ => pr.Size.Y * (1f - _anchor[T]) - size.Y - margin + pr.Position.Y,
        };
        _offset[R] = ar switch
        {
            0f => pr.Size.X * (0f - _anchor[R]) + size.X + margin + pr.Position.X,
            0.5f => pr.Size.X * (0.5f - _anchor[R]) + size.X / 2 + pr.Position.X,
            _ => pr.Size.X * (1f - _anchor[R]) - margin + pr.Position.X,
        };
        _offset[B] = ab switch
        {
            0f => pr.Size.Y * (0f - _anchor[B]) + size.Y + margin + pr.Position.Y,
            0.5f => pr.Size.Y * (0.5f - _anchor[B]) + size.Y / 2 + pr.Position.Y,
            _ => pr.Size.Y * (1f - _anchor[B]) - margin + pr.Position.Y,
        };
        SizeChanged();
    }

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        SetAnchorsPreset(preset);
        SetOffsetsPreset(preset, resizeMode, margin);
    }

    // ---------------------------------------------------------------- global rect

    /// <summary>Origin and scale in the canvas: each control's position, pivot and scale composed
    /// up through the parent controls (rotation is left out). Under a CanvasLayer or Window the
    /// chain starts at 0,0.</summary>
    (Vector2 Origin, Vector2 Scale) GlobalXform()
    {
        var origin = _posCache + PivotOffset - _scale * PivotOffset;
        if (GetParentControl() is { } p)
        {
            var (po, ps) = p.GlobalXform();
            return (po + ps * origin, ps * _scale);
        }
        return (origin, _scale);
    }

    public Rect2 GetGlobalRect()
    {
        var (o, s) = GlobalXform();
        return new Rect2(o, s * _sizeCache);
    }

    /// <summary>
    /// This returns the canvas origin from GlobalXform alone. Godot's get_screen_position also adds
    /// the canvas transform and, for a window that is not embedded, the window's position on the
    /// screen. The two agree only for a window at the screen origin with no canvas offset.
    /// </summary>
    public Vector2 GetScreenPosition() => GlobalXform().Origin;

    // ---------------------------------------------------------------- focus

    public void GrabFocus()
    {
        if (!IsInsideTree())
        {
            GD.PushError("grab_focus: the control is not inside the tree.");
            return;
        }
        if (FocusMode == FocusModeEnum.None)
        {
            GD.PushWarning("This control can't grab focus. Use set_focus_mode() to allow a control to get focus.");
            return;
        }
        GetViewport()?.SetFocus(this);
    }

    public void ReleaseFocus()
    {
        if (HasFocus()) GetViewport().SetFocus(null);
    }

    public bool HasFocus() => IsInsideTree() && GetViewport()?.GuiGetFocusOwner() == this;

    // ---------------------------------------------------------------- tooltip, drag, mouse

    public void SetDragPreview(Control control) { }

    // ---------------------------------------------------------------- tree hooks

    private protected override void OnEnterTree()
    {
        base.OnEnterTree();
        var parent = GetParentOrNull<Node>();
        if (TopLevel || parent is not CanvasItem)
        {
            _followedViewport = GetViewport();
            if (_followedViewport != null) _followedViewport.SizeChanged += OnViewportSizeChanged;
        }
        InvalidateMinimumSize();
        _Notification((int)NotificationThemeChanged);
        SizeChanged();
        _lastMinimumSize = GetCombinedMinimumSize();
    }

    private protected override void OnExitTree()
    {
        base.OnExitTree();
        if (_followedViewport != null)
        {
            _followedViewport.SizeChanged -= OnViewportSizeChanged;
            _followedViewport = null;
        }
        // As Godot's _gui_remove_control: the viewport forgets the focus without a signal.
        var vp = GetViewport();
        if (vp != null && vp.FocusOwner == this) vp.FocusOwner = null;
        _minimumSizePending = false;
    }

    void OnViewportSizeChanged()
    {
        if (IsInsideTree()) SizeChanged();
    }

    void OnVisibilityChangedInternal()
    {
        if (!IsInsideTree()) return;
        if (!IsVisibleInTree())
        {
            var vp = GetViewport();
            if (vp?.FocusOwner is { } f && (f == this || IsAncestorOf(f))) vp.SetFocus(null);
        }
        else
        {
            _lastMinimumSize = GetCombinedMinimumSize();
            SizeChanged();
        }
        if (GetParentOrNull<Node>() is Container c && !TopLevel) c.ChildLayoutChanged();
    }

    void OnSizeFlagsChanged()
    {
        EmitSignal(nameof(SizeFlagsChanged));
        if (GetParentOrNull<Node>() is Container c && !TopLevel) c.ChildLayoutChanged();
    }

    // ---------------------------------------------------------------- theme

    public Theme? Theme
    {
        get => _theme;
        set
        {
            if (_theme == value) return;
            _theme = value;
            UiCache.Bump();
            PropagateThemeChanged();
        }
    }

    public StringName ThemeTypeVariation
    {
        get => _themeTypeVariation;
        set
        {
            _themeTypeVariation = value ?? new StringName();
            UiCache.Bump();
            NotifyThemeChanged();
        }
    }

    readonly Dictionary<string, Color> _colorOverrides = new();
    readonly Dictionary<string, int> _constantOverrides = new();
    readonly Dictionary<string, Font> _fontOverrides = new();
    readonly Dictionary<string, int> _fontSizeOverrides = new();
    readonly Dictionary<string, StyleBox> _styleboxOverrides = new();
    readonly Dictionary<string, Texture2D> _iconOverrides = new();
    void OverrideChanged()
    {
        UiCache.Bump();
        NotifyThemeChanged();
    }

    public void AddThemeColorOverride(StringName name, Color color) { _colorOverrides[name] = color; OverrideChanged(); }
    public void AddThemeConstantOverride(StringName name, int constant) { _constantOverrides[name] = constant; OverrideChanged(); }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { _fontSizeOverrides[name] = fontSize; OverrideChanged(); }

    public void AddThemeFontOverride(StringName name, Font font)
    {
        if (font == null) _fontOverrides.Remove(name); else _fontOverrides[name] = font;
        OverrideChanged();
    }

    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox)
    {
        if (stylebox == null) _styleboxOverrides.Remove(name); else _styleboxOverrides[name] = stylebox;
        OverrideChanged();
    }

    public int GetThemeConstant(StringName name, StringName? themeType = null)
    {
        if (UsesOwnOverrides(themeType) && _constantOverrides.TryGetValue(name, out var v)) return v;
        return ThemeLookup.Find(this, themeType, (t, type) => t.HasConstant(name, type), (t, type) => t.GetConstant(name, type),
            () => 0);
    }

    public Font GetThemeFont(StringName name, StringName? themeType = null)
    {
        if (UsesOwnOverrides(themeType) && _fontOverrides.TryGetValue(name, out var v)) return v;
        return ThemeLookup.Find(this, themeType, (t, type) => t.HasFont(name, type), (t, type) => t.GetFont(name, type),
            () => ThemeDB.FallbackFont);
    }

    public int GetThemeFontSize(StringName name, StringName? themeType = null)
    {
        if (UsesOwnOverrides(themeType) && _fontSizeOverrides.TryGetValue(name, out var v)) return v;
        return ThemeLookup.Find(this, themeType, (t, type) => t.HasFontSize(name, type), (t, type) => t.GetFontSize(name, type),
            () => ThemeDB.FallbackFontSize);
    }

    public StyleBox GetThemeStylebox(StringName name, StringName? themeType = null)
    {
        if (UsesOwnOverrides(themeType) && _styleboxOverrides.TryGetValue(name, out var v)) return v;
        return ThemeLookup.Find(this, themeType, (t, type) => t.HasStylebox(name, type), (t, type) => t.GetStylebox(name, type),
            () => ThemeDB.FallbackStylebox);
    }

    public Texture2D GetThemeIcon(StringName name, StringName? themeType = null)
    {
        if (UsesOwnOverrides(themeType) && _iconOverrides.TryGetValue(name, out var v)) return v;
        return ThemeLookup.Find<Texture2D>(this, themeType, (t, type) => t.HasIcon(name, type), (t, type) => t.GetIcon(name, type),
            () => ThemeDB.FallbackIcon!);
    }

    /// <summary>The default font of the nearest theme that has one, else the fallback font.</summary>
    public Font GetThemeDefaultFont() =>
        ThemeLookup.Owners(this).FirstOrDefault(t => t.HasDefaultFont())?.DefaultFont ?? ThemeDB.FallbackFont;

    bool UsesOwnOverrides(StringName? themeType)
    {
        if (themeType == null || themeType.IsEmpty) return true;
        string tt = themeType;
        return tt == GodotClassName(GetType()) || (!_themeTypeVariation.IsEmpty && tt == (string)_themeTypeVariation);
    }

    /// <summary>Godot class name used as the theme type (the nearest engine class).</summary>
    internal string ThemeClassName => GodotClassName(GetType());

    /// <summary>Theme types to search for an item, most specific first (Godot's theme type
    /// dependencies): the variation and its bases, then the class and its engine base classes.</summary>
    internal List<string> ThemeTypes(StringName? themeType)
    {
        var list = new List<string>();
        bool own = UsesOwnOverrides(themeType);
        string? start = own ? (_themeTypeVariation.IsEmpty ? null : (string)_themeTypeVariation) : (string)themeType!;
        if (start != null)
        {
            for (string? t = start; t != null && !list.Contains(t); t = ThemeLookup.VariationBase(this, t))
                list.Add(t);
        }
        if (own) ThemeLookup.AddClassChain(GetType(), list);
        else if (start != null && ThemeLookup.EngineType(start) is { } et) ThemeLookup.AddClassChain(et, list);
        return list;
    }

    /// <summary>NOTIFICATION_THEME_CHANGED for this control: the script hears it, the minimum size is
    /// re-checked and the item redrawn.</summary>
    internal void NotifyThemeChanged()
    {
        if (!IsInsideTree()) return;
        _Notification((int)NotificationThemeChanged);
        EmitSignal(nameof(ThemeChanged));
        OnThemeChangedInternal();
        UpdateMinimumSize();
        QueueRedraw();
    }

    private protected virtual void OnThemeChangedInternal() { }

    void PropagateThemeChanged()
    {
        foreach (var n in Subtree())
            if (n is Control c) c.NotifyThemeChanged();
    }
}

/// <summary>A window that sizes itself to the controls it holds (Godot's wrap_controls windows:
/// dialogs and popups).</summary>
internal interface IWrapControls
{
    void ChildControlsChanged();
}

/// <summary>Godot's theme owner walk: the control's own theme, then each parent Control or Window
/// with a theme (stopping at any other kind of node), then the default theme.</summary>
internal static class ThemeLookup
{
    internal static IEnumerable<Theme> Owners(Node from)
    {
        for (Node? n = from; n != null;)
        {
            Theme? th = n switch { Control c => c.Theme, Window w => w.Theme, _ => null };
            if (th != null) yield return th;
            var p = n.GetParentOrNull<Node>();
            n = p is Control or Window ? p : null;
        }
        // After the theme owners, this stub goes straight to the default theme. Godot first checks
        // the project theme set in the project settings, so an item that theme defines is not
        // found here.
        yield return ThemeDB.GetDefaultTheme();
    }

    internal static T Find<T>(Control c, StringName? themeType, Func<Theme, string, bool> has, Func<Theme, string, T> get, Func<T> fallback)
    {
        var types = c.ThemeTypes(themeType);
        foreach (var th in Owners(c))
            foreach (var type in types)
                if (has(th, type)) return get(th, type);
        return fallback();
    }

    internal static bool Has(Control c, StringName? themeType, Func<Theme, string, bool> has)
    {
        var types = c.ThemeTypes(themeType);
        foreach (var th in Owners(c))
            foreach (var type in types)
                if (has(th, type)) return true;
        return false;
    }

    internal static string? VariationBase(Control c, string type)
    {
        foreach (var th in Owners(c))
        {
            string b = th.GetTypeVariationBase(type);
            if (b.Length > 0) return b;
        }
        return null;
    }

    internal static Type? EngineType(string name)
    {
        var t = typeof(Control).Assembly.GetType("Godot." + name);
        return t != null && typeof(Control).IsAssignableFrom(t) ? t : null;
    }

    static readonly Dictionary<Type, string[]> ClassChains = new();

    /// <summary>Adds the engine class names from <paramref name="t"/> up to Control.</summary>
    internal static void AddClassChain(Type t, List<string> list)
    {
        string[]? chain;
        lock (ClassChains)
        {
            if (!ClassChains.TryGetValue(t, out chain))
            {
                var names = new List<string>();
                for (Type? x = t; x != null && typeof(Control).IsAssignableFrom(x); x = x.BaseType)
                    if (x.Assembly == typeof(Control).Assembly) names.Add(x.Name);
                ClassChains[t] = chain = names.ToArray();
            }
        }
        foreach (var n in chain)
            if (!list.Contains(n)) list.Add(n);
    }
}

/// <summary>A counter bumped by every change that can alter theme lookups or stylebox margins
/// (themes, overrides, styleboxes, fallback font); cached minimum sizes from an older count are
/// recomputed.</summary>
internal static class UiCache
{
    internal static int Generation;
    internal static void Bump() => Generation++;
}
