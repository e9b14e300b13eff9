/*
 * Turns a skill id into a visual "look", an element colour and a radius, and then plays it through
 * Vfx calls. Look-ups first use a table that is loaded lazily, one time only, from the embedded
 * vfx.json into the static Table. When a skill has no table entry, Resolve falls back to the sound
 * map's words for that skill, then to the caster's class, then to a generic area or claw look.
 * Play resolves the entry and tints the colour with Sign and Style. It dispatches on the look name
 * and returns a delay in seconds for the impact, or 0. AutoAttack takes a separate, simpler path
 * that uses no table.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>
/// vfx.json‘daki her yetenek → bir görünüm. Efektler bu tabloyu okuyor — tek doğruluk kaynağı.
/// </summary>
public static class SkillFx
{
    /// <summary>
    /// Fx is a look name and El an element name, which Vfx.Element turns into a colour. A Radius of
    /// 0 means no radius of its own: Play then uses the caller's radius, this one, or 3, in that
    /// order.
    /// </summary>
    public readonly record struct Entry(string Fx, string El, float Radius);

    /// Tanınan görünüm adları.
    public static readonly string[] Kinds = {
        "slash", "slash_heavy", "whirl", "dash", "stomp", "shield", "fortress",
        "taunt", "war_cry", "buff", "arrow", "arrow_double", "arrow_heavy",
        "arrow_rain", "trap", "leap", "orb", "area", "heal", "heal_group", "ward",
        "drum", "curse", "claw", "bite", "breath",
    };

    /// <summary>
    /// Keyed by skill id and filled only by Load. A skill listed twice in the JSON keeps its last
    /// entry, because Load assigns by index.
    /// </summary>
    private static readonly Dictionary<string, Entry> Table = new();

    /// Girdi yoksa ses haritasının sesli kelimesi, o da yoksa isim kalıbı.
    public static Entry Resolve(string skillId, Avatar caster, bool area)
    {
        // A table entry always wins over every heuristic below, and Find triggers Load before the
        // look-up.
        if (Find(skillId) is { } known) return known;
        var m = SoundMap.Skill(skillId);
        // First keeps the first alternative of a pipe-separated spec and maps null to "", so the
        // switch and the comparisons below need no null checks.
        string use = First(m?.Use), impact = First(m?.Impact), cast = First(m?.Cast);
        // The element is the first non-null result among the impact, use and cast words, in that
        // order.
        var el = Vfx.ElementOf(impact)
                 ?? (Vfx.ElementOf(use) is { } u ? u : Vfx.ElementOf(cast));
        // A known use word fixes the look. The found element only affects slash_heavy and
        // bow_shot, through ElName.
        switch (use)
        {
            case "slash_heavy": return new Entry("slash_heavy", ElName(el, "blade"), 0);
            case "dash": return new Entry("dash", "blade", 0);
            case "shield": return new Entry("shield", "light", 0);
            case "taunt": return new Entry("taunt", "war", 8);
            case "war_cry": return new Entry("war_cry", "war", 10);
            case "kam_drum": return new Entry("drum", "spirit", 10);
            case "leap": return new Entry("leap", "wind", 3);
            case "heal_group": return new Entry("heal_group", "heal", 8);
            // A bow shot whose impact word is arrow_rain becomes the rain look. Any other bow shot
            // is a single arrow.
            case "bow_shot": return new Entry(impact == "arrow_rain" ? "arrow_rain" : "arrow", ElName(el, "arrow"), 0);
        }
        // Checked after the switch, so an arrow_rain impact also gives rain when the use word is
        // unknown.
        if (impact == "arrow_rain") return new Entry("arrow_rain", "arrow", 0);
        // Any found element gives an element-coloured orb, or an area look when there is no
        // target.
        if (el != null) return new Entry(area ? "area" : "orb", ElName(el, "spirit"), 0);
        // Class fallbacks all carry radius 4. A player of another class, and every non-player,
        // goes on to the last line.
        if (caster is { Kind: EntityKind.Player })
        {
            switch (caster.Class)
            {
                case CharacterClass.Alp: return new Entry(area ? "whirl" : "slash", "blade", 4);
                case CharacterClass.Mergen: return new Entry(area ? "arrow_rain" : "arrow", "arrow", 4);
                case CharacterClass.Kam: return new Entry(area ? "area" : "orb", "spirit", 4);
            }
        }
        // Last resort: with no target the look is "area" with element "earth", otherwise "claw"
        // with element "claw".
        return new Entry(area ? "area" : "claw", area ? "earth" : "claw", 4);

        // ElName searches backwards from the colour to a name: the first name in Vfx.ElementNames
        // whose colour equals col exactly. If there is no colour or no exact match, the fallback
        // is used, so a slash_heavy with no element becomes "blade".
        string ElName(Color? c, string fallback) => c is { } col
            ? Array.Find(Vfx.ElementNames, n => Vfx.Element(n) == col) ?? fallback
            : fallback;
    }

    /// Yine de bir sunucu sürümü — ya da oyuncunun uydurduğu bir kelime — çalışsın.
    private static string First(string? spec) => spec?.Split('|')[0].Trim() ?? "";

    /// <summary>Öğesi olmayan büyüler için sınıf rengi.</summary>
    public static Color? ClassTone(CharacterClass c) => c switch
    {
        CharacterClass.Alp => Vfx.AlpTone,
        CharacterClass.Mergen => Vfx.MergenTone,
        CharacterClass.Kam => Vfx.KamTone,
        _ => null,
    };

    /// <summary>
    /// Reading Count forces the table to load, so it reports the number of loaded entries.
    /// </summary>
    public static int Count { get { Load(); return Table.Count; } }

    /// Tablo — gömülü vfx.json; sunucudan gönderilmez (efekt istemcinin).
    private static bool _loaded;
    /// <summary>
    /// Find and Count call Load before they read Table. Load parses the embedded JSON object
    /// "skills", in which each property is a skill id holding fx, el and r.
    /// </summary>
    private static void Load()
    {
        if (_loaded) return;
        // The flag is set before parsing, so a missing or broken resource is never retried. Later
        // look-ups then simply miss and fall back to the heuristics in Resolve.
        _loaded = true;
        try
        {
            using var s = typeof(SkillFx).Assembly.GetManifestResourceStream("vfx.json");
            // A missing resource leaves the table empty without a warning.
            if (s == null) return;
            using var doc = JsonDocument.Parse(s);
            // A missing "skills" property throws and is caught below. Entries stored before any
            // exception stay in the table, and the ones after it are skipped.
            foreach (var p in doc.RootElement.GetProperty("skills").EnumerateObject())
            {
                var v = p.Value;
                // A missing or null fx or el becomes "". The r value is read only when it is a
                // JSON number, otherwise it becomes 0, which Play treats as no radius.
                Table[p.Name] = new Entry(
                    v.TryGetProperty("fx", out var fx) ? fx.GetString() ?? "" : "",
                    v.TryGetProperty("el", out var el) ? el.GetString() ?? "" : "",
                    v.TryGetProperty("r", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetSingle() : 0);
            }
        }
        catch (Exception e) { GD.PushWarning($"[efekt] vfx.json okunamadı: {e.Message}"); }
    }

    /// <summary>Girdi yoksa null.</summary>
    public static Entry? Find(string skillId) { Load(); return Table.TryGetValue(skillId, out var e) ? e : null; }

    /// <summary>
    /// Only these looks count as melee. Shield, buff, heal and the other self-centred looks do not.
    /// </summary>
    public static bool IsMelee(string fx) =>
        fx is "slash" or "whirl" or "stomp" or "slash_heavy" or "dash" or "claw" or "bite";

    /// <summary>
    /// Chest height is 60% of the avatar's height, capped at 2.5. A height of 2 gives 1.2, and a
    /// height of 5 gives 3, which is capped to 2.5.
    /// </summary>
    private static Vector3 Chest(Avatar a) => a.GlobalPosition + Vector3.Up * Mathf.Min(a.Height * 0.6f, 2.5f);

    /// Bir yeteneğin hedefe gidişi / yere düşüşü. Dönüş: hasar, efektin yarısında
    /// geliyorsa o saniye — çağıran rakamı/sesi ona göre sıralar.
    public static float Play(string skillId, Avatar caster, Avatar? target, Vector3? ground, float radius)
    {
        // Targeting yourself counts as having no target, so Resolve picks an area look and the
        // effect lands on the ground.
        if (target == caster) target = null;

        var fx = Resolve(skillId, caster, area: target == null);
        var tone = Sign(Vfx.Element(fx.El), fx.El, caster);
        var aura = Style(caster);
        bool poison = fx.El == "poison";
        // Example: a caller radius of 0 with an entry radius of 4 gives 4. If both are 0, the
        // result is 3.
        float r = radius > 0 ? radius : fx.Radius > 0 ? fx.Radius : 3f;

        // With no target and no ground point, the aim point is one unit in front of the caster,
        // since Godot's forward is -Z.
        var at = target == null ? ground ?? caster.GlobalPosition - caster.GlobalTransform.Basis.Z : target.GlobalPosition;
        // Breath and the ground fallbacks centre on this point: the ground point, or else the
        // caster's own position.
        var hit = ground ?? caster.GlobalPosition;
        // Bosses scale slash sizes and some delays by 1.6.
        float boss = caster.IsBoss ? 1.6f : 1f;

        // The arrow, trap, orb and curse looks need a target. Without one they break out of the
        // switch to the generic fallback after it.
        switch (fx.Fx)
        {
            case "slash": Vfx.Slash(Chest(caster), at, tone, 1.8f * boss); return 0;
            case "slash_heavy": Vfx.Slash(Chest(caster), at, tone, 2.1f * boss, heavy: true); return 0;
            // A whirl's damage comes 0.25 s in for a boss and 0.06 s in for anyone else.
            case "whirl": Vfx.Whirl(caster, caster.Height, tone, r); return caster.IsBoss ? 0.25f : 0.06f;
            case "dash":
                Vfx.GroundRing(caster.GlobalPosition, Vfx.Dust, 1.6f, 0.45f);
                if (target != null) Vfx.SpeedLine(caster.GlobalPosition + Vector3.Up, Chest(target), tone);
                Vfx.Slash(Chest(caster), at, tone, 1.7f, heavy: true);
                return 0;
            case "stomp":
                // Without a ground point, the stomp lands on the target only when the entry's own
                // radius is 2 or less; otherwise it lands on the caster.
                Vfx.Stomp(ground ?? (target != null && fx.Radius <= 2 ? target.GlobalPosition : caster.GlobalPosition), tone, r);
                // Example: r 3 on a boss gives 3 × 0.04 × 1.6 = 0.192 s. r 1 on a non-boss gives
                // 0.04, which is raised to the 0.08 floor.
                return Mathf.Clamp(r * 0.04f * boss, 0.08f, 0.4f);
            case "shield":
                Vfx.Shield(caster, caster.Height, tone.Lerp(Vfx.ShieldBlue, 0.5f));
                Vfx.LightFlash(Chest(caster), tone, 4f, 1.4f, 0.4f);
                return 0;
            case "fortress":
                Vfx.Shield(caster, caster.Height, tone.Lerp(Vfx.ShieldBlue, 0.4f), size: 1.8f);
                Vfx.GroundRing(caster.GlobalPosition, Vfx.Taunt, r, 0.55f);
                Vfx.Stomp(caster.GlobalPosition, tone, 2.5f);
                return 0.1f;
            case "taunt":
                Vfx.GroundRing(caster.GlobalPosition, Vfx.Taunt, r, 0.55f, aura);
                Vfx.Motes(caster, caster.Height, Vfx.Taunt, 10);
                return 0;
            case "war_cry":
                Vfx.GroundRing(caster.GlobalPosition, tone, Mathf.Min(r, 10), 0.65f, aura);
                Vfx.Motes(caster, caster.Height, tone, 14);
                Vfx.LightFlash(Chest(caster), tone, 6f, 1.6f, 0.5f);
                return 0;
            case "buff":
                Vfx.GroundRing(caster.GlobalPosition, tone, 2.5f, 0.5f, aura);
                Vfx.Motes(caster, caster.Height, tone, 16);
                return 0;
            case "drum":
                // Two rings are drawn: the inner one at 60% of the radius capped at 10. An r of 12
                // gives rings of 6 and 10.
                Vfx.GroundRing(caster.GlobalPosition, Vfx.Drum, Mathf.Min(r, 10) * 0.6f, 0.55f, aura);
                Vfx.GroundRing(caster.GlobalPosition, tone, Mathf.Min(r, 10), 0.9f, aura);
                Vfx.Motes(caster, caster.Height, Vfx.Drum, 12);
                return 0;
            case "leap":
                Vfx.Cloud(caster.GlobalPosition, Vfx.DustSmoke, 1f, 8);
                Vfx.GroundRing(caster.GlobalPosition, tone, Mathf.Min(r, 5), 0.45f, aura);
                return 0;
            case "arrow":
                if (target != null) { Vfx.Projectile(Chest(caster), target, target.Height, tone); return 0; }
                break;
            case "arrow_double":
                if (target != null)
                {
                    Vfx.Projectile(Chest(caster), target, target.Height, tone);
                    Vfx.Projectile(Chest(caster) + Vector3.Up * 0.12f, target, target.Height, tone, false, false, 0.12f);
                    return 0;
                }
                break;
            case "arrow_heavy":
                if (target != null)
                {
                    Vfx.Burst(Chest(caster), tone, 0.35f, 6, 1.6f);
                    Vfx.Projectile(Chest(caster), target, target.Height, tone, heavy: true);
                    if (poison) Vfx.SmokeOn(target, target.Height, Vfx.PoisonSmoke, 1.4f);
                    return 0;
                }
                break;
            case "trap":
                if (target != null) // atış + yerdeki halka — hedefin altında
                {
                    Vfx.Projectile(Chest(caster), target, target.Height, Vfx.Arrow);
                    Vfx.GroundRing(target.GlobalPosition, tone, 1.4f, 0.6f, aura);
                    return 0;
                }
                break;
            case "arrow_rain":
                // The rain falls on the ground point if there is one, otherwise on the aim point.
                Vfx.ArrowRain(ground ?? at, r, tone);
                return 0;
            case "orb":
                if (target != null)
                {
                    // Within 3.5 units, the orb bursts on the target at once instead of flying a
                    // projectile.
                    float dist = caster.GlobalPosition.DistanceTo(target.GlobalPosition);
                    if (dist > 3.5f) Vfx.Projectile(Chest(caster), target, target.Height, tone, orb: true);
                    else Vfx.Burst(Chest(target), tone, 0.8f, 14);
                    if (poison) Vfx.SmokeOn(target, target.Height, Vfx.PoisonSmoke, 1.4f);
                    return 0;
                }
                break;
            case "curse":
                if (target != null) { Vfx.Projectile(Chest(caster), target, target.Height, tone, orb: true); Vfx.SmokeOn(target, target.Height, Vfx.SmokeOf(tone), 1.2f); return 0; }
                break;
            case "heal":
            {
                // With no target, the heal is drawn on the caster.
                var at_ = target ?? caster;
                Vfx.Motes(at_, at_.Height, tone, 10);
                Vfx.GroundRing(at_.GlobalPosition, Vfx.Heal, 1.3f, 0.6f, aura);
                Vfx.RingMotes(at_.GlobalPosition, tone, 1.1f, aura);
                Vfx.LightFlash(Chest(at_) + Vector3.Up, tone, 4f, 0.9f, 0.5f);
                return 0;
            }
            case "heal_group":
                Vfx.GroundRing(caster.GlobalPosition, tone, Mathf.Min(r, 10), 0.8f, aura);
                Vfx.RingMotes(caster.GlobalPosition, tone, Mathf.Min(r, 10), aura);
                Vfx.Motes(caster, caster.Height, tone, 12);
                Vfx.LightFlash(Chest(caster) + Vector3.Up, tone, 6f, 0.9f, 0.6f);
                return 0;
            case "ward":
            {
                var at_ = target ?? caster;
                Vfx.Shield(at_, at_.Height, tone, size: 1.6f);
                Vfx.Motes(at_, at_.Height, tone, 10);
                return 0;
            }
            case "claw": Vfx.Slash(Chest(caster), at, tone, caster.IsBoss ? 3 : 1.3f, heavy: true); return 0;
            case "bite": Vfx.Slash(Chest(caster), at, tone, caster.IsBoss ? 2.4f : 1.1f); return 0;
            case "breath":
                // Poison breath replaces the ring and burst with a poison cloud and drops.
                if (poison) { Vfx.Cloud(hit, Vfx.PoisonSmoke, r, 18); Vfx.Drops(hit, tone, r, 14); return 0; }
                Vfx.GroundRing(hit, tone, r, 0.7f);
                Vfx.Cloud(hit, Vfx.SmokeOf(tone), r, 16);
                Vfx.Burst(hit + Vector3.Up * 0.5f, tone, Mathf.Min(r * 0.4f, 2.2f), 12);
                return 0;
        }

        // fx bulunamadıysa bile “ulaşıyor” demek için bir şey: hedefte patlama, yoksa yerde
        if (target != null) Vfx.Burst(Chest(target), tone, 0.8f, 14);
        else if (poison) { Vfx.Cloud(hit, Vfx.PoisonSmoke, r, 18); Vfx.Drops(hit, tone, r, 16); }
        else if (aura == 1) { Vfx.GroundRing(hit, tone, r, 0.7f); Vfx.Burst(hit + Vector3.Up * 0.5f, tone, Mathf.Min(r * 0.45f, 2.5f), 20); Vfx.LightFlash(hit + Vector3.Up, tone, r + 3, 2.2f, 0.4f); return Mathf.Clamp(r * 0.03f * boss, 0.05f, 0.35f); }
        else { Vfx.GroundRing(hit, tone, r, 0.9f, aura); Vfx.RingMotes(hit, tone, r, aura); return Mathf.Clamp(r * 0.02f * boss, 0.04f, 0.2f); }
        // This line is reached only after a burst on a target or a poison cloud. The other ground
        // fallbacks return their own delay: for r 3 and aura 5, 3 × 0.02 = 0.06 s, which lies
        // between 0.04 and 0.2.
        return 0;
    }

    /// <summary>Oyuncunun büyüsü, öğesi kendi rengini taşımıyorsa sınıf tonuna çekilir.
    /// Zehir, şifa, karanlık ve kan kendi rengini korur.</summary>
    public static Color Sign(Color c, string el, Avatar caster) =>
        caster.Kind != EntityKind.Player || el is "poison" or "heal" or "dark" or "blood"
            ? c
            : ClassTone(caster.Class) is { } t ? c.Lerp(t, 0.6f) : c;

    /// <summary>Halkanın deseni — oyuncu sınıfına göre, diğerleri düz.</summary>
    public static int Style(Avatar caster) => caster.Kind == EntityKind.Player
        ? caster.Class switch { CharacterClass.Alp => 5, CharacterClass.Mergen => 6, CharacterClass.Kam => 7, _ => 1 }
        : 1;

    /// <summary>Otomatik saldırı — sınıfın atışı ya da vuruşu.</summary>
    public static void AutoAttack(Avatar source, Avatar target)
    {
        // A Mergen player shoots an arrow and a Kam player throws an orb. Everyone else slashes,
        // in blade colour for players and claw colour for others. The boss check comes first, so a
        // boss always gets size 2.8.
        if (source.Kind == EntityKind.Player && source.Class == CharacterClass.Mergen)
            Vfx.Projectile(Chest(source), target, target.Height, Vfx.Arrow);
        else if (source.Kind == EntityKind.Player && source.Class == CharacterClass.Kam)
            Vfx.Projectile(Chest(source), target, target.Height, Vfx.Spirit, orb: true);
        else
            Vfx.Slash(Chest(source), target.GlobalPosition,
                source.Kind == EntityKind.Player ? Vfx.Blade : Vfx.Claw,
                source.IsBoss ? 2.8f : source.Kind == EntityKind.Player ? 1.4f : 1.1f);
    }
}
