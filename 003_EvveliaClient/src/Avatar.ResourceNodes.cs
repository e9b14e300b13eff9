/*
 * Drives an avatar's look in three areas: player death and revive, the nameplate's extra lines and
 * hover/target highlighting, and procedural meshes for resource nodes. For death, PlayerDeathLook
 * records the wanted state and UpdateDeathLook applies it once the avatar is in the tree. Reviving
 * runs a tween that feeds SetReviveProgress from 0 to 1 and then calls EndRevive. The nameplate
 * text is split by SetPlateText and SplitHint into a name, a second line and a hover-only hint.
 * BuildOre, BuildLog and BuildDarkStone fill _nodeFull and _nodeRemnant from one shared random
 * generator, using Part and RockMesh.
 */
using System;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

public partial class Avatar
{
    // Ölüm / dirilme / ruh: ölen HİÇBİR zaman kaybolmaz —
    // hayaletleşir (soluk, ruh zerreleri), dirilince süzülerek geri döner.
    public bool Reviving { get; private set; }
    /// <summary>
    /// Reports the look actually applied, which can lag _deathLookWanted while the avatar is
    /// outside the tree or has no _anim.
    /// </summary>
    public bool DeathLook => _deathLookShown;
    /// <summary>
    /// The soul node can be freed while the field still holds it, so both null and validity are
    /// checked.
    /// </summary>
    public bool HasSoul => _soul != null && GodotObject.IsInstanceValid(_soul);

    /// <summary>
    /// Only players get this look; other kinds return before any state changes. Going from dead to
    /// alive starts the revive before UpdateDeathLook runs. Reviving is then already true, so
    /// UpdateDeathLook leaves fade_out and hit_flash to the tween instead of snapping them to zero.
    /// </summary>
    private void PlayerDeathLook(bool dead, bool wasDead)
    {
        if (Kind != EntityKind.Player)
        {
            return;
        }
        _deathLookWanted = dead;
        if (dead)
        {
            // Killing the tween stops a pending EndRevive from later overwriting the pale death
            // values.
            _reviveTween?.Kill();
            Reviving = false;
        }
        else if (wasDead && IsInsideTree())
        {
            StartRevive();  // ölü→diri geçişi — canlanma gösterisi
        }
        UpdateDeathLook();
    }

    /// <summary>
    /// Acts only when the wanted state differs from the shown one. If the avatar is not in the tree
    /// or _anim is null, it returns with _deathLookShown unchanged, so a later call can still apply
    /// it.
    /// </summary>
    private void UpdateDeathLook()
    {
        if (_deathLookWanted == _deathLookShown || !IsInsideTree() || _anim == null)
        {
            return;
        }
        _deathLookShown = _deathLookWanted;
        // Refreshes the mesh list that SetTransparency walks, so meshes added since the last call
        // are faded too.
        CollectFxMeshes();
        if (_deathLookShown)
        {
            if (GameSettings.LowCost && _modelRoot != null)
            {
                Look.SetOverlay(_modelRoot, FullOverlay);  // ölü beden her zaman tam okunabilir
            }
            SetModelParam("fade_out", PaleGlow);
            SetModelParam("hit_flash", PaleLift);
            SetTransparency(PaleAlpha);  // beden yarı hayalet
            // The soul motes are created only when _soul is null, so a soul that already exists is
            // reused.
            _soul ??= Vfx.SoulMotes(this, 0.7f, 0.25f);
        }
        else
        {
            // During a revive the tween owns these two parameters; zeroing them here would skip
            // the fade-in.
            if (!Reviving)
            {
                SetModelParam("fade_out", 0f);
                SetModelParam("hit_flash", 0f);
            }
            if (_soul != null && GodotObject.IsInstanceValid(_soul))
            {
                _soul.QueueFree();
            }
            _soul = null;
            // The base overlay comes back only when no target, hover or dissolve overlay should be
            // showing instead.
            if (GameSettings.LowCost && !_targeted && !_hovered && !DissolveStarted && _modelRoot != null)
            {
                Look.SetOverlay(_modelRoot, BaseOverlay);
            }
        }
    }

    /// <summary>
    /// The light pillar is at least 2.6 tall; for Height 2 it is max(2.6, 3.4) = 3.4. The tween
    /// runs SetReviveProgress from 0 to 1 over ReviveSeconds, and Chain makes EndRevive wait until
    /// that finishes. The direct call with 0 shows the start state at once rather than one frame
    /// later.
    /// </summary>
    private void StartRevive()
    {
        Vfx.LightPillar(GlobalPosition, new Color("f2d58a"), Mathf.Max(2.6f, Height * 1.7f), 0.55f, 0.9f);
        CollectFxMeshes();
        if (GameSettings.LowCost && _modelRoot != null)
        {
            Look.SetOverlay(_modelRoot, FullOverlay);
        }
        Reviving = true;
        _reviveTween?.Kill();
        _reviveTween = CreateTween();
        _reviveTween.SetParallel(true);
        _reviveTween.TweenMethod(new Callable(this, MethodName.SetReviveProgress), 0f, 1f, ReviveSeconds);
        _reviveTween.Chain().TweenCallback(new Callable(this, MethodName.EndRevive));
        SetReviveProgress(0f);
    }

    /// <summary>
    /// rest runs from 1 down to 0. At t = 0.5, rest is 0.5, so transparency is max(0.25, PaleAlpha
    /// × 0.5 when the death look is shown), fade_out is 0.55 and hit_flash is 0.175. At t = 1 all
    /// three reach 0.
    /// </summary>
    public void SetReviveProgress(float t)
    {
        float rest = 1f - t;
        SetTransparency(Mathf.Max(rest * rest, _deathLookShown ? PaleAlpha * rest : 0f));
        SetModelParam("fade_out", rest * 1.1f);
        SetModelParam("hit_flash", rest * 0.35f);
    }

    /// <summary>
    /// Leaves the pale values in place if the death look is still shown when the tween ends;
    /// otherwise it clears the avatar to fully opaque and unfaded.
    /// </summary>
    private void EndRevive()
    {
        Reviving = false;
        SetTransparency(0f);
        SetModelParam("fade_out", _deathLookShown ? PaleGlow : 0f);
        SetModelParam("hit_flash", _deathLookShown ? PaleLift : 0f);
        SetTransparency(_deathLookShown ? PaleAlpha : 0f);
        if (!_deathLookShown && GameSettings.LowCost && !_targeted && !_hovered && !DissolveStarted && _modelRoot != null)
        {
            Look.SetOverlay(_modelRoot, BaseOverlay);
        }
    }

    /// <summary>
    /// Meshes freed since CollectFxMeshes ran are skipped rather than touched.
    /// </summary>
    private void SetTransparency(float v)
    {
        foreach (var mesh in _fxMeshes)
        {
            if (GodotObject.IsInstanceValid(mesh))
            {
                mesh.Transparency = v;
            }
        }
    }

    public bool Hovered => _hovered;
    public bool Targeted => _targeted;
    public float PlateScale => _nameplate.Scale.X;
    public string PlateSubText => _subPlate.Text;           // second line: a shop's stock summary
    public float BarShown => _bar.ShownRatio;               // (diagnostics)
    public float BarTrail => _bar.TrailRatio;               // trail-lag level (diagnostics)
    /// <summary>
    /// _plateShow is treated as shown above the 0.5 midpoint.
    /// </summary>
    public bool PlateShown => _plateShow > 0.5f;
    public bool PlateVisibleNow => _nameplate.Visible && _nameplate.Modulate.A > 0.05f;
    public bool SideRingVisible => _sideRing?.Visible == true;
    /// <summary>
    /// BodyRadius is floored at 0.55 and then scaled by 1.131 (1.45 × 0.78). For BodyRadius 0.4
    /// this gives 0.55 × 1.131 ≈ 0.62.
    /// </summary>
    public float SideRingRadius => Mathf.Max(0.55f, BodyRadius) * 1.45f * 0.78f;

    public void SetBarYield(bool on) => _barYield = on;
    public bool BarVisible => _bar.Visible;
    public float BarFade => _bar.Fade;
    public Vector3 BarWorldPosition => _bar.GlobalPosition;
    public Vector3 PlateWorldPosition => _nameplate.GlobalPosition;

    /// <summary>
    /// Needs _nameplate and _bar to exist already. Labels draw without depth testing at priority 4
    /// with outlines at 3, so text shows through geometry and outlines sit under the glyphs. The
    /// second-line label hangs 0.3 below the name as a child of it. The bar's scale at this point
    /// is saved in _barBaseScale.
    /// </summary>
    private void BuildPlateExtras()
    {
        _nameplate.Position = new Vector3(0f, Height + PlateY, 0f);
        _nameplate.OutlineSize = 12;
        _nameplate.OutlineModulate = HudStyle.WorldInk;
        _nameplate.NoDepthTest = true;
        _nameplate.RenderPriority = 4;
        _nameplate.OutlineRenderPriority = 3;
        _subPlate = new Label3D
        {
            Name = "AltSatir",
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 27,
            PixelSize = _nameplate.PixelSize,
            OutlineSize = 9,
            OutlineModulate = HudStyle.WorldInk,
            Font = Ui.BoldFont,
            NoDepthTest = true,
            RenderPriority = 4,
            OutlineRenderPriority = 3,
            Position = new Vector3(0f, -0.3f, 0f),
        };
        _nameplate.AddChild(_subPlate);
        // Roles without an icon leave _roleIcon null, which turns PlaceRoleIcon into a no-op.
        var icon = WorldText.RoleIcon(RoleOf());
        if (icon != null)
        {
            _roleIcon = new Sprite3D
            {
                Name = "RolSimgesi",
                Texture = icon,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                PixelSize = 0.0052f,
                Shaded = false,
                NoDepthTest = true,
                RenderPriority = 4,
                AlphaCut = SpriteBase3D.AlphaCutMode.Disabled,
                TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
            };
            _nameplate.AddChild(_roleIcon);
        }
        if (_marker != null)
        {
            _marker.NoDepthTest = true;
        }
        _barBaseScale = _bar.Scale;
    }

    /// <summary>
    /// NPC flags are checked in a fixed order (Smith, San, Banker, Post) and the first match wins.
    /// An NPC with none of them is a horse trader or a merchant, depending on its template.
    /// </summary>
    private WorldText.Role RoleOf()
    {
        switch (Kind)
        {
            case EntityKind.Npc:
                if (IsSmith)
                {
                    return WorldText.Role.Smith;
                }
                if (IsSanAgasi)
                {
                    return WorldText.Role.San;
                }
                if (IsBanker)
                {
                    return WorldText.Role.Banker;
                }
                if (IsPost)
                {
                    return WorldText.Role.Post;
                }
                return Models.IsHorseTrader(TemplateId) ? WorldText.Role.HorseTrader : WorldText.Role.Merchant;
            case EntityKind.QuestGiver:
                return WorldText.Role.Quest;
            case EntityKind.WorldObject:
                return WorldText.Role.Object;
            case EntityKind.Portal:
                return WorldText.Role.Portal;
            default:
                return WorldText.Role.None;
        }
    }

    /// <summary>
    /// Only the first newline splits the text; any later newlines stay in the second line. For
    /// example, "Demirci\nSilahlar (sağ tık ile aç)" gives the name "Demirci", the base "Silahlar"
    /// and the hint "sağ tık ile aç".
    /// </summary>
    private void SetPlateText(string text)
    {
        int newline = text.IndexOf('\n');
        _nameplate.Text = newline < 0 ? text : text.Substring(0, newline);
        _plateTextW = TextWidth(_nameplate, _nameplate.Text);
        var (subBase, subHint) = SplitHint(newline < 0 ? "" : text.Substring(newline + 1));
        _subBase = subBase;
        _subHint = subHint;
        RefreshSubPlate();
        PlaceRoleIcon();
    }

    // Splits a trailing " (... sağ tık ...)" hint off the second line.
    public static (string, string) SplitHint(string sub)
    {
        int open = sub.LastIndexOf(" (", StringComparison.Ordinal);
        if (open < 0 || !sub.EndsWith(')') || !sub.Contains("sağ tık", StringComparison.Ordinal))
        {
            return (sub, "");
        }
        int start = open + 2;
        return (sub.Substring(0, open), sub.Substring(start, sub.Length - 1 - start));
    }

    /// <summary>
    /// The hint shows only while hovered and is joined to the base with " · " when both exist. An
    /// empty line hides the label and records zero width.
    /// </summary>
    private void RefreshSubPlate()
    {
        string line = _hovered && _subHint.Length > 0
            ? (_subBase.Length > 0 ? _subBase + " · " + _subHint : _subHint)
            : _subBase;
        _subPlate.Text = line;
        _subPlate.Visible = line.Length > 0;
        _subTextW = line.Length > 0 ? TextWidth(_subPlate, line) : 0f;
    }

    /// <summary>
    /// Measures the name in font units and converts that width to icon pixels using the ratio of
    /// the two PixelSizes. The icon then sits half the name's width plus 40 of its own pixels to
    /// the left. For a 200-unit width with a ratio of 2, the offset is −(100 × 2 + 40) = −240.
    /// </summary>
    private void PlaceRoleIcon()
    {
        if (_roleIcon == null)
        {
            return;
        }
        float width = (_nameplate.Font ?? ThemeDB.FallbackFont)
            .GetStringSize(_nameplate.Text, HorizontalAlignment.Left, -1f, _nameplate.FontSize).X;
        float ratio = _nameplate.PixelSize / _roleIcon.PixelSize;
        _roleIcon.Offset = new Vector2(-(width / 2f * ratio + 40f), 0f);
    }

    /// <summary>
    /// Repeated calls with the same value do nothing. The ring and the model overlay change only
    /// when the avatar is not targeted, because the target look takes precedence. Interactive kinds
    /// get the object mark, hostile monsters the hostile mark, and everyone else the friendly mark.
    /// </summary>
    public void SetHovered(bool on)
    {
        if (_hovered == on)
        {
            return;
        }
        _hovered = on;
        RefreshSubPlate();
        UpdatePlatePriority();
        if (!_targeted)
        {
            ApplyRing();
        }
        if (!_targeted && _modelRoot != null
            && (Kind is EntityKind.Player or EntityKind.Monster or EntityKind.Npc or EntityKind.QuestGiver))
        {
            Look.SetOverlay(_modelRoot, on
                ? Overlay(IsInteractiveKind ? HudStyle.MarkObject
                    : IsHostileLook ? HudStyle.MarkHostile : HudStyle.MarkFriendly, true)
                : BaseOverlay);
        }
    }

    /// <summary>
    /// Hovered or targeted plates draw at 8, others at 4, with outlines one below. The name label's
    /// priority stands in for all of them, so the loop is skipped when it already matches.
    /// </summary>
    private void UpdatePlatePriority()
    {
        int priority = _targeted || _hovered ? 8 : 4;
        if (_nameplate.RenderPriority == priority)
        {
            return;
        }
        foreach (var label in new[] { _nameplate, _subPlate, _titlePlate })
        {
            if (label != null)
            {
                label.RenderPriority = priority;
                label.OutlineRenderPriority = priority - 1;
            }
        }
        if (_roleIcon != null)
        {
            _roleIcon.RenderPriority = priority;
        }
        if (_boyTamga != null)
        {
            _boyTamga.RenderPriority = priority;
        }
    }

    /// <summary>
    /// Relies on the declaration order of EntityKind: every kind from QuestGiver to WorldObject
    /// inclusive counts as interactive.
    /// </summary>
    private bool IsInteractiveKind => Kind is EntityKind.Npc
        or (>= EntityKind.QuestGiver and <= EntityKind.WorldObject);
    private bool IsHostileLook => Kind == EntityKind.Monster && !Friendly && !IsWardTemplate;
    /// <summary>
    /// In low-cost mode, hostile monsters get a cheap per-template overlay and everyone else gets
    /// null, meaning no overlay. Otherwise everyone gets FullOverlay.
    /// </summary>
    private ShaderMaterial BaseOverlay => GameSettings.LowCost
        ? (IsHostileLook ? Look.LowFoeOverlay(TemplateId) : null) : FullOverlay;
    private ShaderMaterial FullOverlay => IsHostileLook
        ? Look.HostileOverlay(FoeShade, Look.ValueCap(TemplateId))
        : Look.CharacterOverlay(false, false);
    private float FoeShade => Look.IdentityShade(TemplateId);

    /// <summary>
    /// The main rock and two chunks 0.85 out go to _nodeRemnant; 6 to 8 vein nodes go to _nodeFull.
    /// Every third vein node (i = 0, 3, 6) uses mat2 instead of the glowing material. Higher nodes
    /// (larger ty) pull toward the axis because their horizontal reach shrinks by ty × 0.5. Each
    /// node sits on an ellipsoid of 0.72 by 0.62 around the main rock's centre at 0.42.
    /// </summary>
    private void BuildOre(RandomNumberGenerator rng)
    {
        var mat = Mat(new Color("4a443e"), 0.95f);
        var main = Part(RockMesh(rng, 0.8f, 0.85f, 7, 4), mat);
        main.Position = new Vector3(0f, 0.42f, 0f);
        _nodeRemnant.AddChild(main);                            // enkaz: küçük, sönük kalıntı taşlar
        for (int i = 0; i < 2; i++)
        {
            var chunk = Part(RockMesh(rng, rng.RandfRange(0.28f, 0.4f), 0.7f, 7, 4), mat);
            float angle = rng.RandfRange(0f, Mathf.Tau);
            chunk.Position = new Vector3(Mathf.Cos(angle) * 0.85f, 0.12f, Mathf.Sin(angle) * 0.85f);
            _nodeRemnant.AddChild(chunk);
        }
        var vein = new StandardMaterial3D
        {
            AlbedoColor = new Color("8a3a20"),
            Roughness = 0.55f,
            Metallic = 0.35f,
            EmissionEnabled = true,
            Emission = new Color("c0582a"),
            EmissionEnergyMultiplier = 0.25f,
        };
        var mat2 = new StandardMaterial3D { AlbedoColor = new Color("b0602e"), Roughness = 0.5f, Metallic = 0.4f };
        int count = rng.RandiRange(6, 8);
        for (int i = 0; i < count; i++)
        {
            float angle = rng.RandfRange(0f, Mathf.Tau);
            float ty = rng.RandfRange(0.15f, 0.9f);
            var dir = new Vector3(Mathf.Cos(angle) * (1f - ty * 0.5f), ty, Mathf.Sin(angle) * (1f - ty * 0.5f)).Normalized();
            var scale = rng.RandfRange(0.10f, 0.17f);
            var node = Part(RockMesh(rng, scale, 0.8f, 5, 3), i % 3 == 0 ? mat2 : vein);
            node.Position = new Vector3(0f, 0.42f, 0f) + new Vector3(dir.X * 0.72f, dir.Y * 0.62f, dir.Z * 0.72f);
            _nodeFull.AddChild(node);
        }
    }

    /// <summary>
    /// The log is rotated π/2 about Z, so its local Y runs along the ground. The caps, straps and
    /// knots are placed along that Y, and caps sit 0.005 beyond each end so they do not z-fight.
    /// The stump and chips form the remnant beside the log's −X end.
    /// </summary>
    private void BuildLog(RandomNumberGenerator rng)
    {
        var wood = Mat(new Color("4d4943"), 0.9f);
        var darker = Mat(new Color("3a3631"), 0.95f);
        var plank = Mat(new Color("a58052"), 0.8f);
        var rope = Mat(new Color("5d7f3a"), 1f);
        float log_len = rng.RandfRange(2.1f, 2.6f);
        // Oba: Z ekseni etrafında döndürülmüş = yere yatık.
        var log = new Node3D { Position = new Vector3(0.25f, 0.27f, 0f), Rotation = new Vector3(0f, 0f, Mathf.Pi / 2f) };
        log.AddChild(Part(new CylinderMesh
        {
            TopRadius = 0.25f,
            BottomRadius = 0.29f,
            Height = log_len,
            RadialSegments = 8,
            Rings = 1,
        }, wood));
        // The −1 end gets radius 0.27, just inside the 0.29 bottom radius, and the +1 end gets
        // 0.23, inside the 0.25 top.
        foreach (float cap_side in new[] { -1f, 1f })
        {
            var cap = Part(new CylinderMesh
            {
                TopRadius = cap_side > 0f ? 0.23f : 0.27f,
                BottomRadius = cap_side > 0f ? 0.23f : 0.27f,
                Height = 0.02f,
                RadialSegments = 8,
                Rings = 1,
            }, plank);
            cap.Position = new Vector3(0f, cap_side * (log_len / 2f + 0.005f), 0f);
            log.AddChild(cap);
        }
        for (int i = 0; i < 3; i++)                       // çıta tomruğa çapraz (y ekseni = oba ekseni)
        {
            var strap = Part(new CylinderMesh
            {
                TopRadius = 0.035f,
                BottomRadius = 0.06f,
                Height = rng.RandfRange(0.25f, 0.45f),
                RadialSegments = 5,
                Rings = 1,
            }, darker);
            float y = rng.RandfRange(-log_len * 0.35f, log_len * 0.35f);
            float a = rng.RandfRange(-1.2f, 1.2f);
            strap.Position = new Vector3(Mathf.Sin(a) * 0.28f, y, Mathf.Cos(a) * 0.28f);
            strap.Rotation = new Vector3(MathF.PI / 2 - 0.4f, a, 0f);
            log.AddChild(strap);
        }
        for (int i = 0; i < 2; i++)
        {
            var arrow = Part(new SphereMesh { Radius = 0.2f, Height = 0.12f, RadialSegments = 6, Rings = 2 }, rope);
            arrow.Position = new Vector3(0.24f, rng.RandfRange(-log_len * 0.3f, log_len * 0.3f), rng.RandfRange(-0.1f, 0.1f));
            arrow.Rotation = new Vector3(0f, 0f, Mathf.Pi / 2f);
            log.AddChild(arrow);
        }
        _nodeFull.AddChild(log);
        var stub = new Node3D
        {
            Position = new Vector3(-log_len / 2f - 0.25f, 0f, rng.RandfRange(-0.5f, -0.3f)),
        };
        // Each y offset is half a cylinder's height, so the 0.45-tall stump stands on the ground.
        // The ring and the inner disc sit just above its 0.45 top.
        stub.AddChild(Part(new CylinderMesh
        {
            TopRadius = 0.3f,
            BottomRadius = 0.38f,
            Height = 0.45f,
            RadialSegments = 8,
            Rings = 1,
        }, wood, 0.225f));
        stub.AddChild(Part(new CylinderMesh
        {
            TopRadius = 0.29f,
            BottomRadius = 0.29f,
            Height = 0.02f,
            RadialSegments = 8,
            Rings = 1,
        }, plank, 0.455f));
        stub.AddChild(Part(new CylinderMesh
        {
            TopRadius = 0.1f,
            BottomRadius = 0.1f,
            Height = 0.022f,
            RadialSegments = 6,
            Rings = 1,
        }, Mat(new Color("b08a58"), 0.8f), 0.46f));
        // Four roots are spread 90° apart with a 0.4 rad offset, placed at 0.38, the stump's
        // bottom radius.
        for (int i = 0; i < 4; i++)
        {
            float angle = Mathf.Tau * i / 4f + 0.4f;
            var strap = Part(new CylinderMesh
            {
                TopRadius = 0.04f,
                BottomRadius = 0.09f,
                Height = 0.35f,
                RadialSegments = 5,
                Rings = 1,
            }, darker);
            strap.Position = new Vector3(Mathf.Cos(angle) * 0.38f, 0.06f, Mathf.Sin(angle) * 0.38f);
            strap.Rotation = new Vector3(0f, -angle, Mathf.Pi / 2f - 0.35f);
            stub.AddChild(strap);
        }
        _nodeRemnant.AddChild(stub);
        for (int i = 0; i < 5; i++)                       // yenilince sağa sola serilmiş çıtalar
        {
            var speck = Part(new BoxMesh { Size = new Vector3(0.12f, 0.02f, 0.06f) }, plank);
            speck.Position = new Vector3(rng.RandfRange(-0.9f, 0.9f), 0.01f, rng.RandfRange(-0.4f, 0.4f));
            speck.Rotation = new Vector3(0f, rng.RandfRange(0f, Mathf.Tau), 0f);
            _nodeRemnant.AddChild(speck);
        }
    }

    /// <summary>
    /// The flat base rock is the remnant. Spine 0 is upright and tall (1.35); the others are 0.55
    /// to 1.05 tall, offset by tilt along a random angle. Each spine is rotated about a horizontal
    /// axis perpendicular to that offset by 0.6 × tilt radians. Every spine has a short stub in
    /// _nodeRemnant with the same position and rotation.
    /// </summary>
    private void BuildDarkStone(RandomNumberGenerator rng)
    {
        var mat = Mat(new Color("26232b"), 0.9f);
        var main = Part(RockMesh(rng, 0.85f, 0.5f, 7, 4), mat);
        main.Position = new Vector3(0f, 0.25f, 0f);
        _nodeRemnant.AddChild(main);
        var rune = new StandardMaterial3D
        {
            AlbedoColor = new Color("2a2436"),
            Metallic = 0.5f,
            Roughness = 0.25f,
            EmissionEnabled = true,
            Emission = new Color("7a48c8"),
            EmissionEnergyMultiplier = 0.55f,
        };
        var ice = Mat(new Color("3a3444"), 0.6f);
        int count = rng.RandiRange(5, 7);
        for (int i = 0; i < count; i++)
        {
            float height = i == 0 ? 1.35f : rng.RandfRange(0.55f, 1.05f);
            float angle = rng.RandfRange(0f, Mathf.Tau);
            float tilt = i == 0 ? 0f : rng.RandfRange(0.2f, 0.55f);   // 0 = merkezden dik; ana dilim dimdik
            var pos = new Vector3(Mathf.Cos(angle) * tilt, 0.3f, Mathf.Sin(angle) * tilt);
            var tilt_dir = new Vector3(Mathf.Sin(angle) * tilt * 0.6f, 0f, -Mathf.Cos(angle) * tilt * 0.6f);
            // Offsetting by height / 2 puts each spine's base at its petal's origin.
            var spine = Part(new CylinderMesh
            {
                TopRadius = 0.01f,
                BottomRadius = i == 0 ? 0.2f : 0.13f,
                Height = height,
                RadialSegments = 5,
                Rings = 1,
            }, rune, height / 2f);
            var petal = new Node3D { Position = pos, Rotation = tilt_dir };
            petal.AddChild(spine);
            _nodeFull.AddChild(petal);
            // İsabet edince kopup gidiyor (enkaz kalıntı taş: _nodeRemnant).
            var frag = Part(new CylinderMesh
            {
                TopRadius = 0.06f,
                BottomRadius = i == 0 ? 0.18f : 0.12f,
                Height = 0.14f,
                RadialSegments = 5,
                Rings = 1,
            }, ice, 0.07f);
            var shard = new Node3D { Position = pos, Rotation = tilt_dir };
            shard.AddChild(frag);
            _nodeRemnant.AddChild(shard);
        }
        // The light belongs to _nodeFull, so it goes away with the crystals; shadows are off.
        var glow = new OmniLight3D { LightColor = new Color("9a6aff"), LightEnergy = 0.6f, OmniRange = 3f };
        glow.Position = new Vector3(0f, 1f, 0f);
        glow.ShadowEnabled = false;
        _nodeFull.AddChild(glow);
    }

    /// <summary>
    /// y is a local offset, usually half a mesh's height so the mesh rests on its parent's origin.
    /// </summary>
    private static MeshInstance3D Part(Mesh mesh, Material mat, float y = 0f) =>
        new() { Mesh = mesh, MaterialOverride = mat, Position = new Vector3(0f, y, 0f) };

    /// <summary>
    /// Builds a latitude-longitude grid of rings + 1 rows by segments columns. The poles are never
    /// jittered; other points are scaled by 0.78 to 1.15. Y is squashed and then clamped at −0.35 ×
    /// radius × squash, so the underside is flat: with radius 0.8 and squash 0.85 the floor is
    /// −0.238.
    /// </summary>
    private static ArrayMesh RockMesh(RandomNumberGenerator rng, float radius, float squash, int segments = 7, int rings = 4)
    {
        var pattern = new Vector3[rings + 1, segments];
        for (int ring = 0; ring <= rings; ring++)
        {
            float phi = Mathf.Pi * ring / rings;
            for (int seg = 0; seg < segments; seg++)
            {
                float theta = Mathf.Tau * seg / segments;
                float jitter = ring == 0 || ring == rings ? 1f : rng.RandfRange(0.78f, 1.15f);
                var point = new Vector3(
                    Mathf.Sin(phi) * Mathf.Cos(theta),
                    Mathf.Cos(phi),
                    Mathf.Sin(phi) * Mathf.Sin(theta)) * radius * jitter;
                point.Y *= squash;
                if (point.Y < -radius * squash * 0.35f)
                {
                    point.Y = -radius * squash * 0.35f;     // taban hep düz
                }
                pattern[ring, seg] = point;
            }
        }
        var st = new SurfaceTool();
        // All three vertices get the same face normal, which gives flat, faceted shading.
        void Tri(Vector3 a, Vector3 b, Vector3 c)
        {
            var n = ((c - a).Cross(b - a)).Normalized();
            st.SetNormal(n); st.AddVertex(a);
            st.SetNormal(n); st.AddVertex(b);
            st.SetNormal(n); st.AddVertex(c);
        }
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int ring = 0; ring < rings; ring++)
        {
            for (int seg = 0; seg < segments; seg++)
            {
                int next = (seg + 1) % segments;
                var a = pattern[ring, seg];
                var b = pattern[ring, next];
                var c = pattern[ring + 1, seg];
                var d = pattern[ring + 1, next];
                // At each pole every point in the row coincides, so the triangle that would
                // collapse there is skipped: a–b–c on the first row and b–d–c on the last.
                if (ring > 0)
                {
                    Tri(a, b, c);
                }
                if (ring < rings - 1)
                {
                    Tri(b, d, c);
                }
            }
        }
        return st.Commit();
    }

    /// <summary>
    /// Builds a four-triangle blade from the origin. It is widest at 45% of its length, has a ridge
    /// point pushed 0.025 back, and has a tip bent 0.04 forward.
    /// </summary>
    private static ArrayMesh LeafMesh(float length, float width)
    {
        var st = new SurfaceTool();
        void Tri(Vector3 p0, Vector3 p1, Vector3 p2)
        {
            var n = ((p2 - p0).Cross(p1 - p0)).Normalized();
            foreach (var p in new[] { p0, p1, p2 })
            {
                st.SetNormal(n);
                st.AddVertex(p);
            }
        }
        st.Begin(Mesh.PrimitiveType.Triangles);
        var root = Vector3.Zero;
        var left = new Vector3(-width / 2f, length * 0.45f, 0.02f);
        var right = new Vector3(width / 2f, length * 0.45f, 0.02f);
        var back = new Vector3(0f, length * 0.45f, -0.025f);
        var tip = new Vector3(0f, length, 0.04f);
        Tri(root, left, back);
        Tri(root, back, right);
        Tri(left, tip, back);
        Tri(back, tip, right);
        return st.Commit();
    }

    /// <summary>
    /// A new Godot Gradient has end points at 0 and 1. Recolouring index 0 and the last index and
    /// adding a point at 0.3 makes alpha fade in to 0.9 and back out to 0. Four additive, unshaded
    /// billboards drift slowly upward from a 0.55 sphere, each living 2.4 seconds.
    /// </summary>
    private static CpuParticles3D Glint(Color c)
    {
        var g = new Gradient();
        g.SetColor(0, new Color(c, 0f));
        g.AddPoint(0.3f, new Color(c, 0.9f));
        g.SetColor(g.GetPointCount() - 1, new Color(c, 0f));
        return new CpuParticles3D
        {
            Amount = 4,
            Lifetime = 2.4,
            Mesh = new QuadMesh
            {
                Size = new Vector2(0.09f, 0.09f),
                Material = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                    BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                    VertexColorUseAsAlbedo = true,
                },
            },
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.55f,
            Direction = Vector3.Up,
            Spread = 20f,
            Gravity = new Vector3(0f, 0.15f, 0f),
            InitialVelocityMin = 0.05f,
            InitialVelocityMax = 0.2f,
            ColorRamp = g,
        };
    }
}
