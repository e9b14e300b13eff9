/*
 * Lazily reads an embedded sounds.json into five static tables and serves sound entries from them
 * by key. Every public accessor calls Load first, and Load runs at most once because its flag is
 * set before parsing. A missing resource or a parse error therefore leaves the tables empty or
 * partly filled for the rest of the process, and lookups return null. Validate gathers every sound
 * name the tables mention and lists those for which Audio.Exists is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// A null field means the key was absent or not a string; Vol is 0 when missing.
/// </summary>
public sealed record SkillSound(string Cast, string Use, string Impact, string Hit, string Tick, string Aura, float Vol);

/// <summary>
/// Pitch defaults to 1 and DeathPitch defaults to Pitch.
/// </summary>
public sealed record MonsterSound(string Aggro, string Attack, string Death, float Pitch, float DeathPitch);

public sealed record EventSound(string Sound, float Vol, float Pitch);

/// <summary>
/// Gömülü sounds.json dosyasından yetenek, otomatik saldırı, aura, canavar ve olay seslerini okur.
/// </summary>
public static class SoundMap
{
    private static bool _loaded;

    private static readonly Dictionary<string, SkillSound> Skills = new();
    private static readonly Dictionary<string, SkillSound> Auto = new();
    private static readonly Dictionary<string, string> Auras = new();
    private static readonly Dictionary<string, MonsterSound> Monsters = new();
    private static readonly Dictionary<string, EventSound> Events = new();

    /// <summary>
    /// Returns null instead of throwing when the key is missing or holds a non-string, so optional
    /// fields read as null.
    /// </summary>
    private static string Str(JsonElement e, string k)
    {
        if (!e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }

    private static float Num(JsonElement e, string k, float d)
    {
        if (!e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Number)
            return d;
        return v.GetSingle();
    }

    private static SkillSound ReadSkill(JsonElement e)
        => new SkillSound(Str(e, "cast"), Str(e, "use"), Str(e, "impact"), Str(e, "hit"),
                          Str(e, "tick"), Str(e, "aura"), Num(e, "vol", 0f));

    private static void Load()
    {
        if (_loaded) return;
        // Set before any parsing, so a failed load is not retried on later lookups.
        _loaded = true;
        try
        {
            using var stream = typeof(SoundMap).Assembly.GetManifestResourceStream("sounds.json");
            if (stream == null)
            {
                GD.PushWarning("[ses] sounds.json gömülü değil: yetenek sesleri yerine genel sesler");
                return;
            }
            using var doc = JsonDocument.Parse(stream);
            var root = doc.RootElement;

            if (root.TryGetProperty("skills", out var skills))
                foreach (var p in skills.EnumerateObject())
                    Skills[p.Name] = ReadSkill(p.Value);

            if (root.TryGetProperty("auto", out var auto))
                foreach (var p in auto.EnumerateObject())
                    Auto[p.Name] = ReadSkill(p.Value);

            if (root.TryGetProperty("auras", out var auras))
                foreach (var p in auras.EnumerateObject())
                    Auras[p.Name] = p.Value.GetString() ?? "";

            if (root.TryGetProperty("monsters", out var monsters))
                foreach (var p in monsters.EnumerateObject())
                {
                    float pitch = Num(p.Value, "pitch", 1f);
                    // deathPitch falls back to this entry's own pitch; {"pitch":1.2} yields Pitch
                    // and DeathPitch of 1.2, while an empty object yields 1 and 1.
                    Monsters[p.Name] = new MonsterSound(Str(p.Value, "aggro"), Str(p.Value, "attack"),
                                                        Str(p.Value, "death"), pitch,
                                                        Num(p.Value, "deathPitch", pitch));
                }

            if (root.TryGetProperty("events", out var events))
                foreach (var p in events.EnumerateObject())
                {
                    string sound = Str(p.Value, "sound");
                    // Events without a non-empty sound are not stored, so Event returns null for
                    // them.
                    if (sound != null && sound.Length > 0)
                        Events[p.Name] = new EventSound(sound, Num(p.Value, "vol", 0f), Num(p.Value, "pitch", 1f));
                }
        }
        catch (Exception ex)
        {
            // Any exception during parsing lands here, and entries added before the failure stay
            // in the tables.
            GD.PushWarning("[ses] sounds.json okunamadı: " + ex.Message);
        }
    }

    public static SkillSound Skill(string id)
    {
        Load();
        // Unknown ids return null, so callers must handle a missing entry.
        return Skills.GetValueOrDefault(id);
    }

    public static SkillSound AutoAttack(string key)
    {
        Load();
        return Auto.GetValueOrDefault(key);
    }

    public static string AuraDefault(string type)
    {
        Load();
        // Missing and empty values both come back as null.
        if (!Auras.TryGetValue(type, out var sound) || sound.Length <= 0)
            return null;
        return sound;
    }

    public static EventSound Event(string key)
    {
        Load();
        return Events.GetValueOrDefault(key);
    }

    public static MonsterSound Monster(string templateId)
    {
        Load();
        return Monsters.GetValueOrDefault(templateId);
    }

    public static int SkillCount
    {
        get
        {
            Load();
            return Skills.Count;
        }
    }

    /// <summary>
    /// Eşlemede adı geçen ama ses dosyası bulunmayan seslerin sıralı listesi.
    /// </summary>
    public static List<string> Validate()
    {
        Load();
        // The set removes duplicates, since one sound name can be listed by many entries.
        var names = new HashSet<string>();

        void Add(string spec)
        {
            if (string.IsNullOrEmpty(spec)) return;
            // A spec may hold several names separated by '|'; " a | b||c" yields a, b and c after
            // trimming and dropping empties.
            foreach (var name in spec.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                names.Add(name);
        }

        foreach (var s in Skills.Values.Concat(Auto.Values))
        {
            Add(s.Cast);
            Add(s.Use);
            Add(s.Impact);
            Add(s.Hit);
            Add(s.Tick);
            Add(s.Aura);
        }
        foreach (var aura in Auras.Values)
            Add(aura);
        foreach (var ev in Events.Values)
            Add(ev.Sound);
        foreach (var m in Monsters.Values)
        {
            Add(m.Aggro);
            Add(m.Attack);
            Add(m.Death);
        }

        // Sorting by the default string comparer gives the same order across calls.
        return names.Where(n => !Audio.Exists(n)).OrderBy(n => n).ToList();
    }
}
