using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>
    /// 아이템 스탯 보너스 정보.
    /// Attack, Armor, Hp, Mp, Crit, AttackSpeed, Resilience 보너스를 포함.
    /// </summary>
    [MemoryPackable]
    public partial record struct ItemStatsInfo(
        int Attack,             // 공격력 보너스
        int Armor,              // 방어력 보너스
        int Hp,                 // 최대 HP 보너스
        int Mp,                 // 최대 MP 보너스
        float Crit,             // 치명타 확률 보너스
        float AttackSpeed,      // 공격속도 보너스
        int Resilience = 0      // 저항력
    );
}
