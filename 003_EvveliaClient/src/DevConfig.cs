namespace Evvelia.Client;

/// <summary>Geliştirici anahtarları.</summary>
public static class DevConfig
{
    /// <summary>HUD debug mode: on while the debug info panel is shown (<see cref="GameAction.DebugInfo"/>);
    /// windows then print internal ids beside their rows.</summary>
    public static bool HudDebug { get; set; }
}
