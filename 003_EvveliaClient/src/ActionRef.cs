namespace Evvelia.Client;

/// <summary>Çubukta tutulan eylem — tür + kimlik. Kimlik dizesi üç katalogda da
/// ayrı ad alanı; önek olmadan <c>YAZ</c> yetenek mi, eşya mı, yerleşik mi
/// belli olmazdı. Ağ dizesi <c>"s:cekic_darbe"</c> → önek durumu korur,
/// kimlikte <c>:</c> çıksa bile (örnek <c>"s:item:kristal"</c>) ilkiyle böler.</summary>
public readonly record struct ActionRef(ActionKind Kind, string Id)
{
    public static readonly ActionRef None = new(ActionKind.None, "");
    public bool IsEmpty => Kind == ActionKind.None;

    public string Encode() => Kind switch
    {
        ActionKind.Skill => "s:" + Id,
        ActionKind.Item => "i:" + Id,
        ActionKind.General => "g:" + Id,
        _ => "",
    };

    /// <summary>Dosyadaki dize → başvuru. Çözülemeyen kimlik <see cref="None"/>:
    /// bir tür kaldırılırsa tuş boşalır, dize çöplü kalmaz.</summary>
    public static ActionRef Parse(string s)
    {
        // Needs a one-letter kind, a colon and at least one id character; "s:" alone yields None.
        if (s.Length <= 2 || s[1] != ':') return None;
        return s[0] switch
        {
            's' => new(ActionKind.Skill, s[2..]),
            'i' => new(ActionKind.Item, s[2..]),
            'g' => GeneralActions.Get(s[2..]) is null ? None : new(ActionKind.General, s[2..]),
            _ => None,
        };
    }
}
