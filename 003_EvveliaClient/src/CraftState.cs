/*
 * Holds the crafting catalog, each profession's skill and the daily tasks, all set from server
 * frames. Set* methods replace that state and Apply* methods patch single entries. Catalog lookups
 * return null until SetCatalog runs. A profession with no stored skill reads as level 1 with 0 XP.
 * MaxCrafts is static and uses only the recipe and the item state it is given.
 */
using System.Collections.Generic;
using System.Linq;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// Üretim kataloğu + sunucunun otoritatif beceri/görev durumu. İsimler
/// (Gathering/Profession) Gameplay'deki UI sınıflarıyla çakışmasın diye:
/// burası veri deposu — ekranlar okur, sunucudan gelen çerçeveler yazar.
public sealed class CraftState
{
    public CraftingCatalog? Catalog { get; private set; }

    public void SetCatalog(CraftingCatalog c) => Catalog = c;

    /// <summary>
    /// Each lookup scans its list in order and returns the first entry with a matching Id, or null
    /// if there is none.
    /// </summary>
    public ProfessionInfo? Profession(string id) => Catalog?.Professions.FirstOrDefault(p => p.Id == id);
    public ResourceInfo? Resource(string id) => Catalog?.Resources.FirstOrDefault(r => r.Id == id);
    public StationInfo? Station(string id) => Catalog?.Stations.FirstOrDefault(s => s.Id == id);
    public RecipeInfo? Recipe(string id) => Catalog?.Recipes.FirstOrDefault(r => r.Id == id);
    /// NPC'nin ait olduğu istasyon (templateId şablon kimliği).
    public StationInfo? StationOfNpc(string templateId) => Catalog?.Stations.FirstOrDefault(s => s.NpcIds.Contains(templateId));

    public Dictionary<string, ProfessionSkill> Skills { get; } = new();
    public int Level(string professionId) => Skills.TryGetValue(professionId, out var s) ? s.Level : 1;
    public ProfessionSkill Skill(string professionId)
        => Skills.TryGetValue(professionId, out var s) ? s : new ProfessionSkill(professionId, 1, 0, XpToNext(1));
    /// <summary>
    /// The catalog table is indexed by level - 1. For example, level 1 reads entry 0. Level 0, or a
    /// level past the end of the table, falls back to the formula.
    /// </summary>
    public long XpToNext(int level) => Catalog is { } c && level >= 1 && level - 1 < c.XpToNext.Length
        ? c.XpToNext[level - 1]
        : Formulas.ProfessionXpToNext(level);

    public void SetSkills(ProfessionList list)
    {
        // Clearing first drops any profession missing from the new list. If the list has a
        // duplicate ProfessionId, its later entry wins.
        Skills.Clear();
        foreach (var s in list.Skills) Skills[s.ProfessionId] = s;
    }

    public void ApplySkill(ProfessionSkill s) => Skills[s.ProfessionId] = s;

    public DailyTaskInfo[] Dailies { get; private set; } = System.Array.Empty<DailyTaskInfo>();
    public long DailyResetAt { get; private set; }

    public void SetDailies(DailyTaskList list)
    {
        // Tasks are sorted by Index, but updates find a task by its Index, not its position.
        Dailies = list.Tasks.OrderBy(t => t.Index).ToArray();
        DailyResetAt = list.ResetAtUnixMs;
    }

    /// Tek ilerleme güncellemesi; önceki/yeni hali döner (tamamlanma toast'ı için).
    public (DailyTaskInfo Was, DailyTaskInfo Now)? ApplyDailyProgress(DailyProgress p)
    {
        var i = System.Array.FindIndex(Dailies, d => d.Index == p.Index);
        // A progress update for an unknown index changes nothing.
        if (i < 0) return null;
        var was = Dailies[i];
        // The record copy changes only Progress and is written into the existing array, so any
        // holder of that array sees the change.
        Dailies[i] = was with { Progress = p.Progress };
        return (was, Dailies[i]);
    }

    public static bool DailyDone(DailyTaskInfo d) => d.Progress >= d.Count;

    /// Malzeme+altının karşıladığı en çok tarif sayısı (20 üst sınır).
    public static int MaxCrafts(RecipeInfo r, ItemState items)
    {
        // However plentiful the materials are, the result never exceeds 20.
        var most = 20;
        foreach (var m in r.Materials)
            if (m.Count > 0) most = System.Math.Min(most, items.BagCount(m.TemplateId) / m.Count);
        // With 250 gold and a cost of 100, the limit becomes 2. The minimum never exceeds most, so
        // the int cast cannot overflow.
        if (r.Gold > 0) most = (int)System.Math.Min(most, items.Gold / r.Gold);
        return System.Math.Max(0, most);
    }
}
