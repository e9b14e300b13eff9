/*
 * Draws an avatar's selection ring, side ring and target/hover model overlay, and lays out its
 * floating plate group (name, sub text, title, role icon, health bar and marker). It also adds the
 * post props with an idling falcon, plays the hit flash and starts the death dissolve. Each frame
 * ProcessPlate first runs the static DeclutterPlates, once per frame counter value, over every
 * avatar registered in Plated by _EnterTree/_ExitTree. That pass sets each avatar's
 * _plateLiftWant, _plateKeep and _plateDim from the scales and alphas written in the previous
 * frame. Each avatar then eases toward that lift, scales its parts and fades them.
 */
using System;
using System.Collections.Generic;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

public partial class Avatar : Node3D
{
    // ---------- Seçim ve taraf halkaları ----------
    /// <summary>Hedef/hover için model overlay'i; renk, hover ve düşman tonuna göre önbellekte tutulur.</summary>
    private Godot.ShaderMaterial Overlay(Color c, bool hover)
    {
        // Only an exact MarkHostile color takes the foe path, so friendly and object colors get
        // zero shade and cap and share one cache entry per color and hover state.
        bool foe = c == HudStyle.MarkHostile;
        // Shade and cap are part of the cache key because they depend on TemplateId and LowCost,
        // so hostile avatars of different templates get separate materials.
        float lowWardenShade = foe && IsHostileLook
            ? (GameSettings.LowCost ? Look.LowShade(TemplateId) : FoeShade) : 0f;
        float valueCap = foe && IsHostileLook ? Look.ValueCap(TemplateId) : 0f;
        // A stored null also counts as found, so once the shader files are missing the resource
        // checks are not repeated for that key.
        if (Overlays.TryGetValue((c, hover, lowWardenShade, valueCap), out Godot.ShaderMaterial mat))
        {
            return mat;
        }
        // rim.gdshader yoksa eski halkalara dön
        if (!Godot.ResourceLoader.Exists("res://shaders/rim.gdshader")
            || !Godot.ResourceLoader.Exists("res://shaders/outline.gdshader"))
        {
            // Caches null for this key, so callers must handle a null result; ApplyTargetLook's
            // targeted branch falls back with ??.
            return Overlays[(c, hover, lowWardenShade, valueCap)] = null;
        }
        // Hostil düşman → düşman seçim kenarı; hover → daha ince, açık tonlu kenar.
        if (foe)
        {
            // Hover lightens the color 35% toward white with alpha 0.45; otherwise it is darkened
            // to 85% with alpha 0.6, and the last argument is 1.1 for hover versus 1.8.
            return Overlays[(c, hover, lowWardenShade, valueCap)] =
                Look.FoeSelectRim(lowWardenShade, valueCap,
                    hover ? c.Lerp(Colors.White, 0.35f) with { A = 0.45f } : (c * 0.85f) with { A = 0.6f },
                    hover ? 1.1f : 1.8f);
        }

        // Non-hostile overlay is a rim pass drawn at RenderPriority 1 with the outline chained
        // after it as NextPass.
        mat = new Godot.ShaderMaterial { Shader = GD.Load<Godot.Shader>("res://shaders/rim.gdshader") };
        mat.RenderPriority = 1;

        // İnce dış çerçeve sınıf renginde; hover rengi beyaza doğru açar.
        var outline = new Godot.ShaderMaterial { Shader = GD.Load<Godot.Shader>("res://shaders/outline.gdshader") };
        outline.SetShaderParameter("color", hover ? c.Lerp(Colors.White, 0.35f) : c);
        // Hover gives a thinner frame, 1.3 px against 2.4 px.
        outline.SetShaderParameter("width_px", hover ? 1.3f : 2.4f);
        mat.NextPass = outline;
        return Overlays[(c, hover, lowWardenShade, valueCap)] = mat;
    }

    /// <summary>Seçim halkası: gövdenin dibinde düz bir disk; hedeflenince veya fare
    /// üzerindeyken görünür.</summary>
    private MeshInstance3D BuildRing()
    {
        // The ring shader is compiled once and shared with the side ring, which uses the same
        // field.
        _ringShader ??= new Shader { Code = RingShaderCode };

        // Each avatar owns its ring material because color, dashes, strength and pulse are set on
        // it per instance.
        _ringMat = new ShaderMaterial { Shader = _ringShader };
        _ringMat.RenderPriority = -1; // şeffaf olan önce = altta

        // Radius has a floor: BodyRadius 0.4 is raised to 0.55, giving r = 0.9075 and a plane
        // about 1.8 m across.
        float r = Mathf.Max(0.55f, BodyRadius) * 1.65f;
        return new MeshInstance3D
        {
            Name = "SecimHalkasi",
            Mesh = new PlaneMesh { Size = new Vector2(r * 2f, r * 2f) },
            MaterialOverride = _ringMat,
            Position = new Vector3(0, 0.06f, 0),
            Visible = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    /// <summary>Seçim halkasını gerektiğinde kurar; hedef veya hover ile görünür,
    /// rengi ve çizgisi tarafı gösterir.</summary>
    private void ApplyRing()
    {
        // The ring is created lazily on the first call where it must show, so an avatar never
        // targeted or hovered never builds one.
        bool show = _targeted || _hovered;
        if (_ring == null)
        {
            if (!show) return;
            _ring = BuildRing();
            AddChild(_ring);
        }
        _ring.Visible = show;
        // Parameters are refreshed only while the ring is visible.
        if (!show || _ringMat == null) return;
        // When targeted, hostility comes from the caller's flag; a hover uses the avatar's own
        // look.
        bool hostile = _targeted ? _targetHostile : IsHostileLook;
        // NPCs always use the object color; a hovered interactive kind also does, while targeted
        // or non-interactive avatars get the hostile or friendly color.
        Color c = Kind == EntityKind.Npc ? HudStyle.MarkObject
            : (_targeted || !IsInteractiveKind
                ? (hostile ? HudStyle.MarkHostile : HudStyle.MarkFriendly)
                : HudStyle.MarkObject);
        _ringMat.SetShaderParameter("color", c);
        // düşman halkası kesikli, dost halkası düz
        _ringMat.SetShaderParameter("dashes", hostile ? 12f : 0f);
        // ince hover / net hedef
        _ringMat.SetShaderParameter("strength", _targeted ? 1f : 0.42f);
        // Only a real target pulses.
        _ringMat.SetShaderParameter("pulse", _targeted ? 1f : 0f);
    }

    /// <summary>Hedef görünümü: halka ve model overlay'i hedef/hover durumuna göre güncellenir.</summary>
    private void ApplyTargetLook(bool on, bool hostile)
    {
        // Both flags are stored first because UpdatePlatePriority, ApplyRing and the overlay
        // choice below read them.
        _targeted = on;
        _targetHostile = hostile;
        // hedefin ismi en üst katmana alınır
        UpdatePlatePriority();
        ApplyRing();
        // Only these kinds get a model overlay; the other kinds show the ring alone.
        if (_modelRoot != null && Kind is EntityKind.Player or EntityKind.Monster or EntityKind.WorldObject)
        {
            // Targeted uses the non-hover overlay with Look.CharacterOverlay as fallback when
            // Overlay returns null; otherwise a hover overlay while hovered, else BaseOverlay.
            Look.SetOverlay(_modelRoot, on
                ? Overlay(hostile ? HudStyle.MarkHostile : HudStyle.MarkFriendly, false) ?? Look.CharacterOverlay(true, hostile)
                : (_hovered ? Overlay(IsInteractiveKind ? HudStyle.MarkObject : (IsHostileLook ? HudStyle.MarkHostile : HudStyle.MarkFriendly), true) : BaseOverlay));
        }
    }

    /// <summary>Taraf halkası: parti üyeleri ve yakındaki düşmanlar için, hedef/hover
    /// yokken görünen ince halka; 0,3 s'de bir güncellenir.</summary>
    private void ProcessSideRing()
    {
        // Countdown on frame delta runs the body at most every 0.3 s, about every 18 frames at 60
        // fps.
        _sideRingCheck -= (float)GetProcessDeltaTime();
        if (_sideRingCheck > 0f) return;
        _sideRingCheck = 0.3f;
        // Party ring is only for other living players in the local party, never the local avatar.
        bool partyMine = InMyParty && !IsLocal && !Dead && Kind == EntityKind.Player;
        // Foe rings are switched off entirely under LowCost.
        bool foeKept = IsHostileLook && !Dead && !GameSettings.LowCost;
        // With no camera the distance is 0, so any kept foe counts as in range.
        float dist = GetViewport().GetCamera3D() is Camera3D cam
            ? cam.GlobalPosition.DistanceTo(GlobalPosition) : 0f;
        // The side ring gives way to the selection ring while targeted or hovered, with up to 0.3
        // s lag from the throttle.
        bool want = (partyMine || (foeKept && dist <= FoePlateRange)) && !_targeted && !_hovered;
        if (_sideRing == null)
        {
            if (!want) return;
            // Shares _ringShader with BuildRing through ??=, so whichever runs first compiles it.
            _sideRingMat = new ShaderMaterial { Shader = _ringShader ??= new Shader { Code = RingShaderCode } };
            _sideRingMat.RenderPriority = -1;
            // BodyRadius 0.4 gives 0.55 × 1.45 = 0.7975, inside the selection ring's 0.9075.
            float r = Mathf.Max(0.55f, BodyRadius) * 1.45f; // dış halkanın bir tık gerisi
            _sideRing = new MeshInstance3D
            {
                Name = "TarafHalkasi",
                Mesh = new PlaneMesh { Size = new Vector2(r * 2f, r * 2f) },
                MaterialOverride = _sideRingMat,
                Position = new Vector3(0, 0.1f, 0), // seçim halkasının birkaç cm üstü
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            AddChild(_sideRing);
        }
        // Visibility is set on every check; shader parameters only while shown.
        _sideRing.Visible = want;
        if (!want || _sideRingMat == null) return;
        // A party member that also looks hostile takes the party color and a solid line.
        _sideRingMat.SetShaderParameter("color", partyMine ? HudStyle.PartyRing : HudStyle.FoeRing);
        _sideRingMat.SetShaderParameter("dashes", partyMine ? 0f : 12f);
        _sideRingMat.SetShaderParameter("strength", 1f);
        _sideRingMat.SetShaderParameter("pulse", 0f);
        // parti halkası daha ince
        _sideRingMat.SetShaderParameter("thin", partyMine ? 0.55f : 0.9f);
    }

    // ---------- Akıllı yakın HUD (karar v2) ----------
    // Amaç: kalabalık sahnede yalnız en önemli etiketler; seçim, taraf, hover ve kendi
    // etiketin hep sabit kalır.

    /// <summary>Etiket, can çubuğu ve işaretin her kare ölçek, konum ve solma güncellemesi.</summary>
    private void ProcessPlate()
    {
        Viewport vp = GetViewport();
        bool focus = _targeted || _hovered;
        // The frame counter check keeps DeclutterPlates, which handles every registered avatar,
        // from running again for the same _declutterFrame value in one frame.
        if (Engine.GetProcessFrames() != _declutterFrame)
        {
            _declutterFrame = Engine.GetProcessFrames();
            DeclutterPlates(vp);
        }
        // Frame-rate independent easing: at dt = 1/60, liftK = 1 − e^(−14/60) ≈ 0.21 of the gap
        // per frame, snapping once within 0.002.
        float liftK = 1f - Mathf.Exp(-(float)GetProcessDeltaTime() * 14f);
        _plateLift = Mathf.Abs(_plateLiftWant - _plateLift) < 0.002f
            ? _plateLiftWant : Mathf.Lerp(_plateLift, _plateLiftWant, liftK);
        float plateY = PlateBaseY + _plateLift;
        // Position is written only on change; the bar follows at plateY − PlateY + 0.3, so it
        // rises with the lift as well.
        if (!Mathf.IsEqualApprox(_nameplate.Position.Y, plateY))
        {
            _nameplate.Position = new Vector3(0f, plateY, 0f);
            Vector3 barPos = _bar.Position;
            barPos.Y = plateY - PlateY + 0.3f;
            _bar.Position = barPos;
        }
        if (_nameplate.Visible)
        {
            // Resource nodes and loot are capped at 16 px instead of NameMaxPx.
            bool small = Kind is EntityKind.ResourceNode or EntityKind.Loot;
            float scale = WorldText.ClampScale(vp, _nameplate.GlobalPosition,
                _nameplate.FontSize * _nameplate.PixelSize, NameMinPx, small ? 16f : NameMaxPx, out float dist);
            // Rescale only when the change exceeds 0.4% of the target, avoiding tiny node writes
            // each frame.
            if (Mathf.Abs(_nameplate.Scale.X - scale) > scale * 0.004f)
                _nameplate.Scale = new Vector3(scale, scale, scale);
            if (_subPlate.Visible && _subPlate.Text.Length > 0)
            {
                // ui is the viewport height relative to 1080, so subPx is measured in
                // 1080-equivalent pixels.
                float ui = vp.GetVisibleRect().Size.Y / 1080f;
                float subPx = _nameplate.FontSize * _nameplate.PixelSize
                    * WorldText.PixelsPerMeter(vp, _nameplate.GlobalPosition, out _) * scale
                    / Mathf.Max(0.01f, ui) * _subPlate.FontSize / _nameplate.FontSize;
                // alt metin 11 px'in altına inmesin
                float subScale = subPx > 0.01f ? Mathf.Max(1f, SubMinPx / subPx) : 1f;
                if (Mathf.Abs(_subPlate.Scale.X - subScale) > 0.01f)
                {
                    _subPlate.Scale = new Vector3(subScale, subScale, subScale);
                    // The sub text moves down by half its extra height, so the enlarged text grows
                    // away from the name instead of into it.
                    _subPlate.Position = new Vector3(0f,
                        -0.3f - (subScale - 1f) * _subPlate.FontSize * _subPlate.PixelSize * 0.5f, 0f);
                }
            }
            // Unfocused plates fade over 60–85 m, small kinds over 32–48 m; at 72.5 m the normal
            // alpha is 0.5, and rounding to 1/32 steps limits how often the color key changes.
            float alpha = focus || IsLocal ? 1f
                : Mathf.Round((1f - (small ? Mathf.SmoothStep(32f, 48f, dist) : Mathf.SmoothStep(60f, 85f, dist)))
                    * 32f) / 32f;
            _plateBaseA = alpha;
            // Hiding the label also removes it from the next DeclutterPlates candidates.
            if (alpha <= 0f) _nameplate.Visible = false;
            // _plateShow moves 5 per second, a 0.2 s fade; a plate dropped by declutter fades out
            // unless focused, local or in the party.
            _plateShow = Mathf.MoveToward(_plateShow,
                _plateKeep || focus || IsLocal || InMyParty ? 1f : 0f, (float)GetProcessDeltaTime() * 5f);
            // Final alpha is base × show × declutter dim, quantized again to 1/32.
            alpha = Mathf.Round(alpha * _plateShow * _plateDim * 32f) / 32f;
            Color tint = _nameplate.Modulate;
            // Tint alpha is forced to 1 so the key compares color only, not last frame's written
            // alpha.
            tint.A = 1f;
            var key = (tint, alpha, _hovered && _subHint.Length > 0, Dead);
            // Also reapplies when the label's alpha no longer matches the computed value.
            if (key != _plateKey || !Mathf.IsEqualApprox(_nameplate.Modulate.A, alpha))
                ApplyPlateColor(key);
        }
        if (_bar.Visible)
        {
            // Bar limits are scaled by the base X scale so the on-screen size stays within
            // BarMinPx–BarMaxPx of the base bar.
            float barK = WorldText.ClampScale(vp, _bar.GlobalPosition, 1f * _barBaseScale.X,
                BarMinPx * _barBaseScale.X, BarMaxPx * _barBaseScale.X, out float barDist);
            if (Mathf.Abs(_bar.Scale.X - _barBaseScale.X * barK) > 0.004f * barK)
                _bar.Scale = _barBaseScale * barK;
            // _barYield fades the bar out or in over about 1/6 s.
            _barYieldK = Mathf.MoveToward(_barYieldK, _barYield ? 0f : 1f, (float)GetProcessDeltaTime() * 6f);
            // Unfocused bars fade over 45–65 m, then are multiplied by yield and plate show.
            _bar.Fade = (focus || IsLocal ? 1f : 1f - Mathf.SmoothStep(45f, 65f, barDist)) * _barYieldK * _plateShow;
        }
        // The side ring check runs from here, so only as often as ProcessPlate.
        ProcessSideRing();
        var mk = _marker;
        if (mk is { Visible: true })
        {
            // Marker is kept between 34 and 64 px on screen.
            float ms = WorldText.ClampScale(vp, mk.GlobalPosition, mk.FontSize * mk.PixelSize, 34f, 64f, out _);
            if (Mathf.Abs(mk.Scale.X - ms) > ms * 0.004f)
                mk.Scale = new Vector3(ms, ms, ms);
            // Marker height is relative to the avatar: the lifted plate base plus the offset above
            // the name or title.
            _markerY = plateY + MarkerOffset();
        }
    }

    /// <summary>İsim, alt metin, rol simgesi ve ünvanın renk/saydamlığını tek anahtardan uygular.</summary>
    private void ApplyPlateColor((Color tint, float alpha, bool hint, bool dead) key)
    {
        // The stored key lets ProcessPlate skip identical frames.
        _plateKey = key;
        var (tint, alpha, hint, dead) = key;
        _nameplate.Modulate = tint with { A = alpha };
        // Outline ink alpha scales with the plate alpha so outlines fade with the text.
        Color ink = HudStyle.WorldInk with { A = HudStyle.WorldInk.A * alpha };
        _nameplate.OutlineModulate = ink;
        // Hint text is gold; otherwise the sub text is the name tint blended 45% toward a fixed
        // light color.
        Color sub = hint ? HudStyle.GoldBright : tint.Lerp(new Color("d8d2c0"), 0.45f);
        _subPlate.Modulate = sub with { A = alpha };
        _subPlate.OutlineModulate = ink;
        if (_roleIcon != null)
            _roleIcon.Modulate = (dead ? new Color("8a8a8a") : Colors.White) with { A = alpha };
        if (_titlePlate != null)
        {
            _titlePlate.Modulate = _titlePlate.Modulate with { A = alpha };
            // Title outline is held at 95% of the plate alpha.
            _titlePlate.OutlineModulate = _titlePlate.OutlineModulate with { A = 0.95f * alpha };
        }
    }

    /// <summary>Etiketin (varsa ünvanla) yerel üst kenarı.</summary>
    private float PlateTopLocal()
    {
        Label3D n = _nameplate;
        // 0.62 and 0.55 of the font height approximate each label's upper half; the result is
        // multiplied into the name's scale.
        float top = n.FontSize * n.PixelSize * 0.62f;
        if (_titlePlate is { Visible: true } t)
            top = Mathf.Max(top, t.Position.Y + t.FontSize * t.PixelSize * 0.55f);
        return top * n.Scale.X;
    }

    private float MarkerOffset()
    {
        var mk = _marker;
        // Without a name the marker sits at a fixed 0.61; otherwise it goes above the name or
        // title top plus a gap scaled with the name.
        if (mk == null) return 0f;
        if (!_nameplate.Visible) return 0.61f;
        return PlateTopLocal() + 0.08f * _nameplate.Scale.X + MarkerHalf(mk);
    }

    /// <summary>
    /// MarkerInkHalf is the fraction of the marker's font height treated as its half height.
    /// </summary>
    private static float MarkerHalf(Label3D mk) => mk.FontSize * mk.PixelSize * MarkerInkHalf * mk.Scale.X;

    /// <summary>
    /// Null when there is no marker or it is hidden.
    /// </summary>
    public Vector3? MarkerWorldPosition => _marker is { Visible: true } mk ? mk.GlobalPosition : null;

    /// <summary>Can çubuğunun ekrandaki dikdörtgeni; görünmüyorsa null.</summary>
    public Rect2? BarScreenRect(Camera3D cam)
    {
        // Null for a hidden bar or one behind the camera, where UnprojectPosition is not
        // meaningful.
        if (!_bar.Visible || cam.IsPositionBehind(_bar.GlobalPosition)) return null;
        float pxPerM = WorldText.PixelsPerMeter(GetViewport(), _bar.GlobalPosition, out _);
        Vector2 center = cam.UnprojectPosition(_bar.GlobalPosition);
        // 1.04 × 0.14 is the bar's size at scale 1; DeclutterPlates uses the same constants and
        // must stay in step.
        Vector2 size = new Vector2(1.04f * _bar.Scale.X, 0.14f * _bar.Scale.Y) * pxPerM;
        return new Rect2(center - size / 2f, size);
    }

    /// <summary>Verilen dikdörtgen, <paramref name="except"/> dışındaki yerleşmiş bir etiketle çakışıyor mu.</summary>
    public static bool OverlapsPlates(Rect2 r, Avatar except)
    {
        // PlacedPlates and PlacedOwners are parallel lists from the last declutter pass, so index
        // i in one matches index i in the other.
        for (int i = 0; i < PlacedPlates.Count; i++)
        {
            if (PlacedOwners[i] != except && PlacedPlates[i].Intersects(r))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Current eased lift in meters above PlateBaseY.
    /// </summary>
    public float PlateLift => _plateLift;

    /// <summary>
    /// Plate anchor height without any declutter lift.
    /// </summary>
    private float PlateBaseY => Height + PlateY + (Mounted ? MountedLift : 0f);

    /// <summary>
    /// Registration in Plated decides which avatars DeclutterPlates sees.
    /// </summary>
    public override void _EnterTree() => Plated.Add(this);
    public override void _ExitTree() => Plated.Remove(this);

    /// <summary>Metnin etiketin yazı boyundaki piksel genişliği.</summary>
    private static float TextWidth(Label3D l, string text)
    {
        // Width is in font pixels at the label's FontSize; callers multiply by PixelSize and
        // screen scale.
        Font font = l.Font ?? ThemeDB.FallbackFont;
        return font.GetStringSize(text, HorizontalAlignment.Left, -1f, l.FontSize).X;
    }

    /// <summary>Tüm etiketlerin ekran alanlarını toplar, önceliğe ve uzaklığa göre sıralar
    /// ve yerleştirir: çakışanlar yukarı itilir, uzaktakiler çakışırsa gizlenir.</summary>
    public static IReadOnlyList<Rect2> PlateRects => PlacedPlates;

    public static void DeclutterPlates(Viewport vp)
    {
        // The lists are rebuilt from scratch on every call.
        PlateCands.Clear();
        PlacedPlates.Clear();
        PlacedOwners.Clear();
        var cam = vp.GetCamera3D();
        // Without a camera the lists stay empty and no avatar's lift, keep or dim is changed.
        if (cam == null) return;
        foreach (var p in Plated)
        {
            // Lift wants are reset for every avatar, so skipped ones settle back to zero.
            p._plateLiftWant = 0f;
            if (p._nameplate is not { Visible: true } label || p._plateBaseA <= 0.01f
                || p._subPlate == null || !p.IsInsideTree()) continue;
            Vector3 wp = p.ToGlobal(new Vector3(0f, p.PlateBaseY, 0f));
            if (cam.IsPositionBehind(wp)) continue;
            float pxPerM = WorldText.PixelsPerMeter(vp, wp, out float dist);
            if (pxPerM <= 0f) continue;
            // s converts one local label unit into screen pixels.
            float s = label.Scale.X * pxPerM; // etiketin asıl ekran piksel ölçeği
            Vector2 center = cam.UnprojectPosition(wp);
            float rise = label.FontSize * label.PixelSize * s * 0.62f; // oturmuş etiketin yukarı UZANTISI
            float top = center.Y - rise;
            float bottom = center.Y + rise;
            // Text width goes from font pixels to world units by PixelSize, then to screen pixels
            // by s.
            float dims = p._plateTextW * label.PixelSize * s;
            if (p._titlePlate is { Visible: true } t)
                top = center.Y - (t.Position.Y + t.FontSize * t.PixelSize * 0.55f) * s;
            if (p._subPlate is { Visible: true } sub)
            {
                // Sub text sits below the center, so the bottom extends by its negative Y plus its
                // scaled half height.
                bottom = center.Y + (-sub.Position.Y + sub.FontSize * sub.PixelSize * sub.Scale.X * 0.62f) * s;
                dims = Mathf.Max(dims, p._subTextW * sub.PixelSize * sub.Scale.X * s);
            }
            // can çubuğu da alana girer
            var bar = p._bar;
            if (bar is { Visible: true, Fade: > 0.01f })
            {
                // Rects use the unlifted anchor, the same bar offset ProcessPlate applies minus
                // the lift, so lifts are recomputed from zero each frame.
                Vector2 c = cam.UnprojectPosition(p.ToGlobal(new Vector3(0f, p.PlateBaseY - PlateY + 0.3f, 0f)));
                // h is half the bar height; only the bottom and width grow.
                float h = 0.14f * bar.Scale.Y * pxPerM * 0.5f;
                float w = 1.04f * bar.Scale.X * pxPerM;
                bottom = Mathf.Max(bottom, c.Y + h);
                dims = Mathf.Max(dims, w);
            }
            var mk = p._marker;
            if (mk is { Visible: true })
            {
                // A marker raises the top to cover its full height above the plate.
                float o = (p.MarkerOffset() + MarkerHalf(mk)) * pxPerM;
                top = Mathf.Min(top, center.Y - o);
            }
            // sınıf simgesi etiketin solunda — alan ona göre açılır
            float left = center.X - dims / 2f;
            // The role icon widens the rect to the left by 104 units times its PixelSize at screen
            // scale.
            if (p._roleIcon is { } ri) left -= 104f * ri.PixelSize * s;
            // Candidates carry distance and pxPerM for sorting and for converting pixel lifts back
            // to meters.
            PlateCands.Add((p, dist, new Rect2(left, top, center.X + dims / 2f - left, bottom - top), pxPerM));
        }
        // önce öncelik katmanı, sonra uzaklık; geçen karede kalan etiket biraz öne alınır
        PlateCands.Sort((x, y) =>
        {
            // Lower tiers place first, so targets, hover, local and party claim space before
            // others.
            int c = x.A.PlateTier(x.Dist).CompareTo(y.A.PlateTier(y.Dist));
            if (c != 0) return c;
            // A plate kept last frame sorts as 20% nearer: kept at 50 m counts as 40 and beats a
            // new one at 42 m, which stops plates swapping every frame.
            float kx = x.Dist * (x.A._plateKeep ? 0.8f : 1f), ky = y.Dist * (y.A._plateKeep ? 0.8f : 1f);
            return kx.CompareTo(ky);
        });
        int placed = 0;
        foreach (var (a, dist, r, pxPerM) in PlateCands)
        {
            int tier = a.PlateTier(dist);
            float lift = 0f;
            Rect2 pr = r;
            bool keep = true;
            // Tier 0 is never capped; other tiers drop once MaxPlates rects are placed, tier 0
            // included, and a tier 3 plate drops on any overlap instead of being pushed.
            if (tier > 0 && placed >= MaxPlates) keep = false;
            else if (tier == 3)
                foreach (var q in PlacedPlates)
                    if (pr.Intersects(q)) { keep = false; break; }
            if (keep)
            {
                // Up to 16 passes push the rect up past each overlap until none remain.
                for (int i = 0; i < 16; i++)
                {
                    bool hit = false;
                    foreach (var q in PlacedPlates)
                        if (pr.Intersects(q))
                        {
                            // Moves the rect's bottom to PlateGapPx above the other's top: bottom
                            // 300, top 280 and gap 4 give a shift of 24 px.
                            float shift = pr.End.Y - q.Position.Y + PlateGapPx;
                            pr.Position -= new Vector2(0f, shift);
                            lift += shift;
                            hit = true;
                        }
                    if (!hit) break;
                }
                // The rect is placed even if overlaps remain after 16 passes.
                PlacedPlates.Add(pr);
                PlacedOwners.Add(a);
                placed++;
            }
            // _plateKeep feeds next frame's sort bias and the _plateShow fade.
            a._plateKeep = keep;
            // yalnız uzaktakiler ufalır
            a._plateDim = tier == 3 ? 1f - 0.45f * Mathf.SmoothStep(FullPlateRange, FoePlateRange, dist) : 1f;
            // Pixel lift is converted to meters with the plate's pxPerM and capped at
            // MaxPlateLift; dropped plates get no lift.
            a._plateLiftWant = keep ? Mathf.Min(lift / pxPerM, MaxPlateLift) : 0f;
        }
    }

    /// <summary>0: hedef/hover/ben/taraf — her zaman tam; 1: yakın düşman;
    /// 2: yakındaki diğerleri; 3: uzaktakiler.</summary>
    private int PlateTier(float dist)
    {
        // The order matters: a hostile beyond FoePlateRange falls through to tier 2 or 3.
        if (IsLocal || _targeted || _hovered || InMyParty) return 0;
        if (IsHostileLook && !Dead && dist <= FoePlateRange) return 1;
        if (dist > FullPlateRange) return 3;
        return 2;
    }

    /// <summary>Aktif isim boyunun 1080 eşdeğeri.</summary>
    public float PlateFontPx1080()
    {
        Viewport vp = GetViewport();
        float pxPerM = WorldText.PixelsPerMeter(vp, _nameplate.GlobalPosition, out _);
        // Same pixel formula as the sub text: font height × scale × pixels per meter, divided by
        // the 1080 height factor.
        return _nameplate.FontSize * _nameplate.PixelSize * _nameplate.Scale.X * pxPerM
            / Mathf.Max(0.01f, vp.GetVisibleRect().Size.Y / 1080f);
    }

    // ---------- Ulak durağı ----------
    /// <summary>Ulağın çanta ve borusu, durak, direk ve direğe konan şahin.</summary>
    private void AddPostProps()
    {
        // The first child of _visual is taken as the model; bag and tube are skipped without it.
        Node3D model = _visual.GetChildOrNull<Node3D>(0);
        if (model != null)
        {
            // Falls back to a fixed pelvis height when the bone rest is not found.
            Vector3 pelvis = Models.BoneRestInRoot(model, "pelvis") ?? new Vector3(0f, 0.95f, 0f);
            Node3D bag = Models.Prop("res://assets/custom/ulak.glb", "ulak_canta", 1f, true);
            if (bag != null)
                Models.AttachToBone(model, "pelvis", bag,
                    new Transform3D(Basis.FromEuler(new Vector3(0f, 0f, 0.08f)), pelvis + new Vector3(0.24f, 0.12f, 0f)));
            Node3D tube = Models.Prop("res://assets/custom/ulak.glb", "ulak_boru", 1f, true);
            if (tube != null)
                Models.AttachToBone(model, "pelvis", tube,
                    new Transform3D(Basis.FromEuler(new Vector3(0f, Mathf.Pi / 2f, 0f)), pelvis + new Vector3(-0.2f, 0.04f, 0.08f)));
        }
        // Station and pole go at fixed offsets around the avatar; the pole's offset and 15° yaw
        // are repeated for the falcon's perch.
        AddUlakProp("ulak_istasyon", new Vector3(0.4f, 0f, -2.5f), 0f, 1f);
        AddUlakProp("ulak_direk", new Vector3(-2.5f, 0f, 0.3f), 15f, 1f);
        Node3D falcon = Models.Prop("res://assets/custom/ulak.glb", "ulak_sahin", 1f, true);
        if (falcon != null)
        {
            // şahin direğin tepesinde
            var perch = new Node3D { Position = new Vector3(-2.5f, 0f, 0.3f), RotationDegrees = new Vector3(0f, 15f, 0f) };
            // Falcon offsets are relative to a perch node that carries the pole's position and
            // yaw.
            falcon.Position = new Vector3(0.55f, 2.54f, 0f);
            falcon.RotationDegrees = new Vector3(0f, -35f, 0f);
            perch.AddChild(falcon);
            _visual.AddChild(perch);
            // Stored for UpdatePostFalcon; while null that method does nothing.
            _postFalcon = falcon;
        }
    }

    private void UpdatePostFalcon(float dt)
    {
        if (_postFalcon == null) return;
        _falconT += dt;
        // Product of two clamped sines with periods of about 9 s and 20 s; it is zero whenever
        // either is negative, so the bird rests for stretches and moves only when both are
        // positive.
        float fade = Mathf.Max(0f, Mathf.Sin(_falconT * 0.7f))
            * Mathf.Max(0f, Mathf.Sin(_falconT * 0.31f + 1f));
        // At rest the yaw is −35°; while moving it pitches up to 6°, swings ±25° and rocks 3° with
        // about a 2 s period.
        _postFalcon.RotationDegrees = new Vector3(
            fade * 6f,
            -35f + Mathf.Sin(_falconT * 0.45f) * 25f * fade,
            Mathf.Sin(_falconT * 3f) * fade * 3f);
    }

    // ---------- Vuruş parlaması ve çözülme ----------
    public void HitFlash(bool crit)
    {
        // Dead or detached avatars ignore hits.
        if (Dead || !IsInsideTree()) return;
        // The mesh list is refreshed only when no flash is running, so rapid hits reuse it.
        if (_flashTween == null || !_flashTween.IsRunning()) CollectFxMeshes();
        // The old tween is killed so two flashes never drive the parameter at once.
        _flashTween?.Kill();
        _flashTween = CreateTween();
        float peak = crit ? 1f : 0.62f;
        // düşük maliyette parlama için geçici olarak tam overlay
        bool lowSwap = GameSettings.LowCost && !_targeted && !_hovered && _modelRoot != null;
        if (lowSwap) Look.SetOverlay(_modelRoot, FullOverlay);
        // Starts from max(current, 60% of peak), so quick repeat hits never dim: a crit arriving
        // at flash 0.8 rises from 0.8 to 1.
        _flashTween.TweenMethod(new Callable(this, MethodName.SetFlash), Mathf.Max(_flash, peak * 0.6f), peak, 0.04);
        _flashTween.TweenMethod(new Callable(this, MethodName.SetFlash), peak, 0f, crit ? 0.3 : 0.2)
            .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Quad);
        // EndLowFlash re-checks state because targeting, hover or dissolve may have changed during
        // the tween.
        if (lowSwap) _flashTween.TweenCallback(Callable.From(EndLowFlash));
    }

    private void EndLowFlash()
    {
        // The base overlay is restored only if nothing else now owns the overlay.
        if (GameSettings.LowCost && !_targeted && !_hovered && !DissolveStarted && _modelRoot != null)
            Look.SetOverlay(_modelRoot, BaseOverlay);
    }

    /// <summary>
    /// Tween target through MethodName; the stored value is what Flash returns and what the next
    /// hit ramps from.
    /// </summary>
    public void SetFlash(float v)
    {
        _flash = v;
        SetModelParam("hit_flash", v);
    }

    public float Flash => _flash;

    /// <summary>
    /// Written to the same mesh list, so it depends on CollectFxMeshes having run.
    /// </summary>
    public void SetFadeOut(float v) => SetModelParam("fade_out", v);

    private void CollectFxMeshes()
    {
        _fxMeshes.Clear();
        // Recursive search with owned false also finds meshes inside instanced scenes.
        foreach (Node n in _visual.FindChildren("*", "MeshInstance3D", true, false))
        {
            if (n is MeshInstance3D mi) _fxMeshes.Add(mi);
        }
    }

    private void SetModelParam(string name, float v)
    {
        foreach (GeometryInstance3D g in _fxMeshes)
        {
            // Freed meshes are skipped because the list may be older than the model.
            if (IsInstanceValid(g)) g.SetInstanceShaderParameter(name, v);
        }
    }

    /// <summary>Ölüm animasyonu bitince çözülmeyi başlatır; ağaçta değilse hemen serbest bırakır.</summary>
    public void DissolveAndFree()
    {
        // Outside the tree a tween cannot run, so the avatar is freed at once.
        if (!IsInsideTree())
        {
            QueueFree();
            return;
        }
        // Plate and bar hide immediately, even while the death animation plays.
        _nameplate.Visible = false;
        _bar.Visible = false;
        // Without an animation the remaining time is 0 and dissolve starts at once.
        float remain = _anim?.DeathRemaining ?? 0f;
        if (remain > 0.02f)
        {
            Tween t = CreateTween();
            // Waits out the death animation plus 0.1 s before dissolving.
            t.TweenInterval(remain + 0.1f);
            t.TweenCallback(Callable.From(StartDissolve));
            return;
        }
        StartDissolve();
    }

    /// <summary>
    /// EndLowFlash reads this so a late flash callback does not overwrite the dissolve's overlay.
    /// </summary>
    public bool DissolveStarted { get; private set; }
}
