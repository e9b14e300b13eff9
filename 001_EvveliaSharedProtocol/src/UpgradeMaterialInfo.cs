using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>Required material entry</summary>
    [MemoryPackable]
    public partial record struct UpgradeMaterialInfo(string TemplateId, int Count);
}
