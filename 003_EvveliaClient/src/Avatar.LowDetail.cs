/*
 * Drives an avatar's per-frame look and sound, and the clip calls used by demo scenes. The clip
 * calls (skill, ranged attack, death, hit, dodge) go through `_anim` and set `_attackCooldown`,
 * which `_Process` then counts down. Each frame, `_Process` smooths movement speed and yaw rate
 * into `_anim.Tick`, then runs footing, contact blob, skirt sway, speech fade and loot bobbing. In
 * the low-cost path, `ApplyQualityAll` hooks new scene nodes so their shadows are switched off,
 * and `LowAnimEvery` thins out animation updates for far avatars. Several steps write
 * `_visual.Position`, so the kind checks decide which one applies.
 */
using System;
using System.Linq;
using Godot;
using Evvelia.ClientCore;
using Evvelia.Shared;

namespace Evvelia.Client;

public partial class Avatar
{
    /// <summary>
    /// Returns the delay until the strike moment, or 0 when no clip can play.
    /// </summary>
    public float PlaySkill(string skillId)
    {
        if (_anim == null || Dead || Kind != EntityKind.Player) return 0f;
        Arm();
        // Item2 of the pair from `SkillClips` is the clip name that gets checked and played.
        var clip = Models.SkillClips(Class, skillId).Item2;
        if (!_anim.Has(clip)) return 0f;
        float speed = PlayerClipSpeed(clip, 1f, SkillClipSeconds);
        float window = Strike(clip, speed);
        // Clip length divided by play speed, clamped to 0.55–1.2 s. For example, a 2 s clip at
        // speed 1 gives 1.2, and a 0.4 s clip gives 0.55.
        _attackCooldown = Mathf.Clamp(_anim.Length(clip) / speed, 0.55f, 1.2f);
        return window;
    }

    /// <summary>Hedefsiz yetenek (gösterim sahneleri): sunucunun SkillUsed'ı gibi döküm biter, klip
    /// oynar ve yeteneğin efekti vuruş anında önüne düşer.</summary>
    public void Cast(string skillId)
    {
        // Clears any visible cast label first. When there is no strike delay, or the node is
        // outside the tree, the effect plays at once instead of through a tween.
        StopCast();
        float lead = PlaySkill(skillId);
        if (lead <= 0f || !IsInsideTree()) { SkillFx.Play(skillId, this, null, null, 0f); return; }
        var t = CreateTween();
        t.TweenInterval(lead);
        t.TweenCallback(Callable.From(() => SkillFx.Play(skillId, this, null, null, 0f)));
    }

    /// <summary>Menzilli saldırı (gösterim sahneleri): saldırı klibi, vuruş anında silah kitinden
    /// <paramref name="projectile"/> modeli göğüsten <paramref name="at"/> noktasına uçar; model
    /// yoksa bir atış izi çizilir.</summary>
    public void RangedAttack(Vector3 at, string projectile, bool heavy)
    {
        // Height of the launch point is 60% of Height, capped at 2.5 m. For example, Height 3
        // gives 1.8 m and Height 5 gives 2.5 m.
        float lead = PlayAttack();
        var from = GlobalPosition + Vector3.Up * Mathf.Min(Height * 0.6f, 2.5f);
        // The projectile needs a `Node3D` parent to live in, a gap above 0.1 m (0.01 squared), and
        // a model from the weapon kit. Otherwise a speed line is drawn instead.
        if (GetParent() is Node3D world && from.DistanceSquaredTo(at) > 0.01f
            && Models.Prop(WeaponKit, projectile, heavy ? 1.3f : 1f) is { } shot)
        {
            world.AddChild(shot);
            shot.Position = world.ToLocal(from);
            shot.LookAt(at, Vector3.Up);
            // The shot stays hidden until the strike delay ends, unless there is no delay.
            shot.Visible = lead <= 0f;
            var t = shot.CreateTween();
            t.TweenInterval(lead);
            t.TweenCallback(Callable.From(() => shot.Visible = true));
            // Arrows fly at 40 m/s, heavy shots a little slower.
            t.TweenProperty(shot, "position", world.ToLocal(at), Mathf.Max(0.06f, from.DistanceTo(at) / (heavy ? 30f : 40f)));
            // The shot frees itself on arrival. Flight time is at least 0.06 s; for example, 20 m
            // at 40 m/s takes 0.5 s.
            t.TweenCallback(Callable.From(shot.QueueFree));
        }
        else Vfx.SpeedLine(from, at, heavy ? Vfx.War : Vfx.Arrow);
    }

    /// <summary>Ölüm (gösterim sahneleri): sunucunun Death'i gibi parlama, toz ve ölüm.</summary>
    public void PlayDeath()
    {
        // The guard stops a second call from repeating the flash and dust.
        if (Dead) return;
        HitFlash(false);
        Vfx.DeathDust(GlobalPosition, Height, BodyRadius, false);
        SetDead(true);
    }

    // Yarıda kesme: oynatılan klibi bırak, saldırı beklemesini sıfırla.
    public void InterruptCastClip()
    {
        // Only the held clip is cancelled. Clearing the cooldown lets the next attack start right
        // away.
        if (_holdClip != null) _anim?.Cancel(_holdClip);
        _holdClip = null;
        _attackCooldown = 0;
    }

    public void PlayDodge()
    {
        Arm();
        // `Busy` blocks the dodge from overriding a one-shot that is already playing.
        if (_anim == null || Dead || _anim.Busy || !_anim.Has("Dodge")) return;
        _anim.OneShot("Dodge", 1.4f, 0f);
    }

    public void FreezeClip(string clip, float at)
    {
        if (_anim == null) return;
        // `at` is a fraction of the clip length; for example, 0.5 on a 2 s clip freezes at 1 s.
        _anim.Freeze(clip, _anim.Length(clip) * at);
    }

    public bool HasClip(string clip) => _anim?.Has(clip) ?? false;

    public void PlayHit()
    {
        Arm();
        if (_anim == null || Dead || _anim.Busy) return;
        _anim.OneShot("Hit", 1.2f, 0f);
    }

    public void StopCast()
    {
        _castName = null;
        _castLabel.Visible = false;
    }

    public void SetPartyMember(bool on)
    {
        // Repeating the current state does nothing, so the icon is never built twice.
        if (on == InMyParty) return;
        InMyParty = on;
        _nameColor = on ? ChatUi.PartyColor : _baseNameColor;
        // Dead avatars keep their current nameplate tint.
        if (!Dead) _nameplate.Modulate = _nameColor;
        // The icon is removed only if it carries the party sprite's name, so any other role icon
        // held in `_roleIcon` stays.
        if (on && _roleIcon == null)
        {
            var tex = WorldText.RoleIcon(WorldText.Role.Party);
            if (tex != null)
            {
                _roleIcon = new Sprite3D { Name = "PartiSimgesi", Texture = tex,
                    Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, PixelSize = 0.0052f,
                    Shaded = false, NoDepthTest = true, RenderPriority = 8,
                    AlphaCut = SpriteBase3D.AlphaCutMode.Disabled,
                    TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest };
                _nameplate.AddChild(_roleIcon);
                PlaceRoleIcon();
            }
        }
        else if (!on && _roleIcon != null && _roleIcon.Name == (StringName)"PartiSimgesi") { _roleIcon.QueueFree(); _roleIcon = null; }
        _sideRingCheck = 0;
    }

    // ---- Sözlü konuşma balonu -------------------------------------------------------------
    public void ShowSpeech(string text, bool shout)
    {
        // Built on first use and reused after that.
        if (_speech == null)
        {
            _speech = new Label3D {
                Position = new Vector3(0, Height + 1.12f, 0),
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                FontSize = 36, PixelSize = 0.007f, OutlineSize = 14,
                OutlineModulate = new Color(0.05f, 0.05f, 0.04f, 0.9f),
                AutowrapMode = TextServer.AutowrapMode.WordSmart, Width = 420,
                VerticalAlignment = VerticalAlignment.Bottom, Font = Ui.BodyFont,
                NoDepthTest = false, RenderPriority = 2, OutlineRenderPriority = 1 };
            AddChild(_speech);
        }
        // Texts over 90 characters become the first 88 plus an ellipsis, 89 in all.
        if (text.Length > 90) text = text[..88] + "…";
        _speech.Text = text;
        _speech.Modulate = shout ? new Color("ffb27a") : new Color("fff8e6");
        _speech.Visible = true;
        // `_Process` counts this down, then fades the bubble and hides it.
        _speechLeft = SpeechSeconds;
    }

    // QC erişimi: balon görünürse metni, değilse null.
    public string SpeechText => _speech is { Visible: true } ? _speech.Text : null;

    private void ProcessFooting(double delta)
    {
        // Only living kinds get footing, and the "cor" template is excluded; it bobs in `_Process`
        // instead.
        if (!(Kind == EntityKind.Player || Kind == EntityKind.Npc || Kind == EntityKind.Monster
            || Kind == EntityKind.Merchant) || TemplateId == "cor") return;
        var p = GlobalPosition;
        // For example, a gradient of 0.5 sinks a walker by min(0.22, 0.15) = 0.15 m and a rider by
        // min(0.4, 0.275) = 0.275 m.
        float grad = WorldBuilder.Gradient(p.X, p.Z);
        // Runs every frame while an animator exists, but the result is used only for dead avatars.
        float settle = _anim != null ? SettleCorpse((float)delta) : 0f;
        // Corpses follow the death-settle offset, riders sink by at most 0.4 m and walkers by
        // at most 0.22, so a steep slope never buries the feet deeply.
        float target = Dead && _anim != null ? settle
            : Mounted ? -Mathf.Min(0.4f, grad * 0.55f)
            : -Mathf.Min(0.22f, grad * 0.3f);
        // Exponential smoothing that is frame-rate independent: each frame closes 1 -
        // e^(-10·delta) of the gap to the target, so the settle speed is the same at 30 or
        // 144 FPS.
        _footOffset = Mathf.Lerp(_footOffset, target, 1f - Mathf.Exp(-(float)delta * 10f));
        var rig = _anim?.Rig;
        // Slope foot placement applies only on ground steeper than 0.06, on foot, standing, alive
        // and near the camera.
        if (rig != null) rig.SlopeFeet = grad > 0.06f && !Mounted && !Jumping && !Dead && NearCamera(SlopeDistance);
        // Jump height and foot offset add up on Y, while X and Z stay unchanged.
        _visual.Position = new Vector3(_visual.Position.X,
            JumpHeightNow + _footOffset, _visual.Position.Z);
    }

    public override void _Process(double delta)
    {
        DrainMergeQueue();
        TickEtek(delta);
        UpdatePostFalcon((float)delta);
        // The death look is rebuilt only when the wanted state differs from the shown one.
        if (_deathLookWanted != _deathLookShown) UpdateDeathLook();
        _nameplate.Visible = _targeted || _hovered
            || (IsLocal ? (GameSettings.ShowOwnNameplate && GameSettings.ShowNameplates)
                        : GameSettings.ShowNameplates);
        ProcessPlate();
        if (Kind == EntityKind.Loot) ProcessLootScale();
        // During the last 0.6 s the alpha falls linearly; for example, 0.3 s left gives alpha 0.5.
        // `ShowSpeech` sets a fresh opaque colour again.
        if (_speech is { Visible: true })
        {
            _speechLeft -= delta;
            if (_speechLeft <= 0) _speech.Visible = false;
            else if (_speechLeft < 0.6) { var c = _speech.Modulate; _speech.Modulate = new Color(c.R, c.G, c.B, (float)(_speechLeft / 0.6)); }
        }
        // A positive delta is required because speed and yaw rate divide by it.
        if (_anim != null && delta > 0) // Hareket sözlüğü: hız + yön değişimi.
        {
            var pos = GlobalPosition;
            // Işınlanma: o karelik hız anlamsız.
            float moved = _hasLastPos ? new Vector2(pos.X - _lastPos.X, pos.Z - _lastPos.Z).Length() : 0f;
            _lastPos = pos; _hasLastPos = true;
            // A jump of over 4 m in one frame counts as zero speed. For example, 0.1 m in 0.02 s
            // gives 5 m/s.
            float rawSpeed = moved > 4f ? 0f : moved / (float)delta;
            _speed = Mathf.Lerp(_speed, rawSpeed, 1f - Mathf.Exp(-(float)delta * 10f));
            float yaw = Rotation.Y;
            // `AngleDifference` takes the short way across the ±π wrap, so turning past it does
            // not spike the rate.
            float yawRate = _hasLastYaw ? Mathf.AngleDifference(_lastYaw, yaw) / (float)delta : 0f;
            _lastYaw = yaw; _hasLastYaw = true;
            _anim.Tick((float)delta, _speed, _moveState, yawRate, NearCamera(GameSettings.LowCost ? LowRigDistance : RigDistance));
            int every = LowAnimEvery();
            // The call also runs when already throttled, so an avatar can return to updating every
            // frame. The instance id modulo the interval spreads avatars over different frames. An
            // interval of 0 uses modulo 1.
            if (every != 1 || _anim.Throttled) _anim.Throttle(every, (int)(GetInstanceId() % (uint)Math.Max(every, 1)), (float)delta);
            _attackCooldown = Math.Max(0, _attackCooldown - delta);
        }
        ProcessBlob();
        ProcessGatherAnim(delta);
        ProcessJump();
        ProcessFooting(delta);
        ProcessMount();
        ProcessWeapons(delta);
        ProcessKizilAna(delta);
        if (_m24Aura != null) _m24Aura.Visible = !Dead;
        ProcessObjectGlow(delta);
        // Counts down to zero and redraws the label with one decimal.
        if (_castName != null) { _castLeft = Math.Max(0, _castLeft - delta); _castLabel.Text = $"» {_castName} {_castLeft:0.0} sn"; }
        // Loot floats between 0 and 0.1 m and turns at 0.8 rad/s.
        if (Kind == EntityKind.Loot)
        {
            _bob += (float)delta;
            _visual.Position = new Vector3(0, 0.05f + Mathf.Sin(_bob * 3f) * 0.05f, 0);
            _visual.Rotation = new Vector3(0, _bob * 0.8f, 0);
        }
        if (_marker is { Visible: true })
        {
            _markerBob += (float)delta;
            _marker.Position = new Vector3(0, _markerY + Mathf.Sin(_markerBob * 2.4f) * 0.08f * MarkerHalf(_marker), 0);
        }
        if (Enraged && _palette != null)
        {
            _enrageT += (float)delta;
            // The enrage parameter pulses between 0.1 and 1.0 while alive, and is 0 when dead.
            _palette.SetShaderParameter("enrage_amount", Dead ? 0f : 0.55f + 0.45f * Mathf.Sin(_enrageT * 5f));
        }
        // The "cor" template bobs ±0.12 m only when it has no animator.
        if (TemplateId == "cor" && !Dead && _anim == null)
        {
            _bob += (float)delta;
            _visual.Position = new Vector3(0, Mathf.Sin(_bob * 2f) * 0.12f, 0);
        }
    }

    // ---- LOW kalite: gölgeler ve temas lekesi ----------------------------------------------
    public static bool BlobsOff { get; set; }

    /// <summary>
    /// Player, Npc, Monster and Merchant count as living; other kinds are skipped by footing,
    /// low-cost and node hooks.
    /// </summary>
    private bool IsLiving => Kind == EntityKind.Player || Kind == EntityKind.Npc
        || Kind == EntityKind.Monster || Kind == EntityKind.Merchant;

    /// <summary>
    /// The `NodeAdded` handler is added or removed only when the low-cost flag changes, so it is
    /// never subscribed twice. Each still-valid avatar in a snapshot of `Plated` then reapplies its
    /// settings.
    /// </summary>
    public static void ApplyQualityAll()
    {
        if (_nodeHook != GameSettings.LowCost && Engine.GetMainLoop() is SceneTree st)
        {
            _nodeHook = GameSettings.LowCost;
            if (_nodeHook) st.NodeAdded += OnNodeAdded; else st.NodeAdded -= OnNodeAdded;
        }
        foreach (var a in Plated.ToArray()) if (GodotObject.IsInstanceValid(a)) a.ApplyLowCost();
    }

    private static void OnNodeAdded(Node n)
    {
        // Only shadow-casting geometry matters, and only while low cost is on.
        if (!GameSettings.LowCost || n is not GeometryInstance3D g || g.CastShadow == GeometryInstance3D.ShadowCastingSetting.Off) return;
        var d = n.GetParent();
        // Climbs at most 14 ancestors and stops at the first Avatar. Geometry deeper than that is
        // left alone.
        for (int i = 0; i < 14 && d != null; i++, d = d.GetParent())
            if (d is Avatar a)
            {
                // The contact blob itself is spared, as are avatars whose low settings are not yet
                // applied.
                if (a._lowApplied && a.IsLiving && g != a._blob) ShadowOff(g);
                break;
            }
    }

    // Gölge kapatma; özgün değer meta'da saklanır (geri alma için).
    private static void ShadowOff(GeometryInstance3D g)
    {
        // The original value is recorded only once, so a second call cannot store Off as the
        // original.
        if (!g.HasMeta("m29_golge")) g.SetMeta("m29_golge", (int)g.CastShadow);
        g.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
    }

    private void ApplyLowCost()
    {
        if (_modelRoot == null || !IsLiving) return;
        bool low = GameSettings.LowCost;
        // Skips when the low state is unchanged and a blob is either not needed (neither low nor
        // `FoeContact`) or already exists.
        if (low == _lowApplied && (!(low || FoeContact) || _blob != null)) return;
        _lowApplied = low;
        if (!low) UnmergeLow();
        // A targeted or hovered avatar keeps its highlight overlay.
        if (!_targeted && !_hovered) Look.SetOverlay(_modelRoot, BaseOverlay);
        // In low mode every shadow is switched off. Otherwise the saved setting is restored and
        // its meta removed.
        foreach (var n in _visual.FindChildren("*", "GeometryInstance3D", true, false))
        {
            if (n is not GeometryInstance3D gi) continue;
            if (low)
            {
                if (gi.CastShadow != GeometryInstance3D.ShadowCastingSetting.Off) ShadowOff(gi);
            }
            else if (gi.HasMeta("m29_golge"))
            {
                gi.CastShadow = (GeometryInstance3D.ShadowCastingSetting)(int)gi.GetMeta("m29_golge");
                gi.RemoveMeta("m29_golge");
            }
        }
        if (_blob == null && (low || FoeContact))
        {
            _blob = new MeshInstance3D { Name = "TemasGolgesi", Mesh = BlobMesh,
                MaterialOverride = low ? BlobMaterialLow : BlobMaterial,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                VisibilityRangeEnd = 45f, VisibilityRangeEndMargin = 5f,
                VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self };
            _blob.SetMeta("no_rim", true);
            AddChild(_blob);
            // A NaN position makes the squared-distance test in `ProcessBlob` false, so the first
            // alignment always runs.
            _blobAt = new Vector3(float.NaN, 0, 0);   // ilk hizalama baştan yapılır
        }
        if (_blob != null)
        {
            // `BlobsOff` hides the blob even when it would otherwise show.
            _blob.Visible = (low || FoeContact) && !BlobsOff;
            _blob.MaterialOverride = low ? BlobMaterialLow : BlobMaterial;
        }
        if (low) RequestMerge();
    }

    private bool FoeContact => IsHostileLook && TemplateId == "kara_kurt";

    private void ProcessBlob()
    {
        // Movement under 5 cm (0.0025 squared) keeps the previous transform.
        if (_blob == null || !_blob.Visible) return;
        var p = GlobalPosition;
        if (p.DistanceSquaredTo(_blobAt) < 0.0025f) return;    // durağanken her kare Basis yok
        _blobAt = p;
        var gn = WorldBuilder.GroundNormal(p.X, p.Z);
        // Normals steeper than Y 0.5 fall back to straight up.
        if (gn.Y < 0.5f) gn = Vector3.Up;
        // For example, BodyRadius 0.5 gives max(0.42, 0.625) = 0.625, and ×1.9 mounted gives about
        // 1.19.
        float r = Mathf.Max(0.42f, BodyRadius * 1.25f) * (Mounted ? 1.9f : 1f)
            * (FoeContact && !GameSettings.LowCost ? 1.5f : 1f)
            * (GameSettings.LowCost ? LowBlobScale : 1f);
        // The basis lies in the ground plane around the normal. The 2×2 plane scaled by r spans
        // 2r, and the normal axis is unscaled. The blob is lifted 0.035 along the normal.
        var right = gn.Cross(Vector3.Back).Normalized();
        var fwd = right.Cross(gn).Normalized();
        _blob.GlobalTransform = new Transform3D(new Basis(right * r, gn, fwd * r),
            p + gn * 0.035f);
    }

    // LOW kalite animasyon kısma: yakında her kare, uzakta hiç, arada FPS'e göre seyrek.
    private int LowAnimEvery()
    {
        // Returns frames per update: 1 near or local, 0 at 50 m or more (2500 squared), else
        // current FPS divided by a mid rate inside 25 m or a far rate beyond. For example, 60 FPS
        // at rate 15 gives 4.
        if (!GameSettings.LowCost || IsLocal) return 1;
        var cam = GetViewport()?.GetCamera3D();
        if (cam == null) return 1;
        float dist = cam.GlobalPosition.DistanceSquaredTo(GlobalPosition);
        if (dist < LowNearAnim * LowNearAnim) return 1;
        if (dist >= 2500f) return 0;
        return Math.Max(1, (int)(Engine.GetFramesPerSecond() / (dist < 625f ? LowMidHz : LowFarHz)));
    }

    private static PlaneMesh BlobMesh => _blobMesh ??= new PlaneMesh { Size = new Vector2(2f, 2f) };

    /// <summary>
    /// Uses the same shader as the normal blob, with a darker, more opaque colour and a lower core
    /// exponent.
    /// </summary>
    private static ShaderMaterial BlobMaterialLow
    {
        get
        {
            if (_blobMatLow != null) return _blobMatLow;
            _blobMatLow = new ShaderMaterial { RenderPriority = -2, Shader = BlobMaterial.Shader };
            _blobMatLow.SetShaderParameter("color", new Color(0.03f, 0.03f, 0.07f, 0.88f));
            _blobMatLow.SetShaderParameter("core", 1.35f);
            return _blobMatLow;
        }
    }

    /// <summary>
    /// Alpha is color.a × (1 − smoothstep(0.05, 1, d))^core, where d is the squared distance from
    /// the quad's centre. It reaches 0 at the edge midpoints, and a smaller core keeps the centre
    /// darker.
    /// </summary>
    private static ShaderMaterial BlobMaterial => _blobMat ??= new ShaderMaterial
    {
        RenderPriority = -2,
        Shader = new Shader { Code =
            "shader_type spatial;\r\n" +
            "render_mode unshaded, blend_mix, depth_draw_never, cull_back, shadows_disabled;\r\n" +
            "// temas gölgesi: serin koyu (§ gölge mavi-mor), ortası yoğun, kenara yumuşak sönen yuvarlak leke\r\n" +
            "uniform vec4 color : source_color = vec4(0.05, 0.05, 0.09, 0.72);\r\n" +
            "uniform float core = 2.0; // çekirdek üssü (küçük = geniş/koyu çekirdek)\r\n" +
            "void fragment() {\r\n" +
            "    vec2 p = UV * 2.0 - 1.0;\r\n" +
            "    float d = dot(p, p);\r\n" +
            "    float a = 1.0 - smoothstep(0.05, 1.0, d);\r\n" +
            "    ALBEDO = color.rgb;\r\n" +
            "    ALPHA = color.a * pow(a, core);\r\n" +
            "}" }
    };

    // ---- Etek salınımı ---------------------------------------------------------------------
    public int EtekPieces => _etek.Count;

    /// <summary>
    /// Only Alp models are handled. It takes the first skeleton and keeps each single-child bone
    /// attachment whose piece is a body-armour thigh part, with that piece's rest transform, bone
    /// index and sway phase.
    /// </summary>
    private void CollectEtek()
    {
        _etek.Clear();
        _etekApplied = false;
        if (Class != CharacterClass.Alp || _modelRoot == null) return;
        if (_modelRoot.FindChildren("*", "Skeleton3D", true, false).FirstOrDefault() is not Skeleton3D skel) return;
        _etekSkel = skel;
        foreach (var node in _armorNodes)
        {
            if (!GodotObject.IsInstanceValid(node)) continue;
            if (node is not BoneAttachment3D ba || ba.GetChildCount() != 1) continue;
            if (ba.GetChild(0) is not Node3D piece) continue;
            string name = piece.Name.ToString();
            if (!name.StartsWith("Zirh_govde", StringComparison.Ordinal)) continue;
            if (!name.EndsWith("__thigh_l", StringComparison.Ordinal) && !name.EndsWith("__thigh_r", StringComparison.Ordinal)) continue;
            int bone = skel.FindBone(ba.BoneName);
            if (bone < 0) continue;
            // The right side is offset 2.1 rad, and id % 97 × 0.37 desynchronises avatars.
            float phase = (name.EndsWith("_l", StringComparison.Ordinal) ? 0f : 2.1f) + (GetInstanceId() % 97) * 0.37f;
            _etek.Add((piece, piece.Transform, bone, phase));
        }
    }

    /// <summary>
    /// Restores rest transforms once after sway has been applied.
    /// </summary>
    private void ResetEtek()
    {
        if (!_etekApplied) return;
        _etekApplied = false;
        foreach (var e in _etek)
            if (GodotObject.IsInstanceValid(e.piece)) e.piece.Transform = e.rest;
    }

    private void TickEtek(double delta)
    {
        if (_etek.Count == 0 || _etekSkel == null) return;
        // Sway stops and pieces return to rest in low cost, when merged, beyond 40 m, or when
        // dead.
        if (GameSettings.LowCost || _merged != null || !NearCamera(40f) || Dead)
        {
            ResetEtek();
            return;
        }
        _etekTime += delta;
        float t = (float)_etekTime;
        foreach (var (piece, rest, bone, phase) in _etek)
        {
            if (!GodotObject.IsInstanceValid(piece)) continue;
            var restBasis = _etekSkel.GetBoneGlobalRest(bone).Basis;
            // The bone's rotation relative to its rest. A Slerp weight of EtekFollow − 1 scales
            // it, and below 1 it turns part of that rotation back.
            var boneRot = (_etekSkel.GetBoneGlobalPose(bone).Basis * restBasis.Inverse()).GetRotationQuaternion();
            var counter = Quaternion.Identity.Slerp(boneRot, EtekFollow - 1f);
            var sway = new Quaternion(Vector3.Right, 0.035f * Mathf.Sin(t * 1.9f + phase) + 0.012f * Mathf.Sin(t * 4.3f + phase * 2f))
                * new Quaternion(Vector3.Back, 0.025f * Mathf.Sin(t * 1.3f + phase * 1.7f));
            var restRot = restBasis.GetRotationQuaternion();
            // Conjugating by the rest rotation puts sway and counter-rotation into the bone's rest
            // frame before they are applied ahead of the piece's rest transform.
            var basis = new Basis(restRot.Inverse() * sway * counter * restRot);
            piece.Transform = new Transform3D(basis, Vector3.Zero) * rest;
        }
        _etekApplied = true;
    }

    // ---- Ayak sesleri ve dev adımları ------------------------------------------------------
    private void OnFootDown(int foot)
    {
        // No steps while dead, mounted, jumping, outside the tree or without an animator. Species
        // with no step kind stay silent.
        if (Dead || Mounted || Jumping || !IsInsideTree() || _anim == null) return;
        if (Footstep.SpeciesOf(_anim.Kind) is not StepSpecies species) return;
        if (IsLocal) Footstep.Triggered++;
        // Giants with foot data stomp at the sole's world position. All others step at the
        // avatar's origin.
        if (species == StepSpecies.Giant)
        {
            var rig = _anim.Rig;
            if (rig != null && rig.HasFeet)
            {
                GiantStomp(rig.SoleWorld(foot));
                return;
            }
        }
        Footstep.Step(GlobalPosition, species, IsLocal, 0f, -1);
    }

    /// <summary>
    /// Height 2 gives 0, clamped to 0.35; Height 4 gives about 0.57; Height 5.5 and above gives 1.
    /// </summary>
    private float StompStrength => Mathf.Clamp((Height - 2f) / 3.5f, 0.35f, 1f);

    private void SetupStomp()
    {
        var anim = _anim;
        if (anim != null && anim.Kind == ModelKind.Giant)
        {
            var rig = anim.Rig;
            // The depth ranges from 0.04 to 0.06; for example, strength 1 gives 0.06.
            if (rig != null && rig.HasFeet) _anim.StompDepth = 0.03f + 0.03f * StompStrength;
        }
    }

    private void GiantStomp(Vector3 sole)
    {
        float strength = StompStrength;
        Footstep.Stomp(sole, strength, IsLocal);
        var cam = GetViewport()?.GetCamera3D();
        if (cam == null) return;
        float dist = cam.GlobalPosition.DistanceTo(sole);
        if (dist < StompDustDistance)
        {
            bool snow = Footstep.SurfaceAt(sole.X, sole.Z) == StepSurface.Snow;
            // Strength 1 gives a 0.8 cloud with 9 puffs, and snow tints it pale.
            Vfx.Cloud(sole, snow ? new Color(0.86f, 0.9f, 0.95f, 0.5f) : Vfx.DustSmoke,
                0.35f + 0.45f * strength, 4 + (int)(5f * strength));
        }
        // The shake falls linearly to 0 at `StompShakeDistance`.
        if (cam is OrbitCamera orbit && dist < StompShakeDistance)
            orbit.Shake(0.2f * strength * (1f - dist / StompShakeDistance));
    }

    // ---- Toynak sesleri --------------------------------------------------------------------
    private void HorseBeats()
    {
        // Any state other than walking or galloping on the ground resets the phase, so the next
        // frame only records.
        if (_horseAp == null || !(_horseClip == "Walk" || _horseClip == "Gallop") || _jumpInAir || Dead)
        {
            _horsePrev = -1f;
            return;
        }
        float len = (float)_horseAp.CurrentAnimationLength;
        if (len <= 0.05f || _horseAp.CurrentAnimation != (StringName)_horseClip)
        {
            _horsePrev = -1f;
            return;
        }
        // Looks ahead by one frame scaled by play speed and `HoofLead`, so beats land slightly
        // early.
        float lead = (float)GetProcessDeltaTime() * _horseAp.SpeedScale * HoofLead;
        float phase = Mathf.PosMod(((float)_horseAp.CurrentAnimationPosition + lead) / len, 1f);
        float prev = _horsePrev;
        _horsePrev = phase;
        // The first frame after a reset only stores the phase.
        if (prev < 0f) return;
        // The forward advance is taken modulo 1, so a loop wraparound still counts. Advances of
        // 0.4 or more are treated as a seek or clip jump and fire nothing.
        float advance = Mathf.PosMod(phase - prev, 1f);
        // For example, prev 0.95 and phase 0.05 give an advance of 0.1 across the loop.
        if (advance <= 0f || advance >= 0.4f) return;
        bool gallop = _horseClip == "Gallop";
        var steps = gallop ? _horseGallopSteps : _horseWalkSteps;
        // Without gait data, four contacts are spaced a quarter apart from the contact offset; for
        // example, 0.1 gives 0.1, 0.35, 0.6 and 0.85.
        if (steps.Length == 0)
            steps = Enumerable.Range(0, 4)
                .Select(k => new Gait.Step(k, Mathf.PosMod((gallop ? _horseGallopContact : _horseWalkContact) + k / 4f, 1f), 0f))
                .ToArray();
        foreach (var s in steps)
        {
            // Fires a step whose contact lies in (prev, prev + advance] modulo 1. For example,
            // prev 0.95, advance 0.1 and Down 0.02 give a gap of 0.07, so it fires.
            float since = Mathf.PosMod(s.Down - prev, 1f);
            if (since > 0f && since <= advance) HoofBeat(s.Side, gallop, s.Down * len);
        }
    }

    private void HoofBeat(int hoof, bool gallop, float clipTime)
    {
        // Records time and key, then reports the beat to any probe listener.
        _hoofBeatAt = Time.GetTicksMsec();
        _hoofBeatKey = gallop ? "hoof_gallop" : "hoof_walk";
        HoofBeatProbe?.Invoke(this, hoof, _horseClip, clipTime);
        var pos = GlobalPosition;
        var audio = Audio.I;
        if (audio != null)
        {
            var ev = SoundMap.Event("hoof_beat");
            if (ev != null)
            {
                // The sound is chosen by hoof index modulo the list size. Walking adds
                // `HoofWalkDb` and other avatars add −2 dB. Hooves 2 and 3 use pitch ×0.96 and the
                // others ×1.03.
                string[] sounds = ev.Sound.Split('|');
                float vol = ev.Vol + (gallop ? 0f : HoofWalkDb) + (IsLocal ? 0f : -2f);
                audio.PlayAt(pos, sounds[hoof % sounds.Length], vol, ev.Pitch * (hoof >= 2 ? 0.96f : 1.03f), 0.03f);
            }
        }
        Footstep.Step(pos, StepSpecies.Horse, IsLocal, HorseLayerDb, hoof % 2);
    }

    // ---- Ganimet ---------------------------------------------------------------------------
    public ItemRarity LootRarity => _lootRarity;

    public float LootPillarDiameter
    {
        get
        {
            var pillar = _lootPillarNode;
            // Returns 0 once the pillar is missing or freed.
            if (pillar == null || !GodotObject.IsInstanceValid(pillar)) return 0f;
            return pillar.Scale.X;
        }
    }

    public float LootHaloWidth
    {
        get
        {
            // The first scaled entry with a quad mesh. With no match the tuple default's null
            // Item1 gives 0.
            var halo = _lootScaled.FirstOrDefault(x => x.Item1.Mesh is QuadMesh).Item1;
            if (halo == null) return 0f;
            return halo.Scale.X;
        }
    }

    public static Color LootColor(ItemRarity r)
    {
        // Common loot uses a fixed colour; other rarities use their colour lightened by 15%.
        if (r != ItemRarity.Common) return ItemState.RarityColor(r).Lightened(0.15f);
        return new Color("d9c38a");
    }

    /// <summary>
    /// Rare, Epic and Legendary rise in the first two values, and any other rarity gets all zeros.
    /// </summary>
    private static (float, float, float) PillarSpec(ItemRarity r) => r switch
    {
        ItemRarity.Rare => (2.5f, 0.11f, 0.95f),
        ItemRarity.Epic => (3.4f, 0.12f, 0.95f),
        ItemRarity.Legendary => (4.6f, 0.16f, 0.95f),
        _ => (0f, 0f, 0f),
    };

    public void SetLootRarity(ItemRarity r)
    {
        // Rebuilds only for loot whose effects node exists and whose rarity actually changed.
        if (Kind != EntityKind.Loot || r == _lootRarity || _lootFx == null) return;
        _lootRarity = r;
        BuildLootFx();
    }

    private bool BuildLootModel()
    {
        // Returns false without touching the avatar when the bag prop cannot load.
        Node3D bag = Models.Prop("res://assets/props/fantasy_props.glb", "Bag", 0.85f, true);
        if (bag == null) return false;
        Height = 0.6f;
        // The low 8 bits of the name hash × 0.05 give a seed from 0 to 12.75.
        _lootSeed = (Name.ToString().GetHashCode() & 255) * 0.05f;
        _lootBagGlow = new StandardMaterial3D { Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };
        // The additive glow overlay is skipped in low cost.
        if (!GameSettings.LowCost)
            foreach (var m in bag.FindChildren("*", "MeshInstance3D", true, false).Cast<MeshInstance3D>())
                m.MaterialOverlay = _lootBagGlow;
        _visual.AddChild(bag);
        _lootBag = bag;
        // Keeps the bag's base scale.
        _lootBagBase = bag.Scale;
        // The effects node must exist before `BuildLootFx` runs, because `SetLootRarity` tests it.
        _lootFx = new Node3D { Name = "GanimetIsik" };
        AddChild(_lootFx);
        BuildLootFx();
        return true;
    }
}
