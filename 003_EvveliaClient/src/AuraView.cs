namespace Evvelia.Client;

// Aura ikonu + az kalan süre halkası

using System;
using System.Collections.Generic;
using Godot;

/// <summary>Sade aura temsili — View'lara bozmadan eklenir (hedef ve kendi karta).</summary>
public readonly record struct AuraView(
    string Name,
    string Type,
    float Remaining,
    string SkillId = "",
    float Total = 0f,
    int Stacks = 1);


// ---------------- Pano ----------------

// AuraIcon — bir aura yuvası (tek, yeniden kullanılan kontrol)

// Tam kare; halka kalan süreyi anlatır, yığın sayacı üst solda.

/// <summary>Bir aura yuvası — tek ve yeniden kullanılan bir kontrol. AuraRow havuzlar.</summary>
public partial class AuraIcon : Control
{
    /// <summary>Saat tabanı (saniye).</summary>
    public static double Now => Time.GetTicksMsec() / 1000.0;

    Texture2D? _icon, _badge;
    bool _good;
    float _total;
    double _expiresAt;
    int _stacks;
    string _name = "";
    string _type = "";
    /// <summary>Halka sabit aralıkla yenilenir: her kare QueueRedraw yerine 0.1 sn'de bir.
    /// Yeni durum hemen çizilir (Set).</summary>
    double _redraw;
    readonly bool _showSeconds;

    /// <summary>Varsayılan boyut ve saniye göstergesiyle.</summary>
    public AuraIcon() : this(26, true) { }

    public AuraIcon(int size, bool showSeconds)
    {
        _showSeconds = showSeconds;
        CustomMinimumSize = new Vector2(size, size + (showSeconds ? 11 : 0));
        MouseFilter = MouseFilterEnum.Pass;     // ipucu için olayı alır, üst kontrole de geçirir
    }

    /// <summary>Yuvayı verilen auranın durumuna getirir.</summary>
    public void Set(in AuraView a, double now)
    {
        // Ad/tür yalnız DEĞİŞİNCE: ipucu metni her güncellemede yeniden kurulmaz
        if (_name != a.Name || _type != a.Type) {
            _name = a.Name; _type = a.Type;
            _good = a.Type is "buff" or "hot" or "shield";
            TooltipText = $"{a.Name} ({Texts.AuraType(a.Type)})";
        }
        _icon = Icons.Source(a.SkillId);
        _badge = Icons.Aura(a.Type);
        // With no total given, the remaining time at this Set becomes the full length, so the ring
        // starts full. The 0.01 floor keeps the later left / _total division from dividing by zero
        // when Remaining is 0 or negative.
        _total = a.Total > 0 ? a.Total : Math.Max(a.Remaining, 0.01f); // 0 toplam → kalan süre toplam sayılır
        _expiresAt = now + a.Remaining;
        _stacks = a.Stacks;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // Redraws happen at most every 0.1 s, and the first one comes on the first frame because
        // _redraw starts at 0.
        _redraw -= delta;
        if (_redraw > 0d) return;
        _redraw = 0.1;                          // saniyede 10 kez
        QueueRedraw();
    }

    public override void _Draw()
    {
        float s = CustomMinimumSize.X;          // tam kare
        var rect = new Rect2(0, 0, s, s);
        // Time left is recomputed from the stored expiry at every draw, so the ring and label keep
        // counting down between Set calls; past expiry it stays at 0.
        float left = (float)Math.Max(0, _expiresAt - Now);

        // Halka rengi: geliştiren = iyi renk, zayıflatan = kötü renk
        Color ring = _good ? HudStyle.GoodAura : HudStyle.BadAura;

        DrawRect(rect, HudStyle.Ink, true);                 // arka taban
        if (_icon != null) DrawTextureRect(_icon, rect.Grow(-2), false);
        else DrawRect(rect.Grow(-2), ring.Darkened(0.6f), true);

        // Example: 7.5 s left of a 30 s total gives 0.25, a quarter ring from the top.
        float frac = Mathf.Clamp(left / _total, 0f, 1f);  // 0–1'e kırp
        Vector2 c = rect.GetCenter();
        float r = s * 0.5f - 2.5f;
        // The dark track is drawn only when the ring is not full, and the colored arc only when
        // something is left, so neither is drawn as a zero-length or fully covered arc.
        if (frac < 0.999f) DrawArc(c, r, -Mathf.Pi / 2, 3 * Mathf.Pi / 2, 24, new Color(0, 0, 0, 0.55f), 2.5f, true);
        if (frac > 0.001f)
        {
            // The arc starts at the top (-π/2) and runs clockwise by frac of a full turn.
            float a1 = -Mathf.Pi / 2 + 2 * Mathf.Pi * frac;
            DrawArc(c, r, -Mathf.Pi / 2, a1, 24, ring.Lightened(0.2f), 2.5f, true);
        }
        DrawRect(rect, ring, false, _good ? 1f : 2f);       // çerçeve de aura rengini taşır

        // Etki türü rozeti sağ-alt köşeye
        if (_badge != null) {
            float bs = s * 0.48f;
            DrawTextureRect(_badge, new Rect2(s - bs + 1, s - bs + 1, bs, bs), false);
        }

        var fnt = Ui.BoldFont ?? ThemeDB.FallbackFont;
        // The outline is drawn before the fill so the gold digits sit on top of the dark edge.
        if (_stacks > 1) DrawStringOutline(fnt, new Vector2(2, 11), NumText.Int(_stacks), HorizontalAlignment.Left,
            -1, 11, 3, Colors.Black);                       // yığın: üst sol
        if (_stacks > 1) DrawString(fnt, new Vector2(2, 11), NumText.Int(_stacks),  // yığın: üst sol
            HorizontalAlignment.Left, -1, 11, HudStyle.GoldBright);
        if (_showSeconds)
        {
            // The label always shows the time left, but its height is reserved only when
            // showSeconds adds 11 px to the minimum height.
            int sec = (int)Mathf.Ceil(left);
            // Seconds round up, so 0.2 s left shows "1". From 60 s on, whole minutes show with a
            // "d" suffix, and they round down: 119 s shows "1d".
            string txt = left >= 60 ? $"{NumText.Int(sec / 60)}d" : NumText.Int(sec);
            DrawStringOutline(fnt, new Vector2(0, s + 10), txt, HorizontalAlignment.Center, s, 11, 3, Colors.Black); // koyu kenar
            DrawString(fnt, new Vector2(0, s + 10), txt, HorizontalAlignment.Center, s, 11, Ui.TextColor);
        }
    }
}


// Aura pano sıralaması — AuraView dizisini havuzlanmış yuvalara döker

/// <summary>Bir aura dizisini havuzlanmış yuvalara döker — pano, durum ve önizleme aynı yolu kullanır.</summary>
public partial class AuraRow : HFlowContainer
{
    readonly int _size, _max;
    readonly bool _seconds;
    readonly List<AuraIcon> _pool = new();

    /// <summary>Varsayılan: 26 piksel, saniyeli, en fazla 12 aura.</summary>
    public AuraRow() : this(26, true, 12) { }

    public AuraRow(int size, bool showSeconds, int max)
    {
        _size = size; _seconds = showSeconds; _max = max;
        MouseFilter = MouseFilterEnum.Ignore;   // pano fare olaylarını yok sayar
        // yuvalar arası 3 piksel boşluk
        AddThemeConstantOverride("h_separation", 3);
        AddThemeConstantOverride("v_separation", 3);
    }

    /// <summary>Gösterilen aura sayısı.</summary>
    public int Count { get; private set; }

    public void Set(IReadOnlyList<AuraView> auras)
    {
        double now = AuraIcon.Now;              // aura başına değil, kare başına bir kez
        // Auras past _max are dropped. They are taken in list order, so the caller's ordering
        // decides which ones stay.
        int n = Math.Min(auras.Count, _max);
        // The pool only grows; surplus slots are hidden and reused, never freed.
        while (_pool.Count < n) { var aic = new AuraIcon(_size, _seconds); _pool.Add(aic); AddChild(aic); }
        for (int i = 0; i < _pool.Count; i++)
        {
            bool show = i < n;
            if (_pool[i].Visible != show) _pool[i].Visible = show;  // yalnız değişimde ata
            // A hidden slot also stops processing, so it requests no periodic redraws.
            _pool[i].SetProcess(show);          // gizli yuvalar işlem yapmaz
            if (show) _pool[i].Set(auras[i], now);
        }
        Count = n;
    }
}
