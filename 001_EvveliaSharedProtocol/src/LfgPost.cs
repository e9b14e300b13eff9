using MemoryPack;
namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record LfgPost(LfgActivity Activity, int MinLevel, int MaxLevel, string Note) : IMessage;
