// Stand-in for the Godot engine API (Godot 4 C#): Texture, Texture2D and ImageTexture (nothing is uploaded or drawn).
namespace Godot;

public partial class Texture : Resource
{
}

/// <summary>A 2D texture. The base class has no pixels: size 0x0 and no image, as in Godot.
/// Subclasses (ImageTexture, ViewportTexture, gradient and noise textures) override the virtuals.</summary>
public partial class Texture2D : Texture
{
    public Texture2D() { }

    public virtual int GetWidth() => 0;
    public virtual int GetHeight() => 0;
    public Vector2 GetSize() => new(GetWidth(), GetHeight());
    public virtual Image? GetImage() => null;
}

/// <summary>A texture made from an <see cref="Image"/>; it keeps its own copy of the pixels, so
/// later changes to the image do not reach the texture (as with Godot's GPU upload).</summary>
public partial class ImageTexture : Texture2D
{
    Image? _image;
    Vector2I _sizeOverride;

    public ImageTexture() { }

    /// <summary>Null for a null or empty image, as in Godot.</summary>
    public static ImageTexture CreateFromImage(Image image)
    {
        if (image == null || image.IsEmpty())
        {
            GD.PushError("ImageTexture.CreateFromImage: invalid image.");
            return null!;
        }
        var tex = new ImageTexture();
        tex.SetImage(image);
        return tex;
    }

    public void SetImage(Image image)
    {
        if (image == null || image.IsEmpty())
        {
            GD.PushError("ImageTexture.SetImage: invalid image.");
            return;
        }
        _image = (Image)image.Duplicate();
        _sizeOverride = Vector2I.Zero;
        EmitChanged();
    }

    /// <summary>Replaces the pixels; the image must keep the texture's size and format.</summary>
    public void Update(Image image)
    {
        if (image == null || image.IsEmpty()) { GD.PushError("ImageTexture.Update: invalid image."); return; }
        if (_image == null) { GD.PushError("ImageTexture.Update: the texture has no image yet; use SetImage."); return; }
        if (image.GetWidth() != _image.GetWidth() || image.GetHeight() != _image.GetHeight() || image.GetFormat() != _image.GetFormat())
        {
            GD.PushError("ImageTexture.Update: the image's size or format differs from the texture's.");
            return;
        }
        _image = (Image)image.Duplicate();
    }

    public override int GetWidth() => _sizeOverride.X > 0 ? _sizeOverride.X : _image?.GetWidth() ?? 0;
    public override int GetHeight() => _sizeOverride.Y > 0 ? _sizeOverride.Y : _image?.GetHeight() ?? 0;

    /// <summary>A copy of the texture's pixels (Godot reads them back from the GPU).</summary>
    public override Image? GetImage() => _image == null ? null : (Image)_image.Duplicate();
}
