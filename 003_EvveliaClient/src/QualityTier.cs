namespace Evvelia.Client;

/// <summary>The graphics presets, as <see cref="GameSettings.Quality"/> numbers them
/// (GameSettings.QualityNames: Düşük, Orta, Yüksek).</summary>
public enum QualityTier
{
    Low = 0,
    Medium = 1,
    High = 2,
}
