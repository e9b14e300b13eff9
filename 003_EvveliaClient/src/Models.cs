using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>
/// Model deposu: .glb kitleri ve karakter/canavar modelleri motordan yüklenir ve önbelleğe alınır;
/// kemik yardımcıları parçaları iskelete takar. Dosyası olmayan model null döner — çağıran kendi
/// prosedürel yedeğini kurar.
/// </summary>
public static class Models
{
    public const string CharacterDir = "res://assets/characters/";
    public const string MonsterDir = "res://assets/monsters/";

    /// <summary>Erkek (0) ve kadın (1) gövde modelleri.</summary>
    private static readonly string[] BodyModels = { CharacterDir + "karakter.glb", CharacterDir + "karakter_kadin.glb" };

    private static readonly Dictionary<string, PackedScene?> Scenes = new();
    private static readonly Dictionary<string, string[]> KitNames = new();
    private static readonly Dictionary<(string, string), (Mesh Mesh, Transform3D Local)[]> KitMeshCache = new();
    private static readonly Dictionary<(CharacterClass, string), (string?, string)> Clips = new();

    /// <summary>Yüklü sahne; dosya yoksa null (bir kez bakılır, sonuç önbellekte kalır).</summary>
    public static PackedScene? Scene(string path)
    {
        if (Scenes.TryGetValue(path, out var hit)) return hit;
        return Scenes[path] = ResourceLoader.Exists(path) ? GD.Load<PackedScene>(path) : null;
    }

    /// <summary>Kitin üst düzey model adları (kit yoksa boş).</summary>
    public static IReadOnlyList<string> KitModelNames(string kit)
    {
        if (KitNames.TryGetValue(kit, out var names)) return names;
        var root = Scene(kit)?.Instantiate();
        names = root?.GetChildren().Select(c => c.Name.ToString()).ToArray() ?? Array.Empty<string>();
        root?.Free();
        return KitNames[kit] = names;
    }

    /// <summary>Kitten tek bir model: kitin kökü altında adıyla bulunur, kendi yerinde (orijinde)
    /// ölçeklenmiş döner. Gölgeler <paramref name="keepShadow"/> yoksa kapatılır;
    /// <paramref name="wind"/> bez yüzeylerine rüzgâr salınımı verir.</summary>
    public static Node3D? Prop(string kit, string name, float scale = 1f, bool keepShadow = false, bool wind = false)
    {
        var root = Scene(kit)?.Instantiate();
        if (root == null) return null;
        var prop = root.FindChild(name, true, false) as Node3D;
        if (prop != null) prop.GetParent().RemoveChild(prop);
        root.Free();
        if (prop == null) return null;
        prop.Position = Vector3.Zero;
        prop.Scale *= scale;
        if (!keepShadow) Shadows(prop, false);
        if (wind) Sway(prop);
        return prop;
    }

    /// <summary>Bir kit modelinin örgüleri ve modelin içindeki yerleri (çoklu örnekleme için).</summary>
    public static IReadOnlyList<(Mesh Mesh, Transform3D Local)> KitMeshes(string kit, string model)
    {
        if (KitMeshCache.TryGetValue((kit, model), out var hit)) return hit;
        var list = new List<(Mesh Mesh, Transform3D Local)>();
        var root = Scene(kit)?.Instantiate();
        if (root?.FindChild(model, true, false) is Node3D node)
        {
            if (node is MeshInstance3D self && self.Mesh != null) list.Add((self.Mesh, Transform3D.Identity));
            foreach (var mi in node.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
                if (mi.Mesh != null) list.Add((mi.Mesh, RelativeTo(node, mi)));
        }
        root?.Free();
        return KitMeshCache[(kit, model)] = list.ToArray();
    }

    /// <summary>Düğümün ve altındaki tüm geometrinin gölge atmasını açar/kapatır.</summary>
    public static void Shadows(Node3D node, bool on)
    {
        var mode = on ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
        if (node is GeometryInstance3D self) self.CastShadow = mode;
        foreach (var g in node.FindChildren("*", "GeometryInstance3D", true, false).Cast<GeometryInstance3D>())
            g.CastShadow = mode;
    }

    /// <summary>Bez/keçe/kıl yüzeyleri (malzeme adından) rüzgâr malzemesine geçer; gölgelendirici
    /// yoksa asıl malzeme kalır.</summary>
    private static void Sway(Node3D prop)
    {
        var meshes = prop.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>().ToList();
        if (prop is MeshInstance3D self) meshes.Add(self);
        foreach (var mi in meshes)
        {
            if (mi.Mesh == null) continue;
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                var src = mi.GetSurfaceOverrideMaterial(s) ?? mi.Mesh.SurfaceGetMaterial(s);
                string n = src?.ResourceName.ToLowerInvariant() ?? "";
                if (!ClothWords.Any(n.Contains)) continue;
                if (Look.Wind(src, "bez", 0.12f, 2f, Colors.White, 0.8f, 1.6f) is { } wind)
                    mi.SetSurfaceOverrideMaterial(s, wind);
            }
        }
    }

    private static readonly string[] ClothWords = { "cloth", "bez", "kumas", "kece", "bayrak", "flag", "banner", "ribbon", "serit", "kil" };

    /// <summary>Kitler ve önbellekler bırakılır (kapanışta).</summary>
    public static void Release()
    {
        Scenes.Clear();
        KitNames.Clear();
        KitMeshCache.Clear();
        Clips.Clear();
    }

    // ---------------- kemikler ----------------

    private static Skeleton3D? Skeleton(Node3D model) =>
        model as Skeleton3D ?? model.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault() as Skeleton3D;

    /// <summary><paramref name="node"/>'un <paramref name="ancestor"/> uzayındaki dönüşümü (aradaki
    /// yerel dönüşümlerin çarpımı); ata değilse küresel dönüşümlerden.</summary>
    public static Transform3D RelativeTo(Node3D ancestor, Node3D node)
    {
        var t = Transform3D.Identity;
        for (Node? n = node; n != null; n = n.GetParent())
        {
            if (n == ancestor) return t;
            if (n is Node3D n3) t = n3.Transform * t;
        }
        return ancestor.GlobalTransform.AffineInverse() * node.GlobalTransform;
    }

    /// <summary>Kemiğin dinlenme dönüşümü model kökünün uzayında (iskelet ya da kemik yoksa null).</summary>
    public static Transform3D? BoneRestXformInRoot(Node3D model, string bone)
    {
        if (Skeleton(model) is not { } skel) return null;
        int b = skel.FindBone(bone);
        if (b < 0) return null;
        return RelativeTo(model, skel) * skel.GetBoneGlobalRest(b);
    }

    /// <summary>Kemiğin dinlenme konumu model kökünün uzayında (iskelet ya da kemik yoksa null).</summary>
    public static Vector3? BoneRestInRoot(Node3D model, string bone) => BoneRestXformInRoot(model, bone)?.Origin;

    /// <summary>Düğümü kemiğe takar: kemiğe yeni bir BoneAttachment3D açılır, düğüm dinlenme
    /// pozunda model uzayında <paramref name="inRoot"/> olacak biçimde onun altına konur (kendi
    /// ölçeği ve dönüşü korunur). İskelet ya da kemik yoksa false.</summary>
    public static bool AttachToBone(Node3D model, string bone, Node3D node, Transform3D inRoot)
    {
        if (Skeleton(model) is not { } skel) return false;
        int b = skel.FindBone(bone);
        if (b < 0) return false;
        var att = new BoneAttachment3D { Name = "Kemik_" + bone };
        skel.AddChild(att);
        att.BoneName = bone;
        att.Transform = skel.GetBoneGlobalPose(b);
        var boneInRoot = RelativeTo(model, skel) * skel.GetBoneGlobalRest(b);
        node.GetParent()?.RemoveChild(node);
        node.Transform = boneInRoot.AffineInverse() * inRoot * node.Transform;
        att.AddChild(node);
        return true;
    }

    /// <summary>Kit parçasının model uzayındaki yeri: kemiğin dinlenme konumunda, dik, gövde
    /// tipinin boyuna göre ölçekli.</summary>
    public static Transform3D FitPiece(Node3D model, string bone, Vector3 at) =>
        new(Basis.Identity.Scaled(Vector3.One * (BodyOf(model) == 1 ? FemaleHeight : 1f)), at);

    /// <summary>Kadın gövdesinin erkeğe oranı (1,71 / 1,8 m).</summary>
    private const float FemaleHeight = 0.95f;

    /// <summary>Modelin gövde tipi (0 erkek, 1 kadın); model kurulurken işaretlenir.</summary>
    public static int BodyOf(Node3D model) => model.HasMeta("govde") ? (int)model.GetMeta("govde") : 0;

    /// <summary>Kadın gövdesinde gövde zırhı omuz ve belde daralır; bol cübbe (<paramref name="robe"/>)
    /// yalnız biraz.</summary>
    public static void FemaleShape(Node3D model, string bone, Node3D piece, bool robe)
    {
        if (BodyOf(model) != 1) return;
        piece.Scale *= robe ? new Vector3(0.97f, 1f, 0.98f) : new Vector3(0.92f, 1f, 0.95f);
    }

    /// <summary>Gövde zırhı giyiliyken zırh altı katmanı ("Alt_" örgüleri) görünür.</summary>
    public static void UnderArmor(Node3D model, bool bodyWorn)
    {
        foreach (var mi in model.FindChildren("Alt_*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            mi.Visible = bodyWorn;
    }

    /// <summary>Uzun cübbe bacakları örterken bacak örgüleri gizlenir.</summary>
    public static void HideLegs(Node3D model, bool hide)
    {
        foreach (var mi in model.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            if (mi.Name.ToString().Contains("_Legs", StringComparison.Ordinal)) mi.Visible = !hide;
    }

    // ---------------- karakterler ----------------

    /// <summary>Sınıfın saç rengi.</summary>
    public static Color PlayerHair(CharacterClass cls) => cls switch
    {
        CharacterClass.Mergen => new Color("6b4326"),
        CharacterClass.Kam => new Color("2a2522"),
        _ => new Color("3b2a1e"),
    };

    /// <summary>Tarafın renkleri: parlak, ana, koyu.</summary>
    public static (Color bright, Color main, Color deep) SidePalette(Side side) => side == Side.AkBoylar
        ? (new Color("8fc8ee"), new Color("2f6fb0"), new Color("1c3f68"))
        : (new Color("e0574a"), new Color("a8322d"), new Color("5e1a16"));

    /// <summary>Oyuncu: gövde tipinin modeli, sınıfın saç rengi ve tarafın giysi örgüleri.</summary>
    public static ModelInstance? Player(CharacterClass cls, Side side, byte body)
    {
        var m = Humanoid(body == 1 ? 1 : 0, side);
        if (m == null) return null;
        foreach (var mi in m.Root.FindChildren("Hair_*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            mi.SetInstanceShaderParameter("hair_tint", PlayerHair(cls));
        return m;
    }

    /// <summary>Görev veren; <paramref name="hasMark"/> kam işareti taşıyanlar (şablonunda "kam_").</summary>
    public static ModelInstance? QuestGiver(string templateId, out bool hasMark, Side side)
    {
        hasMark = templateId.Contains("kam_", StringComparison.Ordinal);
        return Humanoid(IsFemale(templateId, "") ? 1 : 0, side);
    }

    public static ModelInstance? Merchant(string name, string templateId, Side side) =>
        Humanoid(IsFemale(templateId, name) ? 1 : 0, side);

    /// <summary>İş başındaki NPC (ör. balıkçı çırağı).</summary>
    public static ModelInstance? Worker(string id) => Humanoid(IsFemale(id, "") ? 1 : 0, Side.None);

    /// <summary>Kadın NPC: şablon ya da ad "hatun", "ana", "kız" taşır.</summary>
    internal static bool IsFemale(string templateId, string name) =>
        templateId.EndsWith("_ana", StringComparison.Ordinal) || templateId.Contains("hatun", StringComparison.Ordinal)
        || templateId.Contains("_kiz", StringComparison.Ordinal)
        || name.Contains("Hatun", StringComparison.Ordinal) || name.EndsWith(" Ana", StringComparison.Ordinal);

    private static ModelInstance? Humanoid(int body, Side side)
    {
        var m = Load(BodyModels[body], ModelKind.Humanoid);
        if (m == null) return null;
        m.Root.SetMeta("govde", body);
        // Tarafa özgü örgüler (_ak / _boz) yalnız kendi tarafında görünür.
        string keep = side == Side.BozkurtBoylari ? "_boz" : "_ak";
        foreach (var mi in m.Root.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
        {
            string n = mi.Name.ToString();
            if (n.EndsWith("_ak", StringComparison.Ordinal) || n.EndsWith("_boz", StringComparison.Ordinal))
                mi.Visible = n.EndsWith(keep, StringComparison.Ordinal);
        }
        return m;
    }

    /// <summary>Modeli yükler; AnimationPlayer'ı varsa animası kurulur.</summary>
    private static ModelInstance? Load(string path, ModelKind kind)
    {
        if (Scene(path)?.Instantiate() is not Node3D root) return null;
        Shadows(root, true);
        var ap = root.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
        return new ModelInstance(root, ap, kind);
    }

    // ---------------- canavarlar ----------------

    public static ModelInstance? KaraKurt() => Load(MonsterDir + (GameSettings.LowCost ? "wolf_dusuk.glb" : "wolf.glb"), ModelKind.Wolf);
    public static ModelInstance? Cor() => Load(MonsterDir + "cor.glb", ModelKind.Ghost);
    public static ModelInstance? Albasti() => Load(MonsterDir + "albasti.glb", ModelKind.Demon);
    public static ModelInstance? Yelbegen() => Load(MonsterDir + "giant.glb", ModelKind.Giant);
    public static ModelInstance? Tepegoz() => Load(MonsterDir + "tepegoz.glb", ModelKind.Giant);
    public static ModelInstance? KaraYek() => Load(MonsterDir + "kara_yek.glb", ModelKind.Ghost);
    public static ModelInstance? Kormos() => Load(MonsterDir + "blue_demon.glb", ModelKind.Demon);
    public static ModelInstance? Abasi() => Load(MonsterDir + "abasi.glb", ModelKind.Demon);
    public static ModelInstance? KemikBekcisi() => Load(MonsterDir + "kemik_bekcisi.glb", ModelKind.Giant);
    public static ModelInstance? YekAnasi() => Load(MonsterDir + "yek_anasi.glb", ModelKind.Ghost);
    public static ModelInstance? Yasavul() => Load(MonsterDir + "erlik_yasavulu.glb", ModelKind.Giant);
    public static ModelInstance? KarKurdu() => Load(MonsterDir + "kar_kurdu.glb", ModelKind.Wolf);
    public static ModelInstance? KiragRuhu() => Load(MonsterDir + "kirag_ruhu.glb", ModelKind.Ghost);
    public static ModelInstance? KaraKartal() => Load(MonsterDir + "kara_kartal.glb", ModelKind.Ghost);
    public static ModelInstance? BoraRuhu() => Load(MonsterDir + "bora_ruhu.glb", ModelKind.Ghost);
    public static ModelInstance? BalbalBekcisi() => Load("res://assets/custom/balbal_bekcisi.glb", ModelKind.Giant);
    public static ModelInstance? CigDevi() => Load(MonsterDir + "cig_devi.glb", ModelKind.Giant);
    public static ModelInstance? YalmavuzHan() => Load(MonsterDir + "yalmavuz_han.glb", ModelKind.Giant);
    public static ModelInstance? KizilAna() => Load(MonsterDir + "kizil_ana.glb", ModelKind.Demon);
    public static ModelInstance? AyazRuhu() => Load(MonsterDir + "ayaz_ruhu.glb", ModelKind.Ghost);
    public static ModelInstance? KaraAyaz() => Load(MonsterDir + "kara_ayaz.glb", ModelKind.Ghost);
    public static ModelInstance? UluKarakus() => Load(MonsterDir + "ulu_karakus.glb", ModelKind.Ghost);

    // ---------------- adlar ----------------

    /// <summary>At tüccarı (yılkıcı).</summary>
    public static bool IsHorseTrader(string templateId) => templateId.Contains("yilkici", StringComparison.Ordinal);

    /// <summary>At sahibi görev veren (çoban).</summary>
    public static bool IsHorseHerder(string templateId) => templateId.Contains("coban", StringComparison.Ordinal);

    /// <summary>Ambarcı (<c>*_ambarci_*</c>).</summary>
    public static bool IsBanker(string templateId) => templateId.Contains("_ambarci_", StringComparison.Ordinal);

    /// <summary>Töre beyi (<c>tore_beyi</c> / <c>toren_beyi</c>).</summary>
    public static bool IsToreBeyi(string templateId) =>
        templateId.Contains("tore", StringComparison.Ordinal) && templateId.EndsWith("beyi", StringComparison.Ordinal);

    /// <summary>Yeteneğin klipleri: döküm sırasında tutulan klip (yoksa null) ve yeteneğin vuruş
    /// klibi; efekt türünden seçilir, tabloda olmayan yetenek sınıfın klibini alır.</summary>
    public static (string?, string) SkillClips(CharacterClass cls, string skillId)
    {
        if (Clips.TryGetValue((cls, skillId), out var hit)) return hit;
        string? hold = cls switch { CharacterClass.Kam => "Cast_Hold", CharacterClass.Mergen => "Bow_Draw", _ => null };
        string clip = SkillFx.Find(skillId)?.Fx switch
        {
            "slash" or "claw" or "bite" => "Attack_Melee",
            "slash_heavy" or "arrow_heavy" => "Attack_Power",
            "whirl" or "stomp" => "Attack_Slam",
            "dash" or "leap" => "Attack_Lunge",
            "shield" or "fortress" => "Block",
            "taunt" or "war_cry" => "Shout",
            "arrow" or "arrow_double" or "trap" or "arrow_rain" => "Attack_Shoot",
            "buff" or "drum" or "heal" or "heal_group" or "ward" => "Cast_1H",
            "orb" or "area" or "curse" or "breath" => "Cast_1H_B",
            _ => cls switch { CharacterClass.Mergen => "Attack_Shoot", CharacterClass.Kam => "Cast_1H", _ => "Attack_Power" },
        };
        return Clips[(cls, skillId)] = (hold, clip);
    }
}
