using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>
    /// 소모품 아이템 정보.
    /// Hp/Mp 회복량, 지속 시간 및 쿨다운을 가짐.
    /// </summary>
    [MemoryPackable]
    public partial record ConsumableInfo(
        int Hp,                 // HP 회복량
        int Mp,                 // MP 회복량
        float Duration,         // 효과 지속 시간
        float Cooldown          // 쿨다운 시간
    );
}
