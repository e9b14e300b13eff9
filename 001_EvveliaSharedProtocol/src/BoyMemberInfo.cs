using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record struct BoyMemberInfo(
    long CharacterId,
    string Name,
    CharacterClass Class,
    int Level,
    BoyRank Rank,
    bool Online);
