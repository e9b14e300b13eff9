using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Oyunun tamamı: dünya, oyuncu, diğer oyuncular, sunucu bağlantısı.
/// </summary>
public partial class World : Node3D, INetHandler
{
    /// <summary>
    /// Members take int values from their order, so reordering or inserting one changes those
    /// values.
    /// </summary>
    private enum SmokePhase
    {
        Social,
        Fight,
        Loot,
        Shop,
        Quest,
        Goto,
        Upgrade,
        Craft,
        Mount,
        Jump,
        Trade,
        Paths,
        Mail,
        Destan,
        BoyBank,
        Lfg,
        Visual
    }
}
