using MemoryPack;

namespace Evvelia.Shared.Protocol;

[MemoryPackable]
public partial record CraftingCatalog(
    ProfessionInfo[] Professions, 
    ResourceInfo[] Resources, 
    StationInfo[] Stations, 
    RecipeInfo[] Recipes, 
    long[] XpToNext
) : IMessage;

[MemoryPackable]
public partial record struct ProfessionSkill(
    string ProfessionId, 
    int Level, 
    long Xp, 
    long XpToNext
);

[MemoryPackable]
public partial record ProfessionList(ProfessionSkill[] Skills) : IMessage;
