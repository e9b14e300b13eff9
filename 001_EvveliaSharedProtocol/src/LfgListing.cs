using MemoryPack;
namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record struct LfgListing(long CharacterId, string Name, CharacterClass Class, int Level, LfgActivity Activity,
    int MinLevel, int MaxLevel, string Note, int PartySize, float ExpiresInSeconds);
