using Godot;

namespace Evvelia.Client;

/// <summary>
/// Tıklanan pencereyi öne getirir ve pencere altında kalan HUD parçalarının
/// silikleşmesini her karede günceller.
/// </summary>
public partial class WindowInput : Node
{
    public override void _Input(InputEvent e)
    {
        // Only presses are passed, and the event is not consumed, so the click still reaches the
        // window under it.
        if (e is InputEventMouseButton b && b.Pressed)
            WindowManager.OnMousePress(b.Position);
    }

    public override void _Process(double delta)
    {
        // Runs every frame because fades advance by frame delta.
        WindowManager.UpdateTrackers(delta);
    }
}
