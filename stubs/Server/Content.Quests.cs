// Stand-in for the game's server: the quests the stand-in world offers (one wolf hunt per side, at the
// side's quest giver) and who gives them.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public static partial class Content
{
    /// <summary>A quest as the server keeps it: the giver's template, the side it belongs to, and what the client sees.</summary>
    public sealed record Quest(string Giver, Side Side, QuestInfo Info)
    {
        public string Id => Info.Id;
    }

    public const int QuestLogSize = 20;

    public static IReadOnlyList<Quest> Quests => _quests ??= new[]
    {
        WolfHunt("ak_kurt_sinamasi", "ak_ayaz_ata", Side.AkBoylar),
        WolfHunt("bozkurt_kurt_sinamasi", "boz_kara_boke", Side.BozkurtBoylari),
    };
    static Quest[]? _quests;

    public static Quest? QuestById(string? id) => Quests.FirstOrDefault(q => q.Id == id);

    /// <summary>The side's opening quest: thin out the Kara Kurt pack around the camp.</summary>
    static Quest WolfHunt(string id, string giver, Side side)
    {
        // Where the side's pack lives: the tracker, map and compass point there.
        var (cx, cz) = CampOf(side);
        var pack = Wolves(cx, cz).Select(w => new Vec3(w.X, float.NaN, w.Z)).ToArray();
        var step = new QuestStepInfo(QuestStepType.Kill, "kara_kurt", new[] { "kara_kurt" }, "Kara Kurt", 3, pack, 6,
            "Kara Kurt öldür");
        var rewards = new QuestRewardInfo(150, 40, new[] { new QuestRewardItem("kimiz", 2) },
            new[] { new QuestRewardItem("kece_bork", 1), new QuestRewardItem("deri_eldiven", 1) });
        return new Quest(giver, side, new QuestInfo(id, "Kurt Sınaması",
            "Obanın çevresindeki Kara Kurtlardan üçünü avla.",
            "Kara Kurtlar gece sürüye, gündüz çobana diş gösteriyor. Çitin dışına çık, üçünü avla da obanın yiğidi olduğunu görelim.",
            "Aferin. Sürü bu gece rahat uyur; al şu ödülü, hak ettin.",
            1, 1, new[] { step }, rewards, false));
    }
}
