using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Eylem çubuğunun durumu — iki sıra × 10, karakter başına, kalıcı.</summary>
public sealed class ActionBarLayout
{
    public const int PerBar = 10;
    public const int Bars = 2;
    public const int Total = PerBar * Bars;

    // Eski düzen (8 × 2) — eski kayıt her sıranın başına yerleştirilir.
    private const int OldPerBar = 8;
    private const int OldTotal = OldPerBar * Bars;

    private readonly ActionRef[] _slots = new ActionRef[Total];
    private readonly HashSet<string> _seen = new();

    private const string Section = "actionbar";
    private const string SettingsPath = "user://settings.cfg";

    /// <summary>Düzenin ait olduğu karakter (sunucu kimliği).</summary>
    public long CharacterId { get; private set; }

    /// <summary>Bu karakter için daha önce bir düzen kaydedilmiş miydi?</summary>
    public bool Loaded { get; private set; }
    public ActionRef this[int i] => i >= 0 && i < Total ? _slots[i] : ActionRef.None;

    public ActionBarLayout()
    {
        System.Array.Fill(_slots, ActionRef.None);
    }

    public void Load(long characterId)
    {
        CharacterId = characterId;
        System.Array.Fill(_slots, ActionRef.None);
        _seen.Clear();

        var cfg = new ConfigFile();
        // If the file is missing, cfg stays empty, so every character reads as not Loaded.
        cfg.Load(SettingsPath);
        string key = $"c{characterId}";
        Loaded = cfg.HasSectionKey(Section, key);
        // The arrays stay empty here. The caller is expected to fill them through ApplySkills.
        if (!Loaded) return; // bu karakterle ilk girişi — döşeme beceri listesiyle yapılır

        var parts = cfg.GetValue(Section, key, "").AsString().Split('|');
        // Eski düzende 16 yuva vardı (8 × 2): her sıranın ilk 8 yuvasına okunur.
        bool legacy = parts.Length == OldTotal;
        for (int i = 0; i < parts.Length; i++)
        {
            // Legacy index mapping with PerBar 10 and OldPerBar 8: parts 0–7 go to slots 0–7, and
            // parts 8–15 go to slots 10–17. Slots 8, 9, 18 and 19 stay empty.
            int slot = legacy ? (i < OldPerBar ? i : PerBar + i - OldPerBar) : i;
            if (slot < Total) _slots[slot] = ActionRef.Parse(parts[i]);
        }
        foreach (string id in cfg.GetValue(Section, key + "_seen", "").AsString()
                     .Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            _seen.Add(id);
        }
    }

    public void Save()
    {
        var cfg = new ConfigFile();
        cfg.Load(SettingsPath);
        string key = $"c{CharacterId}";
        cfg.SetValue(Section, key, string.Join("|", _slots.Select(s => s.Encode())));
        cfg.SetValue(Section, key + "_seen", string.Join(",", _seen));
        var err = cfg.Save(SettingsPath);
        if (err != Error.Ok) GD.PushWarning($"Eylem çubuğu kaydedilemedi: {err}");
        // Loaded becomes true even when the write failed, so ApplySkills does not keep treating
        // this as a first login.
        Loaded = true;
    }

    /// <summary>Beceri listesiyle düzeni tamamlar. Kilitli beceriler çubuktan kalkar ve görülmüşler
    /// arasından silinir; ilk kez görülen açık beceriler ilk boş yuvaya dizilir.
    /// <paramref name="placed"/> verilirse dizilen yuvalar oraya eklenir. Değişiklik olduysa
    /// <c>true</c>.</summary>
    public bool ApplySkills(IReadOnlyList<SkillInfo> skills, List<int>? placed = null)
    {
        // On a first login with no saved layout, a non-empty skill list counts as a change, so the
        // caller saves even if every skill is locked.
        bool changed = !Loaded && skills.Count > 0;

        foreach (var s in skills)
        {
            if (!s.Locked) continue;
            int at = IndexOf(ActionKind.Skill, s.Id);
            if (at >= 0)
            {
                _slots[at] = ActionRef.None;
                changed = true;
            }
            // Kilidi yeniden açıldığında tekrar yerleştirilebilsin diye görülmüşlerden çıkar.
            if (_seen.Remove(s.Id)) changed = true;
        }

        foreach (var s in skills)
        {
            // Only skills never seen before are considered. A skill the player removed by hand
            // stays in _seen and is not put back on later calls.
            if (s.Locked || !_seen.Add(s.Id)) continue;
            changed = true;
            // The skill may already sit in a slot (for example from a saved layout whose _seen
            // list was lost), so it is not placed twice.
            if (IndexOf(ActionKind.Skill, s.Id) < 0)
            {
                int free = FirstEmpty();
                // When the bar is full, the skill is still marked as seen and gets no slot.
                if (free >= 0)
                {
                    _slots[free] = new ActionRef(ActionKind.Skill, s.Id);
                    placed?.Add(free);
                }
            }
        }
        return changed;
    }

    public int IndexOf(ActionKind kind, string id)
    {
        for (int i = 0; i < Total; i++)
            if (_slots[i].Kind == kind && _slots[i].Id == id) return i;
        return -1;
    }

    /// <summary>Yuvaya eylem atar; aynı eylem başka yuvadaysa oradan kalkar.</summary>
    public void Set(int i, ActionRef a)
    {
        if (i < 0 || i >= Total) return;
        if (!a.IsEmpty)
        {
            int at = IndexOf(a.Kind, a.Id);
            // An action can occupy only one slot at a time. Assigning it here clears its previous
            // slot, so Set also moves an action.
            if (at >= 0 && at != i) _slots[at] = ActionRef.None;
        }
        _slots[i] = a;
    }

    public void Swap(int a, int b)
    {
        if (a < 0 || b < 0 || a >= Total || b >= Total) return;
        (_slots[a], _slots[b]) = (_slots[b], _slots[a]);
    }

    public int FirstEmpty() => System.Array.FindIndex(_slots, s => s.IsEmpty);

    public bool SecondBarUsed()
    {
        for (int i = PerBar; i < Total; i++)
            if (!_slots[i].IsEmpty) return true;
        return false;
    }
}
