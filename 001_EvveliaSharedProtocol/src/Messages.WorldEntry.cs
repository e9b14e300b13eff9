using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>캐릭터 생성 결과.</summary>
[MemoryPackable]
public partial record CreateCharacterResult(bool Ok, string Error, CharacterSummary Character) : IMessage;

/// <summary>캐릭터 선택 진입.</summary>
[MemoryPackable]
public partial record SelectCharacter(long CharacterId) : IMessage;

/// <summary>위치 벡터 — unmanaged.</summary>
[MemoryPackable]
public partial record struct Vec3(float X, float Y, float Z);

/// <summary>캐릭터 선택 결과·월드 진입.</summary>
[MemoryPackable]
public partial record EnterWorld(
    long EntityId,
    CharacterSummary Character,
    int ZoneId,
    Vec3 Position,
    float Rotation,
    long ServerTick,
    int TickRate) : IMessage;
