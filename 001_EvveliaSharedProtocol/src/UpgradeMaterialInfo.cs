using MemoryPack;

namespace Evvelia.Shared.Protocol
{
    /// <summary>요구 재료 항목</summary>
    [MemoryPackable]
    public partial record struct UpgradeMaterialInfo(string TemplateId, int Count);
}
