using System.Text;

namespace Evvelia.Shared;

/// <summary>Kullanıcı, parola ve karakter adı kuralları (Texts.ErrorCode ve CharNameProblem'deki metinler).</summary>
public static class NameRules
{
    public const int CharacterNameMin = 3;
    public const int CharacterNameMax = 16;
    private const int UsernameMin = 3;
    private const int UsernameMax = 20;
    public const int PasswordMin = 8;
    public const string TurkishLetters = "çğıöşüÇĞİÖŞÜâîûÂÎÛ";

    /// <summary>
    /// Karakter adı: 3–16 letters; no spaces, digits or signs. Letters are ASCII plus the Turkish
    /// and circumflexed ones that Texts.CharNameProblem accepts.
    /// </summary>
    public static bool IsValidCharacterName(string name)
    {
        if (name is null || name.Length < CharacterNameMin || name.Length > CharacterNameMax) return false;
        foreach (char c in name)
            if (!IsNameLetter(c)) return false;
        return true;
    }

    /// <summary>Kullanıcı adı: 3–20 characters of lowercase letters, digits and '_' ("invalid_username").</summary>
    public static bool IsValidUsername(string username)
    {
        if (username is null || username.Length < UsernameMin || username.Length > UsernameMax) return false;
        foreach (char c in username)
            if (!(c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')) return false;
        return true;
    }

    /// <summary>
    /// Parola: at least 8 characters ("invalid_password"); no upper limit is stated, so none is set.
    /// The client does not trim it, so spaces count.
    /// </summary>
    public static bool IsValidPassword(string password) => password is not null && password.Length >= PasswordMin;

    /// <summary>
    /// Adları karşılaştırma anahtarı: trimmed and lower-cased with Turkish casing (I → ı, İ → i),
    /// done by hand so it does not depend on the machine's culture.
    /// </summary>
    public static string ToNameKey(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        var trimmed = name.Trim();
        var sb = new StringBuilder(trimmed.Length);
        foreach (char c in trimmed)
            sb.Append(c switch
            {
                'I' => 'ı',
                'İ' => 'i',
                _ => char.ToLowerInvariant(c),
            });
        return sb.ToString();
    }

    /// <summary>A letter allowed in character and boy names.</summary>
    internal static bool IsNameLetter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' || TurkishLetters.Contains(c);
}
