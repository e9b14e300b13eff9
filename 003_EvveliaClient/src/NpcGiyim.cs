/*
 * Gives NPCs role clothing. RoleOf turns a template id, kind and name into a role string. Dress
 * scans the kit's model names for pieces of that role and keeps those whose side tag matches the
 * avatar's side or is "x". It then attaches each piece to the bone named in it.
 */
using System;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>
/// NPC giyimi (<c>res://assets/characters/npc_giyim.glb</c>): rol şablondan çıkar; kit nesneleri
/// <c>giyim_&lt;rol&gt;_&lt;taraf|x&gt;__&lt;kemik&gt;</c> biçiminde adlandırılır, role ve tarafa uyanlar
/// adlarındaki kemiğe takılır.
/// </summary>
public static class NpcGiyim
{
    public const string Kit = "res://assets/characters/npc_giyim.glb";

    /// <summary>Şablondan (yoksa addan) NPC'nin rolü; rolü olmayan için "".</summary>
    public static string RoleOf(string templateId, EntityKind kind, string name)
    {
        if (kind is not (EntityKind.Npc or EntityKind.Merchant or EntityKind.QuestGiver)) return "";
        bool female = Models.IsFemale(templateId, name);
        // Rules are tried in order and the first match wins. A template starting "demirci_" is a
        // smith even if it also contains "kam_", and merchants reach the tuccar rule only when no
        // earlier role matched.
        if (templateId.StartsWith("demirci_", StringComparison.Ordinal)) return "demirci";
        if (Models.IsBanker(templateId)) return "ambarci";
        if (templateId.StartsWith("san_agasi_", StringComparison.Ordinal)) return "san_agasi";
        if (templateId.Contains("_ulak_", StringComparison.Ordinal)) return "ulak";
        if (Models.IsToreBeyi(templateId)) return "tore";
        if (templateId.Contains("kam_", StringComparison.Ordinal)) return female ? "kam_k" : "kam_o";
        if (templateId.Contains("kartalci", StringComparison.Ordinal)) return "kartalci";
        if (templateId.Contains("balikci", StringComparison.Ordinal)) return "balikci";
        if (templateId.StartsWith("orman_", StringComparison.Ordinal)) return "ormanci";
        if (templateId.EndsWith("_ata", StringComparison.Ordinal) || name.EndsWith(" Ata", StringComparison.Ordinal)) return "yasli";
        if (kind == EntityKind.Merchant || templateId.StartsWith("tuccar_", StringComparison.Ordinal))
            return female ? "tuccar_k" : "tuccar_e";
        return "";
    }

    /// <summary>Rolün giysilerini modelin kemiklerine takar.</summary>
    public static void Dress(Node3D model, string templateId, EntityKind kind, string name, Side side)
    {
        string role = RoleOf(templateId, kind, name);
        if (role.Length == 0) return;
        string pre = "giyim_" + role + "_";
        string gm = side == Side.BozkurtBoylari ? "boz" : "ak";
        foreach (var full in Models.KitModelNames(Kit))
        {
            if (!full.StartsWith(pre, StringComparison.Ordinal)) continue;
            // For "giyim_ulak_boz__Spine" the prefix is "giyim_ulak_", the tag between it and "__"
            // is "boz", and the bone is "Spine". Names with no "__" after the prefix are skipped.
            int us = full.IndexOf("__", pre.Length, StringComparison.Ordinal);
            if (us < 0) continue;
            string tag = full[pre.Length..us];
            if (tag != gm && tag != "x") continue;
            string bone = full[(us + 2)..];
            // Bones missing from this skeleton are skipped silently.
            if (Models.BoneRestInRoot(model, bone) is not { } rest) continue;
            var piece = Models.Prop(Kit, full, keepShadow: true);
            if (piece == null) continue;
            piece.Name = "Giyim_" + full;
            // A piece that fails to attach is freed right away.
            if (!Models.AttachToBone(model, bone, piece, Models.FitPiece(model, bone, rest))) piece.Free();
        }
    }
}
