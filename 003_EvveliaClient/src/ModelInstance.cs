using Godot;

namespace Evvelia.Client;

/// <summary>
/// An instance of a 3D model instantiated in the scene, holding the Godot root node,
/// animation control and an optional reference to the shader palette (<see cref="ShaderMaterial"/>).
/// </summary>
/// <remarks>
/// The model root must be a <see cref="Node3D"/>.
/// </remarks>
/// <seealso cref="ModelAnimator"/>
public sealed class ModelInstance
{
    /// <summary>
    /// Root node of the 3D model in the Godot scene tree.
    /// </summary>
    /// <remarks>
    /// The root must be a <see cref="Node3D"/>. The root's transforms (position/rotation)
    /// control the model's position and orientation in the scene.
    /// </remarks>
    public Node3D Root { get; }

    /// <summary>
    /// The instance's animator; it controls animation playback.
    /// </summary>
    /// <remarks>
    /// Created from an <see cref="AnimationPlayer"/> and a <see cref="ModelKind"/>.
    /// If no animation player is passed, the property is <c>null</c>.
    /// </remarks>
    public ModelAnimator? Animator { get; }

    /// <summary>
    /// The model's palette material, if one is set.
    /// </summary>
    public ShaderMaterial? Palette { get; init; }

    /// <summary>
    /// Initializes the model instance with the given root node and animation player.
    /// </summary>
    /// <param name="root">Root node of the 3D model in the Godot scene tree.</param>
    /// <param name="player">Animation player of the model; may be absent.</param>
    /// <param name="kind">Model kind (decides the set of animations).</param>
    public ModelInstance(Node3D root, AnimationPlayer? player, ModelKind kind)
    {
        // The root is stored as given, with no null check. Palette is not set here; it can be
        // assigned only in an object initializer.
        Root = root;
        // Animator is built only when a player is given; otherwise it stays null and kind goes
        // unused, so callers must null-check Animator before playing animations. The animator is
        // created once here and never replaced, because the property has no setter.
        if (player is not null)
            Animator = new ModelAnimator(player, kind);
    }
}
