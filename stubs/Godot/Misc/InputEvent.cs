// Stand-in for the Godot engine API (Godot 4 C#): the InputEvent hierarchy (key, mouse button, mouse motion).
namespace Godot;

/// <summary>Base of all input events. Headless there is no device, so events only come from code
/// (tests, <see cref="Input.ParseInputEvent"/>, <see cref="Viewport.PushInput"/>).</summary>
public partial class InputEvent : Resource
{
    public InputEvent() { }

    private protected virtual bool PressedState => false;
    private protected virtual bool CanceledState => false;
    private protected virtual bool EchoState => false;
}

public partial class InputEventFromWindow : InputEvent
{
}

public partial class InputEventWithModifiers : InputEventFromWindow
{
    public bool ShiftPressed { get; set; }
    public bool CtrlPressed { get; set; }
}

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public Key KeyLabel { get; set; }
    public long Unicode { get; set; }
    public bool Echo { get; set; }

    private protected override bool PressedState => Pressed;
    private protected override bool EchoState => Echo;
}

public partial class InputEventMouse : InputEventWithModifiers
{
    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Canceled { get; set; }
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }

    private protected override bool PressedState => Pressed;
    private protected override bool CanceledState => Canceled;
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}
