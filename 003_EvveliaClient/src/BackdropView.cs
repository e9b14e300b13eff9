using Godot;

namespace Evvelia.Client;

/// <summary>
/// Menü ekranlarının arkası: ana menüden yakalanan kare (<see cref="Ui.Backdrop"/>) ekranı
/// kaplayacak biçimde ortalanıp kırpılır; kare yoksa düz <see cref="Ui.Bg"/> rengi.
/// </summary>
public partial class BackdropView : Control
{
    public BackdropView()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized) QueueRedraw();
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        var tex = Ui.Backdrop;
        if (tex == null || tex.GetWidth() == 0 || tex.GetHeight() == 0 || Size.X <= 0f || Size.Y <= 0f)
        {
            DrawRect(r, Ui.Bg);
            return;
        }
        // Cover: the image is scaled until it fills both sides, and the overflow is cut evenly.
        var ts = tex.GetSize();
        var scale = Mathf.Max(Size.X / ts.X, Size.Y / ts.Y);
        var src = Size / scale;
        DrawTextureRectRegion(tex, r, new Rect2((ts - src) * 0.5f, src));
    }
}
