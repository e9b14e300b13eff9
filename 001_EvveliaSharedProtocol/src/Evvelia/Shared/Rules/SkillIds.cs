namespace Evvelia.Shared;

/// <summary>Kodun adıyla andığı yetenek kimlikleri.</summary>
public static class SkillIds
{
    /// <summary>Otomatik saldırı; the client keys its icon and combat text on "attack" (Hud, Icons, World.Combat.cs).</summary>
    public const string BasicAttack = "attack";
}
