using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
namespace Evvelia.Client;

/// <summary>
/// Rebindable keymap: the single source of truth for every hotkey. Bindings are stored by physical
/// key code, so the binding you set is the same key you pressed regardless of layout.
/// Persisted into the [controls] section of the settings ConfigFile; an action without a usable
/// stored value keeps its default.
/// </summary>
public static class Keybinds
{
    /// <summary>Every rebindable action, in UI order.</summary>
    public static readonly GameAction[] All = System.Enum.GetValues<GameAction>();

    /// <summary>The defaults — what each action is bound to out of the box.</summary>
    public static readonly IReadOnlyDictionary<GameAction, Key> Defaults = new Dictionary<GameAction, Key>
    {
        [GameAction.MoveForward] = Key.W,
        [GameAction.MoveBack]    = Key.S,
        [GameAction.MoveLeft]    = Key.A,
        [GameAction.MoveRight]   = Key.D,
        [GameAction.Walk]        = Key.Shift,
        [GameAction.TargetNext]  = Key.Tab,

        [GameAction.AutoAttack]  = Key.R,
        [GameAction.Skill1]      = Key.Key1,
        [GameAction.Skill2]      = Key.Key2,
        [GameAction.Skill3]      = Key.Key3,
        [GameAction.Skill4]      = Key.Key4,
        [GameAction.Skill5]      = Key.Key5,
        [GameAction.Skill6]      = Key.Key6,
        [GameAction.Skill7]      = Key.Key7,
        [GameAction.Skill8]      = Key.Key8,
        [GameAction.Skill9]      = Key.Key9,

        [GameAction.PotionHp]    = Key.Q,
        [GameAction.PotionMp]    = Key.E,

        [GameAction.Inventory]   = Key.I,
        [GameAction.Character]   = Key.C,
        [GameAction.Quests]      = Key.L,
        [GameAction.Friends]     = Key.O,
        [GameAction.Chat]        = Key.Enter,
        [GameAction.Help]        = Key.F1,
        [GameAction.DebugInfo]   = Key.F3,

        [GameAction.Boy]         = Key.G,
        [GameAction.Scoreboard]  = Key.P,
        [GameAction.Interact]    = Key.F,
        [GameAction.Crafting]    = Key.K,
        [GameAction.Mount]       = Key.Z,
        [GameAction.Jump]        = Key.Space,
        [GameAction.SkillBook]   = Key.Y,
        [GameAction.Skill10]     = Key.Key0,
        [GameAction.Paths]       = Key.N,
        [GameAction.Fires]       = Key.T,
        [GameAction.Achievements]= Key.J,
        [GameAction.Kurultay]    = Key.U,
        [GameAction.Map]         = Key.M,
    };

    /// <summary>
    /// Seeded as a copy of Defaults so every action has an entry before Load runs; Set mutates only
    /// this copy.
    /// </summary>
    private static readonly Dictionary<GameAction, Key> Current = new(Defaults);

    /// <summary>Restores every action to its default binding.</summary>
    public static void ResetAll()
    {
        // Overwrites entries in place rather than clearing, so actions never go missing from the
        // map.
        foreach (var (a, k) in Defaults)
            Current[a] = k;
    }

    /// <summary>
    /// Key.None for an action with no entry; every GameAction has one here because Current starts
    /// from Defaults.
    /// </summary>
    public static Key Get(GameAction a)   => Current.TryGetValue(a, out var k) ? k : Key.None;
    /// <summary>
    /// No conflict check: two actions may share a key, and Conflicts is the way to find them.
    /// </summary>
    public static void Set(GameAction a, Key k) => Current[a] = k;

    /// <summary>Does the given physical key press activate this action? False for <see cref="Key.None"/>.
    /// The Enter slot also answers for NumpadEnter.</summary>
    public static bool Is(GameAction a, Key physical)
    {
        // Without this guard an unbound action (Get returns None) would match a None press.
        if (physical == Key.None) return false;
        var g = Get(a);
        // Only the Chat action gets the numpad alias, and only while it is still bound to Enter;
        // rebinding Chat elsewhere drops it.
        return g == physical || (a == GameAction.Chat && g == Key.Enter && physical == Key.KpEnter);
    }

    /// <summary>Is the bound key physically held right now? (Walk slot.)</summary>
    public static bool Held(GameAction a) => Get(a) is var k && k != Key.None && Input.IsPhysicalKeyPressed(k);

    /// <summary>The skill action for bar slot <paramref name="i"/> (0-based): Skill1..Skill9 for slots
    /// 1-9, Skill10 for slot 10 and beyond.</summary>
    public static GameAction SkillAction(int i) => i < 9 ? (GameAction)((int)GameAction.Skill1 + i) : GameAction.Skill10;

    /// <summary>Which skill slot a physical key selects (0-based), or -1. Only slots the bar actually
    /// has (at most ten) are considered.</summary>
    public static int SkillSlot(Key physical, int slotCount)
    {
        // Caps at ten because SkillAction maps every index from 9 upward to Skill10; scanning
        // further would report a higher slot for the Skill10 key. A slotCount of zero or less
        // scans nothing and gives -1.
        for (int i = 0; i < System.Math.Min(10, slotCount); i++)
            if (Is(SkillAction(i), physical)) return i;
        return -1;
    }

    /// <summary>Every other action bound to the same key as this action.</summary>
    public static IEnumerable<GameAction> Conflicts(GameAction a)
    {
        // Compares keys exactly, so Chat on Enter does not conflict with an action bound to
        // NumpadEnter.
        var k = Get(a);
        // An unbound action never conflicts, even when several actions are unbound.
        if (k == Key.None) yield break;
        foreach (var other in All)
            if (other != a && Get(other) == k) yield return other;
    }

    /// <summary>Human label for a physical key. Translated to the layout's keycode where the platform
    /// answers (not on the headless display server), falling back to the physical key; a few keys get
    /// fixed Turkish or short names.</summary>
    public static string KeyName(Key physical)
    {
        if (physical == Key.None) return "—";
        // Bindings are physical codes, but the label should show what the current layout prints on
        // that key; the headless server has no layout to ask, so the physical key is used
        // directly.
        var k = DisplayServer.GetName() == "headless" ? physical : DisplayServer.KeyboardGetKeycodeFromPhysical(physical);
        // The layout lookup may answer None for a key it cannot map; falling back keeps the label
        // non-empty.
        if (k == Key.None) k = physical;
        return k switch
        {
            Key.Space => "Boşluk",
            Key.Shift => "Shift",
            Key.Ctrl  => "Ctrl",
            Key.Alt   => "Alt",
            Key.Tab   => "Tab",
            Key.Enter => "Enter",
            Key.Backspace => "Geri sil",
            Key.Up    => "Yukarı ok",
            Key.Down  => "Aşağı ok",
            Key.Left  => "Sol ok",
            Key.Right => "Sağ ok",
            _ => OS.GetKeycodeString(k) is { Length: > 0 } n ? n.ToUpper(new CultureInfo("tr-TR")) : physical.ToString()
        };
    }

    /// <summary>Bound key label for an action — "—" if unbound.</summary>
    public static string Label(GameAction a) => KeyName(Get(a));

    /// <summary>Human action name (Turkish), falling back to the action's own name.</summary>
    public static string ActionName(GameAction a) => a switch
    {
        GameAction.MoveForward => "İleri yürü",
        GameAction.MoveBack    => "Geri yürü",
        GameAction.MoveLeft    => "Sola yürü",
        GameAction.MoveRight   => "Sağa yürü",
        GameAction.Walk        => "Yavaş yürü (basılı tut)",
        GameAction.TargetNext  => "Sıradaki düşmanı seç",
        GameAction.AutoAttack  => "Otomatik saldırı aç/kapat",
        >= GameAction.Skill1 and <= GameAction.Skill9 => $"{a - GameAction.Skill1 + 1}. yetenek",
        GameAction.Skill10     => "10. yetenek",
        GameAction.PotionHp    => "Can iksiri",
        GameAction.PotionMp    => "Mana iksiri",
        GameAction.Inventory   => "Çanta",
        GameAction.Character   => "Karakter",
        GameAction.Quests      => "Görev günlüğü",
        GameAction.Friends     => "Arkadaşlar",
        GameAction.Chat        => "Sohbet satırı",
        GameAction.Help        => "Yardım",
        GameAction.DebugInfo   => "Bilgi paneli (geliştirici)",
        GameAction.Boy         => "Boy penceresi",
        GameAction.Scoreboard  => "Savaş skor tablosu (basılı tut)",
        GameAction.Interact    => "Topla / etkileşim",
        GameAction.Crafting    => "Zanaat penceresi",
        GameAction.Mount       => "Bineğe bin / in",
        GameAction.Jump        => "Zıpla",
        GameAction.SkillBook   => "Yetenek kitabı",
        GameAction.Paths       => "Yol dalları",
        GameAction.Fires       => "Yol ateşleri",
        GameAction.Achievements => "Destan Defteri",
        GameAction.Kurultay    => "Kurultay Taşı (grup arama)",
        GameAction.Map         => "Dünya haritası",
        _ => a.ToString()
    };

    /// <summary>Outline groups for the settings panel, in panel order: title + its actions. <paramref
    /// name="skillSlots"/> sets how many Skill rows there are (the bar's count, at most ten).</summary>
    public static IEnumerable<(string Title, GameAction[] Actions)> Groups(int skillSlots)
    {
        // Panel order is fixed here and independent of All; an action left out of every group has
        // no row in the settings panel.
        yield return ("Hareket", new[] { GameAction.MoveForward, GameAction.MoveBack, GameAction.MoveLeft, GameAction.MoveRight, GameAction.Walk, GameAction.Jump, GameAction.Mount });
        yield return ("Savaş", new[] { GameAction.TargetNext, GameAction.AutoAttack, GameAction.PotionHp, GameAction.PotionMp });
        yield return ("Zanaat", new[] { GameAction.Interact, GameAction.Crafting });
        // Same ten-row cap as SkillSlot; for skillSlots 4 this yields Skill1..Skill4, and zero or
        // negative gives an empty group.
        yield return ("Yetenekler", Enumerable.Range(0, System.Math.Min(10, skillSlots)).Select(SkillAction).ToArray());
        yield return ("Pencereler", new[] { GameAction.Inventory, GameAction.Character, GameAction.SkillBook, GameAction.Paths, GameAction.Fires, GameAction.Achievements, GameAction.Kurultay, GameAction.Map, GameAction.Quests, GameAction.Friends, GameAction.Boy, GameAction.Scoreboard, GameAction.Chat, GameAction.Help, GameAction.DebugInfo });
    }

    /// <summary>Load [controls] from the open settings ConfigFile. Missing or non-positive entries
    /// keep their defaults (each action is read independently).</summary>
    internal static void Load(ConfigFile cfg)
    {
        // Reset first so an action absent from this file does not keep a binding left over from an
        // earlier Load or Set.
        ResetAll();
        foreach (var a in All)
        {
            // The default passed is the value ResetAll just restored, so a missing key yields the
            // default; zero or negative stored values (Key.None included) are ignored, so an
            // action cannot be saved as unbound and reloaded that way.
            long k = cfg.GetValue("controls", a.ToString(), (long)Get(a)).AsInt64();
            if (k > 0) Current[a] = (Key)k;
        }
    }

    internal static void Save(ConfigFile cfg)
    {
        // Writes every action, defaults included, keyed by enum name; renaming an enum member
        // orphans its stored value and that action returns to its default on the next Load.
        foreach (var a in All) cfg.SetValue("controls", a.ToString(), (long)Get(a));
    }
}
