using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record struct CraftMaterialInfo(string TemplateId, int Count);

[MemoryPackable]
public partial record RecipeInfo(
    string Id,
    string Name,
    string ProfessionId,
    string StationId,
    int MinSkill,
    long Gold,
    CraftMaterialInfo[] Materials,
    string ResultId,
    int ResultCount,
    int Xp);
