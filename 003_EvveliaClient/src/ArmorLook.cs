/*
 * Turns a character's gear into a four-slot armor look (tier 0-3 per head, body, hands and feet,
 * −1 when the slot is empty, plus a glow rarity), then dresses a Godot model with matching kit
 * meshes. Tiers come from an embedded appearance.json table that is loaded lazily on first use,
 * from rarity and level-requirement rules as a fallback, or from the character level alone.
 * Lookups through GearLook need SetCatalog to run first; until then FromLook returns null. Dress
 * reads the look, attaches meshes whose names encode slot, tier, side and bone, and then hides the
 * body parts the armor covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Evvelia.Shared;
using EquipSlot = Evvelia.Shared.EquipSlot;  
using Side = Evvelia.Shared.Side;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Bir karakterin kıyafet görünüşü: her parça kıyafetin 0-3 çekirdek görünüşü (−1 = takılı değil).
/// </summary>
public readonly record struct ArmorLook(sbyte Head, sbyte Body, sbyte Hands, sbyte Feet, ItemRarity Glow)
{
    /// <summary>Çırılçıplak (menü önizlemesi için).</summary>
    public static readonly ArmorLook None = new(-1, -1, -1, -1, ItemRarity.Common);

    /// <summary>
    /// Index 0 is Head, 1 Body, 2 Hands; every other value, negatives included, falls through to
    /// Feet. Dress relies on this order matching SlotNames and EquipSlots.
    /// </summary>
    public int this[int slot] => slot switch { 0 => Head, 1 => Body, 2 => Hands, _ => Feet };

    public override string ToString() => $"baş {Head}, gövde {Body}, el {Hands}, ayak {Feet}";
}

/// <summary>
/// Kıyafet görünüşü — üç yol:
/// (1) Sahte-oyuncu gölgeleri üzerinden gerçek katalog (<c>SetCatalog</c> + <c>FromLook</c>/
/// <c>FromPieces</c>); (2) <c>appearance.json</c> tablosu — parça → 0 deri/1 demir/2 altın/3 efsane;
/// (3) seviye yolu (<c>FromLevel</c>).
/// </summary>
public static class Armor
{
    public const string Dir = "res://assets/armor/";

    // appearance.json: item id → zırh görünüşü (0-3), rarity → varsayılan, seviye kademeleri.
    private static Dictionary<string, int> _items;

    /// <summary>
    /// Default tiers, used when the JSON has no rarity_tier. JSON keys overwrite entries by enum
    /// name, and a rarity missing from the map reads as 0 through GetValueOrDefault.
    /// </summary>
    private static readonly Dictionary<ItemRarity, int> RarityTier = new()
    {
        [ItemRarity.Common] = 0,
        [ItemRarity.Rare] = 1,
        [ItemRarity.Epic] = 2,
        [ItemRarity.Legendary] = 3,
    };

    /// <summary>
    /// Minimum item level requirement that earns the +1 tier bonus in TierOf.
    /// </summary>
    private static int _levelBonusFrom = 16;

    /// <summary>
    /// Pairs of (minimum level, tier). TierForLevel keeps the last pair that matches, so the list
    /// must be sorted by ascending level.
    /// </summary>
    private static readonly List<(int, int)> LevelTiers = new() { (1, 0), (5, 1), (12, 2), (20, 3) };

    private static void EnsureLoaded()
    {
        // A non-null _items marks the table as loaded. It is assigned before reading, so a missing
        // or broken resource is never retried. Any values parsed before an exception stay in
        // place.
        if (_items is not null) return;
        _items = new();
        try
        {
            using var s = typeof(Armor).Assembly.GetManifestResourceStream("appearance.json");
            if (s is null) { GD.PushWarning("[zırh] appearance.json gömülü değil: kural kullanılıyor"); return; }
            using var doc = JsonDocument.Parse(s);
            var root = doc.RootElement;
            if (root.TryGetProperty("items", out var items))
                foreach (var p in items.EnumerateObject()) _items[p.Name] = p.Value.GetInt32();
            if (root.TryGetProperty("rarity_tier", out var rt))
                foreach (var p in rt.EnumerateObject())
                    if (Enum.TryParse<ItemRarity>(p.Name, out var r)) RarityTier[r] = p.Value.GetInt32();
            if (root.TryGetProperty("level_bonus_from", out var lf)) _levelBonusFrom = lf.GetInt32();
            if (root.TryGetProperty("level_tier", out var lv))
            {
                // The JSON list replaces the default tiers completely. Each element must be a
                // two-item array of [level, tier].
                LevelTiers.Clear();
                foreach (var e in lv.EnumerateArray()) LevelTiers.Add((e[0].GetInt32(), e[1].GetInt32()));
            }
        }
        catch (Exception ex) { GD.PushWarning($"[zırh] appearance.json okunamadı: {ex.Message}"); }
    }

    /// <summary>Eşya → zırh görünüşü (tablo yoksa rarity → 0..3, 16+ seviye +1 sınıfı).</summary>
    public static int TierOf(string id, ItemRarity rarity, int levelReq)
    {
        EnsureLoaded();
        // Table entries take priority over the rules and are clamped, so a stored 5 yields 3.
        if (_items.TryGetValue(id, out var t)) return Math.Clamp(t, 0, 3);
        int tier = RarityTier.GetValueOrDefault(rarity);
        // Examples with the defaults: Rare (1) with levelReq 16 gives 2; Epic (2) with levelReq 20
        // gives 3; Legendary stays 3 whatever its level.
        return tier >= 3 ? 3 : Math.Min(3, tier + (levelReq >= _levelBonusFrom ? 1 : 0));
    }

    /// <summary>Görünür seviye → zırh kademesi (seviye yolu, kuşanılan eşyadan bağımsız).</summary>
    public static int TierForLevel(int level)
    {
        EnsureLoaded();
        int t = 0;
        // With the defaults, level 13 passes (1,0), (5,1) and (12,2) and gives 2; level 0 matches
        // nothing and stays 0.
        foreach (var (lv, tier) in LevelTiers) if (level >= lv) t = tier;
        return t;
    }

    public static ArmorLook FromLevel(int level)
    {
        sbyte t = (sbyte)TierForLevel(level);
        // All four slots share one tier, and the glow comes from the level rather than from the
        // items.
        return new ArmorLook(t, t, t, t, Avatar.RarityForLevel(level));
    }

    public static ArmorLook FromItems(ItemState items)
    {
        Span<sbyte> t = stackalloc sbyte[4];
        var best = ItemRarity.Common;
        for (int i = 0; i < 4; i++)
        {
            t[i] = -1;
            // An empty slot passes a null TemplateId to Template. A null template leaves that slot
            // at −1.
            var it = items.Template(items.Equipment[(int)EquipSlots[i]]?.TemplateId);
            if (it is null) continue;
            t[i] = (sbyte)TierOf(it.Id, it.Rarity, it.LevelReq);
            // Only tier-3 pieces feed the glow, and the highest rarity among them wins.
            if (t[i] == 3 && it.Rarity > best) best = it.Rarity;
        }
        // The glow never drops below Epic, so a set with no tier-3 piece still glows as Epic.
        return new ArmorLook(t[0], t[1], t[2], t[3], best >= ItemRarity.Epic ? best : ItemRarity.Epic);
    }

    // ---- Sahte-oyuncu gölgeleri (gerçek katalog: id+path indeksiyle) ----

    private static ItemTemplateInfo[] _catalog = Array.Empty<ItemTemplateInfo>();
    /// <summary>
    /// Server ids of regalia paths, indexed 1-based by GearLook.Path.
    /// </summary>
    private static string[] _pathIds = Array.Empty<string>();

    public static void SetCatalog(ItemCatalog c)
    {
        _catalog = c.Items;
        _pathIds = c.PathIds ?? Array.Empty<string>();
    }

    /// <summary>
    /// GearLook values are 1-based catalog indexes, so v=1 reads _catalog[0]. A value of 0 or one
    /// past the end means no item.
    /// </summary>
    private static ItemTemplateInfo LookItem(ushort v) => v == 0 || v > _catalog.Length ? null : _catalog[v - 1];
    /// <summary>Regalya yolunun sunucu id'si.</summary>
    public static string PathOf(GearLook look) => look.Path <= 0 || look.Path > _pathIds.Length ? null : _pathIds[look.Path - 1];

    public static ArmorLook? FromLook(GearLook look)
    {
        // Null tells the caller that no catalog has been set, so it can fall back to another
        // source.
        if (_catalog.Length == 0) return null;
        return Build(EquipSlots.Select(s => LookItem(look[s]) is { } it ? ((string, ItemRarity, int)?)(it.Id, it.Rarity, it.LevelReq) : null));
    }

    /// <summary>
    /// Rarities of the main-hand and off-hand items, each null when that slot is empty or out of
    /// range.
    /// </summary>
    public static (ItemRarity? R, ItemRarity? L) WeaponsOf(GearLook look) =>
        (LookItem(look.Weapon)?.Rarity, LookItem(look.Offhand)?.Rarity);

    /// <summary>Panel önizlemesi: üzerindeki parçaların (Equipment sırası) zırh kademesi + ışıma.</summary>
    public static ArmorLook FromPieces(GearPiece[] gear)
    {
        ArmorLook look = Build(EquipSlots.Select(s =>
        {
            // The first piece for each slot wins, and later duplicates are ignored. A null gear
            // array makes every slot empty.
            var g = gear?.FirstOrDefault(g => g.Slot == s);
            // A piece with a null or empty TemplateId counts as not equipped.
            return g is { TemplateId: { Length: > 0 } } p ? ((string, ItemRarity, int)?)(p.TemplateId, p.Rarity, p.LevelReq) : null;
        }));
        return look;
    }

    public static (ItemRarity? R, ItemRarity? L) WeaponsOf(GearPiece[] gear)
    {
        var main = gear?.FirstOrDefault(g => g.Slot == EquipSlot.Weapon);
        var off = gear?.FirstOrDefault(g => g.Slot == EquipSlot.Offhand);
        // The same empty-id rule as FromPieces, applied to the two weapon slots.
        return (main is { TemplateId.Length: > 0 } m ? (ItemRarity?)m.Rarity : null,
                off is { TemplateId.Length: > 0 } o ? (ItemRarity?)o.Rarity : null);
    }

    /// <summary>Dört parçanın (baş→gövde→el→ayak) zırh görünüşü; ışıma en az Unique.</summary>
    private static ArmorLook Build(IEnumerable<(string TemplateId, ItemRarity Rarity, int LevelReq)?> slots)
    {
        Span<sbyte> t = stackalloc sbyte[4];
        var best = ItemRarity.Common;
        int n = 0;
        foreach (var it in slots)
        {
            // Each slot starts at −1 and gets a tier only when a piece is present.
            t[n] = -1;
            if (it is { } x)
            {
                t[n] = (sbyte)TierOf(x.TemplateId, x.Rarity, x.LevelReq);
                if (t[n] == 3 && x.Rarity > best) best = x.Rarity;
            }
            // Stops after four entries so the span index stays in bounds.
            if (++n == 4) break;
        }
        return new ArmorLook(t[0], t[1], t[2], t[3], best >= ItemRarity.Epic ? best : ItemRarity.Epic);
    }

    /// <summary>Kam yolunun efsane zırh tarafı: Kam-Kara → boz, Kam-Ak → ak; diğerleri yok.</summary>
    public static string RegaliaSide(CharacterClass cls, string pathId) =>
        cls != CharacterClass.Kam ? null : pathId switch { "kam_kara" => "boz", "kam_ak" => "ak", _ => null };

    /// <summary>Sınıfın zırh kiti dosyası.</summary>
    public static string KitPath(CharacterClass cls) => Dir + "zirh_" + (cls switch
    {
        CharacterClass.Mergen => "mergen",
        CharacterClass.Kam => "kam",
        _ => "alp",
    }) + ".glb";

    /// <summary>Modeli giydirir: her parçanın kit modelleri kemiğe takılır; eklenen düğümleri döndürür.</summary>
    public static List<Node> Dress(Node3D model, CharacterClass cls, Side side, ArmorLook look, string pathId = null)
    {
        var dressed = new List<Node>();
        string kit = KitPath(cls);
        IReadOnlyList<string> names = Models.KitModelNames(kit);
        // Any side other than BozkurtBoylari uses the "ak" tag.
        string sideTag = side == Side.BozkurtBoylari ? "boz" : "ak";
        string regalia = RegaliaSide(cls, pathId);
        StandardMaterial3D glowMat = null;
        for (int i = 0; i < 4; i++)
        {
            int tier = look[i];
            if (tier < 0) continue;
            // Only tier-3 pieces take the regalia tag, and only when RegaliaSide returns one for
            // this class and path.
            string tag = tier == 3 && regalia is not null ? regalia : sideTag;
            // The side-specific prefix is checked before the shared "_x__" prefix. For example,
            // with own = "bas1_ak__", the name "bas1_ak__Head__isik" leaves rest "Head__isik";
            // that gives glow true and bone "Head", with 6 being the length of "__isik".
            string own = $"{SlotNames[i]}{tier}_{tag}__";
            string shared = $"{SlotNames[i]}{tier}_x__";
            foreach (var name in names)
            {
                string prefix = name.StartsWith(own, StringComparison.Ordinal) ? own
                    : name.StartsWith(shared, StringComparison.Ordinal) ? shared : null;
                if (prefix is null) continue;
                string rest = name.Substring(prefix.Length);
                bool glow = rest.EndsWith("__isik", StringComparison.Ordinal);
                string bone = glow ? rest.Substring(0, rest.Length - 6) : rest;
                // Meshes whose bone the model lacks are skipped.
                if (Models.BoneRestInRoot(model, bone) is not { } at) continue;
                var piece = Models.Prop(kit, name, 1f, !glow);
                if (piece is null) continue;
                piece.Name = "Zirh_" + name;
                if (glow)
                {
                    // One glow material is created per Dress call and shared by every glow mesh in
                    // it.
                    glowMat ??= GlowMaterial(look.Glow);
                    foreach (var mi in piece.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
                        mi.MaterialOverride = glowMat;
                }
                // FemaleShape runs only for the body slot. The flag is true just for Kam at tier
                // 3.
                if (i == 1) Models.FemaleShape(model, bone, piece, cls == CharacterClass.Kam && tier == 3);
                // A piece that fails to attach is freed. On success the node it was placed under
                // is recorded, and the caller receives that list.
                if (!Models.AttachToBone(model, bone, piece, Models.FitPiece(model, bone, at)))
                    piece.Free();
                else
                    dressed.Add(piece.GetParent());
            }
        }
        // Tells Models whether body armor is worn.
        Models.UnderArmor(model, look.Body >= 0);
        dressed.AddRange(KarakterEk.Dress(model, cls, side, look));
        // Runs last, after every piece is attached, so covered body meshes are hidden.
        HideCovered(model, look, cls);
        return dressed;
    }

    private static StandardMaterial3D GlowMaterial(ItemRarity rarity)
    {
        // The rarity colour, lightened by 0.25, is used for both albedo and emission, with
        // emission at 2.2× energy and no shading.
        Color c = ItemState.RarityColor(rarity).Lightened(0.25f);
        return new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = c,
            EmissionEnabled = true,
            Emission = c,
            EmissionEnergyMultiplier = 2.2f,
        };
    }

    /// <summary>Zırhın örttüğü beden parçalarını gizler (başlık varken saç/kapüşon, gövde varken omuzluk).</summary>
    private static void HideCovered(Node3D model, ArmorLook look, CharacterClass cls)
    {
        // For Kam, HideLegs gets true only when body armor is worn.
        Models.HideLegs(model, cls == CharacterClass.Kam && look.Body >= 0);
        foreach (var mi in model.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
        {
            string n = mi.Name.ToString();
            // Hood meshes and hair other than beard and long hair count as covered by a helmet.
            bool underHead = n.EndsWith("_Ranger_Head_Hood", StringComparison.Ordinal)
                || (n.StartsWith("Hair_", StringComparison.Ordinal) && n is not ("Hair_Beard" or "Hair_Long"));
            // Visibility is set both ways, so dressing again without that slot shows the mesh
            // again.
            if (underHead) mi.Visible = look.Head < 0;
            else if (n.Contains("_Ranger_Acc_Pauldron", StringComparison.Ordinal)) mi.Visible = look.Body < 0;
        }
    }

    /// <summary>Kit model adlarındaki parça önekleri (baş, gövde, el, ayak).</summary>
    private static readonly string[] SlotNames = { "bas", "govde", "el", "ayak" };

    /// <summary>
    /// The order must match SlotNames and the ArmorLook indexer: head, body, hands, feet.
    /// </summary>
    private static readonly EquipSlot[] EquipSlots = { EquipSlot.Head, EquipSlot.Body, EquipSlot.Hands, EquipSlot.Feet };
}
