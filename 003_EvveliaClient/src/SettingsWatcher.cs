using System;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// Ayarlar değiştiğinde verilen eylemi çağıran düğüm.
///
/// Node, bu yüzden oyun ağacının bir parçası: <see cref="_EnterTree"/> /
/// <see cref="_ExitTree"/> ile bağlan/kopar. Oyun ağacının dışındaki bir
/// Node'da statik olaya bağlanmak, nesnenin silinmesine rağmen bağlı kalır
/// ve <c>GameSettings.Changed</c> onu canlı tutardı.
/// </summary>
public partial class SettingsWatcher : Node
{
    private readonly Action _onChanged;

    /// <summary>Hiçbir şey yapmayan eylemle kurulur.</summary>
    public SettingsWatcher() : this(delegate () {}) { }

    /// <summary>Ayarlar her değiştiğinde <paramref name="onChanged"/> çağrılır.</summary>
    public SettingsWatcher(Action onChanged)
    {
        _onChanged = onChanged;
        Name = "AyarIzleyici";
    }

    /// <summary>Oyun ağacına girerken: ayar değişikliği olayına bağlanır.</summary>
    public override void _EnterTree()
    {
        // Subscription lasts only while the node is in the tree. Each enter pairs with one exit,
        // so re-adding the node does not subscribe twice.
        GameSettings.Changed += _onChanged;
    }

    /// <summary>Oyun ağacından çıkarken: bağlantı kopar.</summary>
    public override void _ExitTree()
    {
        // Unsubscribing here stops the static event from keeping this node alive after it is
        // removed.
        GameSettings.Changed -= _onChanged;
    }
}
