namespace Evvelia.Shared;

/// <summary>
/// Boy kuralları: ad, tamga ve boy ambarı sınırları. For the bank limits a negative value means
/// no limit, the same as the server's <c>GoldLeft &lt; 0</c> ("sınırsız (Han)").
/// </summary>
public static class BoyRules
{
    // The create form offers 12 tamgas (BoyWindow.TamgaGrid) and limits the name field to 20.
    public const int TamgaCount = 12;
    private const int NameMin = 3;
    private const int NameMax = 20;
    private const int BankTabs = 2;

    /// <summary>
    /// Boy adı: 3–20 characters of letters (Turkish letters allowed), words separated by a single
    /// space, no digits or signs (the form's hint "3-20 harf; sözcükler arasında tek boşluk, rakam
    /// ve işaret yok").
    /// </summary>
    public static bool IsValidName(string name)
    {
        if (name is null || name.Length < NameMin || name.Length > NameMax) return false;
        if (name[0] == ' ' || name[^1] == ' ') return false;
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c == ' ')
            {
                if (name[i - 1] == ' ') return false;
            }
            else if (!NameRules.IsNameLetter(c)) return false;
        }
        return true;
    }

    /// <summary>Tamga 0–11 arası (12 tamga).</summary>
    public static bool IsValidTamga(int tamga) => tamga >= 0 && tamga < TamgaCount;

    /// <summary>
    /// Boy ambarından günde çekilebilecek akçe. The rank card says Han has no limit and gives Bey
    /// and Er a daily amount; the amounts themselves are chosen here (Bey 5000, Er 500).
    /// </summary>
    public static long BankGoldPerDay(BoyRank rank) => rank switch
    {
        BoyRank.Han => -1,
        BoyRank.Bey => 5000,
        BoyRank.Er => 500,
        _ => 0,
    };

    /// <summary>Boy ambarından günlük çekiş sayısı: Han no limit, Bey 20, Er 5 (counts chosen here).</summary>
    public static int BankWithdrawsPerDay(BoyRank rank) => rank switch
    {
        BoyRank.Han => -1,
        BoyRank.Bey => 20,
        BoyRank.Er => 5,
        _ => 0,
    };

    /// <summary>
    /// Rütbe bu sekmeyi kullanabilir mi: every member has tab 0, tab 1 is "yalnızca Bey ve Han
    /// içindir" (ItemsUi_BoyBank); there are two tabs.
    /// </summary>
    public static bool BankTabAllowed(BoyRank rank, int tab) => tab switch
    {
        0 => rank is BoyRank.Han or BoyRank.Bey or BoyRank.Er,
        > 0 and < BankTabs => rank is BoyRank.Han or BoyRank.Bey,
        _ => false,
    };
}
