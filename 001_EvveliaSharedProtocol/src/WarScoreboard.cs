using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// Requests the per-side scoreboard of the battlefield session. It carries no values.
/// </summary>
[MemoryPackable]
public partial record WarScoreboardRequest : IMessage;

/// <summary>
/// A <i>personal</i> row of the side scoreboard. Along with the character id, name, side and class
/// it carries the kill, death and capture counts, the score and Şan (<see cref="San"/>).
/// </summary>
[MemoryPackable]
public partial record struct WarScoreRow(
    long CharacterId,
    string Name,
    Side Side,
    CharacterClass Class,
    int Kills,
    int Deaths,
    int Captures,
    int Score,
    int San);
