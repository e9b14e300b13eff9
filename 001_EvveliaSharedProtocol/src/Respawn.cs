using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record Respawn(
    long EntityId,
    Vec3 Position,
    float Rotation,
    int Hp,
    int MaxHp,
    int Mp,
    int MaxMp) : IMessage;
