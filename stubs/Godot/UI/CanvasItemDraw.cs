// Stand-in for the Godot engine API (Godot 4 C#): the CanvasItem draw methods (nothing is rendered,
// so they do nothing) and MoveToFront.
namespace Godot;

public partial class CanvasItem
{
    const TextServer.JustificationFlag DefaultJustification = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound;

    /// <summary>Moves the item to the end of its parent's children, so it is drawn on top.</summary>
    public void MoveToFront()
    {
        if (GetParentOrNull<Node>() is { } p) p.MoveChild(this, -1);
    }

    /// <summary>
    /// These draw methods have empty bodies, so nothing is recorded or drawn, unlike Godot, where
    /// each call adds a command to the item's canvas while it draws.
    /// </summary>
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(ReadOnlySpan<Vector2> points, Color color, float width, bool antialiased) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled, float width) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }

    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1,
        int fontSize = 16, Color? modulate = null, TextServer.JustificationFlag justificationFlags = DefaultJustification,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }

    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left,
        float width = -1, int fontSize = 16, int size = 1, Color? modulate = null, TextServer.JustificationFlag justificationFlags = DefaultJustification,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }

    public void DrawSetTransform(Vector2 position, float rotation = 0, Vector2? scale = null) { }
}
