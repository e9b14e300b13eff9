using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record PartySetLootMode(PartyLootMode Mode) : IMessage;
