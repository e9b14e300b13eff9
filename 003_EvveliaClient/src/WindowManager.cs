using System;
using System.Collections.Generic;
using Godot;
using Evvelia.ClientCore;

namespace Evvelia.Client;

/// <summary>
/// Tüm oyun pencerelerinin tek yöneticisi: sol/sağ dok, çakışmasız yerleşim,
/// sürükleyince sabit hafızaya al ve ekran çözünürlüğü değişince toparla.
/// </summary>
public static class WindowManager
{
    /// <summary>
    /// One record per registered window; the fields below carry its dock, callbacks, open order and
    /// drag state.
    /// </summary>
    sealed class Entry
    {
        public required Control Win;
        public required string Id;
        public WindowDock Dock;
        public Action? Close;     // Sol raf dolunca en eski pencere bunun üstünden kapatılır.
        public Action<float>? Fit;   // İçeriği verilen yüksekliğe sığdır.
        public ulong OpenedAt;
        public bool Dragging;
        /// <summary>
        /// Set while a deferred resize pass is pending so repeated Resized signals in one frame
        /// collapse into a single relayout.
        /// </summary>
        public bool Queued;
        public Vector2 DragOffset;
    }

    static readonly List<Entry> Entries = [];
    static readonly List<Control> Trackers = [];
    static readonly HashSet<Control> Dimmed = [];
    /// <summary>
    /// Monotonic open counter; a larger OpenedAt means opened later, which orders the left shelf
    /// and picks the oldest to close.
    /// </summary>
    static ulong _seq;

    public const float Margin = 16f;
    public const float Gap = 8f;
    public const float LeftTop = 92f;   // Sol rafın üst sınırı.
    public const int MaxLeft = 2;       // Sola üst üste en fazla iki pencere; üçüncüsü en eskiyi kapatır.

    public static Func<Rect2>? BarRect { get; set; }    // Eylem çubuğu (piksel) — pencere onun üstünde bitsin.
    public static Func<Rect2>? TargetRect { get; set; } // Hedef şeridi (piksel) — sol pencere onun altında başlasın.
    public static Func<float>? RightTop { get; set; }   // Sağ üst bant: mini harita; sağ pencere onun altında başlar.
    public static Func<float>? RightLeft { get; set; }  // Sağdaki bandın sol kenarı; sol raf buraya kadar sığmalı.
    public static Func<Rect2>? ChatRect { get; set; }   // Sohbet alanı: sol pencere mümkünse onun üstünde biter.

    public static void Register(Control win, string id, WindowDock dock,
        Control? dragHandle = null,
        Action? close = null, Action<float>? fit = null)
    {
        Prune();
        var e = new Entry { Win = win, Id = id, Dock = dock, Close = close, Fit = fit };
        Entries.Add(e);

        // Sol üste sabitle; büyüme sağa ve aşağı doğru olsun.
        win.Resized += () => OnResized(e);
        win.SetAnchorsPreset(Control.LayoutPreset.TopLeft, keepOffsets: false);
        win.GrowHorizontal = Control.GrowDirection.End;
        win.GrowVertical = Control.GrowDirection.End;

        win.VisibilityChanged += () => OnVisibility(e);

        if (dragHandle != null)
        {
            dragHandle.MouseFilter = Control.MouseFilterEnum.Stop;
            dragHandle.MouseDefaultCursorShape = Control.CursorShape.Move;
            dragHandle.GuiInput += ev => OnHandleInput(e, dragHandle, ev);
        }
        if (win.Visible) OnVisibility(e); // Zaten açık kaydedilen pencere de yerine otursun
    }

    /// <summary>Üstüne pencere binince silikleşecek HUD parçası.</summary>
    public static void RegisterTracker(Control c)
    {
        Prune();
        if (!Trackers.Contains(c)) Trackers.Add(c);
    }

    static void Prune()
    {
        Entries.RemoveAll(x => !GodotObject.IsInstanceValid(x.Win));
        Trackers.RemoveAll(x => !GodotObject.IsInstanceValid(x));
        Dimmed.RemoveWhere(x => !GodotObject.IsInstanceValid(x));
    }

    /// <summary>Pencere şu anda sürükleniyor mu — sürükleme sırasında yeniden çizmek
    /// tutuşu koparır.</summary>
    public static bool IsDragging(Control win)
    {
        foreach (var e in Entries)
            if (e.Win == win) return e.Dragging;
        return false;
    }

    /// <summary>Bir pencere ekrana (yeniden) geldiğinde onun kimliği — pencereyi
    /// her açışta bir kez yeniden çizen kabuklar Rebuild'i buna bağlamalı.</summary>
    public static Action<string>? Opened { get; set; }

    static void OnVisibility(Entry e)
    {
        if (!GodotObject.IsInstanceValid(e.Win) || !e.Win.IsInsideTree()) return;
        if (e.Win.IsVisibleInTree())
        {
            e.OpenedAt = ++_seq;
            Opened?.Invoke(e.Id);
            if (e.Dock == WindowDock.Left) EnforceLeftLimit(e);
            Callable.From(() => { Place(e); Front(e); }).CallDeferred();
        }
        else Callable.From(RelayoutLeft).CallDeferred(); // kapanan pencerenin yeri boşalsın
    }

    // Sol rafta en fazla MaxLeft otomatik pencere; sığmayan raf en eskisini kapatır.
    static void EnforceLeftLimit(Entry opened)
    {
        // Closing a window can change the count and widths, so the scan repeats until the shelf
        // fits or no other candidate remains.
        while (true)
        {
            Entry? oldest = null;
            var auto = 0;
            foreach (var x in Entries)
                if (x.Dock == WindowDock.Left && Valid(x) && x.Win.Visible
                    && x.Close != null && !GameSettings.WindowPositions.ContainsKey(x.Id))
                {
                    auto++;
                    // The window just opened is counted but never chosen, so it is never the one
                    // closed.
                    if (x != opened && (oldest == null || x.OpenedAt < oldest.OpenedAt)) oldest = x;
                }
            if (oldest == null) break;
            // Sınıra gelen raf sağdaki banda taşıyorsa en eski pencere kapanır.
            var overflow = false;
            if (auto >= MaxLeft)
            {
                var left = RightLeft?.Invoke() ?? 0f;
                if (left > 0f)
                {
                    var w = Gap;
                    foreach (var x in Entries)
                        if (x.Dock == WindowDock.Left && Valid(x) && x.Win.Visible
                            && !GameSettings.WindowPositions.ContainsKey(x.Id))
                            w += x.Win.GetCombinedMinimumSize().X + Gap;
                    // Sums minimum widths plus a Gap before and after each window, e.g. two 300 px
                    // windows give 8+308+308 = 624, compared against the right band's left edge
                    // minus Gap.
                    overflow = w > left - Gap;
                }
            }
            // Closes only when the shelf is over MaxLeft or would reach the right band; exactly
            // MaxLeft windows that fit stay open.
            if (auto <= MaxLeft && !overflow) break;
            oldest.Close!();
        }
    }

    static bool Valid(Entry e) => GodotObject.IsInstanceValid(e.Win) && e.Win.IsInsideTree();

    // Sadece viewport BOYUTU: pencere ona göre konumlanıyor.
    static Vector2 ViewSize(Control c) => c.GetViewportRect().Size;

    static void OnResized(Entry e)
    {
        // Skips resizes caused by our own placement, by dragging, or already queued, which would
        // otherwise loop through size_changed.
        if (_placing || e.Dragging || e.Queued || !Valid(e) || !e.Win.IsVisibleInTree()) return;
        e.Queued = true;
        Callable.From(() =>
        {
            e.Queued = false;
            if (!Valid(e) || !e.Win.IsVisibleInTree()) return;
            // Sola dizilen pencere büyüyünce bütün rafı toparla.
            if (e.Dock == WindowDock.Left && !GameSettings.WindowPositions.ContainsKey(e.Id)) RelayoutLeft();
            else Place(e);
        }).CallDeferred();
    }

    /// <summary>İçeriği büyüyen pencere çerçevesini toparlatır.</summary>
    public static void Refit(Control win)
    {
        foreach (var e in Entries)
            if (e.Win == win) { OnResized(e); return; }
    }

    static float BottomFor(Control win, float x, float width)
    {
        var bottom = ViewSize(win).Y - Margin;
        // The bar only lowers the bottom when the window's horizontal span overlaps it; a
        // zero-width rect means no bar.
        if (BarRect?.Invoke() is { Size: { X: > 0 } } bar && x + width > bar.Position.X && x < bar.End.X)
            bottom = bar.Position.Y - 8f; // Eylem çubuğu: alttaki pencere üzerine binmez.
        return bottom;
    }

    // Solda hedef şeridi: pencere onun altında başlar.
    static float LeftTopFor(float x, float width)
    {
        var top = LeftTop;
        if (TargetRect?.Invoke() is { Size: { X: > 0 } } target && x + width > target.Position.X && x < target.End.X)
            top = Mathf.Max(top, target.End.Y + 8f);
        return top;
    }

    static void FitTo(Entry e, float maxHeight)
    {
        if (e.Fit == null) return;
        // Height never goes below 160 px even when the free band is smaller, so a window may then
        // extend past the bottom limit.
        e.Fit(Mathf.Max(160f, maxHeight));
        // ResetSize lets the window shrink to the new content size after Fit.
        e.Win.ResetSize();
    }

    static bool _placing;

    static void Place(Entry e)
    {
        if (!Valid(e) || !e.Win.Visible) return;
        // Saves and restores the previous flag so nested Place or RelayoutLeft calls do not clear
        // it early.
        var wasPlacing = _placing; _placing = true; // size_changed bizim konumumuza geri tepkiyordu
        try { PlaceCore(e); }
        finally { _placing = wasPlacing; }
    }

    static void PlaceCore(Entry e)
    {
        e.Win.ResetSize(); // İçerik küçüldüyse pencere de küçülsün
        // Kayıtlı yer: elle taşınan pencere orada kalır.
        if (GameSettings.WindowPositions.TryGetValue(e.Id, out var saved))
        {
            // Saved windows get nearly the full screen height, 32 px less, since they are not
            // bound to any dock band.
            FitTo(e, ViewSize(e.Win).Y - 32f);
            e.Win.Position = Clamp(e.Win, saved);
            return;
        }
        switch (e.Dock)
        {
            case WindowDock.Left:
                // A left window is positioned by rebuilding the whole shelf, because its x depends
                // on the windows opened before it.
                RelayoutLeftCore();
                break;
            case WindowDock.Right:
                var screen = ViewSize(e.Win);
                var x = screen.X - Margin - e.Win.Size.X;
                var top = (RightTop?.Invoke() ?? 0f) + Gap;
                var bottom = BottomFor(e.Win, x, e.Win.Size.X);
                FitTo(e, bottom - top); // Uzun listeler çerçeveye sığsın
                var s = e.Win.Size;
                // Bottom-aligned above the bar, but never higher than the minimap band's bottom.
                e.Win.Position = Clamp(e.Win, new Vector2(screen.X - Margin - s.X, Mathf.Max(top, bottom - s.Y)));
                break;
            default: // Orta: ekranın ortasında, biraz yukarıda.
                var center = ViewSize(e.Win);
                e.Win.Position = Clamp(e.Win, (center - e.Win.Size) / 2 - new Vector2(0, 40));
                break;
        }
    }

    /// <summary>Sol rafı açık elle konumlanmamış bütün pencerelerle yeniden kurar.</summary>
    static void RelayoutLeft()
    {
        var wasPlacing = _placing; _placing = true;
        try { RelayoutLeftCore(); }
        finally { _placing = wasPlacing; }
    }

    static void RelayoutLeftCore()
    {
        Prune();
        var x = Margin;
        var ws = new List<Entry>();
        foreach (var e in Entries)
            if (e.Dock == WindowDock.Left && Valid(e) && e.Win.Visible
                && !GameSettings.WindowPositions.ContainsKey(e.Id)) ws.Add(e); // Taşınan pencere rafta yer tutmaz
        // Sorted by open order, so older windows stay nearer the left edge.
        ws.Sort((a, b) => a.OpenedAt.CompareTo(b.OpenedAt));
        foreach (var e in ws)
        {
            e.Win.ResetSize();
            var w = e.Win.Size.X;
            var top = LeftTopFor(x, w);
            var bottom = BottomFor(e.Win, x, w);
            if (ChatRect?.Invoke() is { Size.X: > 0 } chat && x + w > chat.Position.X && x < chat.End.X
                && chat.Position.Y - Gap < bottom)
            {
                var sb = chat.Position.Y - Gap;
                // Fit windows stop above chat only if at least 300 px remain; fixed-size ones only
                // if they fit whole.
                if (e.Fit != null ? sb - top >= 300f : e.Win.Size.Y <= sb - top)
                    bottom = sb; // Yer yetiyorsa pencere sohbetin üstünde biter.
            }
            FitTo(e, bottom - top);
            var s = e.Win.Size;
            // Pins the window to the top when it fits, otherwise moves it up so its bottom meets
            // the limit; Max(Gap, y) keeps it on screen.
            var y = Mathf.Min(top, bottom - s.Y);
            e.Win.Position = Clamp(e.Win, new Vector2(x, Mathf.Max(Gap, y)));
            x += s.X + Gap;
        }
    }

    static Vector2 Clamp(Control win, Vector2 p)
    {
        var screen = ViewSize(win);
        var size = win.Size;
        // Max(0, …) keeps the range valid when the window is larger than the screen; it is then
        // pinned to 0.
        return new Vector2(Mathf.Clamp(p.X, 0, Mathf.Max(0, screen.X - size.X)),
                           Mathf.Clamp(p.Y, 0, Mathf.Max(0, screen.Y - size.Y)));
    }

    public static void Front(Control win)
    {
        foreach (var e in Entries)
            if (e.Win == win) { Front(e); return; }
    }

    // Öne gelen pencerenin katmanı en az 3 olur; 3'teki diğer katmanlar 2'ye iner.
    static void Front(Entry e)
    {
        if (!Valid(e)) return;
        e.Win.MoveToFront();
        var l = LayerOf(e.Win);
        foreach (var x in Entries)
        {
            if (!Valid(x)) continue;
            var lx = LayerOf(x.Win);
            if (lx == null) continue;
            // Only windows on the same canvas layer as the front window are raised to 3; others at
            // 3 drop to 2, so one layer group stays on top.
            if (lx == l) { if (lx.Layer < 3) lx.Layer = 3; }
            else if (lx.Layer == 3) lx.Layer = 2;
        }
    }

    static CanvasLayer? LayerOf(Node n)
    {
        for (Node? p = n.GetParent(); p != null; p = p.GetParent())
            if (p is CanvasLayer l) return l;
        return null;
    }

    static void OnHandleInput(Entry e, Control handle, InputEvent ev)
    {
        if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            // The offset keeps the grab point under the cursor during the drag instead of snapping
            // the corner to it.
            if (mb.Pressed) { e.Dragging = true; e.DragOffset = e.Win.GetGlobalMousePosition() - e.Win.Position; Front(e); }
            else if (e.Dragging)
            {
                e.Dragging = false;
                // A drop stores the position, which from then on removes the window from the left
                // shelf and the left limit.
                GameSettings.WindowPositions[e.Id] = e.Win.Position; // Sabitle, bir daha sola dönmesin
                GameSettings.SaveLayout();
                RelayoutLeft(); // Geride kalan raf boşluk bırakmasın
            }
            handle.AcceptEvent();
        }
        else if (ev is InputEventMouseMotion && e.Dragging)
        {
            e.Win.Position = Clamp(e.Win, e.Win.GetGlobalMousePosition() - e.DragOffset);
            handle.AcceptEvent();
        }
    }

    // Açık pencereleri yeniden yerleştirir (ör. çözünürlük değişince).
    public static void ResetPositions()
    {
        Prune();
        foreach (var e in Entries)
            if (Valid(e) && e.Win.Visible) Place(e);
    }

    // --- Tıklanan pencereyi öne getir + pencere altında kalan HUD parçaları ---

    // Tıklanan noktadaki en üstteki pencereyi öne getirir; olayı tüketmez.
    internal static void OnMousePress(Vector2 at)
    {
        Entry? hit = null;
        // Higher canvas layer wins; on a tie, the higher child index wins, since it is drawn
        // later.
        int best = int.MinValue, bestIdx = int.MinValue;
        foreach (var e in Entries)
        {
            if (!Valid(e) || !e.Win.IsVisibleInTree()) continue;
            if (!e.Win.GetGlobalRect().HasPoint(at)) continue;
            var l = LayerOf(e.Win)?.Layer ?? 0;
            var i = e.Win.GetIndex(); // Aynı katmanda en sonda çizilen öndedir
            if (l > best || (l == best && i > bestIdx)) { hit = e; best = l; bestIdx = i; }
        }
        if (hit != null) Front(hit);
    }

    internal static void UpdateTrackers(double delta)
    {
        // Iterates backwards so RemoveAt does not skip the next tracker.
        for (int i = Trackers.Count - 1; i >= 0; i--)
        {
            var t = Trackers[i];
            if (!GodotObject.IsInstanceValid(t)) { Dimmed.Remove(t); Trackers.RemoveAt(i); continue; }
            if (!t.IsVisibleInTree()) continue; // Gizli parça olduğu gibi kalsın
            var r = t.GetGlobalRect();
            var hide = false;
            foreach (var e in Entries)
                if (Valid(e) && e.Win.IsVisibleInTree() && e.Win.GetGlobalRect().Intersects(r)) { hide = true; break; }
            // Untouched pieces that are neither covered nor fading back are left alone, so their
            // alpha is not overwritten.
            if (!hide && !Dimmed.Contains(t)) continue;
            if (hide) Dimmed.Add(t);
            var target = hide ? 0f : 1f;
            // Yalnız alfa değişir.
            var a = Mathf.MoveToward(t.Modulate.A, target, (float)delta * 6f);
            t.Modulate = new Color(t.Modulate.R, t.Modulate.G, t.Modulate.B, a);
            // Stays in Dimmed until fully restored so the fade back completes across frames.
            if (!hide && a >= 1f) Dimmed.Remove(t);
        }
    }

    /// <summary>Parça şu anda bir pencere yüzünden silik mi.</summary>
    public static bool IsDimmed(Control c) => Dimmed.Contains(c);

    /// <summary>Pencere ekran dışına veya bir HUD alanının üstüne taşıyor mu; taşıyorsa alanın adı.</summary>
    public static string? HudOverlap(Control win)
    {
        if (!GodotObject.IsInstanceValid(win) || !win.IsVisibleInTree()) return null;
        // 1 px içeri: bitişik pencereler çakışma sayılmasın.
        var g = win.GetGlobalRect().Grow(-1);
        var vp = win.GetViewportRect().Size;
        if (g.Position.X < 0 || g.Position.Y < 0 || g.End.X > vp.X || g.End.Y > vp.Y) return "ekran dışı";
        if (TargetRect?.Invoke() is { Size: { X: > 0 } } t && g.Intersects(t)) return "hedef sütunu";
        if (BarRect?.Invoke() is { Size: { X: > 0 } } b && g.Intersects(b)) return "eylem çubuğu";
        var rt = RightTop?.Invoke() ?? 0f;
        // The minimap zone is taken as the right 240 px above RightTop.
        if (rt > 0 && g.End.X > vp.X - 240f && g.Position.Y < rt) return "mini harita";
        return null;
    }

    public static bool AnyOpen()
    {
        foreach (var e in Entries)
            if (Valid(e) && e.Win.IsVisibleInTree()) return true;
        return false;
    }
}
