using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record BoySetRank(long CharacterId, BoyRank Rank) : IMessage;
