using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>
    /// [Server → Client] 캐릭터가 순간이동함 (Blink 스킬 사용).
    /// 클라이언트는 즉시 해당 위치로 이동해야 함.
    /// </summary>
    [MemoryPackable]
    public partial record Blink(
        long EntityId,            // 이동한 캐릭터의 Entity ID
        Vec3 Position,            // 이동한 목표 위치
        float Rotation,           // 방향
        string SkillId            // 사용된 스킬 ID
    ) : IMessage;
}
