/*
 * Turns skill, item, aura, path and achievement ids into textures, using an id-to-resource-path
 * map read from an embedded JSON manifest resource on the first lookup. Every lookup goes through
 * Map, which loads the maps, and Get caches each result, including null, under a "kind/id" key, so
 * each missing id is printed only once. Source and the Has checks build on the same maps, and
 * Coverage compares content ids with them. ItemIcon wraps the texture, or a fallback colour, in a
 * bordered panel.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// İkon sistemi: `assets/icons.json` kimlik→resim haritası gömülüdür (yeni kimlik =
/// yalnız JSON satırı + PNG; kod değişmez). Bulunmayan kimlik baş harfe/düz renge düşer
/// ve bir kez loglanır.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Null results are cached too, so a missing icon is not looked up again. Has bypasses this
    /// cache.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Cache = new();
    /// <summary>
    /// HashSet.Add returns true only the first time, which limits each missing-icon message to one
    /// print per key.
    /// </summary>
    private static readonly HashSet<string> Logged = new();
    private static Dictionary<string, string> _skills;
    private static Dictionary<string, string> _items;
    private static Dictionary<string, string> _auras;
    private static Dictionary<string, string> _paths;
    private static Dictionary<string, string> _ach;

    /// <summary>Şimdiye kadar eksik diye loglanan kimlikler.</summary>
    public static IReadOnlyCollection<string> MissingLogged => Logged;

    private static void EnsureLoaded()
    {
        // All five maps are created before the read. If the resource is missing or unreadable,
        // they stay empty, are never read again, and every lookup returns null.
        if (_skills != null) return;
        _skills = new(); _items = new(); _auras = new(); _paths = new(); _ach = new();
        try
        {
            using var s = typeof(Icons).Assembly.GetManifestResourceStream("icons.json");
            if (s == null) { GD.PushWarning("[ikon] icons.json gömülü değil: ikonlar yerine baş harfler"); return; }
            using var doc = JsonDocument.Parse(s);
            Read(doc.RootElement, "skills", _skills);
            Read(doc.RootElement, "items", _items);
            Read(doc.RootElement, "auras", _auras);
            Read(doc.RootElement, "paths", _paths);
            Read(doc.RootElement, "achievements", _ach);
        }
        catch (System.Exception e) { GD.PushWarning("[ikon] icons.json okunamadı: " + e.Message); }
    }

    private static void Read(JsonElement root, string key, Dictionary<string, string> into)
    {
        // A missing section, or one that is not an object, leaves its map empty. Non-string values
        // are skipped. If a name repeats, the indexer keeps the last value.
        if (!root.TryGetProperty(key, out var o) || o.ValueKind != JsonValueKind.Object) return;
        foreach (var p in o.EnumerateObject())
            if (p.Value.ValueKind == JsonValueKind.String) into[p.Name] = p.Value.GetString();
    }

    public static Texture2D Skill(string id) => Get("skills", id);
    public static Texture2D Item(string id) => Get("items", id);
    public static Texture2D Path(string id) => Get("paths", id);
    public static Texture2D Achievement(string id) => Get("achievements", id);
    public static Texture2D Aura(string type) => Get("auras", type);

    /// <summary>Etki satırının baş ikonu: kaynak bir beceri mi, eşya mı. Haritada
    /// bulunmayan kaynak bir kez loglanır ve null döner; çağıran metne düşer.</summary>
    public static Texture2D Source(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // Skills are checked before items, so an id found in both resolves as a skill. Only
        // presence in the map is checked here, so Skill or Item can still return null when the
        // file is absent.
        if (Map("skills").ContainsKey(id)) return Skill(id);
        if (Map("items").ContainsKey(id)) return Item(id);
        // The "source/" prefix keeps this message separate from the "kind/id" keys that Get logs.
        if (Logged.Add("source/" + id)) GD.Print("[ikon] eksik: etki kaynağı " + id);
        return null;
    }

    public static bool HasSkill(string id) => Has("skills", id);
    public static bool HasItem(string id) => Has("items", id);
    public static bool HasAura(string id) => Has("auras", id);

    private static Dictionary<string, string> Map(string kind)
    {
        EnsureLoaded();
        // Any unrecognised kind falls through to the aura map.
        return kind switch { "skills" => _skills, "items" => _items, "paths" => _paths, "achievements" => _ach, _ => _auras };
    }

    /// <summary>Kimlik haritada var ve gösterdiği dosya gerçekten bulunuyor mu.</summary>
    private static bool Has(string kind, string id)
        => Map(kind).TryGetValue(id, out var r) && ResourceLoader.Exists(r);

    /// <summary>Kimliğin resmini yükler ve önbelleğe alır; bulunmazsa bir kez loglar
    /// ve null döner.</summary>
    private static Texture2D Get(string kind, string id)
    {
        // Null or empty ids return early and are neither cached nor logged.
        if (string.IsNullOrEmpty(id)) return null;
        var key = kind + "/" + id;
        if (Cache.TryGetValue(key, out var tex)) return tex;
        tex = null;
        // ResourceLoader.Exists is checked first, so a mapped path whose file is absent gives null
        // without calling Load.
        if (Map(kind).TryGetValue(id, out var res) && ResourceLoader.Exists(res))
            tex = ResourceLoader.Load<Texture2D>(res);
        if (tex == null && Logged.Add(key))
            GD.Print("[ikon] eksik: " + key + " (baş harf/düz renk gösteriliyor)");
        Cache[key] = tex;
        return tex;
    }

    /// <summary>İkon kapsamı: verilen eşya/beceri kimlikleri ile içerik dosyalarındaki
    /// beceri, yol ve başarımlar arasında ikonu olmayanları listeler.</summary>
    public static (int, int, int, List<string>) Coverage(
        System.Collections.Generic.IEnumerable<string> itemIds,
        System.Collections.Generic.IEnumerable<string> skillIds)
    {
        // "attack" is always counted. A line such as "- id: slash" becomes " slash" after
        // Substring(5), then "slash" after Trim.
        var allSkills = new HashSet<string>(skillIds) { "attack" };
        var yamlPath = ProjectSettings.GlobalizePath("res://../content/skills.yaml");
        if (System.IO.File.Exists(yamlPath))
            foreach (var l in System.IO.File.ReadLines(yamlPath))
                if (l.StartsWith("- id:")) allSkills.Add(l.Substring(5).Trim());
        // paths.yaml — kökler '  - id:' girintili.
        var allPaths = new List<string>();
        // Only lines with exactly two leading spaces match. For example, "  - id: warrior" yields
        // "warrior" after Substring(7).
        var pathsPath = ProjectSettings.GlobalizePath("res://../content/paths.yaml");
        if (System.IO.File.Exists(pathsPath))
            foreach (var l in System.IO.File.ReadLines(pathsPath))
                if (l.StartsWith("  - id:")) allPaths.Add(l.Substring(7).Trim());
        var allAch = new List<string>();
        var achPath = ProjectSettings.GlobalizePath("res://../content/achievements.yaml");
        if (System.IO.File.Exists(achPath))
            foreach (var l in System.IO.File.ReadLines(achPath))
                if (l.StartsWith("- { id: ")) allAch.Add(l.Substring(8, l.IndexOf(',') - 8).Trim());
        var items = new HashSet<string>(itemIds);
        var auraKeys = new[] { "buff", "debuff", "dot", "hot", "stun", "root", "shield" };
        // Items, skills and auras are checked with Has, which tests the map and the file without
        // caching. Paths and achievements go through Get, so a missing one is also cached and
        // logged. The combined list is sorted ordinally.
        var missing = items.Where(i => !HasItem(i)).Select(i => "items/" + i)
            .Concat(allSkills.Where(s => !HasSkill(s)).Select(s => "skills/" + s))
            .Concat(auraKeys.Where(a => !HasAura(a)).Select(a => "auras/" + a))
            .Concat(allPaths.Where(p => Path(p) == null).Select(p => "paths/" + p))
            .Concat(allAch.Where(a => Achievement(a) == null).Select(a => "achievements/" + a))
            .OrderBy(x => x, System.StringComparer.Ordinal).ToList();
        // The counts cover items, skills (including "attack") and the seven fixed aura keys. Paths
        // and achievements appear only in the missing list.
        return (items.Count, allSkills.Count, auraKeys.Length, missing);
    }

    /// <summary>Eşya kutucuğu: resim + rarity çerçevesi; resim yoksa ikon rengiyle
    /// düz kutu.</summary>
    public static Godot.Control ItemIcon(ItemTemplateInfo t, string id, int size, int border = 2)
    {
        var p = new Godot.PanelContainer { CustomMinimumSize = new Godot.Vector2(size, size), MouseFilter = Godot.Control.MouseFilterEnum.Pass };
        // The template's Id takes precedence over the id argument.
        var tex = Item(t?.Id ?? id);
        // With a texture, the background is a dark fill. Without one, it uses the template's icon
        // colour, or gray when there is no template.
        var col = tex != null ? new Godot.Color(0.08f, 0.09f, 0.08f, 0.92f) : (t == null ? Godot.Colors.Gray : ItemState.IconColor(t));
        var box = new Godot.StyleBoxFlat
        {
            BgColor = col,
            BorderColor = t == null ? Godot.Colors.DimGray : ItemState.RarityColor(t.Rarity),
            BorderWidthBottom = border, BorderWidthTop = border, BorderWidthLeft = border, BorderWidthRight = border,
            CornerRadiusBottomLeft = 3, CornerRadiusBottomRight = 3, CornerRadiusTopLeft = 3, CornerRadiusTopRight = 3,
        };
        p.AddThemeStyleboxOverride("panel", box);
        if (tex != null)
            p.AddChild(new Godot.TextureRect { Texture = tex, ExpandMode = Godot.TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = Godot.TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter = Godot.Control.MouseFilterEnum.Ignore });
        return p;
    }

}
