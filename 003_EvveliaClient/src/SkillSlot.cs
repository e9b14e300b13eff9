using System.Linq;

namespace Evvelia.Client;

/// <summary>
/// Skill çubuğu için ortak yardımcılar — yetenek adından ikon metni (baş harfler).
/// </summary>
public static class SkillSlot
{
    /// <summary>
    /// Builds a short icon label from a skill name: "?" when no word starts with a letter, the
    /// first two letters of a single word, or the first and last word initials.
    /// </summary>
    public static string IconText(string name)
    {
        var words = name.Split(' ', '\'')
                        .Where(w => w.Length > 0 && char.IsLetter(w[0]))
                        .ToList();
        if (words.Count == 0) return "?";
        if (words.Count == 1) return words[0].Length >= 2 ? words[0][..2] : words[0];
        return $"{words[0][0]}{words[^1][0]}";         // baş+son harf
    }
}
