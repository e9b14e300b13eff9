using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Summary of a character shown in the <see cref="CharacterList"/>.
/// </summary>
[MemoryPackable]
public partial record CharacterSummary(
    long Id,
    string Name,
    Side Side,
    CharacterClass Class,
    int Level,
    int ZoneId,
    GearPiece[]? Gear = null,
    string? PathId = null,
    byte BodyType = 0)
{

}

/// <summary>
/// Message carrying the summaries of a player's characters.
/// </summary>
[MemoryPackable]
public partial record CharacterList(CharacterSummary[] Characters) : IMessage
{

}

/// <summary>
/// Message to create a new character.
/// </summary>
[MemoryPackable]
public partial record CreateCharacter(string Name, Side Side, CharacterClass Class, byte BodyType = 0) : IMessage
{

}
