// Stand-in for the game's server: the little content the stand-in world holds (items, skills,
// NPC and creature placements). Template ids are the ones the client looks for.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public static partial class Content
{
    public const float MapSize = 512;
    public const int PointsPerLevel = 5;
    public const int MaxLevel = 30;
    public const float DayLengthSeconds = 1440;
    public static readonly int[] Maps = { 1, 2, 4 };

    public static long XpToNext(int level) => 100L * level * level;

    /// <summary>Game hour: a day passes in <see cref="DayLengthSeconds"/>, starting at 10:00.</summary>
    public static float Hour(double seconds) => (float)((10 + seconds / DayLengthSeconds * 24) % 24);

    public static (float X, float Z) CampOf(Side side) => side == Side.BozkurtBoylari ? (448f, 448f) : (64f, 64f);

    public static int[] BaseStats(CharacterClass cls) => cls switch
    {
        CharacterClass.Alp => new[] { 12, 8, 11, 5, 5 },
        CharacterClass.Mergen => new[] { 7, 12, 9, 6, 7 },
        _ => new[] { 5, 6, 8, 11, 11 },
    };

    // ---- items ----

    static ItemTemplateInfo Gear(string id, string name, ItemType type, EquipSlot slot, int level, int attack, int armor,
        long price, CharacterClass[]? classes = null, ItemRarity rarity = ItemRarity.Common) =>
        new(id, name, "", type, slot, rarity, classes ?? Array.Empty<CharacterClass>(), level,
            new ItemStatsInfo(attack, armor, 0, 0, 0, 0), 1, price, price / 4, null, "");

    static ItemTemplateInfo Stack(string id, string name, ItemType type, long buy, long sell, ConsumableInfo? use = null, int stack = 20) =>
        new(id, name, "", type, EquipSlot.None, ItemRarity.Common, Array.Empty<CharacterClass>(), 1,
            default, stack, buy, sell, use, "");

    /// <summary>Every item: the base ones here, and each job group's own (<c>Items*</c> in its Content.*.cs).</summary>
    public static ItemTemplateInfo[] Items => _items ??= AllItems();
    static ItemTemplateInfo[]? _items;

    static ItemTemplateInfo[] AllItems()
    {
        var list = new List<ItemTemplateInfo>(BaseItems);
        ItemsCombat(list); ItemsQuests(list); ItemsSmith(list); ItemsCraft(list); ItemsMounts(list);
        ItemsMail(list); ItemsAchievements(list); ItemsBoy(list); ItemsSocial(list); ItemsTrade(list); ItemsZones(list);
        return list.ToArray();
    }

    static partial void ItemsCombat(List<ItemTemplateInfo> items);
    static partial void ItemsQuests(List<ItemTemplateInfo> items);
    static partial void ItemsSmith(List<ItemTemplateInfo> items);
    static partial void ItemsCraft(List<ItemTemplateInfo> items);
    static partial void ItemsMounts(List<ItemTemplateInfo> items);
    static partial void ItemsMail(List<ItemTemplateInfo> items);
    static partial void ItemsAchievements(List<ItemTemplateInfo> items);
    static partial void ItemsBoy(List<ItemTemplateInfo> items);
    static partial void ItemsSocial(List<ItemTemplateInfo> items);
    static partial void ItemsTrade(List<ItemTemplateInfo> items);
    static partial void ItemsZones(List<ItemTemplateInfo> items);

    static readonly ItemTemplateInfo[] BaseItems =
    {
        Gear("bakir_kilic", "Bakır Kılıç", ItemType.Weapon, EquipSlot.Weapon, 1, 6, 0, 40, new[] { CharacterClass.Alp }),
        Gear("demir_kilic", "Demir Kılıç", ItemType.Weapon, EquipSlot.Weapon, 1, 9, 0, 90, new[] { CharacterClass.Alp }),
        Gear("ayi_yayi", "Ayı Yayı", ItemType.Weapon, EquipSlot.Weapon, 1, 6, 0, 40, new[] { CharacterClass.Mergen }),
        Gear("kayin_yay", "Kayın Yay", ItemType.Weapon, EquipSlot.Weapon, 1, 9, 0, 90, new[] { CharacterClass.Mergen }),
        Gear("kam_asasi", "Kam Asası", ItemType.Weapon, EquipSlot.Weapon, 1, 6, 0, 40, new[] { CharacterClass.Kam }),
        Gear("davul_tokmagi", "Davul Tokmağı", ItemType.Weapon, EquipSlot.Weapon, 1, 9, 0, 90, new[] { CharacterClass.Kam }),
        Gear("kece_bork", "Keçe Börk", ItemType.Armor, EquipSlot.Head, 1, 0, 3, 30),
        Gear("kece_kaftan", "Keçe Kaftan", ItemType.Armor, EquipSlot.Body, 1, 0, 6, 60),
        Gear("deri_eldiven", "Deri Eldiven", ItemType.Armor, EquipSlot.Hands, 1, 0, 2, 25),
        Gear("carik", "Çarık", ItemType.Armor, EquipSlot.Feet, 1, 0, 2, 25),
        Stack("kimiz", "Kımız", ItemType.Consumable, 15, 3, new ConsumableInfo(60, 0, 0, 10)),
        Stack("ayran", "Ayran", ItemType.Consumable, 15, 3, new ConsumableInfo(0, 50, 0, 10)),
        Stack("kurt_postu", "Kurt Postu", ItemType.Junk, 0, 8),
        Stack("kurt_disi", "Kurt Dişi", ItemType.Junk, 0, 5),
    };

    static Dictionary<string, ItemTemplateInfo>? _byId;
    public static ItemTemplateInfo? Item(string? id) => id != null ? (_byId ??= Items.ToDictionary(i => i.Id)).GetValueOrDefault(id) : null;

    public static ItemCatalog Catalog => _catalog ??= new(Items, Upgrades());
    static ItemCatalog? _catalog;

    static UpgradeRulesInfo? Upgrades() { UpgradeRulesInfo? rules = null; UpgradeRules(ref rules); return rules; }
    static partial void UpgradeRules(ref UpgradeRulesInfo? rules);

    public static string StarterWeapon(CharacterClass cls) => cls switch
    {
        CharacterClass.Alp => "bakir_kilic",
        CharacterClass.Mergen => "ayi_yayi",
        _ => "kam_asasi",
    };

    /// <summary>A new character: a weapon in hand, a better one and potions in the bag, a little gold.</summary>
    public static void StartingKit(Character c)
    {
        c.Equipment[(int)EquipSlot.Weapon] = new ItemSlotInfo(ItemContainer.Equipment, (int)EquipSlot.Weapon, Guid.NewGuid(), StarterWeapon(c.Class), 1);
        c.Give(c.Class switch { CharacterClass.Alp => "demir_kilic", CharacterClass.Mergen => "kayin_yay", _ => "davul_tokmagi" }, 1);
        c.Give("kimiz", 3);
        c.Give("ayran", 2);
        c.Gold = 50;
    }

    // ---- skills ----

    static SkillInfo Skill(string id, string name, SkillTarget target, float cooldown, int mana, float range, int unlock,
        int amount, float cast = 0, float radius = 0) =>
        new(id, name, "", target, cooldown, mana, cast, range, radius, unlock, false,
            new[] { new SkillEffectInfo(target == SkillTarget.Ally || target == SkillTarget.Self ? "heal" : "damage", amount, 0, 0, radius, "", 0) });

    static readonly Dictionary<CharacterClass, SkillInfo[]> Skills = new()
    {
        [CharacterClass.Alp] = new[]
        {
            Skill("alp_yarma", "Yarma", SkillTarget.Enemy, 4, 10, 3, 1, 18),
            Skill("alp_bozkurt_hamlesi", "Bozkurt Hamlesi", SkillTarget.Enemy, 8, 15, 3, 1, 26),
            Skill("alp_savas_narasi", "Savaş Narası", SkillTarget.Self, 20, 20, 0, 3, 20),
            Skill("alp_demirdag", "Demirdağ", SkillTarget.Self, 30, 25, 0, 6, 30),
        },
        [CharacterClass.Mergen] = new[]
        {
            Skill("mergen_cifte_ok", "Çifte Ok", SkillTarget.Enemy, 4, 10, 25, 1, 16),
            Skill("mergen_zehirli_uc", "Zehirli Uç", SkillTarget.Enemy, 8, 15, 25, 1, 22),
            Skill("mergen_ok_yagmuru", "Ok Yağmuru", SkillTarget.Ground, 15, 25, 25, 3, 18, 0, 5),
            Skill("mergen_kartal_gozu", "Kartal Gözü", SkillTarget.Self, 30, 20, 0, 6, 0),
        },
        [CharacterClass.Kam] = new[]
        {
            Skill("kam_kara_yel", "Kara Yel", SkillTarget.Enemy, 3, 10, 22, 1, 18, 1),
            Skill("kam_erlik_zinciri", "Erlik Zinciri", SkillTarget.Enemy, 8, 15, 22, 1, 24),
            Skill("kam_ulgen_isigi", "Ülgen Işığı", SkillTarget.Ally, 10, 20, 22, 3, 40, 1),
            Skill("kam_davul", "Davul", SkillTarget.Self, 30, 20, 0, 6, 0),
        },
    };

    public static SkillInfo[] SkillsOf(CharacterClass cls, int level) =>
        Skills.GetValueOrDefault(cls, Array.Empty<SkillInfo>()).Select(s => s with { Locked = s.UnlockLevel > level }).ToArray();

    // ---- placements ----

    public sealed record Spawn(string Template, string Name, EntityKind Kind, float X, float Z, float Rotation = 0,
        Side Side = Side.None, int Level = 1, int Hp = 100, float Wander = 0);

    static IEnumerable<Spawn> Camp(Side side, string p, float cx, float cz, float f)
    {
        // f flips the offsets so that both camps face the map centre.
        yield return new Spawn($"{p}_tuccar", side == Side.AkBoylar ? "Tüccar Alpagu" : "Tüccar Sırga", EntityKind.Merchant, cx + 8 * f, cz - 6 * f, Side: side, Hp: 500);
        yield return new Spawn($"demirci_{p}", side == Side.AkBoylar ? "Demirci Kuştemir" : "Demirci Temürbuğa", EntityKind.Npc, cx - 6 * f, cz - 10 * f, Side: side, Hp: 500);
        yield return new Spawn($"san_agasi_{p}", "Şan Ağası", EntityKind.Npc, cx + 16 * f, cz + 8 * f, Side: side, Hp: 500);
        yield return new Spawn($"{p}_ambarci_ulas", "Ambarcı Ulaş", EntityKind.Npc, cx + 6 * f, cz - 10 * f, Side: side, Hp: 500);
        yield return new Spawn($"{p}_ulak_tan", "Ulak Tan", EntityKind.Npc, cx + 4.5f * f, cz - 8.5f * f, Side: side, Hp: 500);
        yield return new Spawn(side == Side.AkBoylar ? "ak_ayaz_ata" : "boz_kara_boke", side == Side.AkBoylar ? "Ayaz Ata" : "Kara Böke", EntityKind.QuestGiver, cx - 7 * f, cz + 7 * f, Side: side, Hp: 500);
        yield return new Spawn(side == Side.AkBoylar ? "ak_kam_isil_ana" : "boz_kam_tolun_hatun", side == Side.AkBoylar ? "Kam Işıl Ana" : "Kam Tolun Hatun", EntityKind.QuestGiver, cx + 7 * f, cz + 9 * f, Side: side, Hp: 500);
    }

    static IEnumerable<Spawn> Wolves(float cx, float cz)
    {
        // Outside the camp fence (radius 20.5), around the gates.
        for (int i = 0; i < 6; i++)
        {
            float a = MathF.PI / 4 + i * MathF.Tau / 6, r = 30 + 4 * (i % 3);
            yield return new Spawn("kara_kurt", "Kara Kurt", EntityKind.Monster, cx + MathF.Cos(a) * r, cz + MathF.Sin(a) * r,
                Level: 2, Hp: 60, Wander: 4);
        }
    }

    /// <summary>A map's placements: the camps and wolves here, and each job group's own (<c>Spawns*</c>).</summary>
    public static IEnumerable<Spawn> SpawnsOf(int map)
    {
        var list = new List<Spawn>();
        if (map == 1)
            list.AddRange(Camp(Side.AkBoylar, "ak", 64, 64, 1).Concat(Camp(Side.BozkurtBoylari, "boz", 448, 448, -1))
                .Concat(Wolves(64, 64)).Concat(Wolves(448, 448)));
        SpawnsCombat(map, list); SpawnsQuests(map, list); SpawnsCraft(map, list); SpawnsMail(map, list);
        SpawnsBoy(map, list); SpawnsZones(map, list);
        return list;
    }

    static partial void SpawnsCombat(int map, List<Spawn> spawns);
    static partial void SpawnsQuests(int map, List<Spawn> spawns);
    static partial void SpawnsCraft(int map, List<Spawn> spawns);
    static partial void SpawnsMail(int map, List<Spawn> spawns);
    static partial void SpawnsBoy(int map, List<Spawn> spawns);
    static partial void SpawnsZones(int map, List<Spawn> spawns);
}
