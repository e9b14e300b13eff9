using MemoryPack;

namespace Evvelia.Shared.Protocol
{
  [MemoryPackable]
  public partial record CosmeticInfo(
      string Cape,
      string Title
  );
}
