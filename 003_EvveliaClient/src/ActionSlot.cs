/*
 * Displays one action bar slot, holding a skill, a general action or an item, as an icon or
 * initials with a key badge, a cooldown sweep, a countdown and state tints. The owning ActionBar
 * fills it with SetSkill, SetGeneral, SetItem or SetEmpty and keeps calling SetState. SetState
 * turns remaining times into 0..1 fractions for the sweep shader and picks one tint state, which
 * drives the icon shader, the MANA label, the key badge style and the marks redraw. _Process fades
 * the flash, press-scale and ready-pulse timers. Clicks go to _bar.Activate, and drags carry a
 * "bar-<index>" string that the bar parses.
 */
using System;
using Godot;
using Evvelia.Shared.Protocol;
using Texts = Evvelia.Client.Texts;

namespace Evvelia.Client;

/// <summary>
/// Eylem çubuğunun tek yuvası: ikon + tuş rozeti + bekleme süpürmesi (GCD ve yetenek beklemesi aynı
/// halkada) + beklemede sayı + menzil dışı/mana/hedef/kilit durumu + eşya yuvası için adet.
/// Tooltip özel bir kartta.
/// </summary>
public partial class ActionSlot : Control
{
    /// <summary>Mantıksal boyut.</summary>
    public static int SizePx => ActionBar.MainSize;

    public bool Locked => _locked;
    public ActionRef Ref => _ref;

    /// <summary>Yuvadaki tuşun metni.</summary>
    public string KeyText => _key.Text;
    /// <summary>Sıradaki yetenek bu yuvada mı (beyaz çerçeve)?</summary>
    public bool Queued => _queued;
    /// <summary>Durum: 0 normal, 1 kilitli, 2 kullanılamaz, 3 menzil dışı, 4 mana yok, 5 hedefsiz.</summary>
    public int TintState => _tintState;

    /// <summary>
    /// The two shaders are static, so they are compiled once and shared by every slot; each slot
    /// still builds its own ShaderMaterial, so its uniforms stay per-slot.
    /// </summary>
    private static Shader? _sweepShader;
    private static Shader? _iconShader;
    /// <summary>
    /// The first constructor creates these shared badge boxes. SetState dereferences them with "!",
    /// which relies on at least one slot having been constructed.
    /// </summary>
    private static StyleBoxFlat? _badgeNormal, _badgeRange;

    /// <summary>İkon durumu: doygunluk kaybı ve ton.</summary>
    private const string IconShader = @"shader_type canvas_item;
// durum: doygunluk kaybı ve ton (mana yok: soluk mavi; menzil dışı: kızıl; hedef yok/kilitli: gri)
uniform float desat = 0.0;
uniform vec4 tint : source_color = vec4(1.0);
void fragment() {
    vec4 c = texture(TEXTURE, UV) * COLOR;
    float g = dot(c.rgb, vec3(0.299, 0.587, 0.114));
    c.rgb = mix(c.rgb, vec3(g), desat) * tint.rgb;
    COLOR = c;
}";

    /// <summary>
    /// The circle is measured clockwise from the top with t in 0..1: right is 0.25 and left is
    /// 0.75. With cd = 0.25, the arc with t &gt;= 0.75 (upper-left quarter) stays dark at alpha
    /// 0.70. The GCD darkens at 0.50. When both are set, the sweep line follows cd. The line's
    /// angular gap is multiplied by radius·2π so its width stays near two pixels, and step(0.06, …)
    /// hides it at the centre.
    /// </summary>
    private const string SweepShader = @"shader_type canvas_item;
// cd: yetenek beklemesinin kalan oranı, gcd: ortak beklemenin kalan oranı (0..1)
uniform float cd = 0.0;
uniform float gcd = 0.0;
uniform float flash = 0.0;
uniform float ready = 0.0;
void fragment() {
    vec2 p = UV - vec2(0.5);
    float t = fract(atan(p.x, -p.y) / 6.2831853 + 1.0); // tepeden saat yönünde 0..1
    float edge = max(abs(p.x), abs(p.y));
    float px = max(fwidth(UV.x), 0.002); // bir ekran pikseli (UV birimi)
    vec4 c = vec4(0.0);
    // bekleme: geçen kısım açılır, kalan kısım karanlık (saat yönünde süpürür)
    float dark = 0.0;
    if (cd > 0.0 && t >= 1.0 - cd) dark = 0.70;
    if (gcd > 0.0 && t >= 1.0 - gcd) dark = max(dark, 0.50);
    c = vec4(0.0, 0.0, 0.0, dark);
    // süpürme çizgisi: 2 piksel açık altın
    float s = cd > 0.0 ? 1.0 - cd : (gcd > 0.0 ? 1.0 - gcd : -1.0);
    if (s >= 0.0) {
        float d = abs(t - s);
        d = min(d, 1.0 - d) * length(p) * 6.2831853;
        c = mix(c, vec4(1.0, 0.86, 0.5, 0.95), smoothstep(px * 1.6, px * 0.6, d) * step(0.06, length(p)));
    }
    // GCD: 2 piksellik altın kenar halkası süpürmesi
    if (gcd > 0.0 && edge > 0.5 - px * 2.2 && t >= 1.0 - gcd) c = vec4(0.98, 0.8, 0.38, 0.95);
    // hazır nabzı: içe doğru altın parıltı
    float glow = smoothstep(0.28, 0.5, edge) * ready;
    c.rgb = mix(c.rgb, vec3(1.0, 0.85, 0.4), glow);
    c.a = max(c.a, glow * 0.85);
    // basılma parlaması
    c = mix(c, vec4(1.0, 0.95, 0.78, 0.5), flash);
    COLOR = c;
}";

    /// <summary>
    /// _index is the position the bar uses in Activate, Clear and Drop. Index 20 and above marks a
    /// potion slot; index 20 is the health potion according to the empty tooltip.
    /// </summary>
    private readonly ActionBar _bar;
    private readonly int _index;
    private readonly bool _potion;

    private readonly TextureRect _tex;
    private readonly Label _initials;
    private readonly Label _key, _count, _cdText, _manaText, _lock;
    private readonly PanelContainer _keyBadge;
    private readonly ColorRect _overlay, _lockShade;
    private readonly SlotMarks _marks;
    private readonly ShaderMaterial _mat;
    private readonly ShaderMaterial _iconMat;
    /// <summary>
    /// _cd and _gcd cache the last uniform values so SetParam can skip redundant writes. _flash,
    /// _ready and _press are timers that fall from 1 to 0 in _Process.
    /// </summary>
    private float _cd, _gcd, _flash, _ready, _press;
    /// <summary>Saniye sayacında gösterilen sayı: sn, 3'ün üstünde tam (+1000), altında 0.1'lik (0..30).</summary>
    private int _cdShown = -1;
    /// <summary>
    /// True when the previous SetState call had an active ability cooldown; it is used to detect
    /// the moment the cooldown ends.
    /// </summary>
    private bool _wasCooling;
    /// <summary>0 normal, 1 kilitli, 2 kullanılamaz, 3 menzil dışı, 4 mana yok, 5 hedefsiz; -1 henüz yok.</summary>
    private int _tintState = -1;

    private readonly StyleBoxFlat _box, _boxHover, _boxEmpty;
    /// <summary>Asset okunursa doku kutusu; yoksa el yapımı StyleBoxFlat. Boş yuva her zaman el yapımı.</summary>
    private readonly StyleBox? _texBox, _texHover;

    private ActionRef _ref = ActionRef.None;
    private SkillInfo? _skill;
    private ItemTemplateInfo? _itemT;
    private GeneralActions.Info? _general;
    private string _mountName = "";
    private int _itemCount;
    private bool _hover, _dragHint;
    private bool _locked, _queued;

    public ActionSlot() : this(null!, 0, 43) { }   // editör için parametresiz kurucu

    public ActionSlot(ActionBar bar, int index, int size)
    {
        _bar = bar;
        _index = index;
        // Potion slots cannot start a drag and refuse drops. They show no dashed empty frame
        // unless a drag hint is on, and they use their own tooltip footer.
        _potion = index >= 20;

        CustomMinimumSize = new Vector2(size, size);
        MouseFilter = MouseFilterEnum.Stop;
        FocusMode = FocusModeEnum.None;

        _box = HudStyle.SlotFlat(HudStyle.Bronze);
        _boxHover = HudStyle.SlotFlat(HudStyle.GoldBright);
        // The empty-slot box uses a 1 px dim border over a near-black fill, so empty slots read as
        // placeholders.
        _boxEmpty = HudStyle.SlotFlat(new Color(HudStyle.BronzeDark, .9f), 1, new Color(.05f, .042f, .035f, .92f));
        // Dolu yuva için doku kutusu; hover'da hale.
        _texBox = HudStyle.SlotTexture(false);
        _texHover = HudStyle.SlotHoverTexture();

        // The shader is compiled lazily by the first slot; later slots only wrap it in a new
        // material.
        _iconShader ??= new Shader { Code = IconShader };
        _iconMat = new ShaderMaterial { Shader = _iconShader };
        _tex = new TextureRect
        {
            MouseFilter = MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Material = _iconMat,
        };
        // The 3 px margin keeps the icon inside the slot frame drawn by _Draw.
        _tex.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, margin: 3);
        AddChild(_tex);

        // The initials font is a third of the slot size with a floor of 12, e.g. 43 / 3 = 14.
        _initials = HudStyle.Text("", Math.Max(12, size / 3), new Color("f3d58a"));
        _initials.HorizontalAlignment = HorizontalAlignment.Center;
        _initials.VerticalAlignment = VerticalAlignment.Center;
        _initials.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_initials);

        _sweepShader ??= new Shader { Code = SweepShader };
        _mat = new ShaderMaterial { Shader = _sweepShader };
        // The overlay is added after the icon and initials, so the sweep, flash and ready glow are
        // drawn over them.
        _overlay = new ColorRect { Material = _mat, MouseFilter = MouseFilterEnum.Ignore, Color = Colors.White };
        _overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, margin: 2);
        AddChild(_overlay);

        // The lock shade and its label sit above the sweep overlay; SetState also zeroes the sweep
        // for locked slots.
        _lockShade = new ColorRect { Color = new Color(.05f, .05f, .06f, .7f), MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _lockShade.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, margin: 2);
        AddChild(_lockShade);
        _lock = HudStyle.Bold("", 10, new Color("d9d2c0"), 4);
        _lock.HorizontalAlignment = HorizontalAlignment.Center;
        _lock.VerticalAlignment = VerticalAlignment.Center;
        _lock.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_lock);

        _marks = new SlotMarks(this) { MouseFilter = MouseFilterEnum.Ignore };
        _marks.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_marks);

        _manaText = HudStyle.Bold("MANA", 10, Colors.White, 3);
        _manaText.HorizontalAlignment = HorizontalAlignment.Center;
        _manaText.VerticalAlignment = VerticalAlignment.Bottom;
        _manaText.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _manaText.OffsetBottom = -4;
        _manaText.Visible = false;
        AddChild(_manaText);

        // The countdown font scales with this slot's size relative to ActionBar.MainSize and never
        // goes below 13.
        _cdText = HudStyle.Bold("", Math.Max(13, HudStyle.Px(26f) * size / ActionBar.MainSize), Colors.White, 5);
        _cdText.HorizontalAlignment = HorizontalAlignment.Center;
        _cdText.VerticalAlignment = VerticalAlignment.Center;
        _cdText.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_cdText);

        _badgeNormal ??= HudStyle.Flat(new Color(0, 0, 0, .75f), new Color(0, 0, 0, 0), 0, 3, 3);
        _badgeRange ??= HudStyle.Flat(HudStyle.Ember, new Color("ff8c78"), 1, 3, 3);
        // The key badge sits at the top-left corner; SetKeyLabel hides it when the text is empty.
        _keyBadge = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Position = new Vector2(1, 1) };
        _keyBadge.AddThemeStyleboxOverride("panel", _badgeNormal);
        _key = HudStyle.Bold("", 10, HudStyle.GoldBright);
        _keyBadge.AddChild(_key);
        AddChild(_keyBadge);

        _count = HudStyle.Bold("", 11, Colors.White, 3);
        _count.HorizontalAlignment = HorizontalAlignment.Right;
        _count.VerticalAlignment = VerticalAlignment.Bottom;
        _count.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, margin: 3);
        _count.OffsetBottom = -1;
        AddChild(_count);

        // Hover only changes the frame drawn in _Draw, so a redraw is enough.
        MouseEntered += () => { _hover = true; QueueRedraw(); };
        MouseExited += () => { _hover = false; QueueRedraw(); };
        // PivotOffset merkezde: basılma ölçeklemesi merkezden olur.
        Resized += () => PivotOffset = Size / 2;

        // Starting from SetEmpty sets the tooltip, clears the shader state and applies the neutral
        // tint before the bar assigns anything.
        SetEmpty();
    }

    /// <summary>Bekleme süpürmesi + basılma parlaması + hazır nabzı materyali.</summary>
    internal static ShaderMaterial NewSweepMaterial()
    {
        // Reuses the same static sweep shader, so other controls get the identical sweep, flash
        // and ready effects.
        _sweepShader ??= new Shader { Code = SweepShader };
        return new ShaderMaterial { Shader = _sweepShader };
    }

    // --- içerik -------------------------------------------------------------

    public override void _Draw()
    {
        // _Draw paints only the frame. Empty slots use the flat empty box, or the hover box while
        // a drag hint is on and hovered. Filled slots prefer the texture box and fall back to the
        // flat boxes.
        var full = new Rect2(Vector2.Zero, Size);
        if (_ref.IsEmpty)
            DrawStyleBox(_dragHint && _hover ? _boxHover : _boxEmpty, full);
        else if (_texBox is not null)
            DrawStyleBox(_hover && _texHover is not null ? _texHover : _texBox, full);
        else
            DrawStyleBox(_hover ? _boxHover : _box, full);
    }

    /// <summary>
    /// Paints the state marks onto control c, using c's own size. Empty slots get a dashed frame
    /// while a drag hint is on, or while the bar is unlocked for non-potion slots. Filled slots get
    /// the mana stripe or the range badge, plus the queued outline.
    /// </summary>
    internal void DrawMarks(Control c)
    {
        var r = new Rect2(Vector2.Zero, c.Size);
        if (_ref.IsEmpty)
        {
            // Boş yuvalar da yer gösterir: kesik çizgili çerçeve.
            if (_dragHint || (!GameSettings.ActionBarLock && !_potion))
                HudStyle.DrawDashedRect(c, r.Grow(-2), _dragHint ? HudStyle.GoldBright : HudStyle.Bronze);
            return;
        }
        if (_tintState == 4)   // mana yok: altta mavi şerit
        {
            // The stripe height is 10% of the height with a 4 px minimum, e.g. 4.3 px for a 43 px
            // slot.
            var bar = Mathf.Max(4f, c.Size.Y * 0.1f);
            c.DrawRect(new Rect2(2, c.Size.Y - 2 - bar, c.Size.X - 4, bar), HudStyle.ManaBlue);
        }
        else if (_tintState == 3)   // menzil dışı: köşede kızıl rozet + içinde çift yönlü ok
        {
            // The badge side is 32% of the width with a 10 px minimum, e.g. 13.76 px at 43 px. It
            // is anchored 1 px in from the top-right.
            var arrow = Mathf.Max(10f, c.Size.X * 0.32f);
            var rect = new Rect2(c.Size.X - arrow - 1, 1, arrow, arrow);
            c.DrawRect(rect, new Color(0.45f, 0.06f, 0.04f, .92f));
            // The arrow runs 2 px inside the badge; each end gets two 3 px diagonal strokes to
            // form the heads.
            float cy = rect.Position.Y + arrow / 2, l = rect.Position.X + 2f, rr = rect.End.X - 2f;
            var ac = new Color("ffd0c4");
            var lw = 1.5f;
            c.DrawLine(new Vector2(l, cy), new Vector2(rr, cy), ac, lw);
            c.DrawLine(new Vector2(l, cy), new Vector2(l + 3f, cy - 3f), ac, lw);
            c.DrawLine(new Vector2(l, cy), new Vector2(l + 3f, cy + 3f), ac, lw);
            c.DrawLine(new Vector2(rr, cy), new Vector2(rr - 3f, cy - 3f), ac, lw);
            c.DrawLine(new Vector2(rr, cy), new Vector2(rr - 3f, cy + 3f), ac, lw);
        }
        // A 2 px unfilled white outline marks the slot holding the queued ability.
        if (_queued)
            c.DrawRect(r.Grow(-1), Colors.White, false, 2);
    }

    public void SetKeyLabel(string text)
    {
        _key.Text = text;
        _keyBadge.Visible = text.Length > 0;
    }

    public void SetDragHint(bool on)
    {
        // Both redraws are needed: _marks shows the dashed frame and this control shows the hover
        // box for the hint.
        _dragHint = on;
        _marks.QueueRedraw();
        QueueRedraw();
    }

    /// <summary>Yuvayı boşaltır ve boş yuvanın ipucu metnini kurar.</summary>
    public void SetEmpty()
    {
        _ref = ActionRef.None;
        _skill = null;
        _itemT = null;
        _general = null;
        _tex.Texture = null;
        _initials.Text = _count.Text = _cdText.Text = _lock.Text = "";
        _lockShade.Visible = false;
        _locked = _queued = false;
        // Index 20 gets the health-potion hint and other potion slots the mana one. Indices 10 and
        // above get the Ctrl + key hint. The text stays non-empty, so _MakeCustomTooltip returns
        // null here and Godot shows this plain tooltip.
        TooltipText = _potion
            ? _index == 20 ? "Can iksiri yok. Tüccardan Kımız al: buraya kendiliğinden gelir."
                           : "Mana iksiri yok. Tüccardan al: buraya kendiliğinden gelir."
            : _index >= 10 ? "Boş yuva (Ctrl + tuş). Yetenek kitabından (Y) yetenek ya da çantadan iksir sürükle."
                : "Boş yuva. Yetenek kitabından (Y) yetenek ya da çantadan iksir sürükle.";
        // ResetState zeroes the cooldown uniforms, countdown text and tint. Re-applying the
        // current drag hint forces the frame and marks to redraw.
        ResetState();
        SetDragHint(_dragHint);
    }

    /// <summary>
    /// A null s means the skill is not on this character; the tooltip then says so. Cooldown
    /// uniforms are left as they are. Setting _tintState to -1 makes the next SetState reapply the
    /// tint, badge and marks.
    /// </summary>
    public void SetSkill(ActionRef a, SkillInfo? s)
    {
        _general = null;
        _ref = a;
        _skill = s;
        _itemT = null;
        var tex = Icons.Skill(a.Id);
        _tex.Texture = tex;
        _initials.Text = tex is null ? SkillSlot.IconText(s?.Name ?? a.Id) : "";
        _count.Text = "";
        // The property pattern is false for null, so _locked implies s is non-null and the s! on
        // the next line holds.
        _locked = s is { Locked: true };
        _lockShade.Visible = _locked;
        _lock.Text = _locked ? Texts.UnlockLabel(s!.UnlockLevel) : "";
        TooltipText = s is null ? $"{Texts.SkillName(a.Id)} (bu karakterde yok)" : s.Name;
        _tintState = -1;
        SetDragHint(_dragHint);
    }

    /// <summary>
    /// The mount id picks the icon; the mount name is kept for the general-action tooltip card.
    /// </summary>
    public void SetGeneral(ActionRef a, GeneralActions.Info? g, (string MountId, string MountName) mount)
    {
        _ref = a;
        _skill = null;
        _itemT = null;
        _general = g;
        _mountName = mount.MountName;
        var tex = g is null ? null : GeneralActions.Icon(g, mount.MountId);
        _tex.Texture = tex;
        _initials.Text = tex is null ? SkillSlot.IconText(g?.Name ?? a.Id) : "";
        _count.Text = "";
        _locked = false;
        _lockShade.Visible = false;
        _lock.Text = "";
        TooltipText = g?.Name ?? a.Id;
        _tintState = -1;
        SetDragHint(_dragHint);
    }

    /// <summary>
    /// The count is shown even when it is 0, drawn in the bad colour; the tooltip card shows the
    /// same count.
    /// </summary>
    public void SetItem(ActionRef a, ItemTemplateInfo? t, int count)
    {
        _general = null;
        _ref = a;
        _skill = null;
        _itemT = t;
        _itemCount = count;
        _tex.Texture = Icons.Item(a.Id);
        // This reads the texture just assigned, so initials appear only when Icons.Item returned
        // no texture.
        _initials.Text = _tex.Texture is null ? SkillSlot.IconText(t?.Name ?? a.Id) : "";
        _count.Text = NumText.Int(count);
        _count.AddThemeColorOverride("font_color", count > 0 ? Colors.White : HudStyle.Bad);
        _locked = false;
        _lockShade.Visible = false;
        _lock.Text = "";
        TooltipText = t?.Name ?? a.Id;
        _tintState = -1;
        SetDragHint(_dragHint);
    }

    private void ResetState()
    {
        SetParam(ref _cd, 0, PCd);
        SetParam(ref _gcd, 0, PGcd);
        _cdShown = -1;
        _cdText.Text = "";
        _manaText.Visible = false;
        _tintState = -1;
        ApplyTint(0);
    }

    private void SetParam(ref float field, float v, StringName name)
    {
        // A write is skipped when the change is under 0.002, except when the new value is exactly
        // 0 and the old one is not. So field 0.5 → 0.501 is skipped, but 0.001 → 0 is still pushed
        // and no sliver of sweep is left behind.
        if (Mathf.Abs(field - v) < 0.002f && (v != 0 || field == 0))
            return;
        field = v;
        _mat.SetShaderParameter(name, v);
    }

    /// <summary>İkon tonu: kilitli/kullanılamaz ya da hedef yoksa gri; menzil dışıysa kızıl;
    /// mana yetersizse soluk mavi.</summary>
    private void ApplyTint(int state)
    {
        // Locked and unusable fully desaturate with a mid grey. Out of range keeps most colour
        // under a red tone, no mana half-desaturates to pale blue, and no target is grey. Any
        // other state, including 0, resets to plain.
        var (desat, tint) = state switch
        {
            1 or 2 => (1f, new Color(.5f, .5f, .5f)),   // kilitli / kullanılamaz
            3 => (.25f, new Color(1f, .5f, .42f)),      // menzil dışı
            4 => (.6f, new Color(.72f, .8f, 1f)),       // mana yok
            5 => (1f, new Color(.62f, .62f, .62f)),     // hedef yok
            _ => (0f, Colors.White),
        };
        _iconMat.SetShaderParameter(PDesat, desat);
        _iconMat.SetShaderParameter(PTint, tint);
    }

    public void SetQueued(bool on)
    {
        // Returns early when unchanged, so repeated calls don't redraw the marks.
        if (_queued == on)
            return;
        _queued = on;
        _marks.QueueRedraw();
    }

    /// <summary>
    /// Empty slots ignore state updates, so an empty slot keeps the neutral look set by ResetState.
    /// </summary>
    public void SetState(float cdRemaining, float cdTotal, float gcdRemaining, bool noMana, bool outOfRange = false, bool noTarget = false, bool unusable = false)
    {
        if (_ref.IsEmpty)
            return;
        // The ability cooldown is the remaining fraction of its total, e.g. 6 s of 8 s gives 0.75.
        // A total of 0, or 0.01 s or less remaining, gives 0.
        var cd = cdTotal > 0 && cdRemaining > 0.01f ? Mathf.Clamp(cdRemaining / cdTotal, 0, 1) : 0f;
        // The GCD is measured against a fixed 1 s, so 0.4 s gives 0.4 and anything longer clamps
        // to 1.
        var gcd = gcdRemaining > 0.01f && !_locked ? Mathf.Clamp(gcdRemaining / 1f, 0, 1) : 0f;
        if (_locked)
            cd = gcd = 0;
        SetParam(ref _cd, cd, PCd);
        // The GCD ring is hidden while the ability's own cooldown shows, so the two sweeps never
        // overlap.
        SetParam(ref _gcd, cd > 0 ? 0 : gcd, PGcd);

        var waiting = cd > 0;
        // The key changes only when the visible text would: at 3 s or more it is whole seconds
        // plus 1000 (7.2 → 1008, shown "8"); below that it is tenths (2.34 → 24). The two ranges
        // never collide, and the label is rebuilt at most once per step.
        var shown = !waiting ? -1 : cdRemaining >= 3f ? 1000 + (int)MathF.Ceiling(cdRemaining) : (int)MathF.Ceiling(cdRemaining * 10);
        if (shown != _cdShown)
        {
            _cdShown = shown;
            _cdText.Text = !waiting ? "" : cdRemaining >= 3f ? NumText.Int((int)MathF.Ceiling(cdRemaining)) : NumText.Tenth(cdRemaining);
            // Countdowns under 3 s turn bright gold.
            _cdText.AddThemeColorOverride("font_color", waiting && cdRemaining < 3f ? HudStyle.GoldBright : Colors.White);
        }
        // The ready pulse fires only on the call where a cooldown of at least 2.5 s has just
        // ended, so short cooldowns finish silently.
        if (_wasCooling && !waiting && cdTotal >= 2.5f)
            _ready = 1f;
        _wasCooling = waiting;

        // Only one state shows at a time, by priority: locked, then unusable, out of range, no
        // mana, no target, else normal.
        var st = _locked ? 1 : unusable ? 2 : outOfRange ? 3 : noMana ? 4 : noTarget ? 5 : 0;
        if (st != _tintState)
        {
            _tintState = st;
            ApplyTint(st);
            _manaText.Visible = st == 4;
            // Out of range also turns the key badge ember with white text, alongside the corner
            // badge DrawMarks paints.
            _keyBadge.AddThemeStyleboxOverride("panel", st == 3 ? _badgeRange! : _badgeNormal!);
            _key.AddThemeColorOverride("font_color", st == 3 ? Colors.White : HudStyle.GoldBright);
            _marks.QueueRedraw();
        }
    }

    /// <summary>
    /// A press starts both the shader flash and the scale bounce at full strength.
    /// </summary>
    public void Flash() { _flash = 1f; _press = 1f; _mat.SetShaderParameter(PFlash, 1f); }

    public override void _Process(double delta)
    {
        if (_flash > 0)
        {
            // The flash fades at 4.5 per second, lasting about 0.22 s.
            _flash = Mathf.Max(0f, _flash - (float)delta * 4.5f);
            _mat.SetShaderParameter(PFlash, _flash);
        }
        if (_press > 0)
        {
            // The press runs 0.16 s. The scale dips to 0.94 at its midpoint and returns to exactly
            // 1 because sin(0) = 0; it shrinks around the centre pivot set on resize.
            _press = Mathf.Max(0f, _press - (float)delta / 0.16f);
            var s = 1f - 0.06f * MathF.Sin(_press * Mathf.Pi);
            Scale = new Vector2(s, s);
        }
        if (_ready > 0)
        {
            // The ready pulse lasts about 0.71 s. sin makes the glow rise and fall back to 0,
            // peaking at 0.9.
            _ready = Mathf.Max(0f, _ready - (float)delta * 1.4f);
            _mat.SetShaderParameter(PReady, MathF.Sin(_ready * Mathf.Pi) * 0.9f);
        }
    }

    /// <summary>Yetenek yeni öğrenildi: yuvada kısa bir altın nabız.</summary>
    public void Learned() => _ready = 1f;

    /// <summary>
    /// Cached StringNames avoid converting the uniform names on every SetShaderParameter call.
    /// </summary>
    private static readonly StringName PCd = "cd", PGcd = "gcd", PFlash = "flash", PReady = "ready", PDesat = "desat", PTint = "tint";

    // fare olayları: sürükle-bırak yer değiştirir, sol ve sağ tık kullanır
    private bool _pressedInside, _dragStarted;

    /// <summary>
    /// The left button activates on release, and only if no drag started and the pointer is still
    /// inside the slot. The right button activates on press. Both are consumed so the events don't
    /// reach controls behind the slot.
    /// </summary>
    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left } lm)
        {
            if (lm.Pressed)
            {
                _pressedInside = true;
                _dragStarted = false;
            }
            else if (_pressedInside)
            {
                _pressedInside = false;
                // sürüklenmediyse ve bırakma hâlâ yuvadaysa kullan
                if (!_dragStarted && !_ref.IsEmpty && new Rect2(Vector2.Zero, Size).HasPoint(lm.Position))
                    _bar.Activate(_index);
            }
            AcceptEvent();
        }
        else if (e is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true })
        {
            if (!_ref.IsEmpty) _bar.Activate(_index);
            AcceptEvent();
        }
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // boş yuva, iksir yuvası ya da düzenleme kapalıysa sürükleme yok
        if (_ref.IsEmpty || _potion || !ActionBar.CanRearrange)
            return default;
        // Marking the drag makes the coming left-button release not count as a click.
        _dragStarted = true;
        _pressedInside = false;
        var src = _index.ToString();
        // The preview is a 36×36 copy of the icon at 85% opacity; slots showing only initials
        // preview an empty rect.
        var preview = new TextureRect { Texture = _tex.Texture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, Size = new Vector2(36, 36), StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, Modulate = new Color(1, 1, 1, .85f) };
        SetDragPreview(preview);
        // Tells _Notification that this slot is the drag source, so a drop that lands nowhere
        // clears it.
        _dragOrigin = true;
        return "bar-" + src;                                     // ActionBar ayrıştırır
    }

    /// <summary>Sürükleme bu yuvadan başladı: bırakma hiçbir yere yerleşmezse yuva temizlenir.</summary>
    private bool _dragOrigin;

    public override void _Notification(int what)
    {
        // On drag end only the source slot reacts: a drop that no target accepted clears this
        // index through the bar and flashes the slot.
        if (what == NotificationDragEnd && _dragOrigin)
        {
            _dragOrigin = false;
            if (!GetViewport().GuiIsDragSuccessful())
            {
                _bar.Clear(_index);
                Flash();
            }
        }
    }
    /// <summary>
    /// A drop is refused on potion slots, for non-string data, and for this slot's own
    /// "bar-&lt;index&gt;" payload; any other string is judged by the bar.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data) => !_potion && data.VariantType == Variant.Type.String && data.AsString() != "bar-" + _index && _bar.CanAccept(data.AsString());
    public override void _DropData(Vector2 atPosition, Variant data) => _bar.Drop(_index, data.AsString());

    // Tooltip alt satırı: kullanım ve sürükleme ipucu
    private string DragFooter => _potion
        ? "Çantadaki ilk iksir kendiliğinden gelir · " + _key.Text + ": iç"
        : GameSettings.ActionBarLock ? "Taşımak/kaldırmak: Shift + sürükle (çubuk kilitli)" : "Sürükle: yer değiştir · dışarı bırak: kaldır";

    /// <summary>
    /// Returning null for empty text suppresses the tooltip. The card is chosen in the order skill,
    /// general action, item; the player level falls back to 0 without a bar.
    /// </summary>
    public override GodotObject? _MakeCustomTooltip(string forText)
    {
        if (forText.Length == 0)
            return null;

        if (_skill is not null)
            return SkillCard.Build(_skill, DragFooter, _bar?.PlayerLevel ?? 0);

        if (_general is not null)
            return GeneralActions.Card(_general, DragFooter, _mountName);

        // eşya ipucu + çanta adedi + alt satır
        if (_itemT is not null)
        {
            var cardItem = ItemTooltip.Column(240);
            // The item card is built with a count of at least 1, so an empty stack still shows the
            // item itself.
            cardItem.AddChild(ItemTooltip.Build(_itemT, null, new ItemTipContext(Math.Max(1, _itemCount), 0, false, false, false, false, null, 0, false, false, false)));
            // The bag count turns the bad colour at 0, matching the slot's count label.
            cardItem.AddChild(ItemTooltip.Label($"Çantada: {_itemCount}", 12, _itemCount > 0 ? HudStyle.TextLight : HudStyle.Bad));
            cardItem.AddChild(ItemTooltip.Label(DragFooter, 11, HudStyle.Muted));
            return cardItem;
        }
        return null;
    }
}
