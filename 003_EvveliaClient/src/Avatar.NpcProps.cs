/*
 * Builds and animates the per-avatar extras that sit beside the model: the loot marker, the
 * locally played jump arc, NPC props attached to bones, and Kızıl Ana's aura and hair. BuildLootFx
 * replaces every child of _lootFx and records each new part with its base scale in _lootScaled.
 * ProcessLootScale reads that list and grows the parts so they stay readable on screen, skipping
 * work while a cached screen key is unchanged. StartJump only arms the jump; ProcessJump then
 * drives the animation phases, the height offset and the landing callback from the shared client
 * clock, and CancelJump clears the same state. The prop builders place models at bone rest
 * positions, falling back to fixed offsets when a bone is missing.
 */
using System;
using System.Linq;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

public partial class Avatar : Node3D
{
    /// <summary>
    /// Yields an empty string, never null, when there is no animator or it has no current clip.
    /// </summary>
    public string AnimClip => _anim?.CurrentClip ?? "";

    // Every peer plays the jump arc locally; _jumpStart is a client-clock stamp.
    static double JumpClock => Time.GetTicksUsec() / 1e6;
    /// <summary>
    /// Counts both the armed frame before ProcessJump starts the clip and the airborne phase.
    /// </summary>
    public bool Jumping => _jumpPending || _jumpInAir;
    // True from jump start until arc end plus a short grace.
    public bool JumpRecent => Jumping || JumpClock < _jumpStart + Formulas.JumpDuration + JumpGrace;
    // The avatar's current vertical jump offset (0 = grounded).
    public float JumpHeightNow { get; private set; }

    // Rebuilds the loot marker: ground glow, halo, rarity pillar and light.
    void BuildLootFx()
    {
        // Both nodes must exist; an early return leaves any previous marker parts in place.
        if (_lootFx == null || _lootBagGlow == null) return;
        // QueueFree only deletes at frame end, so _lootScaled is cleared right away to stop
        // ProcessLootScale from rescaling parts that are about to go.
        foreach (var child in _lootFx.GetChildren(false))
            child.QueueFree();
        _lootScaled.Clear();
        // A real key is never negative, so -1 forces the next ProcessLootScale to recompute all
        // scales for the new parts.
        _lootScaleKey = -1f;
        var tint = LootColor(_lootRarity);
        var glow = tint;
        glow.A = _lootRarity == ItemRarity.Common ? 0.3f : 0.42f;
        _lootBagGlow.AlbedoColor = glow;
        // Sets both the current and the base name colour, so a later reset to the base colour
        // keeps the rarity tint.
        _nameColor = _baseNameColor = _lootRarity != ItemRarity.Common
            ? ItemState.RarityColor(_lootRarity).Lightened(0.25f)
            : new Color("ffd36b");
        // The shader and the meshes are loaded or built once per avatar and reused on every
        // rebuild; each part only gets a new material.
        _lootShader ??= GD.Load<Shader>("res://shaders/ganimet_isik.gdshader");
        _lootDisc ??= new PlaneMesh { Size = Vector2.One };
        // The ground disc (shader shape 1) is a flat 2.2 by 1.9 plane lifted 0.06 above the
        // ground, and it is only built outside LowCost mode.
        if (!GameSettings.LowCost)
            AddLootPart(LootPart(_lootDisc, 1, tint, _lootRarity == ItemRarity.Common ? 0.7f : 0.85f,
                new Vector3(2.2f, 1f, 1.9f), 0.06f), LootGlowMinPx, 3f);
        _lootHalo ??= new QuadMesh { Size = Vector2.One };
        float haloStrength = _lootRarity switch
        {
            ItemRarity.Common => 0.8f,
            ItemRarity.Good => 0.9f,
            ItemRarity.Rare => 0.95f,
            _ => 1f,
        };
        // In LowCost mode the halo is drawn larger, because that mode builds no disc, pillar or
        // light.
        float haloSize = GameSettings.LowCost ? 2f : 1.4f;
        AddLootPart(LootPart(_lootHalo, 2, tint, haloStrength, new Vector3(haloSize, haloSize, 1f), 0.42f),
            LootHaloMinPx, 3.5f);
        // LowCost stops here, so that mode gets only the halo.
        if (GameSettings.LowCost) return;
        // A height of 0 from PillarSpec means this rarity has no pillar.
        var (height, radius, strength) = PillarSpec(_lootRarity);
        if (height > 0f)
        {
            // A unit open cylinder scaled per rarity: the centre is at 0.4 + height/2, so the
            // column always starts 0.4 above the ground; a height of 4 gives a centre at 2.4 and a
            // span from 0.4 to 4.4.
            _lootPillar ??= new CylinderMesh
            {
                TopRadius = 0.5f, BottomRadius = 0.5f, Height = 1f,
                RadialSegments = 14, Rings = 1, CapTop = false, CapBottom = false,
            };
            AddLootPart(LootPart(_lootPillar, 0, tint, strength, new Vector3(radius * 2f, height, radius * 2f),
                0.4f + height * 0.5f), LootPillarMinPx, 8f, true);
        }
        // The light is made again on each rebuild; the previous one was a child of _lootFx, so the
        // loop above freed it.
        _lootLight = new OmniLight3D
        {
            LightColor = tint,
            LightEnergy = _lootRarity == ItemRarity.Common ? 0.7f : 1.1f,
            OmniRange = 2.4f,
            Position = new Vector3(0f, 0.9f, 0f),
            ShadowEnabled = false,
        };
        _lootFx.AddChild(_lootLight);
    }

    /// <summary>
    /// Each part gets its own ShaderMaterial, so ProcessLootScale can set "punch" on each part.
    /// Shape selects the shader mode: 0 for the pillar, 1 for the disc and 2 for the halo.
    /// </summary>
    MeshInstance3D LootPart(Mesh mesh, int shape, Color c, float strength, Vector3 scale, float y)
    {
        var mat = new ShaderMaterial { Shader = _lootShader };
        mat.SetShaderParameter("tint", c);
        mat.SetShaderParameter("strength", strength);
        mat.SetShaderParameter("shape", shape);
        mat.SetShaderParameter("seed", _lootSeed);
        return new MeshInstance3D
        {
            Mesh = mesh,
            MaterialOverride = mat,
            Scale = scale,
            Position = new Vector3(0f, y, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    void AddLootPart(MeshInstance3D mi, float minPx, float maxScale, bool pillar = false)
    {
        _lootFx.AddChild(mi);
        // Stores the scale at registration as the base, so each growth factor is applied to that
        // base and never compounds across frames.
        _lootScaled.Add((mi, mi.Scale, minPx, maxScale));
        // Only the pillar is flagged; ProcessLootScale widens it but never makes it taller.
        if (pillar) _lootPillarNode = mi;
    }

    // Keeps the loot marker readable from afar: each part grows (never shrinks below its
    // base) until its screen footprint reaches its minimum pixel size.
    void ProcessLootScale()
    {
        if (_lootFx == null || !IsVisibleInTree() || LootScaleOff) return;
        var vp = GetViewport();
        // Measures screen pixels per metre half a metre above the avatar, and also returns the
        // camera distance used for the punch blend.
        float pxPerM = WorldText.PixelsPerMeter(vp, GlobalPosition + Vector3.Up * 0.5f, out float dist);
        if (pxPerM <= 0f) return;
        // UI scale is measured against a 720-pixel-high viewport; for example, 1080 pixels gives
        // 1.5.
        float uiScale = vp.GetVisibleRect().Size.Y / 720f;
        // Rounds pixels per metre to quarter steps and shifts it past the UI scale. For example,
        // 12.37 becomes round(49.48) / 4 = 12.25, times 1000 plus a uiScale of 1.5 gives 12251.5.
        // Small camera moves then leave the key unchanged and the loop is skipped.
        float key = Mathf.Round(pxPerM * 4f) / 4f * 1000f + uiScale;
        if (Mathf.IsEqualApprox(key, _lootScaleKey)) return;
        _lootScaleKey = key;
        foreach (var (mi, baseScale, minPx, maxScale) in _lootScaled)
        {
            // Parts freed by a rebuild can still be listed until the next BuildLootFx, so invalid
            // instances are skipped.
            if (!IsInstanceValid(mi)) continue;
            if (mi.MaterialOverride is ShaderMaterial mat)
                mat.SetShaderParameter("punch", Mathf.SmoothStep(LootPunchNear, LootPunchFar, dist));
            // Growth is the target pixel size divided by the current pixel size, clamped to [1,
            // maxScale]. For example, minPx 40, uiScale 1, 10 px/m and base X 2.2 give 40 / 22 ≈
            // 1.82. Max(0.01) keeps the divisor from reaching zero.
            float grow = Mathf.Clamp(minPx * uiScale / Mathf.Max(0.01f, pxPerM * baseScale.X), 1f, maxScale);
            if (mi == _lootPillarNode)
                mi.Scale = new Vector3(baseScale.X * grow, baseScale.Y, baseScale.Z * grow); // column thickness only
            else
                mi.Scale = new Vector3(baseScale.X * grow,
                    mi.Mesh is QuadMesh ? baseScale.Y * grow : baseScale.Y,
                    mi.Mesh is PlaneMesh ? baseScale.Z * grow : baseScale.Z);
        }
        if (_lootBag != null)
        {
            // The bag uses a fixed 0.5 m reference size and its own cap of 2.2 instead of an entry
            // in _lootScaled.
            float bagGrow = Mathf.Clamp(LootBagMinPx * uiScale / Mathf.Max(0.01f, pxPerM * 0.5f), 1f, 2.2f);
            _lootBag.Scale = _lootBagBase * bagGrow;
        }
    }

    // Hides every visual child but the first (the model).
    public void StripProps()
    {
        // Relies on the model always being the first child of _visual; only Node3D children can be
        // hidden.
        foreach (var child in _visual.GetChildren(false).Skip(1))
            if (child is Node3D n3) n3.Visible = false;
    }

    // NPC clothing.
    void AddNpcGiyim()
    {
        if (_modelRoot == null) return;
        NpcGiyim.Dress(_modelRoot, TemplateId, Kind, DisplayName, Side);
    }

    // Herder's props — kalpak on the head, urga in the hand, kirbaç at the waist.
    void AddHerderProps(Node3D model)
    {
        // Each bone lookup falls back to a fixed rest position, so props still attach sensibly on
        // rigs without that bone.
        var head = Models.BoneRestInRoot(model, "Head") ?? new Vector3(0f, 1.62f, 0f);
        var kalpak = Models.Prop("res://assets/custom/coban.glb", "kalpak");
        if (kalpak != null)
            Models.AttachToBone(model, "Head", kalpak,
                new Transform3D(Basis.Identity, head + new Vector3(0f, 0.10f, -0.01f)));
        var hand = Models.BoneRestInRoot(model, "hand_r") ?? new Vector3(-0.6f, 1.0f, 0.2f);
        var urga = Models.Prop("res://assets/custom/coban.glb", "urga");
        if (urga != null)
            Models.AttachToBone(model, "hand_r", urga,
                new Transform3D(Basis.FromEuler(new Vector3(0, 0, -Mathf.Pi / 2 + 0.4f), EulerOrder.Yxz),
                    hand + new Vector3(0f, 0f, 0.02f)));
        // kirbaç hangs from the waist; pelvis bone rest position = hip height.
        var pelvis = Models.BoneRestInRoot(model, "pelvis") ?? new Vector3(0f, 0.95f, 0f);
        var kirbac = Models.Prop("res://assets/custom/coban.glb", "kirbac");
        if (kirbac != null)
            Models.AttachToBone(model, "pelvis", kirbac,
                new Transform3D(Basis.FromEuler(new Vector3(0, 0, -0.1f), EulerOrder.Yxz),
                    pelvis + new Vector3(0.20f, 0f, 0.02f)));
    }

    // Horse trader's props: fur hat and collar, a hitching post, and a tethered horse
    // (its own AnimationPlayer drives "Idle").
    void AddHorseTrader()
    {
        // Treats the first child of _visual as the man's model and adds nothing without it.
        var man = _visual.GetChildOrNull<Node3D>(0);
        if (man == null) return;
        // The "ak_" prefix picks the side and the coat; an ordinal comparison keeps the match
        // independent of culture.
        bool ak = TemplateId.StartsWith("ak_", StringComparison.Ordinal);
        var head = Models.BoneRestInRoot(man, "Head") ?? new Vector3(0f, 1.62f, 0f);
        var borku = Models.Prop("res://assets/custom/coban.glb", "kurk_borku");
        if (borku != null)
            Models.AttachToBone(man, "Head", borku,
                new Transform3D(Basis.Identity, head + new Vector3(0f, 0.10f, -0.01f)));
        var neck = Models.BoneRestInRoot(man, "neck_01") ?? head - new Vector3(0f, 0.10f, 0f);
        var yaka = Models.Prop("res://assets/custom/coban.glb", "kurk_yaka");
        if (yaka != null)
            Models.AttachToBone(man, "neck_01", yaka,
                new Transform3D(Basis.Identity, neck + new Vector3(0f, -0.02f, 0f)));
        // side mirrors the post and the horse across X: +1 for ak, -1 otherwise.
        float side = ak ? 1f : -1f;
        var post = Models.Prop("res://assets/custom/coban.glb", "kazik");
        if (post != null)
        {
            post.Position = new Vector3(1.9f * side, 0f, 0.9f);
            post.RotationDegrees = new Vector3(0f, 90f * side, 0f); // rail opens toward +x (ak)/−x (boz)
            _visual.AddChild(post);
        }
        // Null if the scene is missing or its root is not a Node3D; then no horse is added.
        var horse = (Models.Scene(HorseModel)?.Instantiate() as Node3D);
        if (horse != null)
        {
            horse.Name = "BagliAt";
            // The horse stands at the post's X with Z offset by 1.05 × side, so Z is 1.95 for ak
            // and -0.15 otherwise.
            horse.Position = new Vector3(1.9f * side, 0f, 0.9f + 1.05f * side);
            horse.RotationDegrees = new Vector3(0, ak ? 20 : 160, 0); // head toward the man
            string coat = ak ? "At_ak" : "At_boz";
            // Every coat mesh but the chosen one is hidden; the ak coat is also passed through
            // DimCoat.
            foreach (var mesh in horse.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
            {
                mesh.Visible = mesh.Name == coat;
                if (mesh.Visible && mesh.Name == "At_ak") DimCoat(mesh);
            }
            Models.Shadows(horse, true);
            _visual.AddChild(horse);
            var ap = horse.FindChild("AnimationPlayer", true, false) as AnimationPlayer;
            if (ap != null && ap.HasAnimation("Idle"))
            {
                // Loop mode is set before Play so Idle keeps repeating instead of stopping after
                // one pass.
                ap.GetAnimation("Idle").LoopMode = Animation.LoopModeEnum.Linear;
                ap.Play("Idle");
            }
        }
    }

    /// <summary>
    /// Only living players jump. start is a JumpClock stamp and may lie in the past, for example
    /// from a peer's message, or slightly in the future.
    /// </summary>
    public void StartJump(double start, bool mounted, Action<bool> onLand = null)
    {
        if (Kind != EntityKind.Player || Dead) return;
        // A start older than the whole arc has nothing left to play.
        if (JumpClock - start >= Formulas.JumpDuration) return;
        // Restarting mid-air: cancel the running jump clip first.
        if (_jumpInAir) _anim?.JumpCancel();
        _jumpStart = start;
        _jumpMounted = mounted;
        // The jump stays pending until ProcessJump sees a non-negative elapsed time.
        _jumpPending = true;
        _jumpInAir = false;
        // Replaces any earlier landing callback without calling it.
        _onLand = onLand;
    }

    // Authoritative cut of a running jump.
    public void CancelJump()
    {
        // Does nothing when not jumping, so the animator is not told to cancel without a jump.
        if (!Jumping) return;
        _jumpPending = _jumpInAir = false;
        // Negative infinity plus the duration and grace stays negative infinity, so JumpRecent
        // turns false at once.
        _jumpStart = double.NegativeInfinity;
        _onLand = null;
        _anim?.JumpCancel();
        SetJumpHeight(0f);
    }

    void ProcessJump()
    {
        if (!Jumping) return;
        if (Dead)
        {
            CancelJump();
            return;
        }
        double t = JumpClock - _jumpStart;
        // _jumpPending stays true here, so the take-off clip starts on the first frame the clock
        // reaches the start.
        if (t < 0) return; // clock wobble ahead of a peer's arc — no pose/height work
        // Two-phase playback: the take-off clip starts on the first frame, and the
        // mid-air loop takes over at JumpLoopAt.
        if (_jumpPending)
        {
            _jumpPending = false;
            _jumpInAir = true;
            _jumpLooping = false;
            // JumpStart runs once per jump, because the pending flag is cleared before it.
            _anim?.JumpStart();
        }
        if (!_jumpLooping && t >= JumpLoopAt)
        {
            _jumpLooping = true;
            _anim?.JumpLoop();
        }
        // At or past the full duration the arc ends: height returns to 0 and the animator plays a
        // running or standing landing.
        if (t >= Formulas.JumpDuration)
        {
            _jumpInAir = false;
            SetJumpHeight(0f);
            _anim?.JumpLand(_speed > 1.2f); // run threshold in distance/s (framerate-robust)
            // The callback is cleared before it is called, so a StartJump made inside the callback
            // keeps its own _onLand.
            var cb = _onLand;
            _onLand = null;
            cb?.Invoke(_jumpMounted);
        }
        else
        {
            SetJumpHeight(Formulas.JumpHeight((float)t, _jumpMounted));
        }
    }

    void SetJumpHeight(float h)
    {
        JumpHeightNow = h;
        // Only the Y of _visual moves, so the avatar node itself stays at ground height.
        _visual.Position = new Vector3(_visual.Position.X, h, _visual.Position.Z);
    }

    // Quest givers' props: the töre bey, the woodcutter and the fisher. Returns false for others.
    bool AddCampQuestGiverProps(Node3D model)
    {
        bool tore = Models.IsToreBeyi(TemplateId);
        bool woodcutter = TemplateId == "orman_kayrak";
        bool fisher = TemplateId == "su_basi_balikci";
        // Other templates return false before any bone lookup or prop loading.
        if (!tore && !woodcutter && !fisher) return false;
        var head = Models.BoneRestInRoot(model, "Head") ?? new Vector3(0f, 1.62f, 0f);
        var hand = Models.BoneRestInRoot(model, "hand_r") ?? new Vector3(-0.6f, 1.0f, 0.2f);
        var chest = Models.BoneRestInRoot(model, "spine_03") ?? new Vector3(0f, 1.3f, 0f);
        if (tore)
        {
            // The töre bey gets the m23 hat, the coban fur collar and a pole held with the shared
            // PoleInHand basis.
            var borku = Models.Prop("res://assets/custom/m23.glb", "tore_borku");
            if (borku != null)
                Models.AttachToBone(model, "Head", borku,
                    new Transform3D(Basis.Identity, head + new Vector3(0f, 0.10f, -0.01f)));
            var neck = Models.BoneRestInRoot(model, "neck_01") ?? head - new Vector3(0f, 0.10f, 0f);
            var yaka = Models.Prop("res://assets/custom/coban.glb", "kurk_yaka");
            if (yaka != null)
                Models.AttachToBone(model, "neck_01", yaka,
                    new Transform3D(Basis.Identity, neck + new Vector3(0f, -0.02f, 0f)));
            var tugu = Models.Prop("res://assets/custom/m23.glb", "tore_tugu");
            if (tugu != null)
                Models.AttachToBone(model, "hand_r", tugu,
                    new Transform3D(PoleInHand, hand + new Vector3(0f, 0f, 0.02f)));
        }
        else if (woodcutter)
        {
            var kalpak = Models.Prop("res://assets/custom/coban.glb", "kalpak");
            if (kalpak != null)
                Models.AttachToBone(model, "Head", kalpak,
                    new Transform3D(Basis.Identity, head + new Vector3(0f, 0.10f, -0.01f)));
            var balta = Models.Prop("res://assets/custom/m23.glb", "balta");
            if (balta != null)
                Models.AttachToBone(model, "hand_r", balta,
                    new Transform3D(PoleInHand, hand + new Vector3(0f, 0f, 0.02f)));
            // The bundle of wood is hung from spine_03, turned 90° about Y and offset down and
            // back from the chest.
            var odun = Models.Prop("res://assets/custom/m23.glb", "han_odun", 0.32f);
            if (odun != null)
                Models.AttachToBone(model, "spine_03", odun,
                    new Transform3D(Basis.FromEuler(new Vector3(0f, Mathf.Pi / 2, 0.15f), EulerOrder.Yxz),
                        chest + new Vector3(0f, -0.12f, -0.3f)));
        }
        else
        {
            var kalpak = Models.Prop("res://assets/custom/coban.glb", "kalpak");
            if (kalpak != null)
                Models.AttachToBone(model, "Head", kalpak,
                    new Transform3D(Basis.Identity, head + new Vector3(0f, 0.10f, -0.01f)));
            var olta = Models.Prop("res://assets/custom/m23.glb", "olta");
            if (olta != null)
                Models.AttachToBone(model, "hand_r", olta,
                    new Transform3D(PoleInHand, hand + new Vector3(0f, 0f, 0.02f)));
            // The fisher's net hangs from spine_03, rolled 0.35 about Z and offset further down
            // than the wood bundle.
            var ag = Models.Prop("res://assets/custom/m23.glb", "balik_agi");
            if (ag != null)
                Models.AttachToBone(model, "spine_03", ag,
                    new Transform3D(Basis.FromEuler(new Vector3(0f, 0f, 0.35f), EulerOrder.Yxz),
                        chest + new Vector3(0.1f, -0.55f, -0.3f)));
        }
        return true;
    }

    // Banker's props: a key ring at the waist and storage chests beside him.
    void AddBankerProps()
    {
        // The key ring needs the model, but the chests below are added even when the model is
        // missing.
        var man = _visual.GetChildOrNull<Node3D>(0);
        if (man != null)
        {
            var pelvis = Models.BoneRestInRoot(man, "pelvis") ?? new Vector3(0f, 0.95f, 0f);
            var keys = Models.Prop("res://assets/custom/m23.glb", "anahtar_halka");
            if (keys != null)
                Models.AttachToBone(man, "pelvis", keys,
                    new Transform3D(Basis.FromEuler(new Vector3(0f, 0f, 0.1f), EulerOrder.Yxz),
                        pelvis + new Vector3(-0.2f, 0.02f, 0.04f)));
        }
        // Two chests are stacked on the right, the upper one at 0.98 high and smaller at 0.85
        // scale; a third stands on the left.
        AddCustomProp("ambar_sandik", new Vector3(1.45f, 0f, 0.5f), -25f, 1.25f);
        AddCustomProp("ambar_sandik", new Vector3(1.4f, 0.98f, 0.5f), -5f, 0.85f);
        AddCustomProp("ambar_sandik", new Vector3(-1.5f, 0f, 0.6f), 28f, 1f);
    }

    // Kızıl Ana's aura: a glowing ground ring and disc, a red light and rising embers.
    void AddKizilAnaAura()
    {
        // The aura is kept in _kzAura so ProcessKizilAna can hide it on death.
        var aura = new Node3D { Name = "Aura" };
        var ringMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(1.6f, 0.28f, 0.12f, 0.32f),
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        // A torus squashed to 0.04 in Y gives a thin ring with radius 2.35 to 2.7, floating 0.16
        // above the ground.
        aura.AddChild(new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 2.35f, OuterRadius = 2.7f, Rings = 40, RingSegments = 4 },
            MaterialOverride = ringMat,
            Position = new Vector3(0f, 0.16f, 0f),
            Scale = new Vector3(1f, 0.04f, 1f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        // A disc of radius 2.35 fills the ring's inside just below it, at 0.14.
        aura.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 2.35f, BottomRadius = 2.35f, Height = 0.01f, RadialSegments = 40 },
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(1.2f, 0.15f, 0.08f, 0.09f),
            },
            Position = new Vector3(0f, 0.14f, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        aura.AddChild(new OmniLight3D
        {
            LightColor = new Color("ff4a30"),
            LightEnergy = 1.6f,
            OmniRange = 9f,
            Position = new Vector3(0f, 1.8f, 0f),
        });
        // Embers fade from warm and nearly opaque to fully transparent red over their life.
        var ramp = new Gradient();
        ramp.SetColor(0, new Color(1f, 0.6f, 0.3f, 0.9f));
        ramp.SetColor(1, new Color(0.8f, 0.1f, 0.05f, 0f));
        // 36 ember quads start in a sphere of radius 2 and drift upward; the upward gravity keeps
        // them speeding up as they rise.
        aura.AddChild(new CpuParticles3D
        {
            Amount = 36,
            Lifetime = 2.6f,
            Mesh = new QuadMesh
            {
                Size = new Vector2(0.14f, 0.14f),
                Material = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                    VertexColorUseAsAlbedo = true,
                    AlbedoColor = new Color(2.2f, 0.8f, 0.4f, 1f),
                },
            },
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 2f,
            Direction = Vector3.Up,
            Spread = 20f,
            Gravity = new Vector3(0f, 0.5f, 0f),
            InitialVelocityMin = 0.4f,
            InitialVelocityMax = 1f,
            ColorRamp = ramp,
            Position = new Vector3(0f, 0.3f, 0f),
        });
        _visual.AddChild(aura);
        _kzAura = aura;
    }

    // Kızıl Ana's hair sways; faster and wider while attacking or casting.
    void ProcessKizilAna(double delta)
    {
        // Called for every avatar, but does work only for this template.
        if (TemplateId != "kizil_ana") return;
        if (_kzAura != null) _kzAura.Visible = !Dead;
        // The hair node is found once and cached; while it is missing, the search runs again each
        // frame.
        _kzHair ??= _modelRoot?.FindChild("Sac", true, false) as Node3D;
        if (_kzHair == null) return;
        // Agitated while an attack cooldown runs or a cast is active; it is never agitated when
        // dead.
        bool agitated = !Dead && (_attackCooldown > 0 || _castName != null);
        // Phase advances 7.5 radians per second when agitated and 1.7 otherwise.
        _kzT += (float)delta * (agitated ? 7.5f : 1.7f);
        float amp = Dead ? 0.02f : agitated ? 0.5f : 0.11f;
        int i = 0;
        foreach (var child in _kzHair.GetChildren(false))
        {
            if (child is not Node3D strand) continue;
            // Sway is added to each strand's rest rotation from its "base" meta, or to zero if it
            // has none, so the motion never drifts.
            var rest = strand.HasMeta("base") ? (Vector3)strand.GetMeta("base") : Vector3.Zero;
            // Each strand is 0.55 radians behind the previous one, so the strands wave out of
            // step.
            float phase = _kzT + i * 0.55f;
            strand.Rotation = rest + new Vector3(amp * Mathf.Sin(phase), 0f, amp * 0.6f * Mathf.Cos(phase * 0.8f));
            // The optional "Alt" tip lags its strand by 1.1 radians with a larger X swing, so the
            // ends whip after the roots.
            var tip = strand.GetNodeOrNull<Node3D>("Alt");
            if (tip != null)
                tip.Rotation = new Vector3(amp * 1.5f * Mathf.Sin(phase - 1.1f), 0f,
                    amp * 0.9f * Mathf.Cos(phase * 0.8f - 1.1f));
            i++;
        }
    }
}
