using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record EntityInfo(
    long EntityId,
    string Name,
    Side Side,
    CharacterClass Class,
    int Level,
    Vec3 Position,
    float Rotation,
    MoveState State,
    EntityKind Kind,
    string TemplateId,
    int Hp,
    int MaxHp,
    string? Boy = null,
    int BoyTamga = 0,
    string? Cape = null,
    string? Title = null,
    string? Mount = null,
    GearLook? Look = null,
    byte BodyType = 0,
    byte Rarity = 0
);
