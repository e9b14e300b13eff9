// Stand-in for the Godot engine API (Godot 4 C#): the Input singleton (headless: no device, state only from ParseInputEvent).
namespace Godot;

/// <summary>Input state. Headless there is no keyboard or mouse, so nothing is pressed unless code
/// feeds events through <see cref="ParseInputEvent"/>, which (as in Godot) records the pressed
/// keys and buttons and then dispatches the event to the scene tree's root viewport.</summary>
public static partial class Input
{
    static readonly HashSet<Key> KeysDown = new();
    static readonly HashSet<Key> PhysicalKeysDown = new();
    static MouseButtonMask _mouseMask;

    public static bool IsKeyPressed(Key keycode) => KeysDown.Contains(keycode);
    public static bool IsPhysicalKeyPressed(Key keycode) => PhysicalKeysDown.Contains(keycode);
    public static bool IsMouseButtonPressed(MouseButton button) =>
        button is >= MouseButton.Left and <= MouseButton.Xbutton2 && (_mouseMask & (MouseButtonMask)(1L << ((int)button - 1))) != 0;

    /// <summary>Records key and button state, then hands the event to the root viewport.</summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventKey k when !k.Echo:
                Track(KeysDown, k.Keycode, k.Pressed);
                Track(PhysicalKeysDown, k.PhysicalKeycode, k.Pressed);
                break;
            case InputEventMouseButton mb when mb.ButtonIndex is >= MouseButton.Left and <= MouseButton.Xbutton2:
                var bit = (MouseButtonMask)(1L << ((int)mb.ButtonIndex - 1));
                _mouseMask = mb.Pressed ? _mouseMask | bit : _mouseMask & ~bit;
                break;
        }
        if (Engine.GetMainLoop() is SceneTree tree) tree.Root.PushInput(@event);
    }

    static void Track(HashSet<Key> set, Key key, bool pressed)
    {
        if (key == Key.None) return;
        if (pressed) set.Add(key); else set.Remove(key);
    }
}
