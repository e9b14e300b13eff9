using System.Linq;
using Godot;

namespace Evvelia.Client;

/// <summary>
/// 'genel' panelindeki tıkla-kullan eylemleri: zıpla, etkileşim, otomatik saldırı, sıradaki hedef, bin/in.
/// Her biri bir <see cref="GameAction"/> tuşuna bağlı.
/// </summary>
public static class GeneralActions
{
    /// <summary>
    /// Mount marks the one action whose icon comes from the equipped mount item and whose card gets
    /// an equipped-mount line. SkillIcon, when set, takes priority over the action's own UI icon.
    /// </summary>
    public sealed record Info(string Id, string Name, string Description, GameAction Key, bool Mount, string? SkillIcon = null);

    public const string Tag = "general-";

    /// <summary>
    /// Ids must stay unique: Get returns the first match, and Icon maps ids to UI icon keys. With
    /// no mount equipped, "binek" falls through to an empty UI icon key.
    /// </summary>
    public static readonly Info[] All =
    {
        new("zipla", "Zıpla", "Engelin, çitin, kayanın üstünden sıçra. Binekliyken de olur.", GameAction.Jump, Mount: false),
        new("etkilesim", "Etkileşim", "Yakındaki görev nesnesini kullan (sunak, kazan, kapı…) ya da kaynak düğümünden topla (ot, cevher, odun).", GameAction.Interact, Mount: false),
        new("oto_saldiri", "Otomatik saldırı", "Hedefe silahınla sürekli vur; yeniden basınca durur.", GameAction.AutoAttack, Mount: false, SkillIcon: "attack"),
        new("hedef", "Sıradaki hedef", "Önündeki en yakın düşmanı hedef al; bastıkça sıradakine geçer.", GameAction.TargetNext, Mount: false),
        new("binek", "Bin / in", "Takılı bineğine bin (kısa kanal: yürürsen ya da vurulursan kesilir) ya da in. Savaşta binilmez.", GameAction.Mount, Mount: true),
    };

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public static Info? Get(string id) => All.FirstOrDefault(a => a.Id == id);

    /// <summary>Eylem ikonu: binek eyleminde takılı bineğin eşya ikonu, <see cref="Info.SkillIcon"/> verilmişse
    /// yetenek ikonu, diğerlerinde <see cref="UiIcons"/> içindeki kendi ikonu.</summary>
    public static Texture2D? Icon(Info a, string? mountItemId) =>
        a.Mount && mountItemId is not null ? Icons.Item(mountItemId)
        : a.SkillIcon is { } sk ? Icons.Skill(sk)
        : UiIcons.Get(a.Id switch
        {
            "zipla" => "act_jump",
            "etkilesim" => "act_interact",
            "hedef" => "act_target",
            _ => "",
        });

    /// <summary>Genel eylem ipucu kartı: ad, kısayol, açıklama; binek eyleminde takılı binek satırı,
    /// verilmişse alt not.</summary>
    public static Control Card(Info a, string? footer, string? mountName)
    {
        var v = ItemTooltip.Column(240);
        v.AddChild(ItemTooltip.Label(a.Name, 14, HudStyle.GoldBright, bold: true));
        // Every general action shows "bekleme yok", meaning no cooldown, whatever its key.
        v.AddChild(ItemTooltip.Label($"Kısayol: {Keybinds.Label(a.Key)} · bekleme yok", 11, new Color("a8c8ff")));
        v.AddChild(new HSeparator());
        // The description is wrapped at 40 so it fits the 240-wide column.
        v.AddChild(ItemTooltip.Label(ItemTooltip.Wrap(a.Description, 40), 12, HudStyle.TextLight));
        // A null or empty mountName both count as no mount, so the text and colour tests must stay
        // in step.
        if (a.Mount)
            v.AddChild(ItemTooltip.Label(mountName is { Length: > 0 } m ? $"Takılı binek: {m}" : "Takılı binek yok (karakter penceresi → Binek yuvası)", 11, mountName is { Length: > 0 } ? HudStyle.Good : ItemTooltip.Worse));
        // Both the separator and the note are skipped when footer is null or empty.
        if (footer is { Length: > 0 })
        {
            v.AddChild(new HSeparator());
            v.AddChild(ItemTooltip.Label(footer, 11, HudStyle.Muted));
        }
        return v;
    }
}
