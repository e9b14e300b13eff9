using Godot;
using Evvelia.ClientCore;
using Evvelia.Shared.Data;
using Evvelia.Shared.Math;
using Evvelia.Shared.Messages;

namespace Evvelia.Client
{
    /// <summary>
    /// None is the default, meaning no idle style; appending keeps existing numeric values
    /// unchanged.
    /// </summary>
    public enum IdleStyle { None, Alp, Mergen, Kam, Demirci, Tuccar }
}
