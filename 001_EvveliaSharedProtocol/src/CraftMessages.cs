using MemoryPack;

namespace Evvelia.Shared.Protocol;

/// <summary>
/// A player tries to craft a recipe.
/// Sent Client -> Server.
///
/// `RecipeId` names the recipe to craft; `Count` is the number of
/// crafts requested in one go.
/// </summary>
[MemoryPackable]
public partial record CraftItem(
    [property: MemoryPackOrder(0)] string RecipeId,
    [property: MemoryPackOrder(1)] int Count) : IMessage;

/// <summary>
/// Server's response when a player successfully crafts. Sent Server ->
/// Client.
///
/// Carries the recipe, how many crafts were done, the produced item
/// with its quantity, and a gold amount.
/// </summary>
[MemoryPackable]
public partial record CraftResult(
    [property: MemoryPackOrder(0)] string RecipeId,
    [property: MemoryPackOrder(1)] int Crafted,
    [property: MemoryPackOrder(2)] string ItemId,
    [property: MemoryPackOrder(3)] int Quantity,
    [property: MemoryPackOrder(4)] long Gold) : IMessage;

/// <summary>
/// Server's response when a craft attempt fails. Sent Server -> Client.
///
/// `Code` is an identifier for the reason of the failure.
/// </summary>
[MemoryPackable]
public partial record CraftError(
    [property: MemoryPackOrder(0)] string RecipeId,
    [property: MemoryPackOrder(1)] string Code) : IMessage;
