/*
 * Lists idle styles, with None at zero and five named styles after it.
 */
using Godot;
using Evvelia.ClientCore;

namespace Evvelia.Client
{
    public enum IdleStyle { None, Alp, Mergen, Kam, Demirci, Tuccar }
}
