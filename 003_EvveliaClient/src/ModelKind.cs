/*
 * Enumerates five model kinds, with Humanoid at zero as the default.
 */
namespace Evvelia.Client
{
    public enum ModelKind { Humanoid, Wolf, Ghost, Demon, Giant }
}
