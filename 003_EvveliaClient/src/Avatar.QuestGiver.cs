/*
 * Extends the Avatar node with the scene dressing and state changes of one unit. Quest-giver
 * props, the forge and banner scenes, the smoke emitter and the cape are built from procedural
 * meshes or props loaded by Models, then attached to skeleton bones when the bones are found.
 * Setters for cosmetics, boy, level, death, target, quest marker and enrage store state, then
 * refresh the visuals. UpdateNameplate rebuilds the plate text and then calls the title and tamga
 * helpers, so any setter that changes what the plate shows ends by calling it. Attack and cast
 * methods pick an animation clip and a playback speed, and Strike records when the hit lands,
 * measured on JumpClock.
 */
using System;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Bir birimin sahnedeki temsili: gövde, görev veren süsleri, isim tabelası,
/// can barı ve durum göstergeleri.
/// </summary>
public partial class Avatar : Node3D
{
    /// <summary>
    /// Görev verenlerin gövde süsleri (yurt-11): keçe börk; kamda davul,
    /// tokmak ve kazan, diğerlerinde asa ve sandık.
    /// </summary>
    private void AddQuestGiverProps(bool shaman)
    {
        // The first child of _visual is taken as the character rig; without it no props are added
        // at all.
        var rig = _visual.GetChildOrNull<Node3D>(0);    // Character instance
        if (rig == null) return;
        // Horse herders and camp quest givers get their own prop sets and leave early, so the idle
        // style and börk below apply only to the remaining quest givers.
        if (Models.IsHorseHerder(TemplateId)) { AddHerderProps(rig); return; }  // at sahipleri
        if (AddCampQuestGiverProps(rig)) return;          // oba-2 çizik sahipleri
        if (_anim != null)
        {
            // Kam ŞAMANLIK mırıltısı (Idle_Shaman_Sway_Loop, UAL1'den enjekte);
            // diğerleri içgüdü bekleyişi. Clip bundle'da yoksa eski sınıf çifti.
            if (!_anim.SetIdleStyle(IdleStyle.Kam, shaman ? "Talk" : "Idle"))
                _anim.IdleClip = shaman ? "Talk" : "Idle";
        }
        // Shared materials: cloth for the drum and staff ring, skin for the börk brim, trim for
        // the börk crown and staff fork. An "ak_" template swaps skin and trim below.
        var cloth = Mat(new Color("6b4a2e"), 0.85f);
        var skin = Mat(new Color("4a3426"), 1f);
        var trim = Mat(new Color("7c2f1d"), 0.9f);
        // Ak kam beyaz keçe börk giyer.
        bool akKam = TemplateId.StartsWith("ak_", StringComparison.Ordinal);
        if (akKam)
        {
            skin = Mat(new Color("e9e2d2"), 1f);
            // Ak kam: gök boyası kuşak — gök halk (beyaz kam arketipi).
            trim = Mat(new Color("2f5487"), 0.9f);
        }
        // Falls back to a fixed head height of 1.62 when the rig has no "Head" bone.
        var head = Models.BoneRestInRoot(rig, "Head") ?? new Vector3(0f, 1.62f, 0f);
        // The börk is two stacked cylinders: a wide brim at its origin and a narrower crown raised
        // 0.12. A shaman's crown is shorter, 0.16 instead of 0.2.
        var bork = new Node3D { Name = "Bork" };              // keçe börk silüeti
        bork.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.13f, BottomRadius = 0.15f, Height = 0.1f },
            MaterialOverride = skin,
            Position = new Vector3(0f, 0f, 0f)});
        bork.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.06f, BottomRadius = 0.13f, Height = shaman ? 0.16f : 0.2f },
            MaterialOverride = trim,
            Position = new Vector3(0f, 0.12f, 0f)});
        if (shaman)   // börk üstüne yelpaze gibi beş dal
        {
            var ragbet = Mat(new Color("d8cdb5"), 0.9f);
            for (int br = 0; br < 5; br++)
            {
                // The five branches fan out symmetrically: br 0..4 gives angles -0.64, -0.32, 0,
                // 0.32 and 0.64 radians. Each is tilted by its angle about Z and shifted sideways
                // by sin(angle)*0.05.
                float ba = (br - 2) * 0.32f;
                bork.AddChild(new MeshInstance3D
                {
                    Mesh = new CylinderMesh
                    {
                        TopRadius = 0.005f, BottomRadius = 0.028f,
                        Height = 0.26f, RadialSegments = 6
                    },
                    MaterialOverride = ragbet,
                    Position = new Vector3(Mathf.Sin(ba) * 0.05f, 0.3f, -0.03f),
                    Rotation = new Vector3(-0.35f, 0f, ba)});
            }
        }
        bool crowned = false;
        if (TemplateId == "orman_kam_sarica")   // geyik tacı
        {
            // The antler crown replaces the börk only if the prop loads; otherwise crowned stays
            // false and the börk is attached as usual.
            var antler = Models.Prop("res://assets/custom/m23.glb", "geyik_tac", 1f, true);
            if (antler != null)
            {
                // The börk was never added to the scene, so it is only queued for freeing here.
                bork.QueueFree();   // börk yerine taç
                Models.AttachToBone(rig, "Head", antler,
                    new Transform3D(Basis.Identity, head + new Vector3(0f, 0.13f, -0.01f)));
                crowned = true;
            }
        }
        if (!crowned)
            Models.AttachToBone(rig, "Head", bork, new Transform3D(Basis.Identity, head + new Vector3(0f, 0.23f, -0.01f)));
        if (shaman)   // kam: davul + tokmak + kazan
        {
            // Hand positions fall back to fixed points on either side when the bones are missing.
            // They are only used as attachment offsets.
            var lh = Models.BoneRestInRoot(rig, "hand_l") ?? new Vector3(0.6f, 1f, 0.2f);
            var rh = Models.BoneRestInRoot(rig, "hand_r") ?? new Vector3(-0.6f, 1f, 0.2f);
            var drum = Models.Prop("res://assets/custom/kam_davul.glb", "kam_davul", 1f, true);
            if (drum != null)
            {
                drum.Name = "Davul";
                // If the drum cannot be bound to the left hand, it is parented to the rig at a
                // fixed spot beside the body.
                if (!Models.AttachToBone(rig, "hand_l", drum, new Transform3D(
                    Basis.FromEuler(new Vector3(0f, 1f, 0f)), lh + new Vector3(0.12f, 0f, 0.10f))))
                {
                    drum.Position = new Vector3(0.45f, 1.1f, 0.25f);
                    rig.AddChild(drum);
                }
                var mallet = Models.Prop("res://assets/custom/kam_davul.glb", "kam_tokmak", 1f, true);
                if (mallet != null)
                    Models.AttachToBone(rig, "hand_r", mallet,
                        new Transform3D(Basis.FromEuler(new Vector3(0.4f, 0f, 0f)),
                            rh + new Vector3(0f, 0.02f, 0.03f)));
            }
            else
            {   // proçedürel yedek (GLB çizikte yoksa)
                // The procedural drum is a wooden rim cylinder with a slightly narrower and taller
                // hide cylinder inside it, so the hide shows on both faces. Two thin boxes cross
                // it as binding straps. It is rotated a quarter turn about Z so its face points
                // sideways from the hand.
                var drum2 = new Node3D { Name = "Davul" };
                drum2.AddChild(new MeshInstance3D
                {
                    Mesh = new CylinderMesh { TopRadius = 0.27f, BottomRadius = 0.27f, Height = 0.08f, RadialSegments = 24 },
                    MaterialOverride = cloth});   // ağaç silindir yan yüzü
                drum2.AddChild(new MeshInstance3D
                {
                    Mesh = new CylinderMesh { TopRadius = 0.255f, BottomRadius = 0.255f, Height = 0.085f, RadialSegments = 24 },
                    MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color("d9c49a"), Roughness = 0.95f }});   // ince deri losumu, üst/alt
                var sarimat = Mat(new Color("8e2418"), 0.9f);
                drum2.AddChild(new MeshInstance3D      // çapraz sarım şeridi
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.44f, 0.088f, 0.025f) },
                    MaterialOverride = sarimat});
                drum2.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.025f, 0.088f, 0.36f) },
                    MaterialOverride = sarimat});
                if (!Models.AttachToBone(rig, "hand_l", drum2,
                    new Transform3D(Basis.FromEuler(new Vector3(0f, 0f, Mathf.Pi / 2f)),
                        lh + new Vector3(0.05f, 0f, 0.12f))))
                {
                    drum2.Position = new Vector3(0.45f, 1.1f, 0.25f);
                    rig.AddChild(drum2);
                }
                var mallet = new MeshInstance3D
                {
                    Mesh = new CylinderMesh { TopRadius = 0.035f, BottomRadius = 0.015f, Height = 0.38f, RadialSegments = 6 },
                    MaterialOverride = cloth,
                    Name = "Tokmak"};
                Models.AttachToBone(rig, "hand_r", mallet,
                    new Transform3D(Basis.FromEuler(new Vector3(0.4f, 0f, 0f)), rh + new Vector3(0f, 0.12f, 0.05f)));
            }
            // Cauldron and smoke go on _visual, not on the rig, so they stay put beside the
            // shaman. Both share x 1.05 and z 0.55, with the smoke raised 0.7 to the pot mouth.
            var pot = Models.Prop("res://assets/props/fantasy_props.glb", "Cauldron", 0.9f, true);   // ocak sahnesi
            if (pot != null)
            {
                pot.Position = new Vector3(1.05f, 0f, 0.55f);
                _visual.AddChild(pot);
                var smoke = Smoke();
                smoke.Position = new Vector3(1.05f, 0.7f, 0.55f);
                _visual.AddChild(smoke);
            }
            // Shamans stop here, so the staff and chest below are only for other quest givers.
            return;
        }
        // The staff is a 2.05-high pole centred at 1.02, so it stands on the ground. It has a ring
        // at its top and a slanted fork rod, and it leans slightly.
        var fork = new Node3D { Name = "Asa", Position = new Vector3(-0.5f, 0f, -0.15f), Rotation = new Vector3(0f, 0f, -0.06f) };
        fork.AddChild(new MeshInstance3D   // ince direk
        {
            Mesh = new CylinderMesh { TopRadius = 0.03f, BottomRadius = 0.04f, Height = 2.05f, RadialSegments = 8 },
            MaterialOverride = Mat(new Color("d6cdb8"), 0.8f),
            Position = new Vector3(0f, 1.02f, 0f)});
        fork.AddChild(new MeshInstance3D   // tepe halkası (petek sarımı)
        {
            Mesh = new TorusMesh { InnerRadius = 0.06f, OuterRadius = 0.1f, Rings = 12, RingSegments = 6 },
            MaterialOverride = cloth,
            Position = new Vector3(0f, 2.1f, 0f),
            RotationDegrees = new Vector3(90f, 0f, 0f)});
        fork.AddChild(new MeshInstance3D   // som dirgen, borularla ‘v’
        {
            Mesh = new CylinderMesh { TopRadius = 0.012f, BottomRadius = 0.012f, Height = 0.3f },
            MaterialOverride = trim,
            Position = new Vector3(0.05f, 1.86f, 0f),
            RotationDegrees = new Vector3(0f, 0f, 12f)});
        _visual.AddChild(fork);
        var chest = Models.Prop("res://assets/props/fantasy_props.glb", "Chest_Wood", 0.7f, true);   // kılıf
        if (chest != null)
        {
            chest.Position = new Vector3(0.95f, 0f, 0.55f);
            chest.RotationDegrees = new Vector3(0f, -20f, 0f);
            _visual.AddChild(chest);
        }
    }

    /// <summary>
    /// Green-tinted smoke rises from a 0.2 sphere. Gravity points up with a small +X drift. The
    /// colour ramp fades each puff from 0.35 alpha to fully transparent over its 2.6 s life, and
    /// the unshaded additive billboard quads take that ramp through vertex colour.
    /// </summary>
    private static CpuParticles3D Smoke()
    {
        var grad = new Gradient();
        grad.SetColor(0, new Color(0.55f, 0.75f, 0.5f, 0.35f));
        grad.SetColor(1, new Color(0.6f, 0.65f, 0.6f, 0f));
        return new CpuParticles3D
        {
            Amount = 16, Lifetime = 2.6,
            Mesh = new QuadMesh { Size = new Vector2(0.45f, 0.45f), Material = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                VertexColorUseAsAlbedo = true,
                AlbedoColor = new Color(0.5f, 0.6f, 0.45f)}},
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.2f,
            Direction = Vector3.Up, Spread = 15f,
            Gravity = new Vector3(0.08f, 0.35f, 0f),
            InitialVelocityMin = 0.2f, InitialVelocityMax = 0.45f,
            ScaleAmountMin = 0.7f, ScaleAmountMax = 1.6f,
            ColorRamp = grad};
    }

    private static StandardMaterial3D Mat(Color c, float roughness)
        => new() { AlbedoColor = c, Roughness = roughness };

    /// <summary>
    /// Builds a two-line plate from the entity kind. Monsters show boss or protected tags; NPC
    /// roles are tested in the order smith, şan ağası, banker, post, with trader as the default.
    /// Any other kind, players included, shows class and level, plus the boy name in angle brackets
    /// when one is set.
    /// </summary>
    private void UpdateNameplate()
    {
        string text = Kind switch
        {
            EntityKind.Monster => IsBoss ? $"{DisplayName}\nPatron · Sv {Level}"
                : _friendly || IsWardTemplate ? $"{DisplayName}\nKorunan · Sv {Level}"
                : $"{DisplayName}\nSv {Level}",
            EntityKind.WorldObject => $"{DisplayName}\nKullan (sağ tık)",
            EntityKind.Npc => IsSmith ? $"{DisplayName}\nDemirci (sağ tık)"
                : IsSanAgasi ? $"{DisplayName}\nŞan Ağası (sağ tık)"
                : IsBanker ? $"{DisplayName}\nAmbarcı (sağ tık)"
                : IsPost ? $"{DisplayName}\nUlak (sağ tık)"
                : $"{DisplayName}\nTüccar (sağ tık)",
            EntityKind.QuestGiver => $"{DisplayName}\nGörev veren (sağ tık)",
            EntityKind.Portal => $"{DisplayName}\nGeçit (sağ tık)",
            EntityKind.ResourceNode => Texts.NodePlate(DisplayName, NodeAvailable),
            EntityKind.Projectile => DisplayName,
            _ => BoyName != null ? $"{DisplayName} <{BoyName}>\n{Texts.ClassName(Class)} · Sv {Level}"
                : $"{DisplayName}\n{Texts.ClassName(Class)} · Sv {Level}",
        };
        // The title plate and tamga depend on the text just set, so they are refreshed after it.
        SetPlateText(text);
        UpdateTitlePlate();
        PlaceBoyTamga();
    }

    /// <summary>Gişe Demircisi — sanat kapasitesi yok, hizmet var (söz-019).</summary>
    public bool IsSmith => Kind == EntityKind.Npc && TemplateId.StartsWith("demirci_", StringComparison.Ordinal);
    /// <summary>
    /// Banker and post test for the marker anywhere in the template id; smith and şan ağası test
    /// only the prefix. All four tests are ordinal and apply only to Npc kinds.
    /// </summary>
    public bool IsBanker => Kind == EntityKind.Npc && TemplateId.Contains("_ambarci_", StringComparison.Ordinal);
    public bool IsPost => Kind == EntityKind.Npc && TemplateId.Contains("_ulak_", StringComparison.Ordinal);
    public bool IsSanAgasi => Kind == EntityKind.Npc && TemplateId.StartsWith("san_agasi_", StringComparison.Ordinal);

    // --- Kozmetik (söz-007): pelerin + unvan ---------------------------------
    public string? Cape { get; private set; }
    public string? Title { get; private set; }

    /// <summary>
    /// The title badge appears only for players with a title. In every other case an existing badge
    /// is hidden rather than freed, so it can be shown again without rebuilding.
    /// </summary>
    private void UpdateTitlePlate()
    {
        if (Title == null || Kind != EntityKind.Player)
        {
            if (_titlePlate != null) _titlePlate.Visible = false;
            return;
        }
        // Created lazily on the first title, then kept for reuse.
        if (_titlePlate == null)
            _titlePlate = new Label3D
            {
                Name = "UnvanRozeti", Billboard = BaseMaterial3D.BillboardModeEnum.Disabled,
                FontSize = 34, PixelSize = 0.0072f, OutlineSize = 12,
                Modulate = new Color("f2d58a"),
                OutlineModulate = new Color(0.16f, 0.05f, 0.22f, 0.95f),   // mor kontur
                Font = Ui.BoldFont, NoDepthTest = true, RenderPriority = 4,
                OutlineRenderPriority = 3
            };
        // Added under the nameplate only once, so the badge moves with it and sits 0.27 above the
        // name.
        if (_titlePlate.GetParent() == null) _nameplate.AddChild(_titlePlate);
        _titlePlate.Text = "«" + Title + "»";
        _titlePlate.Position = new Vector3(0, 0.27f, 0);   // isim rozetinin üstü
        _titlePlate.Visible = true;
    }

    /// <summary>
    /// Blank or whitespace strings are normalised to null before the comparison, so "" and null
    /// count as the same "no cosmetic". An unchanged pair returns without touching the scene.
    /// </summary>
    public void SetCosmetic(string? cape, string? title)
    {
        cape = string.IsNullOrWhiteSpace(cape) ? null : cape;
        title = string.IsNullOrWhiteSpace(title) ? null : title;
        if (cape == Cape && title == Title) return;
        Cape = cape; Title = title;
        if (cape != null)
        {
            // The cape is built on first use and afterwards only recoloured or hidden.
            _cape ??= BuildCape();
            if (_cape!.MaterialOverride is StandardMaterial3D m)
                m.AlbedoColor = Color.FromString(cape, new Color("a8322d"));
            if (_cape != null) _cape.Visible = true;
        }
        else if (_cape != null) _cape.Visible = false;
        UpdateNameplate();
    }

    /// <summary>
    /// Pelerin (söz-007): omuzdan akan kumaş şeridi; iskelet varsa sırt
    /// kemiğine bağlanır.
    /// </summary>
    private MeshInstance3D BuildCape()
    {
        // Culling is disabled so the single-sided strip shows from the front and the back.
        var m = new MeshInstance3D
        {
            Name = "Pelerin",
            Mesh = CapeMesh(),
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color("a8322d"), Roughness = 0.9f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.On
        };
        var rig = _visual.GetChildOrNull<Node3D>(0);
        if (rig != null)
        {
            // The cape is bound to the spine_03 rest position, 0.16 up and 0.17 back, and tilted
            // back by 0.16 rad. A Kam sits a further 0.08 back.
            var back = Models.BoneRestInRoot(rig, "spine_03");
            if (back != null)
            {
                var omuz = (Vector3)back;
                var arkRot = Basis.FromEuler(new Vector3(-0.16f, 0f, 0f));
                // Kamda şerit sırttan biraz daha geride durur.
                float arkEk = Class == CharacterClass.Kam ? -0.08f : 0f;
                if (Models.AttachToBone(rig, "spine_03", m,
                    new Transform3D(arkRot, omuz + new Vector3(0f, 0.16f, -0.17f + arkEk))))
                    return m;
            }
        }
        // Fallback when there is no rig, no spine_03 bone or the attach fails: the cape hangs from
        // _visual at 80% of Height.
        m.Position = new Vector3(0f, Height * 0.8f, 0.42f);
        m.Rotation = new Vector3(0.16f, 0f, 0f);
        _visual.AddChild(m);
        return m;
    }

    /// <summary>
    /// The grid mesh is built once and cached in _capeMesh, so all avatars share the same mesh.
    /// </summary>
    private static ArrayMesh CapeMesh()
    {
        if (_capeMesh != null) return _capeMesh;
        // Maps grid row r (0..6) and column k (0..4) to a point. Width widens from 0.42 at the
        // shoulders to 0.72 at the hem, 0.95 below. z bows the centre backward and the edges not
        // at all: at r=6, k=2 z is -0.084, and at k=0 or 4 it is 0.
        Vector3 Valley(int r, int k)
        {
            float v = r / 6f;               // 0 üst (omuz) → 1 alt
            float u = k / 4f - 0.5f;        // -0.5 sol → 0.5 sağ
            float width = Mathf.Lerp(0.42f, 0.72f, v);
            float z = -0.06f * Mathf.Cos(u * Mathf.Pi) * (0.4f + v);
            return new Vector3(u * width, -v * 0.95f, z);
        }
        var st = new SurfaceTool();      // grid: 6 satır × 4 hücre → 144 köşe
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int r = 0; r < 6; r++)
            for (int k = 0; k < 4; k++)
            {
                var a = Valley(r, k); var b = Valley(r, k + 1);
                var c = Valley(r + 1, k); var d = Valley(r + 1, k + 1);
                // Each cell becomes two triangles, a-b-c and b-d-c, with the same winding. 24
                // cells × 6 vertices gives 144.
                foreach (var v in new[] { a, b, c, b, d, c })
                    st.AddVertex(v);
            }
        // Normals are generated from the triangles because none were supplied per vertex.
        st.GenerateNormals();
        return _capeMesh = st.Commit();
    }

    /// <summary>
    /// Lays out the smith's forge props around the unit, with an orange point light at the
    /// cauldron's spot, raised 0.9.
    /// </summary>
    private void AddForge()
    {
        AddSocketProp("WeaponStand", new Vector3(-1.4f, 0f, 0.9f), 160f, 1f);
        AddSocketProp("Cauldron", new Vector3(1.3f, 0f, 0.8f), 0f, 0.9f);
        AddSocketProp("Chain_Coil", new Vector3(0.4f, 0f, 1.3f), 30f, 1f);
        AddSocketProp("Torch_Metal", new Vector3(1.9f, 0f, -0.2f), 0f, 1f);
        var rig = _visual;
        var fire = new OmniLight3D
        {
            LightColor = new Color("ff9a4a"), LightEnergy = 1.4f, OmniRange = 3.5f,
            Position = new Vector3(1.3f, 0.9f, 0.8f)};
        rig.AddChild(fire);
    }

    /// <summary>
    /// Şan ağası sahnesi: sancak bezleri, sandık ve altın yığını
    /// (Banner_1_Cloth, Chest_Wood, Coin_Pile).
    /// </summary>
    private void AddSanBanner()
    {
        // The two banners mirror each other at x ±1.2, both turned 180°, with the chest between
        // them.
        AddFantasyProp("Banner_1_Cloth", new Vector3(-1.2f, 0f, 1.1f), 180f, 1.1f);   // sancak bezleri
        AddFantasyProp("Banner_1_Cloth", new Vector3(1.2f, 0f, 1.1f), 180f, 1.1f);
        AddFantasyProp("Chest_Wood", new Vector3(0f, 0f, 1.4f), 180f, 0.9f);
        AddFantasyProp("Coin_Pile", new Vector3(0.1f, 0.62f, 1.4f), 0f, 1.2f);       // sandık üstünde
    }

    /// <summary>
    /// Beylik boyu (söz-008/018): oyuncuda ad tabelasının ardından küçük
    /// tamga ikonu. null = yok.
    /// </summary>
    public void SetBoy(string? name, int tamga)
    {
        // Same normalisation and unchanged-state early return as SetCosmetic. The tamga index
        // counts too, so changing only the symbol still redraws.
        name = string.IsNullOrWhiteSpace(name) ? null : name;
        if (name == BoyName && tamga == BoyTamga) return;
        BoyName = name; BoyTamga = tamga;
        // The sprite is created only once a boy name exists and is reused after that. Half the
        // plate's PixelSize makes each texture pixel cover half the world size.
        if (name != null && _boyTamga == null)
        {
            _boyTamga = new Sprite3D
            {
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                PixelSize = _nameplate.PixelSize * 0.5f,   // yazıdan küçük
                Shaded = false, NoDepthTest = true, RenderPriority = 4,
                Name = "BoyTamga"
            };
            _nameplate.AddChild(_boyTamga);
        }
        if (_boyTamga != null)
        {
            // Clearing the boy drops the texture and hides the sprite, but keeps the node.
            _boyTamga.Texture = name != null
                ? TamgaDraw.Texture(tamga, BoyWindow.TamgaColor, 80) : null;
            _boyTamga.Visible = name != null;
        }
        UpdateNameplate();
    }

    /// <summary>
    /// Puts the tamga just left of the centred plate text. The measured string matches the first
    /// line of the player plate with a boy. The offset is computed in plate pixels, then scaled
    /// into sprite pixels by tPix, which is 2 while the sprite keeps half the plate's PixelSize.
    /// Example: width 200, height 30 gives gap 18 and offset -(100+18)*2 = -236.
    /// </summary>
    private void PlaceBoyTamga()
    {
        if (_boyTamga == null || !_boyTamga.Visible || BoyName == null) return;
        var font = _nameplate.Font ?? ThemeDB.FallbackFont;
        // "isim <boy>" GÖRÜNÜR uzunluğu
        var text = DisplayName + " <" + BoyName + ">";
        float wPx = font.GetStringSize(text, HorizontalAlignment.Left, -1,
            _nameplate.FontSize).X;
        float hPx = font.GetHeight(_nameplate.FontSize);
        float gap = hPx * 0.6f;   // yazıyla simge arası boşluk
        // Metin ortalı: genişliğin yarısı + boşluk kadar sola
        float tPix = _nameplate.PixelSize / _boyTamga.PixelSize;
        _boyTamga.Position = Vector3.Zero;
        _boyTamga.Offset = new Vector2(-(wPx / 2 + gap) * tPix, 0f);
        // Dead players get the same grey tamga that SetDead applies.
        _boyTamga.Modulate = Dead ? new Color("8a8a8a") : Colors.White;
    }

    public void SetLevel(int level)
    {
        Level = level;
        // Remote avatars that use level-based armor and have no explicit look are re-dressed for
        // the new level.
        if (!IsLocal && _armorLook != null && _look == null)
            SetArmor(Armor.FromLevel(level));
        UpdateNameplate();
    }

    /// <summary>
    /// A maxHp of 0 or less keeps the previous MaxHp. HP is clamped into 0..MaxHp before the bar
    /// ratio is set.
    /// </summary>
    public void SetHp(int hp, int maxHp = 0)
    {
        if (maxHp > 0) MaxHp = maxHp;
        Hp = Math.Clamp(hp, 0, MaxHp);
        _bar.SetRatio((float)Hp / MaxHp);
    }

    public void SetTargeted(bool on, bool hostile)
    {
        ApplyTargetLook(on, hostile);
        if (Kind == EntityKind.WorldObject) SetObjectHighlight(on);   // parıltı "X'i hedefle" göstergesi
    }

    public void SetDead(bool dead)
    {
        // wasDead lets the rigged death look tell a fresh death or revival from a repeated call.
        bool wasDead = Dead;
        Dead = dead;
        if (dead) { Hp = 0; _bar.SetRatio(0f); StopCast(); }
        _nameplate.Modulate = dead ? new Color("8a8a8a") : _nameColor;
        if (_boyTamga != null) _boyTamga.Modulate = dead ? new Color("8a8a8a") : Colors.White;
        // Rigged bodies leave death to the animation and return early. The material swap and pose
        // below are only for bodies without a skeleton.
        if (_anim != null)
        {
            _anim.SetDead(dead);
            if (dead) ScheduleDeathThud();
            PlayerDeathLook(dead, wasDead);
            return;
        }
        // İskeletsiz gövde: gri ölüm tonu, dirilince asıl materyal.
        foreach (var (mesh, material) in _meshes)
        {
            mesh.MaterialOverride = dead ? DeadMaterial : material;
            if (!dead) Painted.Refresh(mesh);   // kart/kuruluk yeniden bırak
        }
        // "cor" sinks 0.9 into the ground when dead. Other rigless bodies are lifted 0.25 and
        // rolled 90° about Z onto their side; reviving restores both.
        if (TemplateId == "cor")
        {
            // cor yatırılmaz, yere indirilir
            _visual.Position = dead ? new Vector3(0, -0.9f, 0) : Vector3.Zero;
            _visual.RotationDegrees = Vector3.Zero;
            return;
        }
        _visual.Position = dead ? new Vector3(0, 0.25f, 0) : Vector3.Zero;
        _visual.RotationDegrees = dead ? new Vector3(0, 0, 90) : Vector3.Zero;
    }

    /// <summary>
    /// The cast label is shown even when there is no animator. Players play the skill's clip when
    /// the animator has it, else Attack_Cast at 0.8.
    /// </summary>
    public void StartCast(string skillName, float castTime, string skillId = "")
    {
        _castName = skillName;
        _castLeft = castTime;
        _castLabel.Visible = true;
        if (_anim == null) return;
        if (Kind == EntityKind.Player)
        {
            Arm();
            string? clip = skillId.Length > 0 ? Models.SkillClips(Class, skillId).Item1 : null;
            bool hasClip = clip != null && _anim.Has(clip);
            _holdClip = hasClip ? clip : "Attack_Cast";
            // Clip speed makes it span the cast time: a 1.5 s clip with a 2 s cast plays at 0.75.
            // Cast times below 0.3 s count as 0.3, and the speed is clamped to 0.5..3.
            _anim.OneShot(_holdClip!, hasClip
                ? Mathf.Clamp(_anim.Length(clip!) / Mathf.Max(0.3f, castTime), 0.5f, 3f)
                : 0.8f, 0f);
            _attackCooldown = castTime;
            return;
        }
        // Non-player casters use Slam if they have it, else Attack. Speed is clamped to 0.25..1.5:
        // a 1.2 s Slam over a 3 s cast gives 0.4.
        string castClip = _anim.Has("Slam") ? "Slam" : "Attack";
        float length = _anim.Length(castClip);
        if (length > 0f)
            _anim.OneShot(castClip, Mathf.Clamp(length / Mathf.Max(0.3f, castTime), 0.25f, 1.5f), 0f);
        _attackCooldown = castTime;
    }

    /// <summary>
    /// The marker is stored even when the avatar has no marker label. "!" marks Available, LowLevel
    /// and Objective; every other non-None value shows "?". InProgress and LowLevel are greyed.
    /// </summary>
    public void SetQuestMarker(QuestMarker m)
    {
        Marker = m;
        if (_marker == null) return;
        _marker.Visible = m != QuestMarker.None;
        _marker.Text = m is QuestMarker.Available or QuestMarker.LowLevel or QuestMarker.Objective ? "!" : "?";
        _marker.Modulate = m switch
        {
            QuestMarker.InProgress or QuestMarker.LowLevel => new Color("a8a8a0"),
            QuestMarker.Objective => HudStyle.GoldBright,
            _ => new Color("ffd21a"),
        };
        _marker.OutlineModulate = m == QuestMarker.Objective
            ? HudStyle.BronzeDark : new Color(0.15f, 0.08f, 0f, 0.95f);
        UpdateObjectGlow(m == QuestMarker.Objective);
    }

    public void SetEnraged(bool on)
    {
        Enraged = on;
        // Turning enrage off zeroes the shader parameter at once; turning it on only records the
        // flag.
        if (!on) _palette?.SetShaderParameter("enrage_amount", 0f);
    }

    public void SetMoveState(MoveState state)
    {
        _moveState = state;
    }

    /// <summary>
    /// Returns seconds until the hit lands. While the cooldown is running no new clip starts, and
    /// the time left on the current strike is returned instead.
    /// </summary>
    public float PlayAttack(bool heal = false)
    {
        if (_anim == null || Dead) return 0f;
        Arm();
        if (_attackCooldown > 0) return RemainingImpact;
        _attackCooldown = 0.55;

        string clip;
        float speed;
        if (Kind != EntityKind.Player)
        {
            // Non-players alternate Attack and Attack2 when Attack2 exists; players outside the
            // cast and shoot classes alternate the two melee clips.
            _attackAlt = !_attackAlt;
            clip = _attackAlt && _anim.Has("Attack2") ? "Attack2" : "Attack";
        }
        else if (heal || Class == CharacterClass.Kam)
            clip = "Attack_Cast";
        else if (Class == CharacterClass.Mergen)
            clip = "Attack_Shoot";
        else
        {
            _attackAlt = !_attackAlt;
            clip = _attackAlt ? "Attack_Melee" : "Attack_Melee2";
        }
        // For players, the speed is at least 1.25 and is high enough to fit the clip into
        // AttackClipSeconds. Example: a 1.2 s clip with 0.6 s max gives 2.0, if that is above the
        // minimum.
        speed = Kind == EntityKind.Player
            ? PlayerClipSpeed(clip, 1.25f, AttackClipSeconds)
            : TemplateId is "yelbegen" or "tepegoz" ? 0.8f : 1.1f;   // yavaşlatıcı kişilik vuruşu
        return Strike(clip, speed);
    }

    /// <summary>
    /// Zero once JumpClock has passed the recorded impact time, so it never goes negative.
    /// </summary>
    public float RemainingImpact => Math.Max(0f, (float)(_impactAt - JumpClock));

    /// <summary>
    /// Starts the clip shortly before its impact frame. Say ImpactLead were 0.2 with speed 2,
    /// length 1 s and impact fraction 0.5: impact is at 0.5, start at 0.1, and the hit lands 0.2 s
    /// later. When start clamps to 0, the wait is impactAt/speed instead.
    /// </summary>
    private float Strike(string clip, float speed)
    {
        if (_anim == null || !_anim.Has(clip)) return 0f;
        float impactAt = _anim.ImpactFraction(clip) * _anim.Length(clip);
        float start = Mathf.Max(0f, impactAt - ImpactLead * speed);
        _anim.OneShot(clip, speed, start);
        float remaining = (impactAt - start) / speed;
        _impactAt = JumpClock + remaining;
        return remaining;
    }

    /// <summary>
    /// With no animator the minimum speed is returned.
    /// </summary>
    private float PlayerClipSpeed(string clip, float min, float maxSeconds)
        => _anim != null ? Mathf.Max(min, _anim.Length(clip) / maxSeconds) : min;
}
