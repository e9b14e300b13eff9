/*
 * Enumerates four action categories in one byte, with None as the zero default.
 */
namespace Evvelia.Client
{
    public enum ActionKind : byte { None, Skill, Item, General }
}
