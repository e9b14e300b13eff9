using Godot;

namespace Evvelia.Client;

// Silme bölgesi. Çanta hücresini buraya sürüklemek onu silme isteğine iletir.
public partial class DropZone : Button
{
    public ItemsUi Ui { get; set; } = null!;

    /// <summary>
    /// Only string payloads starting with "bag:" are accepted, so other drags are refused here and
    /// never reach OnDestroyDrop.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data) =>
        data.VariantType == Variant.Type.String && data.AsString().StartsWith("bag:");

    public override void _DropData(Vector2 atPosition, Variant data) =>
        Ui.OnDestroyDrop(data.AsString());

    /// <summary>Köşeli bir çöp kutusu. Kırmızı değil kiremit: "çöp" demek: kırmızı "tehlike"
    /// demek, o da başkasının canı.</summary>
    public override void _Draw()
    {
        // Every point is a fraction of the current size, so the icon scales with the button;
        // stroke width is 6% of the width but never below 1.5 pixels, e.g. 40 wide gives 2.4.
        var s = Size;
        var c = new Color("e0a090");
        float t = Mathf.Max(1.5f, s.X * 0.06f);
        DrawLine(new Vector2(s.X * 0.25f, s.Y * 0.30f), new Vector2(s.X * 0.75f, s.Y * 0.30f), c, t);
        DrawLine(new Vector2(s.X * 0.42f, s.Y * 0.22f), new Vector2(s.X * 0.58f, s.Y * 0.22f), c, t);
        DrawLine(new Vector2(s.X * 0.30f, s.Y * 0.34f), new Vector2(s.X * 0.35f, s.Y * 0.80f), c, t);
        DrawLine(new Vector2(s.X * 0.70f, s.Y * 0.34f), new Vector2(s.X * 0.65f, s.Y * 0.80f), c, t);
        DrawLine(new Vector2(s.X * 0.35f, s.Y * 0.80f), new Vector2(s.X * 0.65f, s.Y * 0.80f), c, t);
        // The centre rib uses 70% of the stroke width so it reads lighter than the outline.
        DrawLine(new Vector2(s.X * 0.50f, s.Y * 0.42f), new Vector2(s.X * 0.50f, s.Y * 0.72f), c, t * 0.7f);
    }
}
