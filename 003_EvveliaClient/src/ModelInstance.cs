using Godot;

namespace Evvelia.Client;

/// <summary>
/// Экземпляр 3D‑модели инстанцированной на сцене, содержащий корневой узел Godot,
/// управление анимациями и опциональную ссылку на палитру шейдера (<see cref="ShaderMaterial"/>).
/// </summary>
/// <remarks>
/// Корень модели должен быть <see cref="Node3D"/>.
/// </remarks>
/// <seealso cref="ModelAnimator"/>
public sealed class ModelInstance
{
    /// <summary>
    /// Корневой узел 3D‑модели в дереве сцены Godot.
    /// </summary>
    /// <remarks>
    /// Корень должен быть <see cref="Node3D"/>. Преобразования корня (позиция/вращение)
    /// управляют положением и ориентацией модели на сцене.
    /// </remarks>
    public Node3D Root { get; }

    /// <summary>
    /// Аниматор экземпляра, управляет проигрыванием анимаций.
    /// </summary>
    /// <remarks>
    /// Создаётся из <see cref="AnimationPlayer"/> и <see cref="ModelKind"/>.
    /// Если анимационный плеер не передан, свойство будет <c>null</c>.
    /// </remarks>
    public ModelAnimator? Animator { get; }

    /// <summary>
    /// Материал палитры модели, если он задан.
    /// </summary>
    public ShaderMaterial? Palette { get; init; }

    /// <summary>
    /// Инициализирует экземпляр модели с заданным корневым узлом и анимационным плеером.
    /// </summary>
    /// <param name="root">Корневой узел 3D-модели в дереве сцены Godot.</param>
    /// <param name="player">Анимационный плеер модели; может отсутствовать.</param>
    /// <param name="kind">Вид модели (определяет набор анимаций).</param>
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
