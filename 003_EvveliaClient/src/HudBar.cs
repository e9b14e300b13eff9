using System;
using Godot;
using Godot.Collections;

namespace Evvelia.Client;

/// <summary>
/// Oyun-HUD barı — renk/boyut/metin farkları parametre. Değer düşünce dolgu
/// kayarak iner, kaybedilen kısım bir süre iz olarak kalır; eşik altında
/// dolgu nabız atar ve "!" görünür.
/// </summary>
public partial class HudBar : Control
{
    /// <summary>0–1 eşiğinin altında: barın üstüne "!" biner ve dolgu nabız atar.</summary>
    public float LowThreshold { get; set; }
    public Color LowColor { get; set; } = Ui.HpLowColor;
    /// <summary>Bar içindeki metin: false → "cur / max", true → "%47".
    /// NoText → hiç yazı yok. Metin yalnız değer değişince kurulur — animasyon
    /// sırasında rakamlar akmaz.</summary>
    public bool ShowPercent { get; set; }
    public bool NoText { get; set; }
    public float Ratio => _target;
    public float TrailRatio => _trail;

    private readonly StyleBox  _bg;
    private readonly StyleBoxFlat  _fill;
    private readonly Label     _text;
    private readonly Label     _warn;       // eşik altı damgası
    private Color _color;          // setter'ın istediği dolgu rengi
    private Color _drawColor;      // çizimde kullanılan — nabız sırasında değişir
    private float _target = 1f;
    private float _shown  = 1f;
    private float _trail  = 1f;
    private double _trailHold;
    private double _pulse;
    private long  _cur = -1, _max = -1;
    private bool _percentShown = false;
    private string? _override;

    public HudBar() : this(Ui.HpColor, 200f, 16f, 12) { }

    /// <summary>Oyun-HUD barı — dolgu rengi, boyut ve yazı boyutu parametre.</summary>
    public HudBar(Color color, float width, float height, int fontSize = 12)
    {
        CustomMinimumSize = new Vector2(width, height);
        MouseFilter = MouseFilterEnum.Ignore;
        _bg = HudStyle.BarBackground();
        _drawColor = _color = color;
        _fill = HudStyle.BarFill(color);
        _text = HudStyle.Bold("", fontSize, Ui.TextColor, 4);
        _text.HorizontalAlignment = HorizontalAlignment.Center;
        _text.VerticalAlignment   = VerticalAlignment.Center;
        _text.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_text);
        _warn = HudStyle.Bold("!", fontSize + 1, LowColor.Lightened(0.3f), 4);
        _warn.VerticalAlignment = VerticalAlignment.Center;
        _warn.SetAnchorsPreset(LayoutPreset.FullRect);
        _warn.OffsetLeft = 5f;     // metin gibi ortalanmasın — soldan içeride
        _warn.Visible = false;
        AddChild(_warn);
        SetProcess(false);
    }

    public void SetColor(Color c) { if (_color == c) return; _color = c; QueueRedraw(); }

    /// <summary>Gerçek değer + yazı. Metin yalnız değer, maksimum ya da gösterim
    /// biçimi değişince yeniden kurulur.</summary>
    public void Set(long cur, long max, bool instant = false)
    {
        // A zero or negative max yields ratio 0; the clamp keeps overfull or negative values
        // inside the bar.
        float ratio = max > 0 ? Math.Clamp((float)cur / max, 0f, 1f) : 0f;
        // The text is rebuilt only when the value, the max or the display mode changes, so an
        // unchanged Set call every frame costs nothing.
        if (cur != _cur || max != _max || _percentShown != ShowPercent)
        {
            _cur = cur; _max = max; _percentShown = ShowPercent;
            if (_override == null && !NoText)
                _text.Text = ShowPercent ? (max > 0 ? $"%{ratio * 100f:0}" : "") : $"{cur} / {max}";
        }
        SetRatio(ratio, instant);
    }

    /// <summary>Barın üstünde sabit yazı — null → bar'ın normal "x / y" yazısı.</summary>
    public void SetOverride(string? text)
    {
        if (_override == text) return;
        _override = text;
        if (text != null) _text.Text = text;
        else _cur = -1;     // normal yazıyı yeniden kur
    }

    /// <summary>Değeri doğrudan 0–1 oranı olarak ver (ör. cast ilerlemesi).</summary>
    public void SetRatio(float ratio, bool instant = false)
    {
        // An instant set skips all animation; processing stays on only so the low pulse can run.
        if (instant) { _target = _shown = _trail = ratio; _warn.Visible = false; QueueRedraw(); SetProcess(LowThreshold > 0f && ratio > 0f && ratio < LowThreshold); return; }
        if (Mathf.IsEqualApprox(ratio, _target)) return;
        if (ratio < _target)   // kayıp: iz bir süre eski yerinde kalsın
        {
            // On consecutive losses the trail keeps the higher earlier position, so the whole lost
            // part stays visible.
            if (_trail < _shown) _trail = _shown;
            // The trail holds for 0.45 s before it starts catching up.
            _trailHold = 0.45;
        }
        _target = ratio;
        SetProcess(true);
    }

    // ---- Animasyon: değer HEMEN değişir, GÖRÜNÜM yetişir -------
    
    /// <summary>Görüntü animasyonu — _target'a kayar (max(0.6·dt, kalan·10·dt) adımda),
    /// iz bekleme süresinden sonra dolguya yetişir. Hareket bitince kapatılır.</summary>
    public override void _Process(double delta)
    {
        float dt = (float)delta;
        bool moving = false;
        if (!Mathf.IsEqualApprox(_shown, _target))
        {
            // The step is proportional to the remaining gap with a floor: at 60 fps, a 0.5 gap
            // moves about 0.083 on the first frame, and the floor of 0.01 keeps the tail from
            // crawling.
            _shown = Mathf.MoveToward(_shown, _target,
                                      Math.Max(0.6f * dt, Math.Abs(_target - _shown) * 10f * dt));
            moving = true;
        }
        if (_trail > _shown)
        {
            // The hold time is counted down only while a trail gap exists; a gain drops the trail
            // straight onto the fill.
            if (_trailHold > 0) _trailHold -= delta;
            else _trail = Mathf.MoveToward(_trail, _shown,
                                           Math.Max(0.25f * dt, (_trail - _shown) * 3f * dt));
            moving = true;
        } else _trail = _shown;
        // Eşik altı: "!" görünür, dolgu nabız atar.
        if (_warn.Visible = (LowThreshold > 0f && _target > 0f && _target < LowThreshold))
        {
            // The pulse speeds up as the value drops: 3 per second at the threshold, up to 7 near
            // zero.
            _pulse += delta * (3f + 4f * (1f - _target / LowThreshold));   // eşiğe göre sıklaşır
            float nabız = 0.5f + 0.5f * MathF.Sin((float)_pulse * MathF.PI);
            _drawColor = LowColor.Lerp(LowColor.Lightened(0.35f), nabız);
            // Processing is never switched off while the value is low, so the pulse keeps running.
            moving = true;                                   // nabız hareket sayılır
        }
        else _drawColor = _color;
        QueueRedraw();
        if (!moving) SetProcess(false);
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        DrawStyleBox(_bg, r);

        var inner = r.Grow(-1f);
        if (_trail > _shown + 0.001f)        // iz farkı — dolgunun sağında, düşüş okunur
            DrawRect(new Rect2(inner.Position.X + inner.Size.X * _shown, inner.Position.Y,
                               inner.Size.X * (_trail - _shown), inner.Size.Y), HudStyle.Trail);
        if (_shown > 0.001f)
        {
            bool low = LowThreshold > 0f && _target > 0f && _target < LowThreshold;
            // Outside animation and outside the low state, the colour set by SetColor is used
            // directly.
            _fill.BgColor = (IsProcessing() || low) ? _drawColor : _color;
            var fillRect = new Rect2(inner.Position,
                new Vector2(Mathf.Max(3f, inner.Size.X * _shown), inner.Size.Y));
            DrawStyleBox(_fill, fillRect);
            // Parlama dokusu varsa onu çiz — yoksa vurgu ve gölge bantları.
            var sheen = HudStyle.BarSheen;
            if (sheen != null)
                DrawTextureRect(sheen, fillRect, false);
            else
            {
                DrawRect(new Rect2(fillRect.Position + new Vector2(1, 1),
                    new Vector2(fillRect.Size.X - 2, Mathf.Max(1f, fillRect.Size.Y * 0.28f))),
                    new Color(1, 1, 1, 0.16f));
                DrawRect(new Rect2(fillRect.Position.X, fillRect.End.Y - Mathf.Max(1f, fillRect.Size.Y * 0.2f),
                    fillRect.Size.X, Mathf.Max(1f, fillRect.Size.Y * 0.2f)), new Color(0, 0, 0, 0.18f));
            }
        }

        // The quarter tick marks are skipped on bars shorter than 10 px.
        if (Size.Y >= 10f)
            for (int i = 1; i < 4; i++)
            {
                float x = inner.Position.X + inner.Size.X * i / 4f;
                DrawLine(new Vector2(x, inner.Position.Y + 1), new Vector2(x, inner.End.Y - 1),
                         new Color(0, 0, 0, 0.28f));
            }
    }

    public override void _Notification(int what)
    {
        // Drawing depends on Size, so a resize needs a redraw.
        if (what == NotificationResized) QueueRedraw();
    }
}
