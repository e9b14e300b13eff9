using MemoryPack;
namespace Evvelia.Shared.Protocol;
[MemoryPackable]
public partial record SkillEffectInfo(
    string Type,
    int Amount,
    float Duration,
    float Interval,
    float Radius,
    string Stat,
    float Percent
);
