/*
 * Dress goes through every model name in the accessory kit and keeps those whose class prefix
 * matches and whose side tag is the character's side or the wildcard "x". It then filters each one
 * by its kind against the armor look and the body. Each piece that passes is loaded and tinted
 * with the class hair colour. It is then fitted to its bone's rest pose and attached to that bone.
 * A piece is skipped when its bone is not found, its model cannot be loaded or attaching fails.
 */
using System;
using System.Linq;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>Aksesuar kiti (<c>res://assets/characters/karakter_ek.glb</c>) — zırh setinden AYRI.
/// Kit nesneleri <c>ek_&lt;sınıf&gt;_&lt;tür&gt;_&lt;taraf|x&gt;__&lt;kemik&gt;</c> biçiminde adlandırılır;
/// sınıfa ve tarafa uyanlar adlarındaki kemiğe takılır.
///
/// <para><c>sac</c>, <c>govde</c> ve <c>ayak</c> türleri yalnız o bölgede zırh yokken takılır;
/// <c>kadin</c> yalnız kadın vücudunda baş zırhı varken, <c>arka</c> ise o durumda yalnız Kam'da.</para>
/// </summary>
public static class KarakterEk
{
    public const string Kit = "res://assets/characters/karakter_ek.glb";

    /// <summary>Takılan her ekin kemikteki ebeveynini döndürür.</summary>
    public static System.Collections.Generic.List<Godot.Node> Dress(Godot.Node3D model,
        CharacterClass cls, Side side, ArmorLook look)
    {
        var attached = new System.Collections.Generic.List<Godot.Node>();
        var cn = cls switch { CharacterClass.Mergen => "mergen", CharacterClass.Kam => "kam", _ => "alp" };
        var sideTag = side == Side.BozkurtBoylari ? "boz" : "ak";
        var pre = "ek_" + cn + "_";
        var hair = Models.PlayerHair(cls);
        // Female-only pieces count only for body type 1 wearing head armor; a negative slot in the
        // look means nothing is worn there.
        var female = Models.BodyOf(model) == 1 && look.Head >= 0;
        foreach (var full in Models.KitModelNames(Kit))
        {
            if (!full.StartsWith(pre, StringComparison.Ordinal)) continue;
            var us = full.IndexOf("__", StringComparison.Ordinal);
            if (us < 0) continue;
            // For "ek_alp_sac_ak__Head" with prefix "ek_alp_", this slice is "sac_ak", giving kind
            // "sac" and side "ak", and the bone is "Head".
            var parts = full[pre.Length..us].Split('_');
            if (parts.Length != 2 || (parts[1] != sideTag && parts[1] != "x")) continue;
            var kind = parts[0];
            // Any kind not listed here is always accepted.
            var ok = kind switch
            {
                "sac" => look.Head < 0,
                "govde" => look.Body < 0,
                "ayak" => look.Feet < 0,
                "kadin" => female,
                "arka" => !female || cls == CharacterClass.Kam,
                _ => true
            };
            if (!ok) continue;
            var bone = full[(us + 2)..];
            var restR = Models.BoneRestInRoot(model, bone);
            // The bone is missing from this model, so the piece has nowhere to go.
            if (restR == null) continue;
            var rest = restR.GetValueOrDefault();
            var piece = Models.Prop(Kit, full, keepShadow: true);
            if (piece == null) continue;
            piece.Name = "Ek_" + full;
            foreach (var mesh in piece.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
                mesh.SetInstanceShaderParameter("hair_tint", new Color(hair.R, hair.G, hair.B, 1f));
            // A piece that could not be attached is freed, so it does not stay in memory without a
            // parent.
            if (!Models.AttachToBone(model, bone, piece, Models.FitPiece(model, bone, rest)))
            { piece.Free(); continue; }
            // The parent is recorded, not the piece itself, so callers get the node that holds it
            // on the bone.
            attached.Add(piece.GetParent());
        }
        return attached;
    }
}
