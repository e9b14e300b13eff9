/*
 * Enumerates window docking positions, with Free at zero as the default value.
 */
namespace Evvelia.Client
{
    public enum WindowDock { Free, Left, Right }
}
