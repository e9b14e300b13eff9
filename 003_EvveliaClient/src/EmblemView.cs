using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>
/// Sınıfı tanıtan amblem. Sınıf değişince ipucu metni güncellenir ve amblem yeniden çizilir.
/// </summary>
public partial class EmblemView : Control
{
    private CharacterClass _class;
    public CharacterClass Class
    {
        get => _class;
        // Setting the property, not the field, keeps the tooltip and the drawing in step; the
        // constructor relies on this for its initial class.
        set { _class = value; TooltipText = Texts.ClassName(value); QueueRedraw(); }
    }

    public EmblemView() : this(CharacterClass.Alp, 48f) { }
    public EmblemView(CharacterClass cls, float size)
    {
        CustomMinimumSize = new Vector2(size, size);
        MouseFilter = MouseFilterEnum.Pass;
        Class = cls;
    }

    public override void _Draw() => HudStyle.DrawEmblem(this, new Rect2(Vector2.Zero, Size), _class);
}
