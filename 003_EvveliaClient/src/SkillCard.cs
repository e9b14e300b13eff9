/*
 * Build makes one tooltip column for a skill. The header holds the icon, the name, the Meta line
 * and, if the skill costs mana, the mana cost. Below a separator come the description, one line
 * per effect and the target line. A lock notice follows for locked skills, then an optional
 * footer. Meta builds the cast, range and cooldown text, formatting each number to at most one
 * decimal.
 */
using System;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Yetenek kartı — simge, ad, hazırlama/menzil/bekleme satırı, mana, açıklama, etkiler,
/// hedef ve kilit bilgisi.</summary>
public static class SkillCard
{
    public static Control Build(SkillInfo s, string footer = null, int playerLevel = 0)
    {
        var col = ItemTooltip.Column(240);
        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 8);
        var icon = new TextureRect
        {
            Texture = Icons.Skill(s.Id),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            CustomMinimumSize = new Vector2(37, 37),
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        };
        // A locked skill dims its icon and mutes its name colour, so it reads as not yet usable.
        icon.Modulate = s.Locked ? HudStyle.LockedTint : Colors.White;
        head.AddChild(icon);
        var names = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        names.AddThemeConstantOverride("separation", 0);
        // The name is passed through Fit with 22, and the other text through Wrap at 38–42.
        names.AddChild(ItemTooltip.Label(ItemTooltip.Fit(s.Name, 22), 14, s.Locked ? HudStyle.Muted : HudStyle.GoldBright, true));
        names.AddChild(ItemTooltip.Label(Meta(s), 11, new Color("a8c8ff"), false));
        head.AddChild(names);
        if (s.ManaCost > 0)
        {
            var mana = ItemTooltip.Label($"{s.ManaCost} mana", 12, HudStyle.ManaBlue, true);
            // ShrinkBegin keeps the mana label at the top of the header instead of stretching it
            // to the row's height.
            mana.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;
            head.AddChild(mana);
        }
        col.AddChild(head);
        col.AddChild(new HSeparator());
        if (s.Description.Length > 0)
            col.AddChild(ItemTooltip.Label(ItemTooltip.Wrap(s.Description, 40), 12, HudStyle.TextLight, false));
        // A null Effects array is treated as empty.
        foreach (var effect in s.Effects ?? Array.Empty<SkillEffectInfo>())
            col.AddChild(ItemTooltip.Label(ItemTooltip.Wrap(Texts.SkillEffectLine(effect), 38), 12, HudStyle.GoldText, true));
        // A radius of 4 adds " · Alan 4 m"; a radius of 0 leaves the area part out.
        var target = "Hedef: " + Texts.SkillTargetName(s.Target) + (s.Radius > 0f ? $" · Alan {s.Radius:0.#} m" : "");
        col.AddChild(ItemTooltip.Label(ItemTooltip.Wrap(target + Texts.SkillMoveHints(s), 42), 11, HudStyle.Muted, false));
        if (s.Locked)
        {
            // With playerLevel 7 and UnlockLevel 10 this shows "10. seviyede açılır (3 seviye
            // kaldı)"; the default playerLevel 0 leaves the count out.
            var left = playerLevel > 0 && s.UnlockLevel > playerLevel ? $" ({s.UnlockLevel - playerLevel} seviye kaldı)" : "";
            col.AddChild(ItemTooltip.Label($"{s.UnlockLevel}. seviyede açılır" + left, 12, ItemTooltip.Worse, true));
        }
        // A null or empty footer adds neither the separator nor the label.
        if (footer != null && footer.Length > 0)
        {
            col.AddChild(new HSeparator());
            col.AddChild(ItemTooltip.Label(footer, 11, HudStyle.Muted, false));
        }
        return col;
    }

    /// <summary>Hazırlama süresi, menzil (ya da "kendine") ve bekleme süresi satırı.</summary>
    public static string Meta(SkillInfo s)
    {
        // CastTime 1.5, Range 0, Target Self and Cooldown 8 give "1.5 sn hazırlama · kendine · 8
        // sn bekleme"; a CastTime of 0 gives "Anında".
        var cast = s.CastTime > 0f ? $"{s.CastTime:0.#} sn hazırlama" : "Anında";
        // A positive range always wins; "kendine" appears only for self-targeted skills with no
        // range.
        var range = s.Range > 0f ? $" · {s.Range:0.#} m" : s.Target == SkillTarget.Self ? " · kendine" : "";
        var cooldown = s.Cooldown > 0f ? $" · {s.Cooldown:0.#} sn bekleme" : "";
        return cast + range + cooldown;
    }
}
