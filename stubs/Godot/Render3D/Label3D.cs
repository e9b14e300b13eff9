// Stand-in for the Godot engine API (Godot 4 C#): Label3D, SpriteBase3D and Sprite3D. They store
// their settings; the bounding box follows the text or texture size, nothing is drawn.
namespace Godot;

public partial class Label3D : GeometryInstance3D
{
    public enum AlphaCutMode : long { Disabled = 0, Discard = 1, OpaquePrepass = 2, Hash = 3 }

    public Label3D() { }

    public float PixelSize { get; set; } = 0.005f;
    public Vector2 Offset { get; set; }
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool Shaded { get; set; }
    public bool DoubleSided { get; set; } = true;
    public bool NoDepthTest { get; set; }
    public AlphaCutMode AlphaCut { get; set; }
    public float AlphaScissorThreshold { get; set; } = 0.5f;
    public BaseMaterial3D.TextureFilterEnum TextureFilter { get; set; } = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
    public int RenderPriority { get; set; }
    public int OutlineRenderPriority { get; set; } = -1;
    public Color Modulate { get; set; } = Colors.White;
    public Color OutlineModulate { get; set; } = new(0, 0, 0, 1);
    public string Text { get; set; } = "";
    public Font? Font { get; set; }
    public int FontSize { get; set; } = 32;
    public int OutlineSize { get; set; } = 12;
    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Center;
    public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Center;
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public float Width { get; set; } = 500;

    /// <summary>An approximate box: 0.55·FontSize per character and 1.2·FontSize per line, in pixels
    /// scaled by PixelSize, centered on the offset.</summary>
    public override Aabb GetAabb()
    {
        var lines = Text.Split('\n');
        // The box uses no Font, AutowrapMode or Width, so text never wraps in this stub, while
        // Godot wraps lines at Width when autowrap is on and sizes the box from the font's shaped
        // glyphs.
        float w = lines.Max(l => l.Length) * FontSize * 0.55f * PixelSize;
        float h = lines.Length * FontSize * 1.2f * PixelSize;
        return new Aabb(new Vector3(-w / 2 + Offset.X * PixelSize, -h / 2 + Offset.Y * PixelSize, 0), new Vector3(w, h, 0));
    }
}

public partial class SpriteBase3D : GeometryInstance3D
{
    public enum AlphaCutMode : long { Disabled = 0, Discard = 1, OpaquePrepass = 2, Hash = 3 }

    public bool Centered { get; set; } = true;
    public Vector2 Offset { get; set; }
    public Color Modulate { get; set; } = Colors.White;
    public float PixelSize { get; set; } = 0.01f;
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool Transparent { get; set; } = true;
    public bool Shaded { get; set; }
    public bool DoubleSided { get; set; } = true;
    public bool NoDepthTest { get; set; }
    public AlphaCutMode AlphaCut { get; set; }
    public float AlphaScissorThreshold { get; set; } = 0.5f;
    public BaseMaterial3D.TextureFilterEnum TextureFilter { get; set; } = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;
    public int RenderPriority { get; set; }

    /// <summary>The drawn rectangle in pixels (before PixelSize).</summary>
    public virtual Rect2 GetItemRect() => new();

    /// <summary>The item rectangle scaled by PixelSize, in the XY plane.</summary>
    public override Aabb GetAabb()
    {
        var r = GetItemRect();
        return new Aabb(new Vector3(r.Position.X, r.Position.Y, 0) * PixelSize, new Vector3(r.Size.X, r.Size.Y, 0) * PixelSize);
    }
}

public partial class Sprite3D : SpriteBase3D
{
    public Sprite3D() { }

    public Texture2D? Texture { get; set; }

    public int Hframes { get; set; } = 1;
    public int Vframes { get; set; } = 1;
    public int Frame { get; set; }
    public bool RegionEnabled { get; set; }
    public Rect2 RegionRect { get; set; }

    /// <summary>The texture's size (or region, or one frame), centered if Centered.</summary>
    public override Rect2 GetItemRect()
    {
        if (Texture == null) return new Rect2();
        var size = RegionEnabled ? RegionRect.Size
            : new Vector2(Texture.GetWidth() / (float)Math.Max(1, Hframes), Texture.GetHeight() / (float)Math.Max(1, Vframes));
        var pos = Centered ? -size / 2 : Vector2.Zero;
        return new Rect2(pos + Offset, size);
    }
}
