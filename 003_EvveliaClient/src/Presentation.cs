namespace Evvelia.Client;

/// <summary>Sunum katmanının dünya tarafı: bir şablonun ekranda hangi adla anıldığı.</summary>
public static class Presentation
{
    /// <summary>Display metadata of a world template. <see cref="Name"/> is the template name the
    /// tools address it by (--target, --frame).</summary>
    public sealed record Meta(string Name);

    /// <summary>The metadata of a monster template; null for none (not a monster).</summary>
    public static Meta? WorldMeta(string? template) =>
        string.IsNullOrEmpty(template) ? null : new Meta(template);
}
