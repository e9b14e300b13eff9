/*
 * Holds a partial 3D node's init-only settings, which default to empty strings and 240 frames,
 * plus its per-instance state.
 */
using System.Collections.Generic;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

public partial class Bench : Node3D
{
    public string Dir { get; init; } = "";
    public int Frames { get; init; } = 240;
    public string Prefix { get; init; } = "";
    public string Only { get; init; } = "";

    long _id = 1;
    /// <summary>
    /// Keeps at most one Avatar per CharacterClass, since dictionary keys are unique.
    /// </summary>
    readonly Dictionary<CharacterClass, Avatar> _skillCasters = new();
}
