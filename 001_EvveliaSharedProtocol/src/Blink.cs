using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>
    /// [Server → Client] A character teleported (used the Blink skill).
    /// The client must move it to that position at once.
    /// </summary>
    [MemoryPackable]
    public partial record Blink(
        long EntityId,            // Entity ID of the character that moved
        Vec3 Position,            // Target position it moved to
        float Rotation,           // Facing
        string SkillId            // ID of the skill used
    ) : IMessage;
}
