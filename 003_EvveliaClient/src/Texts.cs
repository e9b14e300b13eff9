/*
 * Turns game identifiers (server refusal codes, enum values, skill and item ids, reason strings)
 * into the Turkish sentences the player reads, and holds the fixed labels for windows, menus,
 * plates and tips. Nearly every member is a pure switch or string interpolation: a known case
 * returns fixed wording, and an unknown one falls back to the raw id, the enum's ToString, an
 * empty string or a generic refusal that embeds the code. Some tables feed into others: Exception
 * and Disconnect end in ErrorCode, TradeClosedReason ends in TradeError, and ItemError, GoldReason
 * and TradeError reuse the Smith and Trade constants. Methods that name keys read the live
 * bindings through Keybinds.Label when called, so their text follows rebinding. DailyReset is the
 * only member that reads the clock, and no state is kept besides the constants and the lore tip
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>All the player-side wording, in one place.</summary>
public static class Texts
{
    // --- Crafting & dailies ---
    public const string CraftTitle = "Zanaat";
    /// <summary>
    /// DailyKindName also returns this constant for craft tasks, so changing the button wording
    /// changes the daily task label too.
    /// </summary>
    public const string CraftButton = "Üret";
    public const string CraftNoRecipe = "Soldan bir tarif seç.";
    /// <summary>
    /// Shown in place of the crafting window's contents when no crafting data is held yet.
    /// </summary>
    public const string CraftNoCatalog = "Zanaat bilgisi henüz gelmedi.";
    public const string DailyTitle = "Günlük İşler";
    public const string DailyClaim = "Ödülü al";
    public const string DailyClaimed = "Ödül alındı";
    /// <summary>
    /// A short node status word, separate from NodePlate, which builds its own two-line plate.
    /// </summary>
    public const string NodeDepleted = "Tükendi";
    public const string NoNodeNear = "Yakında toplanacak bir şey yok.";
    public const string NodeGatheringSelf = "Topluyorsun…";

    /// <summary>The cast-gauge verb for a gather.</summary>
    public static string GatherVerb(string resourceId) => resourceId switch
    {
        "sifali_ot" => "Ot topluyorsun",
        "kayin_odunu" => "Odun kesiyorsun",
        "demir_cevheri" or "kara_tas" => "Kazıyorsun",
        _ => "Topluyorsun",
    };

    /// <summary>
    /// Used for other players' cast bars, where the node's display name stands in for the verb that
    /// GatherVerb gives the local player.
    /// </summary>
    public static string GatherOther(string nodeName) => $"Topluyor: {nodeName}";
    /// <summary>
    /// The caller passes the key's label as a string, unlike NodePlate, which looks up the Interact
    /// binding itself.
    /// </summary>
    public static string NodeGatherable(string key) => $"Toplanabilir · {key} / sağ tık";
    /// <summary>
    /// Also takes the key label from the caller; it invites the player to try the same node while
    /// someone else is working it.
    /// </summary>
    public static string NodeGatheringOther(string key) => $"Başkası topluyor · {key} ile sen de dene";
    /// <summary>What one gather gives.</summary>
    public static string NodeYield(string item, int min, int max) =>
        min == max ? $"Verir: {item} ×{min}" : $"Verir: {item} ×{min}–{max}";
    /// <summary>
    /// The first number is the required level and the second is the player's own, so (name, 10, 4)
    /// reads "Gereken: name 10. seviye (sende 4)".
    /// </summary>
    public static string NodeRequirement(string profession, int minSkill, int mine) =>
        $"Gereken: {profession} {minSkill}. seviye (sende {mine})";
    /// <summary>The world plate over a gathering node — its name, and whether there's anything to take.</summary>
    public static string NodePlate(string name, bool available) =>
        available ? $"{name}\nToplanabilir ({Keybinds.Label(GameAction.Interact)} / sağ tık)" : $"{name}\nTükendi";
    /// <summary>
    /// Only Gather gets the gathering word; every other ProfessionKind value, including any that
    /// might be added to the enum, is labelled as production.
    /// </summary>
    public static string ProfessionKindName(ProfessionKind k) => k == ProfessionKind.Gather ? "Toplama" : "Üretim";
    /// <summary>
    /// The level is printed as an ordinal with a trailing dot, the Turkish way, so 5 becomes "5.
    /// seviyeye".
    /// </summary>
    public static string ProfessionLevelUp(string name, int level) => $"{name} {level}. seviyeye çıktı!";
    /// <summary>
    /// A quantity above 1 adds "×n"; 1, 0 or a negative value shows the bare item name.
    /// </summary>
    public static string CraftDone(string item, int quantity) =>
        quantity > 1 ? $"Üretildi: {item} ×{quantity}" : $"Üretildi: {item}";
    /// <summary>
    /// Kinds other than Kill, Gather and Craft map to an empty string rather than the enum name.
    /// </summary>
    public static string DailyKindName(DailyTaskKind k) => k switch
    {
        DailyTaskKind.Kill => "Öldür",
        DailyTaskKind.Gather => "Topla",
        DailyTaskKind.Craft => CraftButton,
        _ => "",
    };
    /// <summary>
    /// The claim hint names the key currently bound to Quests, so the text changes when the player
    /// rebinds it.
    /// </summary>
    public static string DailyDone(string title) => $"Günlük iş bitti: {title} — ödülünü al ({Keybinds.Label(GameAction.Quests)})";
    /// <summary>
    /// resetAtUnixMs is an absolute UTC time in milliseconds since the Unix epoch; the method
    /// compares it with the current UTC clock each time it is called.
    /// </summary>
    public static string DailyReset(long resetAtUnixMs)
    {
        // The remaining time is clamped at zero, so a reset time in the past behaves like "less
        // than a minute left" and never yields a negative span.
        var left = TimeSpan.FromMilliseconds(Math.Max(0, resetAtUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        // Three bands: under one minute gives the "almost" sentence; under one hour gives whole
        // minutes; otherwise whole hours plus the Minutes component (0–59). For example 45 minutes
        // left gives "45 dk", 90 minutes gives "1 sa 30 dk", and 59 seconds gives the "almost"
        // text.
        return left.TotalMinutes < 1 ? "Yenilenmesine az kaldı" : left.TotalHours < 1
            ? $"Yenilenmesine {left.Minutes} dk" : $"Yenilenmesine {(int)left.TotalHours} sa {left.Minutes} dk";
    }

    // --- Character creation ---
    public static string ClassName(CharacterClass c) => c switch
    {
        CharacterClass.Alp => "Alp",
        CharacterClass.Mergen => "Mergen",
        CharacterClass.Kam => "Kam",
        _ => c.ToString(),
    };

    /// <summary>
    /// Classes other than the three listed give an empty description.
    /// </summary>
    public static string ClassDescription(CharacterClass c) => c switch
    {
        CharacterClass.Alp => "Yakın dövüşçü ve kalkan; kılıç ve baltayla öne atılır.",
        CharacterClass.Mergen => "Uzaktan vuran okçu; çevik ve isabetli.",
        CharacterClass.Kam => "Ruhlarla konuşan büyücü; iyileştirir ve lanetler.",
        _ => "",
    };

    /// <summary>
    /// Unlisted sides fall back to the enum member's own name.
    /// </summary>
    public static string SideName(Side s) => s switch
    {
        Side.AkBoylar => "Ak Boylar",
        Side.BozkurtBoylari => "Bozkurt Boyları",
        _ => s.ToString(),
    };

    // --- Errors ---

    public const string Unreachable = "Sunucuya ulaşılamadı. Adresi ve sunucunun çalıştığını kontrol et.";

    /// <summary>
    /// Shared table for account, login, connection and character-list codes; null or empty gives
    /// the "unknown error" line, and any other unmatched code is shown raw after "Hata:". "429" is
    /// an HTTP status number treated as a code. The limits quoted in these sentences (name lengths,
    /// password length, character count) are literal text and are not read from any rule constant.
    /// </summary>
    public static string ErrorCode(string? code) => code switch
    {
        "invalid_credentials" => "Kullanıcı adı ya da parola hatalı.",
        "username_taken" => "Bu kullanıcı adı alınmış.",
        "invalid_username" => "Kullanıcı adı 3–20 karakter olmalı: küçük harf, rakam, alt çizgi.",
        "invalid_password" => "Parola en az 8 karakter olmalı.",
        "banned" => "Hesabın askıya alınmış.",
        "429" => "Çok fazla deneme yapıldı. Biraz bekleyip yeniden dene.",
        "https_required" => "Giriş yalnızca HTTPS ile yapılabilir. Sunucu adresini https:// ile yaz.",
        "bad_version" => "İstemci sürümü (protokol 24) sunucuyla uyumsuz. Sunucu sahibinden yeni istemciyi indirip kur.",
        "server_full" => "Sunucu dolu. Biraz sonra yeniden dene.",
        "bad_ticket" => "Giriş bileti geçersiz ya da süresi dolmuş. Yeniden giriş yap.",
        "not_authenticated" => "Oturum doğrulanmadı. Yeniden giriş yap.",
        "invalid_state" => "Bu işlem şu anda yapılamaz.",
        "invalid_name" => "Karakter adı 3–16 harf olmalı; boşluk, rakam ve işaret kullanılamaz.",
        "name_taken" => "Bu karakter adı alınmış.",
        "too_many_characters" => "En fazla 3 karakter oluşturabilirsin.",
        "not_found" => "Karakter bulunamadı.",
        "malformed" => "Sunucu isteği anlayamadı.",
        null or "" => "Bilinmeyen hata.",
        _ => $"Hata: {code}",
    };

    /// <summary>
    /// Arms are tried top to bottom and the first type that matches wins. Auth and server errors
    /// carry a code that goes through ErrorCode, network and socket failures share the Unreachable
    /// line, and cancellations and timeouts share the timeout line. Any other exception shows its
    /// own Message after a fixed prefix.
    /// </summary>
    public static string Exception(Exception e) => e switch
    {
        AuthException a => ErrorCode(a.Code),
        ServerErrorException s => ErrorCode(s.Code),
        System.Net.Http.HttpRequestException or System.Net.Sockets.SocketException => Unreachable,
        TaskCanceledException or TimeoutException => "Sunucu yanıt vermedi (zaman aşımı).",
        System.IO.IOException => "Oyun sunucusuna (UDP) bağlanılamadı.",
        UriFormatException => "Sunucu adresi geçersiz (örnek: http://localhost:5121).",
        _ => $"Beklenmeyen hata: {e.Message}",
    };

    /// <summary>
    /// LiteNetLib's own disconnect reasons get their own wording; anything else is read as one of our error codes.
    /// </summary>
    public static string Disconnect(string reason) => reason switch
    {
        "RemoteConnectionClose" => "Sunucu bağlantıyı kapattı.",
        "Timeout" => "Sunucuyla bağlantı zaman aşımına uğradı.",
        "ConnectionFailed" => "Sunucuya bağlanılamadı.",
        "DisconnectPeerCalled" => "Bağlantı kapatıldı.",
        _ => "Bağlantı koptu: " + ErrorCode(reason),
    };

    // --- Skills & combat log ---

    public static string SkillError(string? code) => code switch
    {
        "unknown_skill" => "Bu yeteneği bilmiyorsun.",
        "dead" => "Ölüsün.",
        "casting" => "Başka bir yetenek hazırlanıyor.",
        "gcd" => "Henüz hazır değil (ortak bekleme).",
        "cooldown" => "Yetenek bekleme süresinde.",
        "no_mana" => "Mana yetersiz.",
        "no_target" => "Hedef yok.",
        "invalid_target" => "Geçersiz hedef.",
        "friendly_target" => "Dosta saldıramazsın.",
        "target_dead" => "Hedef ölü.",
        "out_of_range" => "Hedef menzil dışında.",
        "safe_zone" => "Güvenli bölgede savaşılmaz.",
        "moved" => "Yürüdüğün için kesildi.",
        "interrupted" => "Kesildi.",
        "locked" => "Bu yetenek henüz açılmadı.",
        "stunned" => "Sersemledin.",
        "path_blocked" => "Yol kapalı.",
        "rooted" => "Kıpırdayamıyorsun.",
        "too_close" => "Hedef çok yakın.",
        null or "" => "Yapılamaz.",
        _ => $"Yapılamaz ({code}).",
    };

    /// <summary>
    /// Covers both player skills and monster abilities. An id with no entry is returned unchanged,
    /// so a new skill shows its raw id until a line is added here.
    /// </summary>
    public static string SkillName(string id) => id switch
    {
        "attack" => "Saldırı",
        "alp_yarma" => "Yarma",
        "alp_kalkan_duvari" => "Kalkan Duvarı",
        "alp_kukreme" => "Kükreme",
        "mergen_cifte_ok" => "Çifte Ok",
        "mergen_kartal_gozu" => "Kartal Gözü",
        "mergen_tuzak" => "Tuzak",
        "kam_ulgen_isigi" => "Ülgen'in Işığı",
        "kam_ruh_cagirma" => "Ruh Çağırma",
        "kam_kara_yel" => "Kara Yel",
        "alp_bozkurt_hamlesi" => "Bozkurt Hamlesi",
        "alp_demir_kalkan" => "Demir Kalkan",
        "alp_savas_narasi" => "Savaş Narası",
        "mergen_zehirli_uc" => "Zehirli Uç",
        "mergen_geri_sicrayis" => "Geri Sıçrayış",
        "mergen_ok_yagmuru" => "Ok Yağmuru",
        "kam_erlik_zinciri" => "Erlik'in Zinciri",
        "kam_umay_kucagi" => "Umay'ın Kucağı",
        "kam_davul_cagrisi" => "Davul Çağrısı",
        "cor_zehir" => "Çor Zehri",
        "albasti_karabasan" => "Karabasan",
        "yelbegen_yer_dovmesi" => "Yer Dövmesi",
        "tepegoz_yer_sarsintisi" => "Yer Sarsıntısı",
        "kara_yek_sogugu" => "Yek Soğuğu",
        "kormos_olu_solugu" => "Ölü Soluğu",
        "abasi_demir_disi" => "Demir Diş",
        "kemik_bekcisi_kemik_yagmuru" => "Kemik Yağmuru",
        "yek_anasi_cigligi" => "Yek Anası'nın Çığlığı",
        "yasavul_erlik_cagrisi" => "Erlik'in Çağrısı",
        "yasavul_yer_yarigi" => "Yer Yarığı",
        "yasavul_kirbaci" => "Yasavul Kırbacı",
        _ => id,
    };

    /// <summary>
    /// Unlisted aura types are shown as the raw type string.
    /// </summary>
    public static string AuraType(string type) => type switch
    {
        "buff" => "güçlendirme",
        "debuff" => "zayıflatma",
        "dot" => "süreli hasar",
        "hot" => "süreli iyileşme",
        "stun" => "sersemleme",
        "root" => "kökleme",
        "shield" => "kalkan",
        _ => type,
    };

    /// <summary>
    /// Unlisted stats fall back to the enum member's name.
    /// </summary>
    public static string StatName(StatType s) => s switch
    {
        StatType.Guc => "Güç",
        StatType.Ceviklik => "Çeviklik",
        StatType.Dayaniklilik => "Dayanıklılık",
        StatType.Ruh => "Ruh",
        StatType.Bilgelik => "Bilgelik",
        _ => s.ToString(),
    };

    /// <summary>
    /// The main flag only prefixes the attack bonus for Guc, Ceviklik and Ruh; Dayaniklilik and
    /// Bilgelik ignore it. For example (Guc, true) gives "Saldırı +%1, zırh +0,5 (puan başına)".
    /// The decimal commas are literal text and do not depend on culture.
    /// </summary>
    public static string StatHint(StatType s, bool main) => s switch
    {
        StatType.Guc => (main ? "Saldırı +%1, " : "") + "zırh +0,5 (puan başına)",
        StatType.Ceviklik => (main ? "Saldırı +%1, " : "") + "kritik +%0,1 (puan başına)",
        StatType.Dayaniklilik => "Can +10 (puan başına)",
        StatType.Ruh => (main ? "Saldırı +%1, " : "") + "iyileştirme ve kalkan gücü +%0,5 (puan başına)",
        StatType.Bilgelik => "Mana +8 (puan başına)",
        _ => "",
    };

    /// <summary>
    /// Stat allocation and reset refusals; any unmatched code is embedded in the generic refusal.
    /// </summary>
    public static string StatError(string? code) => code switch
    {
        "no_points" => "Dağıtılacak puan yok.",
        "invalid" => "Geçersiz stat.",
        "too_far" => "Statları sıfırlamak için bir tüccar ya da bilgenin yanında olmalısın.",
        "no_gold" => "Akçe yetersiz.",
        "nothing_to_reset" => "Sıfırlanacak puan yok.",
        "dead" => "Ölüyken yapılamaz.",
        _ => $"Yapılamaz ({code}).",
    };

    /// <summary>One effect expanded to a human line for the tooltip.</summary>
    public static string SkillEffectLine(SkillEffectInfo e)
    {
        // The area suffix appears only for a positive radius. "0.#" keeps at most one decimal and
        // uses the current culture's separator, so a radius of 4 prints "4" and 2.5 prints "2.5"
        // or "2,5".
        var radius = e.Radius > 0 ? $" ({e.Radius:0.#} m alan)" : "";
        // Each effect type chooses which fields it prints. Dash and leap ignore the radius,
        // cleanse appends it by concatenation, and buff adds a "+" before the percent while debuff
        // prints Percent without an added sign, so any minus comes from the value itself. An
        // unknown type is shown as its raw string.
        return e.Type switch
        {
            "damage" => $"Hasar: {e.Amount}{radius}",
            "heal" => $"İyileştirme: {e.Amount}{radius}",
            "dot" => $"Süreli hasar: {e.Interval:0.#} sn'de bir {e.Amount}, {e.Duration:0.#} sn{radius}",
            "hot" => $"Süreli iyileşme: {e.Interval:0.#} sn'de bir {e.Amount}, {e.Duration:0.#} sn{radius}",
            "buff" => $"{StatLabel(e.Stat)} +%{e.Percent:0.#}, {e.Duration:0.#} sn{radius}",
            "debuff" => $"{StatLabel(e.Stat)} %{e.Percent:0.#}, {e.Duration:0.#} sn{radius}",
            "taunt" => $"Tehdit çeker (+{e.Amount}){radius}",
            "stun" => $"Sersemletir: {e.Duration:0.#} sn{radius}",
            "root" => $"Kökler: {e.Duration:0.#} sn{radius}",
            "absorb" => $"Kalkan: {e.Amount} hasar emer, {e.Duration:0.#} sn{radius}",
            "dash" => $"Hedefe atılır (en çok {e.Amount} m)",
            "leap" => $"{e.Amount} m geri sıçrar",
            "cleanse" => "Zayıflatma, zehir ve kökleri kaldırır" + radius,
            "knockback" => $"{e.Amount} m geri savurur{radius}",
            _ => e.Type,
        };
    }

    /// <summary>
    /// Only the buff and debuff lines of SkillEffectLine use this; stat keys other than armor,
    /// speed and damage pass through unchanged.
    /// </summary>
    static string StatLabel(string stat) => stat switch
    {
        "armor" => "Zırh",
        "speed" => "Hız",
        "damage" => "Hasar",
        _ => stat,
    };

    /// <summary>
    /// Short level label for locked skills, e.g. 12 becomes "Sv 12".
    /// </summary>
    public static string UnlockLabel(int level) => $"Sv {level}";
    public static string SkillLearned(string name) => $"Yeni yetenek: {name}!";
    /// <summary>
    /// The item name is placed inside the sentence as given, so callers pass the display name
    /// rather than an id.
    /// </summary>
    public static string ItemNoneLeft(string name) => $"Çantada {name} kalmadı.";

    /// <summary>The order offered by the bag's sort button.</summary>
    public static string SortModeName(ItemState.SortMode m) => m switch
    {
        ItemState.SortMode.Rarity => "Nadirliğe göre",
        ItemState.SortMode.Level => "Seviyeye göre",
        _ => "Türe göre",
    };
    /// <summary>
    /// Ally targeting spells out that it falls back to the caster when nothing is selected; unknown
    /// values use the enum name.
    /// </summary>
    public static string SkillTargetName(SkillTarget t) => t switch
    {
        SkillTarget.Enemy => "düşman",
        SkillTarget.Ally => "dost (hedef yoksa kendin)",
        SkillTarget.Self => "kendin",
        SkillTarget.Ground => "yer (alan)",
        _ => t.ToString(),
    };

    // --- Inventory & items ---

    public static string ItemError(string? code) => code switch
    {
        "invalid_slot" => "Geçersiz yuva.",
        "empty_slot" => "Yuva boş.",
        "slot_occupied" => "O yuva dolu.",
        "bag_full" => "Çanta dolu.",
        "not_banker" => "Bu kişi ambarcı değil.",
        "bank_full" => "Ambar dolu.",
        "not_bankable" => "Bu eşya ambara konmaz.",
        "not_pouch" => "Bu bir torba değil: torba yuvasına yalnızca torba konur.",
        "bag_not_empty" => "Torbayı çıkarmadan önce içindeki yuvaları boşalt.",
        "invalid_quantity" => "Geçersiz adet.",
        "not_equippable" => "Bu eşya takılamaz.",
        "wrong_class" => "Sınıfın bunu kullanamaz.",
        "level_too_low" => "Seviyen yetmiyor.",
        "not_usable" => "Bu eşya kullanılamaz.",
        "cooldown" => "Henüz kullanılamaz (bekleme).",
        "dead" => "Ölüyken yapılamaz.",
        "too_far" => "Çok uzakta.",
        "not_owner" => "Bu ganimet başkasının (henüz).",
        "not_found" => "Artık yok.",
        "no_gold" => "Akçen yetmiyor.",
        "not_sold_here" => "Bu tüccar onu satmıyor.",
        "not_sellable" => "Bu eşya satılamaz.",
        "no_san" => "Şan'ın yetmiyor. Sınır savaşlarında Şan kazanırsın.",
        "wrong_side" => "Şan Ağası yalnızca kendi ordusuna satar.",
        "not_smith" => "Bu bir Demirci değil.",
        "not_upgradable" => SmithNotUpgradable,
        "max_upgrade" => SmithMax,
        "no_materials" => "Malzemen eksik.",
        "item_changed" => "Eşya yerinden oynadı; yeniden dene.",
        "in_trade" => "Takas sürerken yapılamaz (eşya teklifte ya da takas açık).",
        null or "" => "Yapılamaz.",
        _ => $"Yapılamaz ({code}).",
    };

    /// <summary>
    /// Unlisted rarities fall back to the enum name.
    /// </summary>
    public static string Rarity(ItemRarity r) => r switch
    {
        ItemRarity.Common => "Sıradan",
        ItemRarity.Good => "İyi",
        ItemRarity.Rare => "Nadir",
        ItemRarity.Epic => "Destansı",
        ItemRarity.Legendary => "Efsanevi",
        _ => r.ToString(),
    };

    /// <summary>
    /// Material is labelled as a blacksmith material, and Junk as sellable loot.
    /// </summary>
    public static string ItemTypeName(ItemType t) => t switch
    {
        ItemType.Weapon => "Silah",
        ItemType.Armor => "Zırh",
        ItemType.Consumable => "Kullanılabilir",
        ItemType.Junk => "Ganimet (satılık)",
        ItemType.Quest => "Görev eşyası",
        ItemType.Material => "Malzeme (Demirci)",
        ItemType.Cosmetic => "Kozmetik",
        ItemType.Mount => "Binek",
        ItemType.Pouch => "Torba",
        ItemType.Trinket => "Takı",
        _ => t.ToString(),
    };

    /// <summary>
    /// Ring1 and Ring2 share one label, so two ring slots read the same; unknown slots give an
    /// empty string.
    /// </summary>
    public static string SlotName(EquipSlot s) => s switch
    {
        EquipSlot.Head => "Baş",
        EquipSlot.Body => "Gövde",
        EquipSlot.Hands => "Eller",
        EquipSlot.Feet => "Ayaklar",
        EquipSlot.Weapon => "Silah",
        EquipSlot.Offhand => "İkincil el",
        EquipSlot.Neck => "Kolye",
        EquipSlot.Ring1 => "Yüzük",
        EquipSlot.Ring2 => "Yüzük",
        EquipSlot.Mount => "Binek",
        _ => "",
    };

    /// <summary>
    /// Labels the source of a gold change. "upgrade" reuses SmithTitle, so it reads as the smith's
    /// name; unknown reasons are shown raw.
    /// </summary>
    public static string GoldReason(string reason) => reason switch
    {
        "loot" => "ganimet",
        "buy" => "alış",
        "sell" => "satış",
        "start" => "başlangıç",
        "stat_reset" => "stat sıfırlama",
        "upgrade" => SmithTitle,
        "quest" => "görev",
        "gm" => "GM",
        "craft" => "zanaat",
        "daily" => "günlük iş",
        "world_event" => "dünya olayı",
        _ => reason,
    };

    // --- Chat & party ---

    public static string ChannelName(ChatChannel c) => c switch
    {
        ChatChannel.Say => "Söz",
        ChatChannel.Shout => "Haykırış",
        ChatChannel.Side => "Taraf",
        ChatChannel.Boy => "Boy",
        ChatChannel.Party => "Parti",
        ChatChannel.Whisper => "Fısıltı",
        ChatChannel.System => "Sistem",
        ChatChannel.Combat => "Savaş",
        ChatChannel.Npc => "NPC",
        _ => c.ToString(),
    };

    /// <summary>
    /// The 200-character limit in "too_long" is literal text; null or empty gives a plain failure
    /// line and other codes are shown in parentheses.
    /// </summary>
    public static string ChatError(string? code) => code switch
    {
        "empty" => "Boş mesaj gönderilemez.",
        "too_long" => "Mesaj çok uzun (en fazla 200 karakter).",
        "rate_limited" => "Çok hızlı yazıyorsun, biraz bekle.",
        "muted" => "Susturuldun; şu an yazamazsın.",
        "invalid_channel" => "Bu kanala yazılamaz.",
        "not_online" => "O oyuncu çevrimiçi değil ya da yok.",
        "invalid_target" => "Fısıltı için geçerli bir ad yaz (kendine fısıldayamazsın).",
        "no_party" => "Bir partide değilsin.",
        "no_boy" => "Bir boyda değilsin.",
        null or "" => "Mesaj gönderilemedi.",
        _ => $"Mesaj gönderilemedi ({code}).",
    };

    /// <summary>
    /// The party size of 6 in "party_full" is literal text. The last two codes report the outcome
    /// of an invite the player sent, not a refusal of their own action.
    /// </summary>
    public static string PartyError(string? code) => code switch
    {
        "not_found" => "Oyuncu bulunamadı ya da çevrimiçi değil.",
        "self" => "Bunu kendine yapamazsın.",
        "other_side" => "Öbür taraftan biriyle parti kurulamaz.",
        "already_in_party" => "O oyuncu zaten bir partide.",
        "party_full" => "Parti dolu (6 kişi).",
        "not_leader" => "Bunu yalnızca parti lideri yapabilir.",
        "not_in_party" => "Bir partide değilsin.",
        "not_member" => "O oyuncu partinde değil.",
        "no_invite" => "Geçerli bir davet yok (süresi dolmuş olabilir).",
        "target_busy" => "O oyuncu başka bir daveti yanıtlıyor.",
        "invite_expired" => "Parti davetin yanıtlanmadı, süresi doldu.",
        "invite_declined" => "Parti davetin reddedildi.",
        "invalid_mode" => "Geçersiz ganimet kipi.",
        null or "" => "Parti işlemi yapılamadı.",
        _ => $"Parti işlemi yapılamadı ({code}).",
    };

    /// <summary>
    /// Any reason not listed falls back to a neutral "no longer in a party" line.
    /// </summary>
    public static string PartyDisbanded(string reason) => reason switch
    {
        "left" => "Partiden ayrıldın.",
        "kicked" => "Partiden çıkarıldın.",
        "disbanded" => "Parti dağıldı.",
        "timeout" => "Uzun süre çevrimdışı kaldığın için partiden çıkarıldın.",
        _ => "Artık bir partide değilsin.",
    };

    /// <summary>
    /// The 50-friend limit in "list_full" is written into the sentence.
    /// </summary>
    public static string FriendError(string? code) => code switch
    {
        "not_found" => "Bu adda bir karakter yok.",
        "self" => "Kendini arkadaş ekleyemezsin.",
        "already_friend" => "Zaten arkadaş listende.",
        "list_full" => "Arkadaş listen dolu (50 kişi).",
        "not_friend" => "Bu kişi arkadaş listende değil.",
        null or "" => "Arkadaş işlemi yapılamadı.",
        _ => $"Arkadaş işlemi yapılamadı ({code}).",
    };

    /// <summary>
    /// Loot modes other than the two listed use the enum name.
    /// </summary>
    public static string LootMode(PartyLootMode m) => m switch
    {
        PartyLootMode.FreeForAll => "Serbest",
        PartyLootMode.RoundRobin => "Sırayla",
        _ => m.ToString(),
    };

    /// <summary>
    /// One-letter class badge for compact lists; any other class gives "?".
    /// </summary>
    public static string ClassLetter(CharacterClass c) => c switch
    {
        CharacterClass.Alp => "A",
        CharacterClass.Mergen => "M",
        CharacterClass.Kam => "K",
        _ => "?",
    };

    /// <summary>
    /// The online flag only chooses between the two verb phrases; the sentence ends with a full
    /// stop either way.
    /// </summary>
    public static string FriendOnline(string name, bool online) =>
        $"{name} {(online ? "çevrimiçi oldu" : "çevrimdışı oldu")}.";

    /// <summary>
    /// Each part starts with a newline so the result can be appended to an existing tooltip, and it
    /// is empty when neither applies. For example MinRange 5 with MovingPenalty set gives "\nEn az
    /// 5 m\nYürürken yarım hasar".
    /// </summary>
    public static string SkillMoveHints(SkillInfo s) =>
        (s.MinRange > 0 ? $"\nEn az {s.MinRange:0.#} m" : "") + (s.MovingPenalty ? "\nYürürken yarım hasar" : "");

    // --- Quests ---

    /// <summary>Quest error codes from the server → readable sentences.</summary>
    public static string QuestError(string? code) => code switch
    {
        "not_found" => "Görev ya da görev veren bulunamadı.",
        "too_far" => QuestTooFar,
        "wrong_npc" => "Bu görev başka birine teslim edilir.",
        "level_too_low" => "Seviyen bu görev için yetmiyor.",
        "wrong_side" => "Bu görev öbür boyun görevi.",
        "prerequisites" => "Önce önceki görevleri tamamlamalısın.",
        "already_active" => "Bu görevi zaten aldın.",
        "already_completed" => "Bu görevi zaten tamamladın.",
        "log_full" => "Görev günlüğün dolu (en fazla 20 görev).",
        "not_active" => "Bu görev günlüğünde değil.",
        "not_ready" => "Görevin adımları henüz bitmedi.",
        "invalid_choice" => "Önce ödüllerden birini seç.",
        "bag_full" => "Ödüller çantana sığmıyor; yer aç.",
        "missing_items" => "Toplaman gereken eşyalar artık çantanda değil.",
        "dead" => "Ölüyken yapılamaz.",
        "not_needed" => "Şu an bununla yapacak bir işin yok.",
        "busy" => "Önce elindeki işi bitir.",
        "in_combat" => "Savaştayken olmaz.",
        "missing_item" => "Gereken eşya çantanda yok.",
        "moved" => "Yürüdün: yarıda kaldı.",
        "damaged" => "Saldırıya uğradın: yarıda kaldı.",
        "cancelled" => "Yarıda kaldı.",
        null or "" => "Görev işlemi yapılamadı.",
        _ => $"Görev işlemi yapılamadı ({code}).",
    };
    /// <summary>
    /// Statuses other than the three listed fall back to the enum name.
    /// </summary>
    public static string OfferStatusName(QuestOfferStatus s) => s switch
    {
        QuestOfferStatus.Available => "Alınabilir",
        QuestOfferStatus.InProgress => "Sürüyor",
        QuestOfferStatus.ReadyToComplete => "Teslim edilebilir",
        _ => s.ToString(),
    };
    /// <summary>
    /// UseItem and Interact share the same verb, so these two step types read the same in the quest
    /// log.
    /// </summary>
    public static string StepTypeName(QuestStepType t) => t switch
    {
        QuestStepType.Kill => "Öldür",
        QuestStepType.Collect => "Topla",
        QuestStepType.Talk => "Konuş",
        QuestStepType.Goto => "Git",
        QuestStepType.UseItem => "Kullan",
        QuestStepType.Escort => "Eşlik et",
        QuestStepType.Defend => "Savun",
        QuestStepType.Equip => "Kuşan",
        QuestStepType.Interact => "Kullan",
        QuestStepType.OpenUi => "Aç",
        _ => t.ToString(),
    };
    /// <summary>
    /// QuestAccepted, QuestCompletedTitle and QuestAbandoned wrap the title in the same way, each
    /// with a different prefix.
    /// </summary>
    public static string QuestAccepted(string title) => $"Görev alındı: {title}";
    public static string QuestCompletedTitle(string title) => $"Görev tamamlandı: {title}";
    public static string QuestAbandoned(string title) => $"Görev bırakıldı: {title}";

    /// <summary>
    /// The title is placed inside literal double quotes; the sentence warns that progress and
    /// collected quest items are removed.
    /// </summary>
    public static string QuestAbandonConfirm(string title) =>
        $"\"{title}\" bırakılsın mı? İlerlemen silinir, topladığın görev eşyaları çantandan alınır.";

    /// <summary>
    /// Phrases describing what a boss did; unlisted kinds use the enum name.
    /// </summary>
    public static string BossKind(BossEventKind k) => k switch
    {
        BossEventKind.Engaged => "savaşa girdi",
        BossEventKind.Phase => "yeni aşama",
        BossEventKind.Summon => "yardım çağırdı",
        BossEventKind.Reset => "sıfırlandı",
        BossEventKind.Defeated => "yenildi",
        _ => k.ToString(),
    };

    // --- World & HUD ---

    public static string Clock(float hour, bool night)
    {
        // The hour is floored and wrapped into 0–23, so 13.75 gives 13 and 25.5 gives 1.
        var h = (int)Math.Floor(hour) % 24;
        // The minutes come from the fractional part of the hour: 13.75 leaves 0.75, which times 60
        // floors to 45.
        var m = (int)Math.Floor((hour - Math.Floor(hour)) * 60) % 60;
        // The night flag wins over the hour. Otherwise the raw hour, not the wrapped one, decides:
        // below 8 is dawn, 18 and above is evening, and anything between is day. For example 7.5
        // with night false prints "Şafak 07:30".
        var label = night ? "Gece" : hour < 8 ? "Şafak" : hour >= 18 ? "Akşam" : "Gündüz";
        return $"{label} {h:00}:{m:00}";
    }

    /// <summary>
    /// One table serves gathering, crafting and daily reward claims, since those refusals share
    /// codes such as "busy", "too_far" and "bag_full". Unmatched codes are shown in parentheses.
    /// </summary>
    public static string CraftError(string? code) => code switch
    {
        "not_found" => "Orada toplanacak bir şey kalmadı.",
        "too_far" => "Çok uzaktasın; yaklaş.",
        "depleted" => "Tükenmiş; yeniden bitmesini bekle.",
        "skill_too_low" => "Meslek seviyen yetmiyor.",
        "busy" => "Zaten bir şey topluyorsun.",
        "in_combat" => "Savaşta toplayamazsın.",
        "casting" => "Hazırlık sürerken toplayamazsın.",
        "dead" => "Ölüyken yapılamaz.",
        "bag_full" => "Çanta dolu.",
        "moved" => "Yürüdün, toplama bıraktı.",
        "jump" => "Zıpladın, toplama bıraktı.",
        "damaged" => "Saldırıya uğradın, toplama kesildi.",
        "cancelled" => "Toplamayı bıraktın.",
        "unknown_recipe" => "Böyle bir tarif yok.",
        "no_station" => "Üretmek için ocağın ya da kazanın başındaki ustanın yanına git.",
        "no_materials" => "Malzemen eksik.",
        "no_gold" => "Ustalık payına akçen yetmiyor.",
        "invalid_count" => "Geçersiz adet.",
        "invalid_index" => "Böyle bir günlük iş yok.",
        "not_done" => "Bu iş henüz bitmedi.",
        "already_claimed" => "Bu işin ödülünü zaten aldın.",
        null or "" => "Olmadı.",
        _ => $"Olmadı ({code}).",
    };
    /// <summary>
    /// Stand-alone cooldown line, worded separately from ItemError's "cooldown" sentence.
    /// </summary>
    public const string ItemOnCooldown = "Bu eşya henüz beklemede.";

    /// <summary>The chat panel's quick reference, opened by bare "/yardım".</summary>
    public const string ChatHelp = "Komutlar: /s Söz · /h Haykırış · /t Taraf · /b Boy · /p Parti · /f <ad> <mesaj> Fısıltı · /r yanıtla · /davet <ad> · /takas <ad> · /ayrıl · /arkadaş <ad> · /sil <ad> · /geribildirim <metin> · /hata <metin> · /gm <komut> (GM). Tuşlar: G boy, P skor tablosu";
    public const string ChatPlaceholder = "Yazmak için Enter (komutlar: /yardım)";
    /// <summary>
    /// Shown when the reply command is used before anyone has whispered to the player.
    /// </summary>
    public const string NoWhisperer = "Henüz sana fısıldayan olmadı.";
    /// <summary>
    /// Points the player to the bare help command, which prints ChatHelp.
    /// </summary>
    public const string UnknownCommand = "Bilinmeyen komut. /yardım yazarak komutları gör.";

    // --- Quests (world side) ---

    public const string QuestGiverPlate = "Görev veren (sağ tık)";
    /// <summary>
    /// BossPlate is the fixed plate word shown for bosses.
    /// </summary>
    public const string BossPlate = "Patron";
    /// <summary>
    /// Shown when every step of a quest is done and it only needs turning in.
    /// </summary>
    public const string QuestReady = "Tamamlandı — teslim edilebilir";
    public const string QuestAccept = "Kabul";
    public const string QuestTurnIn = "Teslim et";
    public const string QuestClose = "Kapat";
    public const string QuestAbandon = "Görevi bırak";
    /// <summary>
    /// The yellow "!" mentioned here matches the quest-giver hint in ControlTips; both are literal
    /// text.
    /// </summary>
    public const string QuestNoneActive = "Alınmış görev yok. Başının üstünde sarı \"!\" olan görev verenlere sağ tıkla.";
    public const string QuestChooseReward = "Ödülünü seç:";
    public const string QuestNoOffers = "Şimdilik sana verecek bir işim yok.";
    /// <summary>
    /// QuestError reuses this for "too_far", so the two places always read the same.
    /// </summary>
    public const string QuestTooFar = "Görev verene yaklaş.";
    /// <summary>
    /// Gold is the currency noun used by Currency, SmithCost and SmithBuy.
    /// </summary>
    public const string Gold = "akçe";
    /// <summary>
    /// Death banner text; it promises a respawn at home.
    /// </summary>
    public const string Dead = "Öldün, yurdunda yeniden doğacaksın";
    public const string Interrupted = "Kesildi";
    /// <summary>
    /// Miss and Dodge are short combat words for attacks that did not land.
    /// </summary>
    public const string Miss = "Iska";
    public const string Dodge = "Sıyrıldı";
    /// <summary>
    /// San is the honour currency label returned by Currency and used in the shop lines.
    /// </summary>
    public const string San = "Şan";

    /// <summary>
    /// Explains that honour gear is bought only with honour and cannot be sold to a merchant.
    /// </summary>
    public const string SanShopHint =
        "Şan eşyaları yalnızca Şan'la alınır, tüccara satılmaz. Dayanç, oyunculardan aldığın hasarı biraz azaltır.";

    /// <summary>
    /// Any currency other than San is labelled as gold.
    /// </summary>
    public static string Currency(ShopCurrency c) => c == ShopCurrency.San ? San : Gold;

    /// <summary>
    /// Only the balance for the shop's own currency is printed; the other amount is ignored.
    /// </summary>
    public static string ShopBalance(ShopCurrency c, long gold, long san) =>
        c == ShopCurrency.San ? $"Şan'ın: {san} – sınır savaşlarında kazanılır" : $"Akçen: {gold}";

    // --- Blacksmith ---
    public const string SmithShopHint =
        "Demirci malzeme satar. Eşyanı yükseltmek için Demirci penceresine sürükle ya da çantada sağ tıkla.";
    /// <summary>
    /// Also used by GoldReason for "upgrade", so renaming the smith changes the gold log too.
    /// </summary>
    public const string SmithTitle = "Demirci";
    /// <summary>
    /// Prompt shown in the empty drop area of the smith window.
    /// </summary>
    public const string SmithDropHint =
        "Yükseltmek istediğin silahı ya da zırhı buraya sürükle (ya da çantada sağ tıkla).";
    public const string SmithButton = "Yükselt";
    /// <summary>
    /// ItemError reuses this for "max_upgrade"; the +5 cap in the sentence is literal.
    /// </summary>
    public const string SmithMax = "Bu eşya en yüksek seviyede (+5).";
    /// <summary>
    /// ItemError reuses this for "not_upgradable".
    /// </summary>
    public const string SmithNotUpgradable = "Yalnızca silah ve zırh yükseltilir.";

    /// <summary>
    /// One of two failure notices: this one is for upgrades where failure keeps the item's level,
    /// while SmithDowngrade is for upgrades that drop it.
    /// </summary>
    public const string SmithSafe = "Başarısız olursa akçe ve malzeme gider; eşya yerinde kalır, seviyesi düşmez.";
    /// <summary>
    /// Shown for materials that cannot be bought and only come from monster drops.
    /// </summary>
    public const string SmithDropOnly = "canavardan düşer";

    /// <summary>
    /// `to` is the level the item falls to on failure, e.g. 2 reads "+2'e düşer".
    /// </summary>
    public static string SmithDowngrade(int to) =>
        $"Başarısız olursa akçe ve malzeme gider; eşya kırılmaz ama +{to}'e düşer.";
    /// <summary>
    /// chance is a 0–1 fraction, scaled to a whole percent, so 0.35 prints "%35" and 0.355 rounds
    /// to "%36".
    /// </summary>
    public static string SmithChance(float chance) => $"Başarı olasılığı: %{chance * 100f:0}";
    /// <summary>
    /// Shows the cost next to the player's current gold, e.g. (500, 1200) gives "Bedel: 500 akçe
    /// (akçen: 1200)".
    /// </summary>
    public static string SmithCost(long cost, long gold) => $"Bedel: {cost} {Gold} (akçen: {gold})";
    /// <summary>
    /// have/need counts, e.g. ("Demir", 2, 5) gives "Demir: 2/5".
    /// </summary>
    public static string SmithMaterial(string name, int have, int need) => $"{name}: {have}/{need}";
    /// <summary>
    /// The bonus is in percent and scales linearly with level: 4 per level at +3 shows "%12".
    /// </summary>
    public static string SmithNext(int level, float percentPerLevel) =>
        $"+{level} olunca (taban statlar +%{percentPerLevel * level:0}):";
    /// <summary>
    /// Button text pairing a purchase count with its total cost.
    /// </summary>
    public static string SmithBuy(int count, long cost) => $"{count} al ({cost} {Gold})";

    /// <summary>
    /// The enum is written as Shared.UpgradeOutcome because inside this class the bare name
    /// UpgradeOutcome refers to this method. Success and Downgraded print the new level r.To; every
    /// other outcome prints the unchanged level r.From.
    /// </summary>
    public static string UpgradeOutcome(UpgradeResult r, string itemName) => r.Outcome switch
    {
        Shared.UpgradeOutcome.Success => $"Başardın! {itemName} artık +{r.To}.",
        Shared.UpgradeOutcome.Downgraded => $"Olmadı… {itemName} +{r.To}'e düştü (kırılmadı).",
        _ => $"Olmadı… {itemName} +{r.From} kaldı; akçe ve malzeme gitti.",
    };

    /// <summary>
    /// An upgrade of 0 or less shows the plain template name; 3 gives "+3 " before the name.
    /// </summary>
    public static string ItemName(ItemTemplateInfo t, int upgrade) =>
        upgrade <= 0 ? t.Name : $"+{upgrade} {t.Name}";

    /// <summary>
    /// A negative amount prints an en dash with the negated value and calls the total "remaining";
    /// zero or positive prints "+" and "total". For example Amount -20 with Total 80 gives "–20 Şan
    /// (kalan 80)".
    /// </summary>
    public static string SanChange(SanUpdate u) =>
        u.Amount < 0 ? $"–{-u.Amount} Şan{SanReasonSuffix(u.Reason)} (kalan {u.Total})"
        : $"+{u.Amount} Şan{SanReasonSuffix(u.Reason)} (toplam {u.Total})";

    /// <summary>
    /// Reasons not listed add no suffix, so the line still reads correctly without a source.
    /// </summary>
    static string SanReasonSuffix(string reason) => reason switch
    {
        "war" => " – sınır savaşı",
        "san_buy" => " – Şan Ağası",
        "gm" => " – GM",
        "achievement" => " – başarım",
        "world_event" => " – dünya olayı",
        _ => "",
    };

    // --- Cosmetics, mounts & status effects ---
    public static string CosmeticUsed(CosmeticInfo c) => c.Cape == null
        ? $"Artık \"{c.Title}\" unvanını taşıyorsun."
        : "Pelerinin yeni rengine boyandı.";

    /// <summary>The cast-bar title for a mount.</summary>
    public static string MountChannelLabel(string mountName) => $"Biniliyor: {mountName}";
    /// <summary>
    /// MountChannelLabel is the local player's bar; this one titles another player's mount cast.
    /// </summary>
    public static string MountChannelOther(string mountName) => $"{mountName} hazırlanıyor";

    /// <summary>
    /// Confirmation after mounting, with the mount's display name in the sentence.
    /// </summary>
    public static string Mounted(string mountName) => $"{mountName} sırtındasın.";
    /// <summary>
    /// bonus is a fraction, so 0.6 prints "+%60".
    /// </summary>
    public static string MountSpeedLine(float bonus) => $"Binince hız +%{bonus * 100f:0}";

    /// <summary>
    /// DismountReason falls back to this line for empty or unknown reasons.
    /// </summary>
    public const string Dismounted = "Attan indin.";

    /// <summary>
    /// Unmatched codes, null included, get one fixed failure line with no code shown.
    /// </summary>
    public static string MountError(string? code) => code switch
    {
        "no_mount" => "Binek yuvan boş: çantadaki bineği karakter penceresindeki binek yuvasına tak.",
        "already_mounted" => "Zaten at sırtındasın.",
        "busy" => "Başka bir işle uğraşırken bineğe binemezsin.",
        "dead" => "Ölüyken bineğe binilmez.",
        "casting" => "Büyü yaparken bineğe binemezsin.",
        "in_combat" => "Savaşın ortasında bineğe binilmez.",
        "zone" => "Burada bineğe binilmez.",
        "moved" => "Yürüdün: binme yarıda kaldı.",
        "damaged" => "Saldırıya uğradın: binme yarıda kaldı.",
        "cancelled" => "Binmekten vazgeçtin.",
        "jump" => "Zıpladın: binme yarıda kaldı.",
        _ => "Bineğe binilemedi.",
    };

    /// <summary>The line for a server dismount.</summary>
    public static string DismountReason(string reason) => reason switch
    {
        "" => Dismounted,
        "damaged" => "Darbeyle attan düştün.",
        "in_combat" => "Savaşa girdin: attan indin.",
        "skill" => "Yetenek kullanmak için attan indin.",
        "dead" => "Attan düştün.",
        "zone" => "Burada bineğe binilmez: attan indin.",
        "no_mount" => "Binek yuvası boşaldı: attan indin.",
        "gather" => "Toplamak için attan indin.",
        _ => Dismounted,
    };

    /// <summary>
    /// Short cast-bar label for an interrupted mount; unknown reasons use the Interrupted constant.
    /// </summary>
    public static string MountStopShort(string reason) => reason switch
    {
        "moved" => "Yürüdün",
        "damaged" => "Saldırıya uğradın",
        "cancelled" => "Vazgeçildi",
        "in_combat" => "Savaştasın",
        "jump" => "Zıpladın",
        _ => Interrupted,
    };

    /// <summary>
    /// Returns null for reasons with no wording, so the caller can show nothing; the return type is
    /// nullable for that reason.
    /// </summary>
    public static string? JumpBlocked(string reason) => reason switch
    {
        "dead" => "Ölüyken zıplayamazsın.",
        "casting" => "Yetenek kullanırken zıplayamazsın.",
        "rooted" => "Kökteyken zıplayamazsın.",
        "stunned" => "Sersemken zıplayamazsın.",
        _ => null,
    };

    // --- Player menu & trade ---
    public const string MenuInviteBoy = "Boya davet et";
    /// <summary>
    /// Entries of the menu opened by right-clicking a friendly player.
    /// </summary>
    public const string MenuWhisper = "Fısılda";
    public const string MenuInviteParty = "Partiye davet et";
    public const string MenuAddFriend = "Arkadaş ekle";
    public const string MenuTrade = "Takas teklif et";
    /// <summary>
    /// Fixed labels for the trade window: titles, lock, confirm, cancel and invite buttons, and
    /// status lines.
    /// </summary>
    public const string TradeTitle = "Takas";
    public const string TradeInviteTitle = "Takas isteği";
    public const string TradeYou = "Sen";
    public const string TradeLock = "Kilitle";
    public const string TradeLocked = "Kilitlendi";
    public const string TradeConfirm = "Onayla";
    public const string TradeConfirmed = "Onaylandı";
    public const string TradeCancel = "İptal (Esc)";
    public const string TradeAccept = "Kabul et";
    public const string TradeDecline = "Reddet";
    public const string TradeGoldLabel = "Akçe:";
    /// <summary>
    /// Used when a change to the offer resets both sides' confirmations; TradeChangedSoft is the
    /// shorter form without the reset note.
    /// </summary>
    public const string TradeChanged = "Teklif değişti — onaylar sıfırlandı";
    public const string TradeChangedSoft = "Teklif değişti";
    public const string TradeDone = "Takas tamamlandı.";
    public const string TradeUsage = "Kullanım: /takas <ad>";
    /// <summary>
    /// The three excluded kinds match TradeError's quest_item, san_item and mount_item codes.
    /// </summary>
    public const string TradeNotTradeable = "Bu eşya takas edilemez (görev eşyası, Şan takımı ya da binek).";
    /// <summary>
    /// TradeError returns this for "too_many_items"; the 8-slot limit is literal.
    /// </summary>
    public const string TradeFull = "Takasa en çok 8 yuva konabilir.";

    /// <summary>
    /// An expression-bodied property rather than a const; it returns the same literal every time it
    /// is read.
    /// </summary>
    public static string TradeHint =>
        "Çantadan sürükle ya da sağ tıkla: koy/geri al · Akçe: yaz, Enter\nİkiniz de kilitleyince Onayla açılır; değişiklik kilitleri sıfırlar.";

    /// <summary>
    /// TradeInviteText is shown to the player receiving a request, TradeRequested to the sender,
    /// and TradeOpened to both once it opens.
    /// </summary>
    public static string TradeInviteText(string from) => $"{from} seninle takas etmek istiyor.";
    public static string TradeRequested(string to) => $"{to} adlı oyuncuya takas isteği gönderildi.";
    public static string TradeOpened(string partner) => $"{partner} ile takas açıldı.";
    /// <summary>
    /// left is seconds; negative values clamp to 0 and fractions round up, so 4.2 shows "5 sn".
    /// </summary>
    public static string TradeInviteTime(double left) => $"Kalan süre: {Math.Ceiling(Math.Max(0, left)):0} sn";

    /// <summary>
    /// Confirmed is checked before Locked, so a side that has confirmed shows "Onayladı" whatever
    /// its lock flag says.
    /// </summary>
    public static string TradeSideStatus(TradeOffer o) =>
        o.Confirmed ? "Onayladı" : o.Locked ? "Kilitledi" : "Düzenliyor";

    /// <summary>
    /// The 6-metre range in "too_far" is literal text. Several codes also appear as close reasons,
    /// and TradeClosedReason sends the ones it does not handle to this table.
    /// </summary>
    public static string TradeError(string? code) => code switch
    {
        "not_found" => "Takas edilecek oyuncu bulunamadı (yakında olmalı).",
        "self" => "Kendinle takas edemezsin.",
        "too_fast" => "Çok hızlı: biraz bekleyip yeniden dene.",
        "wrong_side" => "Öbür taraftan biriyle takas edilmez.",
        "too_far" => "Çok uzaksınız: takas için 6 metre içinde olmalısınız.",
        "in_combat" => "Savaştayken takas edilmez.",
        "dead" => "Ölüyken takas edilmez.",
        "already_trading" => "Zaten bir takastasın (ya da isteğin yanıt bekliyor).",
        "busy" => "O oyuncu şu an başka bir takasta.",
        "no_trade" => "Açık bir takas yok.",
        "not_open" => "Takas henüz açılmadı (istek yanıt bekliyor).",
        "too_many_items" => TradeFull,
        "invalid_slot" => "Geçersiz çanta yuvası.",
        "empty_slot" => "O yuva boş.",
        "quest_item" => "Görev eşyaları takas edilmez.",
        "san_item" => "Şan takımı takas edilmez.",
        "mount_item" => "Binekler takas edilmez.",
        "invalid_gold" => "Akçe geçersiz ya da o kadar akçen yok.",
        "gold_cap" => "Yeni karakterler takasla günde sınırlı akçe verebilir; bugünkü sınırın doldu.",
        "gold_overflow" => "Karşı tarafın akçesi bu takasla üst sınırı aşar.",
        "bag_full" => "Çantanda gelecek eşyalara yer yok.",
        "partner_bag_full" => "Karşı tarafın çantasında yer yok.",
        "stale" => "Teklif bu arada değişti; yeniden bak.",
        "not_locked" => "Onay için ikiniz de kilitlemiş olmalısınız.",
        "item_changed" => "Teklifteki bir eşya değişti: teklif güncellendi, kilitler sıfırlandı.",
        null or "" => "Takas yapılamaz.",
        _ => $"Takas yapılamaz ({code}).",
    };

    /// <summary>
    /// The close reasons listed here take priority; anything else goes through TradeError. An
    /// unknown reason therefore ends as "Takas yapılamaz (reason)".
    /// </summary>
    public static string TradeClosedReason(string reason) => reason switch
    {
        "cancelled" => "Takas iptal edildi.",
        "declined" => "Takas isteği reddedildi.",
        "timeout" => "Takas isteği zamanında yanıtlanmadı.",
        "too_far" => "Takas kapandı: birbirinizden uzaklaştınız.",
        "in_combat" => "Takas kapandı: savaşa girildi.",
        "dead" => "Takas kapandı: biri öldü.",
        "zone" => "Takas kapandı: biri bölge değiştirdi.",
        "logout" => "Takas kapandı: karşı taraf oyundan çıktı.",
        _ => TradeError(reason),
    };

    // --- Menus & settings ---
    public const string GameTitle = "Ötüken";
    /// <summary>
    /// Title screen and in-game menu labels.
    /// </summary>
    public const string GameTagline = "Kutlu dağın eteğinde bir destan";
    public const string MenuPlay = "Oyna";
    public const string MenuSettings = "Ayarlar";
    public const string MenuCredits = "Emeği Geçenler";
    public const string MenuQuit = "Çıkış";
    public const string MenuBack = "Ana menü";
    public const string GameMenuTitle = "Oyun menüsü";
    public const string GameMenuResume = "Oyuna dön";
    public const string GameMenuHelp = "Yardım";
    public const string GameMenuLogout = "Oturumu kapat";
    public const string GameMenuQuit = "Oyundan çık";
    public const string LogoutConfirm = "Oturum kapatılsın mı? Giriş ekranına dönersin.";
    public const string QuitConfirm = "Oyundan çıkılsın mı?";
    public const string Yes = "Evet";
    /// <summary>
    /// The "no" answer of confirmation dialogs reads as "give up" rather than a literal "no".
    /// </summary>
    public const string No = "Vazgeç";
    public const string Close = "Kapat";
    public const string Loading = "Yükleniyor…";
    public const string LoadingWorld = "Ötüken Eteği'ne yol alınıyor…";
    public const string SettingsTitle = "Ayarlar";
    public const string TabGraphics = "Görüntü";
    public const string TabAudio = "Ses";
    public const string TabControls = "Kontroller";
    public const string TabGameplay = "Oynanış";
    public const string SettingsDefaults = "Varsayılana dön";
    public const string PressAKey = "Bir tuşa bas… (Esc: vazgeç)";
    public const string HelpTitle = "Yardım: kontroller";
    /// <summary>
    /// Uses \n line breaks, and the Esc line lists its fallback order: close a window, then drop
    /// the target, then open the game menu.
    /// </summary>
    public const string HelpMouse = "Sol tık: hedef seç · ganimeti aç\nSağ tık: düşmana saldır · tüccar, görev veren, dost oyuncu menüsü · kaynak düğümünü topla\nSağ tuşu basılı tutup sürükle: kamerayı döndür · Tekerlek: yakınlaştır\nEsc: pencereyi kapat → hedefi bırak → oyun menüsü";
    /// <summary>
    /// Compass letter shown on the minimap.
    /// </summary>
    public const string Compass = "K";
    /// <summary>
    /// The colour legend here is plain text and has to match the marker colours the minimap draws.
    /// </summary>
    public const string MinimapTooltip = "Mini harita. Tekerlek ya da +/− ile yakınlaştır.\nSarı: görev · Yeşil: tüccar · Camgöbeği: parti · Kırmızı: düşman";
    public const string MapCave = "Tepegöz Mağarası";
    public const string LowHealth = "Canın azaldı!";

    // --- Controls tutorial ---

    public const string TutorialTitle = "İlk adımlar";
    /// <summary>
    /// Tutorial panel buttons; TutorialNext moves to the next tip.
    /// </summary>
    public const string TutorialSkip = "İpuçlarını kapat";
    public const string TutorialNext = "Geç";

    /// <summary>
    /// Fixed lore lines shown before the control tips; AllTips copies them into a new list, so its
    /// result is a separate array.
    /// </summary>
    public static readonly string[] LoreTips =
    {
        "Ötüken, Gök Tanrı'nın kutu indirdiği yerdir. Eteğinde yurt tutan boy, yeryüzünün en güçlüsü sayılır.",
        "Ak Boylar ak tuğ dikip gök mavisi giyer; Bozkurt Boyları ise kızıl sancak ve kurt totemiyle bilinir.",
        "Tepegöz, mağarasının ocağında kazan kaynatır. Yer Sarsıntısı'ndan önce yere çizilen kızıl halkadan uzak dur.",
        "Albastı geceleri daha sert vurur. Gün batınca ormana yalnız girme.",
        "Balbal taşları yenilen düşmanları anar; yol boyunca dizilen her taş bir zaferin tanığıdır.",
        "Kamlar Ülgen'in ışığını ve Umay'ın şefkatini çağırır; Erlik'in zinciri ise düşmanı yerine çakar.",
        "Yelbegen sırtlarda dolaşır. Ağır yumruğu yavaştır; Yer Dövmesi'nin halkası dolarken kaç.",
        "Kımız canı, ayran manayı tazeler. Yurttaki tüccar ikisini de onar akçeye satar.",
    };

    /// <summary>Control tips built from the current key bindings.</summary>
    public static IEnumerable<string> ControlTips()
    {
        // The iterator is lazy: each line reads the current bindings only when it is produced, so
        // enumerating again after rebinding gives new labels. The four movement keys are listed in
        // forward, left, back, right order.
        yield return $"{KeyLabel(GameAction.MoveForward)} {KeyLabel(GameAction.MoveLeft)} {KeyLabel(GameAction.MoveBack)} {KeyLabel(GameAction.MoveRight)} ile yürü; sağ fare tuşunu basılı tutup sürükleyerek kamerayı döndür.";
        // The targeting key is placed at the start of the sentence.
        yield return KeyLabel(GameAction.TargetNext) + " en yakın düşmanı seçer. Düşmana sağ tıklamak otomatik saldırıyı başlatır.";
        // Only the first and last skill bindings are shown as a range; the Ctrl row is described
        // in words, not read from bindings.
        yield return $"Yeteneklerin {KeyLabel(GameAction.Skill1)}–{KeyLabel(GameAction.Skill10)} tuşlarında (sol ya da sağ tık da kullanır); üst çubuk Ctrl + aynı tuşlar. Yeni yetenekler seviye atladıkça açılır ve çubuğa kendiliğinden gelir.";
        // Describes the action bar lock: Shift has to be held to move or remove a slot.
        yield return KeyLabel(GameAction.SkillBook) + " yetenek kitabını açar: yetenekleri (ve çantadan iksirleri) eylem çubuğuna sürükle. Çubuk kilitli: yuvayı taşımak ya da dışarı sürükleyip kaldırmak için Shift basılı tut.";
        yield return KeyLabel(GameAction.PotionHp) + " can iksiri, " + KeyLabel(GameAction.PotionMp) + " mana iksiri içer (çubuğun sağındaki iksir yuvaları çantadan kendiliğinden dolar).";
        // Names the bag, character and quest log keys in one sentence.
        yield return $"{KeyLabel(GameAction.Inventory)} çantayı, {KeyLabel(GameAction.Character)} karakteri, {KeyLabel(GameAction.Quests)} görev günlüğünü açar.";
        // The gather and crafting-window keys both come from the live bindings.
        yield return $"Yeşil parıltılı otlara, kayalara ve devrik kayınlara {KeyLabel(GameAction.Interact)} ile topla; {KeyLabel(GameAction.Crafting)} Zanaat penceresini açar.";
        // The dismount causes listed here match the "damaged", "in_combat" and "skill" arms of
        // DismountReason.
        yield return "Bineğini karakter penceresindeki binek yuvasına tak; " + KeyLabel(GameAction.Mount) + " ile bin ya da in. Hasar alınca, savaşa girince ya da yetenek kullanınca attan inersin.";
        // Points to the help key and the controls tab for the full list.
        yield return "Bütün kısayollar için " + KeyLabel(GameAction.Help) + ". Tuşları Ayarlar → Kontroller'den değiştirebilirsin.";
        // Has no key binding in it, so this line never changes.
        yield return "Başında sarı \"!\" olan görev verenlere sağ tıkla; sarı \"?\" görevin teslime hazır olduğunu gösterir.";
    }

    /// <summary>
    /// Lore tips come first and control tips after, and the tip order is fixed by this sequence.
    /// </summary>
    public static string[] AllTips()
    {
        var tips = new List<string>();
        tips.AddRange(LoreTips);
        // ToArray forces the lazy control tips, so the key labels are fixed at call time; call
        // AllTips again after rebinding to pick up new keys.
        tips.AddRange(ControlTips());
        return tips.ToArray();
    }

    /// <summary>
    /// Each conflicting action is turned into its display name through Keybinds.ActionName; with an
    /// empty sequence the result is just "Çakışma: ".
    /// </summary>
    public static string KeyConflict(IEnumerable<GameAction> others) =>
        "Çakışma: " + string.Join(", ", others.Select<GameAction, string>(Keybinds.ActionName));

    /// <summary>
    /// The help and skill book keys come from the bindings, but "Esc" is literal text.
    /// </summary>
    public static string HudHint() =>
        Keybinds.Label(GameAction.Help) + " Yardım · " + Keybinds.Label(GameAction.SkillBook) + " Yetenekler · Esc Menü";

    /// <summary>
    /// Plain "step/total" counter, e.g. 2 of 8 gives "2/8".
    /// </summary>
    public static string TutorialProgress(int step, int total) => $"{step}/{total}";

    /// <summary>
    /// Thin wrapper so the tip lines can stay short; it returns the same label as Keybinds.Label.
    /// </summary>
    internal static string KeyLabel(GameAction action) => Keybinds.Label(action);

    // --- Character select & menus (outside the game) ---
    public const string CharSelectTitle = "Karakterini seç";
    /// <summary>
    /// Labels for the character select screen and its creation form.
    /// </summary>
    public const string CharListTitle = "Karakterlerin";
    public const string CharNewTitle = "Yeni karakter";
    public const string CharEnter = "Oyuna gir";
    public const string CharCreate = "Oluştur";
    public const string CharLogout = "Oturumu kapat";
    public const string CharNameLabel = "Ad";
    public const string CharSideLabel = "Boy birliği";
    public const string CharClassLabel = "Sınıf";
    public const string CharBodyLabel = "Beden";
    public const string CharPreviewHint = "Döndürmek için sürükle";

    /// <summary>
    /// Only body type 1 is female; 0 and every other byte value read as male.
    /// </summary>
    public static string BodyName(byte bodyType) => bodyType == 1 ? "Kadın" : "Erkek";

    /// <summary>
    /// The maximum of 3 is literal, matching the "too_many_characters" wording in ErrorCode.
    /// </summary>
    public static string CharSlots(int used) => $"{used}/3 karakter";

    /// <summary>Live name feedback while typing a character name.</summary>
    public static string? CharNameProblem(string name)
    {
        // An empty name returns null, the same as a valid name, so a blank field shows no
        // complaint.
        if (name.Length == 0) return null;
        // Checks run in a fixed order (whitespace, digits, letter set, then length), so "ab1"
        // reports the digit before being too short.
        if (name.Any(char.IsWhiteSpace)) return "Adda boşluk olamaz.";
        if (name.Any(char.IsDigit)) return "Adda rakam olamaz.";
        // A character passes only if it is an ASCII letter or is in NameRules.TurkishLetters;
        // punctuation and any other letter fail here.
        if (name.Any(c => !(c is >= 'a' and <= 'z' or >= 'A' and <= 'Z') && !NameRules.TurkishLetters.Contains(c))) return "Yalnızca harf kullanılabilir (Türkçe harfler olur).";
        // The limits come from NameRules, but the numbers 3 and 16 in the messages are literal
        // text.
        if (name.Length < NameRules.CharacterNameMin) return "En az 3 harf olmalı.";
        if (name.Length > NameRules.CharacterNameMax) return "En fazla 16 harf olabilir.";
        return null;
    }
    public const string CharEmpty = "Henüz karakterin yok. Sağdaki formdan bir tane oluştur.";
    public const string CharChoose = "Bir karakter seç ve oyuna gir (çift tık da olur).";
    public const string CharLoading = "Karakterler yükleniyor…";
    /// <summary>
    /// The OK hint says that whether a name is free is only known after the server checks it.
    /// </summary>
    public const string CharNameOk = "Ad uygun (alınmış olup olmadığına sunucu bakar).";

    /// <summary>
    /// Short role tag for each class; unknown classes give an empty string.
    /// </summary>
    public static string ClassRole(CharacterClass c) => c switch
    {
        CharacterClass.Alp => "Ön saf · yakın dövüş",
        CharacterClass.Mergen => "Uzak menzil · hasar",
        CharacterClass.Kam => "Şifacı · büyü",
        _ => "",
    };

    /// <summary>
    /// Longer side description for the creation form; unknown sides give an empty string.
    /// </summary>
    public static string SideLore(Side s) => s switch
    {
        Side.AkBoylar => "Ak Boylar, ak tuğun gölgesinde Ötüken'in kuzeybatı eteğinde yurt tutar. Göğe ve töreye bağlıdırlar; ak keçe yurtları, gök mavisi kaftanları ve altın işlemeleriyle tanınırlar.",
        Side.BozkurtBoylari => "Bozkurt Boyları, soylarını Asena'ya bağlar ve güneydoğu eteğinde kurt totemlerinin altında toplanır. Kızıl sancakları, boz keçeleri ve sert savaşçılarıyla bilinirler.",
        _ => "",
    };

    // --- Zones & loading ---

    public static string ZoneLoading(string zoneName) => zoneName switch
    {
        "Erlik'in Eşiği" => "Yarıktan aşağı, Erlik'in Eşiği'ne iniliyor…",
        "Erlik'in Zindanı" => "Kemik kapıdan geçiliyor; zindanın karanlığı seni bekliyor…",
        "Ötüken Eteği" => "Yeryüzüne, Ötüken Eteği'ne dönülüyor…",
        _ => $"{zoneName} yoluna düşülüyor…",
    };

    /// <summary>Zone id → its title.</summary>
    public static string ZoneTitle(int zoneId) => GameConstants.ZoneName(zoneId);

    /// <summary>
    /// Zone id 0 is read as travelling between zones; any other id is named through
    /// GameConstants.ZoneName, with a note that experience and loot are not shared.
    /// </summary>
    public static string PartyAway(int zoneId) =>
        zoneId == 0 ? "Yolda (bölge değiştiriyor)" : $"Başka bölgede: {GameConstants.ZoneName(zoneId)} — deneyim/ganimet paylaşılmaz";

    // --- Zone instances ---
    public const string PortalPlate = "Geçit (sağ tık)";
    /// <summary>
    /// Button for leaving an instance.
    /// </summary>
    public const string InstanceLeaveButton = "Zindandan çık";

    /// <summary>
    /// Marks an enemy cast that can be interrupted; Kicked is the floating text shown when an
    /// interrupt lands.
    /// </summary>
    public const string InterruptHint = "kesilebilir!";
    public const string Kicked = "Kesildi!";

    /// <summary>
    /// Written as Shared.Protocol.EncounterState because this method's own name hides the enum
    /// inside the class; any state other than InCombat and Success reads as waiting.
    /// </summary>
    public static string EncounterState(Shared.Protocol.EncounterState s) => s switch
    {
        Shared.Protocol.EncounterState.InCombat => "savaşta",
        Shared.Protocol.EncounterState.Success => "temizlendi",
        _ => "bekliyor",
    };

    /// <summary>Server text wins; otherwise the refusal code is put into words.</summary>
    public static string InstanceError(string? code, string text) => text.Length > 0 ? text : code switch
    {
        "locked_out" => "Bu zindan için bugünkü hakkını kullandın.",
        "party_too_big" => "Zindana en fazla 5 kişi girebilir.",
        "level_too_low" => "Seviyen yetmiyor.",
        "quest_required" => "Geçit mühürlü: önce gereken görevi tamamla.",
        "too_far" => "Geçide yaklaşmalısın.",
        "dead" => "Ölüyken geçitten geçilemez.",
        "in_combat" => "Savaşın ortasında geçit seni kabul etmez.",
        "not_in_instance" => "Bir zindanda değilsin.",
        _ => "Geçit kullanılamadı.",
    };
}
