// Stand-in for the Godot engine API (Godot 4 C#): Viewport, Window, CanvasLayer and the core of
// CanvasItem (visibility, modulation, redraw through _Draw).
namespace Godot;

public partial class Viewport : Node
{
    public enum Msaa : long { Disabled = 0, Msaa2X = 1, Msaa4X = 2, Msaa8X = 3, Max = 4 }
    public enum ScreenSpaceAAEnum : long { Disabled = 0, Fxaa = 1, Smaa = 2, Max = 3 }

    public event Action? SizeChanged;
    public event Action<Control>? GuiFocusChanged;

    internal Camera3D? CurrentCamera;
    internal Control? FocusOwner;
    bool _handled;
    ViewportTexture? _texture;

    public float Scaling3DScale { get; set; } = 1;
    public Msaa Msaa3D { get; set; }
    public ScreenSpaceAAEnum ScreenSpaceAA { get; set; }
    public int PositionalShadowAtlasSize { get; set; } = 2048;
    public bool TransparentBg { get; set; }
    public bool GuiDisableInput { get; set; }

    /// <summary>
    /// Base viewports report a fixed 1280×720 here, unlike Godot, where the size belongs to the
    /// viewport.
    /// </summary>
    internal virtual Vector2I ViewSize => new(1280, 720);

    public Rect2 GetVisibleRect() => new(Vector2.Zero, new Vector2(ViewSize.X, ViewSize.Y));
    public Camera3D? GetCamera3D() => CurrentCamera;
    public Control? GuiGetFocusOwner() => FocusOwner != null && FocusOwner.IsInsideTree() ? FocusOwner : null;
    /// <summary>
    /// Hover, drag result and mouse position are fixed (null, false, zero) here; Godot reports live
    /// pointer state.
    /// </summary>
    public Control? GuiGetHoveredControl() => null;
    public bool GuiIsDragSuccessful() => false;
    public Vector2 GetMousePosition() => Vector2.Zero;
    public Rid GetViewportRid() => new(this);
    public ViewportTexture GetTexture() => _texture ??= new ViewportTexture(this);
    public void SetInputAsHandled() => _handled = true;
    public bool IsInputHandled() => _handled;

    internal void SetFocus(Control? c)
    {
        if (FocusOwner == c) return;
        var old = FocusOwner;
        FocusOwner = c;
        old?.EmitSignal(nameof(Control.FocusExited));
        c?.EmitSignal(nameof(Control.FocusEntered));
        if (c != null) EmitSignal(nameof(GuiFocusChanged), c);
    }

    /// <summary>Dispatches an input event as Godot does: _Input from the last node to the first,
    /// then the focused control's _GuiInput for keys, then _UnhandledInput, until handled.</summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        _handled = false;
        var nodes = Subtree().ToList();
        nodes.Reverse();
        foreach (var n in nodes)
        {
            if (_handled) return;
            if (n.IsInsideTree() && n.CanProcess()) n._Input(@event);
        }
        if (_handled) return;
        // Only key events reach a control's _GuiInput here, and only the focused one's; Godot also
        // sends mouse events to the control under the pointer. inLocalCoords is ignored.
        if (@event is InputEventKey && GuiGetFocusOwner() is { } focus && focus.IsVisibleInTree())
        {
            focus.GuiInputEvent(@event);
            if (_handled) return;
        }
        foreach (var n in nodes)
        {
            if (_handled) return;
            if (n.IsInsideTree() && n.CanProcess()) n._ShortcutInput(@event);
        }
        foreach (var n in nodes)
        {
            if (_handled) return;
            if (n.IsInsideTree() && n.CanProcess()) n._UnhandledInput(@event);
        }
    }

    internal void RaiseSizeChanged() => EmitSignal(nameof(SizeChanged));
}

/// <summary>The viewport's rendered image. Headless (as in Godot) it has no image; in the
/// host's display mode it is a blank image of the window's size.</summary>
public partial class ViewportTexture : Texture2D
{
    readonly Viewport _vp;
    internal ViewportTexture(Viewport vp) => _vp = vp;
    public override int GetWidth() => _vp.ViewSize.X;
    public override int GetHeight() => _vp.ViewSize.Y;
    /// <summary>
    /// In display mode the image is blank, not the rendered frame.
    /// </summary>
    public override Image? GetImage() =>
        DisplayServer.Drawing ? Image.CreateEmpty(_vp.ViewSize.X, _vp.ViewSize.Y, false, Image.Format.Rgba8) : null;
}

public partial class Window : Viewport
{
    public enum ModeEnum : long { Windowed = 0, Minimized = 1, Maximized = 2, Fullscreen = 3, ExclusiveFullscreen = 4 }

    public event Action? VisibilityChanged;
    public event Action? CloseRequested;
    public event Action? AboutToPopup;
    public event Action? FocusEntered;
    public event Action? FocusExited;

    public new class SignalName : Viewport.SignalName
    {
        public static readonly StringName VisibilityChanged = "VisibilityChanged";
        public static readonly StringName CloseRequested = "CloseRequested";
    }

    bool _visible = true;
    Vector2I _size = new(1280, 720);

    public Window() { }

    public string Title { get; set; } = "";
    public Vector2I Size
    {
        get => _size;
        set { if (_size == value) return; _size = value; RaiseSizeChanged(); }
    }
    public Vector2I Position { get; set; }
    public Vector2I MinSize { get; set; }
    public ModeEnum Mode { get; set; }
    public bool Exclusive { get; set; }
    public bool Transient { get; set; }
    public bool Unresizable { get; set; }
    public bool Borderless { get; set; }
    public bool WrapControls { get; set; }
    public bool PopupWindow { get; set; }
    public float ContentScaleFactor { get; set; } = 1;
    public Theme? Theme { get; set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            EmitSignal(nameof(VisibilityChanged));
        }
    }

    internal override Vector2I ViewSize => _size;

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    public void Popup(Rect2I? rect = null)
    {
        if (rect is { } r) { Position = r.Position; if (r.Size != Vector2I.Zero) Size = r.Size; }
        EmitSignal(nameof(AboutToPopup));
        Visible = true;
    }

    public void PopupCentered(Vector2I? minsize = null)
    {
        if (minsize is { } m && m != Vector2I.Zero) Size = new Vector2I(Math.Max(Size.X, m.X), Math.Max(Size.Y, m.Y));
        Popup();
    }

    /// <summary>
    /// These do nothing, and HasFocus is always false, unlike Godot.
    /// </summary>
    public void ResetSize() { }
    public void GrabFocus() { }
    public bool HasFocus() => false;

    readonly Dictionary<string, int> _fontSizes = new();
    /// <summary>
    /// Font sizes are only recorded and other overrides are dropped; none affect anything here,
    /// whereas Godot applies them.
    /// </summary>
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _fontSizes[name] = fontSize;
    public void AddThemeConstantOverride(StringName name, int constant) { }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { }
    public void AddThemeColorOverride(StringName name, Color color) { }
    public void AddThemeFontOverride(StringName name, Font font) { }
}

public partial class CanvasLayer : Node
{
    bool _visible = true;
    public event Action? VisibilityChanged;
    public int Layer { get; set; } = 1;
    public Vector2 Offset { get; set; }
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    /// <summary>
    /// These are independent here; in Godot, setting one updates Transform and the others.
    /// </summary>
    public Transform2D Transform { get; set; } = Transform2D.Identity;
    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            EmitSignal(nameof(VisibilityChanged));
            foreach (var c in ChildList.OfType<CanvasItem>()) c.VisibilityPropagated();
        }
    }
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
}

public partial class CanvasItem : Node
{
    public enum TextureFilterEnum : long { ParentNode = 0, Nearest = 1, Linear = 2, NearestWithMipmaps = 3, LinearWithMipmaps = 4, NearestWithMipmapsAnisotropic = 5, LinearWithMipmapsAnisotropic = 6 }

    public const long NotificationDraw = 30;
    public const long NotificationVisibilityChanged = 31;
    public const long NotificationEnterCanvas = 32;

    public event Action? Draw;
    public event Action? VisibilityChanged;
    public event Action? Hidden;
    public event Action? ItemRectChanged;

    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Draw = "Draw";
        public static readonly StringName VisibilityChanged = "VisibilityChanged";
        public static readonly StringName Hidden = "Hidden";
    }

    public new class MethodName : Node.MethodName
    {
        public static readonly StringName QueueRedraw = "QueueRedraw";
        public static readonly StringName Show = "Show";
        public static readonly StringName Hide = "Hide";
    }

    bool _visible = true;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            VisibilityPropagated();
            if (!value) EmitSignal(nameof(Hidden));
        }
    }

    public Color Modulate { get; set; } = Colors.White;
    public Color SelfModulate { get; set; } = Colors.White;
    public bool TopLevel { get; set; }
    public Material? Material { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    /// <summary>Visible and every CanvasItem (and CanvasLayer) above it is visible too.</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node? n = this; n != null; n = n.GetParentOrNull<Node>())
        {
            if (n is CanvasItem ci && !ci._visible) return false;
            if (n is CanvasLayer cl) return cl.Visible;
            if (n is Window w && n != this) return w.Visible;
        }
        return true;
    }

    internal void VisibilityPropagated()
    {
        _Notification((int)NotificationVisibilityChanged);
        EmitSignal(nameof(VisibilityChanged));
        if (IsVisibleInTree()) QueueRedraw();
        foreach (var c in ChildList.OfType<CanvasItem>())
            if (c._visible) c.VisibilityPropagated();
    }

    public void QueueRedraw()
    {
        if (IsInsideTree()) TreeRef!.QueueRedraw(this);
    }

    private protected override void OnEnterTree()
    {
        _Notification((int)NotificationEnterCanvas);
        QueueRedraw();
    }

    /// <summary>Godot runs _draw from the message queue, also headless, for visible items.</summary>
    internal void RunDraw()
    {
        if (!IsVisibleInTree()) return;
        _Notification((int)NotificationDraw);
        EmitSignal(nameof(Draw));
        _Draw();
    }

    public virtual void _Draw() { }

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2();
    public Vector2 GetGlobalMousePosition() => GetViewport()?.GetMousePosition() ?? Vector2.Zero;
    /// <summary>
    /// Ignored here; Godot hands the value to the item's shader.
    /// </summary>
    public void SetInstanceShaderParameter(StringName name, Variant value) { }
}
