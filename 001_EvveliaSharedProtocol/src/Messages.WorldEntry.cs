using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>Character creation result.</summary>
[MemoryPackable]
public partial record CreateCharacterResult(bool Ok, string Error, CharacterSummary Character) : IMessage;

/// <summary>Enter the game with the selected character.</summary>
[MemoryPackable]
public partial record SelectCharacter(long CharacterId) : IMessage;

/// <summary>Position vector — unmanaged.</summary>
[MemoryPackable]
public partial record struct Vec3(float X, float Y, float Z);

/// <summary>Character selection result and world entry.</summary>
[MemoryPackable]
public partial record EnterWorld(
    long EntityId,
    CharacterSummary Character,
    int ZoneId,
    Vec3 Position,
    float Rotation,
    long ServerTick,
    int TickRate) : IMessage;
