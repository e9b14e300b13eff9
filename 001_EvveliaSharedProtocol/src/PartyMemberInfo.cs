using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record struct PartyMemberInfo(long CharacterId, long EntityId, string Name, CharacterClass Class,
    int Level, int Hp, int MaxHp, int Mp, int MaxMp, bool Online, bool InRange, bool IsLeader, int ZoneId = 0);
