using Godot;

namespace Evvelia.Client;

/// <summary>Data for the selected-target frame.</summary>
public sealed record TargetView(
    string Name,
    string Sub,
    int Hp,
    int MaxHp,
    bool Hostile,
    bool Dead,
    string TargetOf,
    NodeTargetView? Node = null,
    float TargetOfRatio = -1f,
    // Whether the selected target's own target is hostile.
    bool TargetOfHostile = false);

/// <summary>
/// Status block for a resource node target; StateColor tints State.
/// </summary>
public sealed record NodeTargetView(
    string State,
    Color StateColor,
    string Detail,
    string? Warning = null);
