/*
 * Builds an avatar's whole scene subtree once, from entity data the caller supplies. Build records
 * the identity fields, then picks a visual by entity kind (and for monsters by template id). It
 * then adds a pick collider, health bar, optional marker, nameplate and cast label, all placed
 * from the resulting Height, and finally applies the initial dead or availability state. UseModel
 * is the shared path for imported models: it mounts the model, sets Height, hooks the animator and
 * picks an idle pose. When no model is produced, the procedural Build* methods draw primitive
 * meshes and set Height themselves, so Height is always fixed before the overhead elements are
 * positioned.
 */
using System;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class Avatar : Node3D
{
    /// <summary>
    /// UseModel reads Kind, Class, TemplateId and DisplayName, so these assignments must come
    /// before any visual is built. BodyType and _look are read but never set here, so they must
    /// already hold the intended values when Build runs.
    /// </summary>
    private void Build(long id, string name, EntityKind kind, Side side, Evvelia.Shared.CharacterClass cls,
                       string templateId, int level, int hp, int maxHp, bool isLocal)
    {
        EntityId = id;
        DisplayName = name;
        Kind = kind;
        Side = side;
        Class = cls;
        // A null template id becomes empty so every later string test, switch and role lookup
        // receives a non-null value.
        TemplateId = templateId ?? "";
        Level = level;
        IsLocal = isLocal;
        // Yürüyen varlıklar (oyuncu, canavar, tüccar, NPC) ayrı bir grupta toplanır.
        if (kind is EntityKind.Player or EntityKind.Merchant or EntityKind.Monster or EntityKind.Npc)
            AddToGroup("cim_ayak");
        // MaxHp is at least 1 so the Hp / MaxHp ratio further down never divides by zero. For
        // example maxHp 0 and hp 5 give MaxHp 1, Hp 1 and ratio 1.
        MaxHp = Math.Max(1, maxHp);
        Hp = Math.Clamp(hp, 0, MaxHp);
        // Every model or primitive mesh goes under this container. The mesh scan near the end
        // searches only this subtree, so the collider, bar and labels added directly to the avatar
        // are left out of it.
        _visual = new Node3D { Name = "Gorsel" };
        AddChild(_visual);
        if (kind == EntityKind.Monster)
        {
            // Each case tries the imported model with its height and, for some, a vertical lift.
            // If UseModel returns false (the factory gave null), a primitive fallback is drawn.
            // Auras are added only on the model path, and unlisted templates get the 1.6
            // placeholder box.
            switch (TemplateId)
            {
                case "kara_kurt": if (!UseModel(Models.KaraKurt(), 1.05f)) BuildWolf(); break;
                case "cor": if (!UseModel(Models.Cor(), 2f, 0.25f)) BuildCor(); break;
                case "albasti": if (!UseModel(Models.Albasti(), 2.3f)) BuildUnknownNpc(1.6f); break;
                case "yelbegen": if (!UseModel(Models.Yelbegen(), 4.2f)) BuildUnknownNpc(4.2f); break;
                case "tepegoz": if (!UseModel(Models.Tepegoz(), 6.3f)) BuildUnknownNpc(6.3f); break;
                case "kara_yek": if (!UseModel(Models.KaraYek(), 2.1f, 0.3f)) BuildUnknownNpc(1.6f); break;
                case "kormos": if (!UseModel(Models.Kormos(), 1.6f, 0.35f)) BuildUnknownNpc(1.6f); break;
                case "abasi": if (!UseModel(Models.Abasi(), 3.4f)) BuildUnknownNpc(3.4f); break;
                case "kemik_bekcisi": if (!UseModel(Models.KemikBekcisi(), 5.4f)) BuildUnknownNpc(5.4f); break;
                case "yek_anasi": if (!UseModel(Models.YekAnasi(), 4.2f, 0.5f)) BuildUnknownNpc(4.2f); break;
                case "erlik_yasavulu": if (!UseModel(Models.Yasavul(), 4.4f)) BuildUnknownNpc(4.4f); break;
                case "kar_kurdu": if (!UseModel(Models.KarKurdu(), 1.2f)) BuildWolf(); break;
                case "kirag_ruhu": if (!UseModel(Models.KiragRuhu(), 1.9f, 0.3f)) BuildUnknownNpc(1.6f); break;
                case "kara_kartal": if (!UseModel(Models.KaraKartal(), 3f, 1.2f)) BuildUnknownNpc(1.6f); break;
                case "bora_ruhu": if (!UseModel(Models.BoraRuhu(), 3f, 0.4f)) BuildUnknownNpc(3f); break;
                case "balbal_bekcisi": if (!UseModel(Models.BalbalBekcisi(), 3.1f)) BuildUnknownNpc(3.1f); break;
                case "cig_devi": if (!UseModel(Models.CigDevi(), 5.3f)) BuildUnknownNpc(5.3f); break;
                case "yalmavuz_han": if (!UseModel(Models.YalmavuzHan(), 8.8f)) BuildUnknownNpc(8.8f); break;
                case "kizil_ana": if (!UseModel(Models.KizilAna(), 3.8f)) BuildUnknownNpc(3.8f); else AddKizilAnaAura(); break;
                case "ayaz_ruhu": if (!UseModel(Models.AyazRuhu(), 2.4f, 0.3f)) BuildUnknownNpc(1.6f); break;
                case "kara_ayaz": if (!UseModel(Models.KaraAyaz(), 5.2f, 0.5f)) BuildUnknownNpc(5.2f); else AddBossAura(false); break;
                case "ulu_karakus": if (!UseModel(Models.UluKarakus(), 6.4f, 1.8f)) BuildUnknownNpc(6.4f); else AddBossAura(true); break;
                // These two templates use their own builders, which report success the same way
                // UseModel does.
                case "balikci_ciragi": if (!BuildIrmak()) BuildUnknownNpc(1.55f); break;
                case "kirmizi_ip_tuzagi": if (!BuildIpTuzagi()) BuildUnknownNpc(1.9f); break;
                default: BuildUnknownNpc(1.6f); break;
            }
            // The slower idle applies only when a mounted model supplied an animator. The
            // primitive fallbacks leave _anim null, so they are unaffected.
            if (_anim != null
                && TemplateId is "yelbegen" or "cig_devi" or "tepegoz"
                    or "abasi" or "kemik_bekcisi" or "erlik_yasavulu"
                    or "balbal_bekcisi" or "yalmavuz_han" or "kizil_ana" or "kara_ayaz")
                _anim.IdleSpeed = 0.65f;
            if (_anim != null && TemplateId is "kara_kartal" or "ulu_karakus")
                _anim.IdleSpeed = 0.6f;
            // Name colour precedence: boss first, then ward templates with the friendly colour,
            // otherwise the hostile colour.
            _nameColor = IsBoss ? new Color("ff9a5a")
                : IsWardTemplate ? Ui.FriendlyNameColor : new Color("f08c7a");
        }
        else if (kind == EntityKind.Npc)
        {
            // The QuestGiver factory also reports through hasMark whether the marker props belong.
            // Props and clothing are added only to a real model, and a failed model falls back to
            // the merchant primitive.
            if (UseModel(Models.QuestGiver(TemplateId, out bool hasMark, Side), 1.8f))
            {
                AddQuestGiverProps(hasMark);
                AddNpcGear();
                AddNpcGiyim();
            }
            else BuildMerchant();
            _nameColor = new Color("ffd98a");
        }
        else if (kind == EntityKind.Merchant)
        {
            // Şablonun modeli varsa kullan; zanaatkâr NPC'ler kendi tezgahıyla gelir.
            if (UseModel(Models.Merchant(name, TemplateId, side), 1.8f))
            {
                // The first matching role wins: a horse trader check precedes smith, banner,
                // banker and post, and the stall is the default.
                if (Models.IsHorseTrader(TemplateId)) AddHorseTrader();
                else if (IsSmith)  AddForge();
                else if (IsSanAgasi) AddSanBanner();   // ev sancağı
                else if (Models.IsBanker(TemplateId)) AddBankerProps();
                else if (IsPost)   AddPostProps();
                else               AddStall();
                AddNpcGear();
                AddNpcGiyim();
            }
            else BuildMerchant();
            _nameColor = new Color("9fe3a0");
        }
        else if (kind == EntityKind.Loot)
        {
            // The model is tried first, and the primitive sack with its light is drawn only when
            // it fails.
            if (!BuildLootModel()) BuildLoot();
            _nameColor = new Color("ffd36b");
        }
        else if (kind == EntityKind.ResourceNode)
        {
            // hp is passed on so the node can build for its current state. This branch assigns no
            // name colour, so _nameColor keeps the value it already held.
            BuildResourceNode(hp);
        }
        else if (kind == EntityKind.WorldObject)
        {
            BuildWorldObject();
            _nameColor = HudStyle.GoldBright;
        }
        else if (kind == EntityKind.Summon)
        {
            // No mesh is built for a summon. Only Height is set, and that value positions the
            // collider, bar and labels.
            Height = 4.6f;
            _nameColor = new Color("d9a6ff");
        }
        else
        {
            // This branch handles players and any kind not matched above. BodyType 1 gets height
            // 1.71, and every other body type gets 1.8.
            if (!UseModel(Models.Player(cls, side, BodyType), BodyType == 1 ? 1.71f : 1.8f))
                BuildPlayer(side);
            else
            {
                if (cls == Evvelia.Shared.CharacterClass.Kam) AddKamDrumOnBack();
                // Görünüm paketi geldiyse parçalar ondan gelir; gelmediyse seviyeden türetilir.
                if (isLocal || _look == null)
                {
                    var rarity = RarityForLevel(level);   // seviyeden türetilen nadirlik
                    BuildGear(cls, rarity, rarity);
                    SetArmor(Armor.FromLevel(level));
                }
                else SetAppearance(_look);
            }
            // The local player gets its own highlight, and everyone else gets the side trim colour
            // lightened by 35%.
            _nameColor = isLocal ? new Color("ffe9a8") : SideTrim(side).Lightened(0.35f);
        }

        // Seçim gövdesi (layer 2): BodyRadius büyük yaratıklarda kapsülü genişletir.
        var col = new CollisionShape3D { Shape = new CapsuleShape3D {
            Radius = Mathf.Max(BodyRadius, 0.5f),
            Height = Mathf.Max(Mathf.Max(1.2f, Height), BodyRadius * 2.1f) },
            Position = new Vector3(0, Mathf.Max(1.2f, Height) / 2f, 0) };
        // The capsule above has a radius of at least 0.5 and is at least 1.2 tall, at least
        // Height, and at least 2.1×BodyRadius so it always spans its diameter. It is centred at
        // half of max(1.2, Height). With Height 1.8 and BodyRadius 0.4 this gives radius 0.5,
        // height 1.8 and centre 0.9. A mask of 0 means the body can be hit by picking queries but
        // detects nothing itself.
        var body = new StaticBody3D { CollisionLayer = PickLayer, CollisionMask = 0, Name = "Secim" };
        body.AddChild(col);
        AddChild(body);

        // The overhead stack is ordered by offsets above Height: bar +0.3, nameplate +0.62, cast
        // label +1.05, marker +1.35.
        _bar = new HpBar3D { Position = new Vector3(0, Height + 0.3f, 0) };
        // Non-ward monsters get the hostile colour. The local player and ward templates get the
        // friendly colour, and everything else a third fixed colour.
        _bar.SetColor((kind == EntityKind.Monster && !IsWardTemplate) ? Ui.HostileHpColor
            : (isLocal || IsWardTemplate) ? Ui.FriendlyHpColor : new Color("57b2e0"));
        // The bar is created for every kind so later SetRatio calls always have a target, but it
        // is shown only for players and monsters.
        _bar.Visible = kind is EntityKind.Player or EntityKind.Monster;  // NPC/tüccar/loot barsız
        // Bosses get a wider and taller bar. Scale z stays 1 because the bar is flat.
        if (IsBoss) _bar.Scale = new Vector3(2f, 1.6f, 1f);
        AddChild(_bar);

        // Görev veren / dünya nesnesi: başlığın üstünde, başta gizli işaret etiketi.
        if (kind is EntityKind.Npc or EntityKind.WorldObject)
        {
            // Only NPCs and world objects get this marker. It starts hidden and sits highest in
            // the overhead stack.
            _marker = new Godot.Label3D
            {
                Position = new Vector3(0, Height + 1.35f, 0),
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                FontSize = 150,
                PixelSize = 0.0075f,
                OutlineSize = 22,
                OutlineModulate = new Color(0.15f, 0.08f, 0, 0.95f),
                Font = Ui.TitleFont ?? Ui.BoldFont,
                Visible = false,
                Name = "Isaret",
            };
            AddChild(_marker);
        }

        // Keeps the colour chosen by the kind branch separately from _nameColor before the
        // nameplate is tinted with it.
        _baseNameColor = _nameColor;
        _nameplate = new Label3D
        {
            Position = new Vector3(0, Height + 0.62f, 0),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 40,
            PixelSize = 0.0072f,
            OutlineSize = 10,
            Modulate = _nameColor,
            Font = Ui.BoldFont,
        };
        AddChild(_nameplate);
        // Runs after the nameplate is added to the tree, so the extras can be placed relative to
        // it.
        BuildPlateExtras();

        _castLabel = new Label3D
        {
            Position = new Vector3(0, Height + 1.05f, 0),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 32,
            PixelSize = 0.0065f,
            OutlineSize = 8,
            Modulate = new Color("9fd8ff"),
            Visible = false,
            Font = Ui.BodyFont,
        };
        AddChild(_castLabel);

        // Modelsiz (prosedürel) görünümde örgüler ve özgün malzemeleri saklanır.
        if (_anim == null)
            foreach (Node n in _visual.FindChildren("*", "MeshInstance3D", true, false))
                if (n is MeshInstance3D mi) _meshes.Add((mi, mi.MaterialOverride));
        // Meshes are recorded above only when _anim is null. That covers the procedural builds and
        // also any model mounted without an animator.
        UpdateNameplate();
        // Resource nodes take their availability from hp > 0 instead of the dead state used by
        // other kinds.
        if (kind == EntityKind.ResourceNode)
            SetNodeAvailable(hp > 0, true);
        // Uses the clamped Hp and MaxHp, so the ratio always lies between 0 and 1.
        _bar.SetRatio((float)Hp / MaxHp);
        // The raw maxHp is checked, so entities sent with maxHp 0 are not shown dead even though
        // Hp clamps to 0. Resource nodes are excluded because availability already covers them.
        if (hp <= 0 && maxHp > 0 && kind != EntityKind.ResourceNode)
        {
            _anim?.SetDead(true, true);   // modelin kendisi ölür
            SetDead(true);
        }
    }

    /// <summary>
    /// Returns false only for a null model, letting callers draw a fallback. Otherwise it mounts
    /// the root, hooks the animator and palette, picks an idle pose, and always returns true. With
    /// the optional lift, for example, lift 1.2 raises the model root 1.2 above the avatar origin.
    /// </summary>
    private bool UseModel(ModelInstance m, float height, float lift = 0f)
    {
        if (m == null) return false;
        Height = height;
        m.Root.Position = new Vector3(0, lift, 0);   // havadaki ruh
        _visual.AddChild(m.Root);
        _modelRoot = m.Root;
        _anim = m.Animator;
        // Footstep events are wired only when the model has an animator. SetupStomp runs either
        // way.
        if (_anim != null) _anim.FootDown += OnFootDown;
        SetupStomp();
        _palette = m.Palette;
        // Players idle by class. Monsters, merchants and NPCs with an animator use the role-based
        // pose instead. The `is` pattern binds tighter than &&, so the animator check covers the
        // whole kind test.
        if (Kind == EntityKind.Player) _anim?.SetClassIdle(Class);
        else if (Kind is EntityKind.Monster or EntityKind.Merchant or EntityKind.Npc && _anim != null)
        {
            // Rol pozu: rolü olan NPC kendi bekleme pozunu oynar.
            var role = NpcGiyim.RoleOf(TemplateId, Kind, DisplayName);
            // A role with a style plays its own idle. A merchant without a role uses the
            // folded-arms clip only if the model has that clip, and otherwise keeps its default
            // clip.
            var (style, clip) = RoleIdle(role);
            if (style != IdleStyle.None) _anim.SetIdleStyle(style, clip, false);
            // Rolsüz tüccar: varsa kollar kavuşturulmuş bekleme klibi.
            else if (Kind == EntityKind.Merchant && _anim.Has("Idle_FoldArms"))
                _anim.IdleClip = "Idle_FoldArms";
        }
        // The overlay goes only on character kinds. Loot, resource nodes and world objects mounted
        // through here skip it.
        if (Kind is EntityKind.Player or EntityKind.Monster or EntityKind.Npc or EntityKind.Merchant)
            Look.SetOverlay(m.Root, BaseOverlay);
        ApplyLowCost();   // düşük maliyet ayarı
        return true;
    }

    /// <summary>
    /// Rol adından bekleme stilini ve klibini seçer; bilinmeyen rol için stil yoktur.
    /// </summary>
    internal static (IdleStyle, string) RoleIdle(string role) => role switch
    {
        "demirci"  => (IdleStyle.Demirci, "Idle_FoldArms"),
        "ambarci" or "tuccar_e" or "tuccar_k" => (IdleStyle.Tuccar, "Idle"),
        "kam_k" or "kam_o" or "yasli" or "tore" => (IdleStyle.Kam, "Idle"),
        "san_agasi" => (IdleStyle.Alp, "Idle"),
        "ormanci" or "balikci" or "kartalci" or "ulak" => (IdleStyle.Mergen, "Idle"),
        _ => (IdleStyle.None, "Idle"),
    };

    /// <summary>
    /// The side picks which stall prop id is loaded. If the custom prop is missing, a stall from
    /// the shared props pack is placed at nearly the same spot. The barrel and chest are added in
    /// both cases.
    /// </summary>
    private void AddStall()
    {
        var id = Side == Side.BozkurtBoylari ? "tezgah_boz" : "tezgah_ak";
        var tezgah = Models.Prop("res://assets/custom/m27.glb", id, 1f, true);
        if (tezgah != null)
        {
            tezgah.Position = new Vector3(0, 0, 1.25f); tezgah.RotationDegrees = new Vector3(0, 180, 0);
            _visual.AddChild(tezgah);
        }
        else
        {
            const string f = "res://assets/props/fantasy_props.glb";
            AddProp(f, "Stall_Empty", new Vector3(0, 0, 1.3f), 180, 1f);
        }
        const string f2 = "res://assets/props/fantasy_props.glb";
        AddProp(f2, "Barrel_Apples", new Vector3(1.75f, 0, 0.5f), 20, 1f);
        AddProp(f2, "Chest_Wood", new Vector3(-1.8f, 0, 0.4f), 160, 0.8f);
    }

    /// <summary>
    /// Only AkBoylar gets the second colour, and every other side value gets the first.
    /// </summary>
    private static Color SideTrim(Side side) => side != Side.AkBoylar
        ? new Color("b8352d")    // kırmızı
        : new Color("6fb0e0");   // mavi

    // ---- Modelsiz oyuncu yedeği ----
    private void BuildPlayer(Side side)
    {
        // The capsule is 1.8 tall and centred at 0.9, so it spans the ground to 1.8 and matches
        // Height. The band at 1.0 and the box at 1.5 reuse one trim material.
        var body = side == Side.BozkurtBoylari ? new Color("eef0f2") : new Color("7c7f84");
        var trim = side == Side.BozkurtBoylari ? new Color("b8352d") : new Color("6fb0e0");
        Height = 1.8f;
        _visual.AddChild(new MeshInstance3D
        {
            Mesh = new CapsuleMesh { Radius = 0.45f, Height = 1.8f },
            MaterialOverride = Mat(body, 0.55f),
            Position = new Vector3(0, 0.9f, 0),
        });
        var trimMat = Mat(trim, 0.4f);
        _visual.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.42f, BottomRadius = 0.42f, Height = 0.18f },
            MaterialOverride = trimMat,
            Position = new Vector3(0, 1.0f, 0),
        });
        _visual.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.22f, 0.12f, 0.3f) },
            MaterialOverride = trimMat,
            Position = new Vector3(0, 1.5f, -0.38f),
        });
    }

    // ---- Canavar modelleri (low-poly yedekler) ----

    private void BuildWolf()
    {
        // Kurt: uzun yatay gövde, kırmızı parlayan göz.
        Height = 1.15f;
        // The head spans z −0.47 to −0.89 and y 0.63 to 1.01, so the eyes at z −0.895 and y 0.9
        // sit just past its front face. The legs are 0.45 tall and centred at 0.22, so they reach
        // the ground.
        var fur = Mat(new Color("2e2f33"), 0.95f);
        var belly = Mat(new Color("1c1c1f"), 0.95f);
        var ember = new StandardMaterial3D { AlbedoColor = new Color("ff2a1a"), EmissionEnabled = true, Emission = new Color("ff2a1a"), EmissionEnergyMultiplier = 2.5f, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };
        AddBox(new Vector3(0.50f, 0.45f, 1.15f), new Vector3(0, 0.62f, 0.05f), fur);   // gövde
        AddBox(new Vector3(0.40f, 0.38f, 0.42f), new Vector3(0, 0.82f, -0.68f), fur);  // kafa
        AddBox(new Vector3(0.24f, 0.2f, 0.30f), new Vector3(0, 0.74f, -0.98f), belly); // burun
        AddBox(new Vector3(0.10f, 0.18f, 0.08f), new Vector3(-0.13f, 1.08f, -0.62f), belly); // kulaklar (uzak)
        AddBox(new Vector3(0.10f, 0.18f, 0.08f), new Vector3(0.13f, 1.08f, -0.62f), belly);  // kulaklar (yakın)
        AddBox(new Vector3(0.12f, 0.12f, 0.55f), new Vector3(0, 0.7f, 0.82f), fur, new Vector3(35, 0, 0)); // kuyruk
        var legParts = new[] { (-0.17f, -0.38f), (0.17f, -0.38f), (-0.17f, 0.42f), (0.17f, 0.42f) };
        foreach (var (lx, lz) in legParts) AddBox(new Vector3(0.12f, 0.45f, 0.12f), new Vector3(lx, 0.22f, lz), belly);
        foreach (var ex in new[] { -0.10f, 0.10f })
            _visual.AddChild(new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.045f, Height = 0.09f }, MaterialOverride = ember, Position = new Vector3(ex, 0.9f, -0.895f) });
    }

    /// <summary>
    /// The shell and core share a centre at 1.35, and the core's stronger emission shows through
    /// the shell. Shadows are turned off on the translucent parts.
    /// </summary>
    private void BuildCor()
    {
        // Cör: parlayan kütle — yeşil küre içinde açık renkli çekirdek.
        Height = 2f;
        _visual.AddChild(new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.55f, Height = 1.1f },
            MaterialOverride = GlowMaterial("7fd46a", 0.55f, 1.2f), Position = new Vector3(0, 1.35f, 0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        _visual.AddChild(new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.25f, Height = 0.5f },
            MaterialOverride = GlowMaterial("d8ff9a", 0.9f, 2.5f), Position = new Vector3(0, 1.35f, 0),
        });
        // küçük yan kütleler
        for (int i = 0; i < 3; i++)
        {
            // Each step shrinks and lowers the next blob: radii 0.22, 0.16 and 0.10 at heights
            // 0.8, 0.55 and 0.30.
            var r = 0.22f - i * 0.06f;
            _visual.AddChild(new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = r, Height = r * 2 },
                MaterialOverride = GlowMaterial("5aa84a", 0.4f, 0.8f),
                Position = new Vector3(0.05f * i, 0.8f - i * 0.25f, 0.12f * i),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }
    }

    /// <summary>
    /// The body is 1.4 tall and centred at 0.7, resting on the ground. The head sits at 1.58 and
    /// the hat at 1.82, and the chest is offset to the side on the ground.
    /// </summary>
    private void BuildMerchant()
    {
        // Tüccar: kalın-silindir gövde + başlık + yanında sandık.
        Height = 1.85f;
        _visual.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.32f, BottomRadius = 0.5f, Height = 1.4f },
            MaterialOverride = Mat(new Color("3f6b4a"), 0.8f),
            Position = new Vector3(0, 0.7f, 0),
        });
        _visual.AddChild(new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.22f, Height = 0.44f },
            MaterialOverride = Mat(new Color("d9b48f"), 0.8f),
            Position = new Vector3(0, 1.58f, 0),
        });
        _visual.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.12f, BottomRadius = 0.25f, Height = 0.3f },
            MaterialOverride = Mat(new Color("c9a227"), 0.6f), // başlık — pirinç/altın
            Position = new Vector3(0, 1.82f, 0),
        });
        _visual.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.7f, 0.5f, 0.5f) },
            MaterialOverride = Mat(new Color("7a5230"), 0.9f), // sandık
            Position = new Vector3(0.75f, 0.25f, 0.1f),
        });
    }

    /// <summary>
    /// The omni light makes loot visible from a few metres, with a range of 2.5, independent of the
    /// scene lighting.
    /// </summary>
    private void BuildLoot()
    {
        // Yerdeki ganimet: kese, üstünde parlayan altın ve sıcak bir ışık.
        Height = 0.6f;
        var coin = new StandardMaterial3D { AlbedoColor = new Color("e0b04a"), EmissionEnabled = true, Emission = new Color("ffcf5a"), EmissionEnergyMultiplier = 1.6f, Roughness = 0.5f };
        _visual.AddChild(new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.3f, Height = 0.5f }, MaterialOverride = Mat(new Color("8b6a3a"), 0.9f), Position = new Vector3(0, 0.25f, 0) });
        _visual.AddChild(new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.08f, BottomRadius = 0.14f, Height = 0.16f }, MaterialOverride = coin, Position = new Vector3(0, 0.55f, 0) });
        _visual.AddChild(new OmniLight3D { LightColor = new Color("ffcf5a"), LightEnergy = 1.2f, OmniRange = 2.5f, Position = new Vector3(0, 0.8f, 0) });
    }

    /// <summary>
    /// The box is half as wide and deep as it is tall, and centred at height/2 so its base rests on
    /// the ground. For example, height 4.2 gives a 2.1×4.2×2.1 box centred at 2.1.
    /// </summary>
    private void BuildUnknownNpc(float height = 1.6f)
    {
        // Modeli bulunamayan şablon için yer tutucu mor kutu.
        Height = height;
        _visual.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(height * 0.5f, height, height * 0.5f) },
            MaterialOverride = Mat(new Color("8a5fb0"), 0.8f),
            Position = new Vector3(0, height / 2, 0),
        });
    }

    // Kam: davul ve tokmak sırttaki omurga kemiğine takılır.
    private void AddKamDrumOnBack()
    {
        // Child 0 is the model root, because UseModel adds it first to a fresh _visual before this
        // is called. If the drum prop is missing nothing is attached, and the mallet is optional.
        var model = _visual.GetChildOrNull<Node3D>(0);
        if (model == null) return;
        var davul = Models.Prop("res://assets/custom/kam_davul.glb", "kam_davul", 1f, true);
        if (davul == null) return;
        davul.Name = "SirtDavul";
        // If the bone lookup returns nothing, a fixed point 1.3 up is used as the spine position.
        var spine = Models.BoneRestInRoot(model, "spine_03") ?? new Vector3(0, 1.3f, 0);
        var basis = Basis.FromEuler(new Vector3(-0.12f, MathF.PI, 0.18f), EulerOrder.Yxz);
        Models.AttachToBone(model, "spine_03", davul, new Transform3D(basis, spine + new Vector3(0.02f, -0.08f, -0.2f)));
        var tokmak = Models.Prop("res://assets/custom/kam_davul.glb", "kam_tokmak", 1f, true);
        if (tokmak != null)
            Models.AttachToBone(model, "spine_03", tokmak,
                new Transform3D(Basis.FromEuler(new Vector3(0, MathF.PI, -0.5f), EulerOrder.Yxz),
                    spine + new Vector3(-0.14f, -0.02f, -0.27f)));
    }
}
