using Godot;

namespace Evvelia.Client;

/// <summary>
/// Eylem yuvasının durum işaretlerini taban çubuğunun üstüne çizen katman; çizimin
/// kendisi yuvaya bırakılır.
/// </summary>
public partial class SlotMarks : Control
{
    public SlotMarks()
    {
    }

    private readonly ActionSlot _slot;

    public SlotMarks(ActionSlot slot)
    {
        _slot = slot;
    }

    /// <summary>
    /// When built with the parameterless constructor _slot stays null, so nothing is drawn.
    /// </summary>
    public override void _Draw() => _slot?.DrawMarks(this);
}
