using System.Collections.Generic;
using Godot;

namespace Evvelia.Client;

/// <summary>İstemcideki UI ikonları; yüklenenler önbellekte tutulur.</summary>
public static class UiIcons
{
    /// <summary>
    /// Missing files are cached as null too, so a file that is absent is probed only once per name.
    /// </summary>
    private static readonly Dictionary<string, Godot.Texture2D?> Cache = new();

    /// <param name="name">Dosya adı; assets/icons/ui/ altında. Dosya yoksa null.</param>
    public static Godot.Texture2D? Get(string name)
    {
        if (Cache.TryGetValue(name, out var cached)) return cached;
        var path = "res://assets/icons/ui/" + name + ".png";
        var tex = ResourceLoader.Exists(path)
            ? ResourceLoader.Load<Godot.Texture2D>(path, null, ResourceLoader.CacheMode.Reuse) : null;
        Cache[name] = tex;
        return tex;
    }

    /// <summary>Sabit boyutlu, fare olaylarını yok sayan ikon.</summary>
    public static TextureRect Rect(string name, float size) => new()
    {
        Texture = Get(name), CustomMinimumSize = new Vector2(size, size),
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        TextureFilter = CanvasItem.TextureFilterEnum.Linear, MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    /// <summary>Yol düğümü simgesi: verilen yetenek, açıklamada adı geçen yetenek, sonra stat anahtar kelimesi.</summary>
    public static Godot.Texture2D? PathNode(string description, string? grantSkill, IEnumerable<(string Id, string Title)> skills)
    {
        // A granted skill takes priority even when Icons.Skill returns null, so the text is not
        // searched at all in that case.
        if (grantSkill != null) return Icons.Skill(grantSkill);
        foreach (var (id, title) in skills)
            if (title.Length > 2 && description.Contains(title, System.StringComparison.Ordinal))
            {
                var icon = Icons.Skill(id);
                if (icon != null) return icon;
            }
        var d = description.ToLowerInvariant();
        (string Token, string File)[] rules =
        [
            ("zırh", "stat_armor"), ("kritik", "stat_crit"), ("iyileştirme", "stat_heal"),
            ("tehdit", "stat_threat"), ("can ", "stat_hp"), ("mana", "stat_mp"),
            ("hasar", "stat_attack"), ("saldırı", "stat_attack"),
        ];
        // Listede ilk gelen kural değil, metinde en önce geçen anahtar kazanır.
        int best = -1; string? file = null;
        foreach (var rule in rules)
        {
            int at = d.IndexOf(rule.Token, System.StringComparison.Ordinal);
            // A strictly smaller index is needed to replace the current best, so on a tie at the
            // same position the rule listed earlier is kept.
            if (at >= 0 && (best < 0 || at < best)) { best = at; file = rule.File; }
        }
        return file == null ? null : Get(file);
    }

    /// <summary>Bilinen yetenekler (id, başlık).</summary>
    public static (string Id, string Title)[] KnownSkills { get; set; } = System.Array.Empty<(string, string)>();

}

/// <summary>Ulak ikonları; UiIcons ile aynı önbellek deseni.</summary>
public static class UlakIcons
{
    /// <summary>
    /// This cache is separate from the one in UiIcons, so the same name under ui/ and under ulak/
    /// never collide.
    /// </summary>
    private static readonly Dictionary<string, Godot.Texture2D?> Cache = new();

    /// <param name="name">assets/icons/ulak/ altındaki dosya adı (örn. "mute_on").</param>
    public static Godot.Texture2D? Get(string name)
    {
        if (Cache.TryGetValue(name, out var cached)) return cached;
        var path = "res://assets/icons/ulak/" + name + ".png";
        var tex = ResourceLoader.Exists(path)
            ? ResourceLoader.Load<Godot.Texture2D>(path, null, ResourceLoader.CacheMode.Reuse)
            : null;
        Cache[name] = tex;
        return tex;
    }

    /// <summary>Sabit boyutlu, fare olaylarını yok sayan ikon.</summary>
    public static TextureRect Rect(string name, float size)
    {
        var tr = new TextureRect
        {
            Texture = Get(name),
            CustomMinimumSize = new Vector2(size, size),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Linear,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        return tr;
    }

    /// <summary>Olay sesini çalar; anahtar SoundMap'te yoksa sessizce geçer.</summary>
    public static void PlayEvent(string key)
    {
        var e = SoundMap.Event(key);
        // The fixed 0.03 argument is applied on every event call, while volume and pitch come from
        // the mapped event.
        if (e != null) Audio.I?.Play(e.Sound, e.Vol, "UI", e.Pitch, 0.03f);
    }
}
