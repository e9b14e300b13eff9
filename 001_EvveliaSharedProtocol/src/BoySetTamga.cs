using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record BoySetTamga(int Tamga) : IMessage;
