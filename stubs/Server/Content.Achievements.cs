// Stand-in for the game's server: the achievements of the Destan Defteri and the world events the stand-in knows.
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public static partial class Content
{
    /// <summary>What moves an achievement forward.</summary>
    public enum AchievementCounter
    {
        /// <summary>Only a GM grants it.</summary>
        None,
        /// <summary>Creatures killed.</summary>
        Kills,
        /// <summary>Kara Kurt killed.</summary>
        WolfKills,
        /// <summary>The character's level.</summary>
        Level,
        /// <summary>Distinct maps entered.</summary>
        Maps,
        /// <summary>World events ended with some contribution.</summary>
        Events,
        /// <summary>Other achievements completed.</summary>
        Completed,
    }

    public sealed record Achievement(string Id, AchievementCategory Category, string Name, string Description, int Goal,
        AchievementCounter Counter, string? Title = null, int San = 0, int Points = 10, bool Hidden = false);

    public static readonly Achievement[] Achievements =
    {
        new("ilk_kan", AchievementCategory.Savas, "İlk Kan", "Bir yaratık avla.", 1, AchievementCounter.Kills, Points: 5),
        new("kurt_avcisi", AchievementCategory.Savas, "Kurt Avcısı", "10 Kara Kurt avla.", 10, AchievementCounter.WolfKills,
            "Kurt Avcısı", 10, 15),
        new("er_yigit", AchievementCategory.Savas, "Er Yiğit", "10. seviyeye ulaş.", 10, AchievementCounter.Level, "Yiğit", 10, 15),
        new("yurt_gezgini", AchievementCategory.Kesif, "Yurt Gezgini", "Üç ayrı yurda ayak bas.", 3, AchievementCounter.Maps,
            "Gezgin", 10, 15),
        new("kara_kisi_savan", AchievementCategory.Savas, "Kara Kışı Savan", "Kara Kış Akını'nda yurdunu koru.", 1,
            AchievementCounter.Events, "Kış Savan", 20, 20),
        new("destan_sahibi", AchievementCategory.Gizli, "Destan Sahibi", "Dört başarımı tamamla.", 4, AchievementCounter.Completed,
            "Destan Sahibi", 50, 50, Hidden: true),
    };

    public static Achievement? AchievementById(string id) => Achievements.FirstOrDefault(a => a.Id == id);

    /// <summary>A server-wide event: an active phase split into waves; kills during it are the contribution.</summary>
    public sealed record WorldEvent(string Id, string Name, float ActiveSeconds, int Waves, string[] Sites,
        long SanBase, long SanPerKill, long GoldPerKill);

    public static readonly WorldEvent[] WorldEvents =
    {
        new("kara_kis_akini", "Kara Kış Akını", 600, 3, new[] { "Ak Yurt", "Bozkurt Yurdu", "Kayrak Hanı" }, 5, 5, 10),
    };

    public static WorldEvent? WorldEventById(string id) => WorldEvents.FirstOrDefault(e => e.Id == id);
}
