// Stand-in for the Godot engine API (Godot 4 C#): SubViewport (an offscreen viewport with its own
// size, camera and focus) and SubViewportContainer (shows one in the UI; with Stretch it sizes it).
namespace Godot;

public partial class SubViewport : Viewport
{
    public Vector2I Size { get; set; } = new(512, 512);

    internal override Vector2I ViewSize => Size;
}

public partial class SubViewportContainer : Container
{
    public bool Stretch { get; set; }
    public int StretchShrink { get; set; } = 1;

    private protected override void Resort()
    {
        if (!Stretch) return;
        var size = new Vector2I((int)(Size.X / Math.Max(1, StretchShrink)), (int)(Size.Y / Math.Max(1, StretchShrink)));
        foreach (var v in ChildList.OfType<SubViewport>()) v.Size = size;
    }
}
