/*
 * Draws a square minimap of the region's fires and lets the mouse pick one. Set supplies the fire
 * list and the ids of the selected and nearby fires. _Process advances a timer and requests
 * redraws so the nearby fire's ring pulses. Every position passes through ToMap. Hover tooltips
 * and left clicks both use FireAt to find the fire under the cursor, and a click raises Picked
 * with that fire's id.
 */
using System;
using System.Linq;
using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// Bölge haritasındaki Yol Ateşleri: yakın olan özel yanar (altın halka + nabız), keşfedilmiş olanın
/// adı, hover'da durum. Sol tık seçer, meyilli çizgi + ücret izi çizilir.
public partial class FireMap : Control
{
    /// <summary>
    /// Player position in world units, with world X and Z stored in the vector's X and Y; null
    /// hides the arrow marker.
    /// </summary>
    public Vector2? PlayerAt { get; set; }
    FireList _list;
    string _selected;
    string _near;
    float _t;
    string _hover;
    public event Action<string> Picked;

    public FireMap()
    {
        CustomMinimumSize = new Vector2(HudStyle.Px(320), HudStyle.Px(320));
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    /// <summary>
    /// Replaces the shown data; selected and near are fire ids compared against each fire's Id, and
    /// the redraw request shows the change without waiting for _Process.
    /// </summary>
    public void Set(FireList l, string selected, string near)
    {
        _list = l;
        _selected = selected;
        _near = near;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // Accumulated seconds drive the pulse animation, and a redraw is requested each frame only
        // while the control is actually visible.
        _t += (float)delta;
        if (Visible && IsVisibleInTree()) QueueRedraw();
    }

    Rect2 Square()
    {
        // Largest centred square that fits, inset by 4 px; for a 320x200 control this is a 196 px
        // square at (62, 2).
        float s = Mathf.Min(Size.X, Size.Y) - 4;
        return new Rect2((Size.X - s) / 2, (Size.Y - s) / 2, s, s);
    }

    Vector2 ToMap(float x, float z)
    {
        var sq = Square();
        // Coordinates are scaled by WorldBuilder.Size, floored to 1 to avoid dividing by zero,
        // then clamped so outside points pin to the edge; with Size 1000 and a 316 px square at
        // (2,2), x = 250 maps to 2 + 0.25 * 316 = 81.
        float size = Mathf.Max(1, WorldBuilder.Size);
        return new Vector2(sq.Position.X + Mathf.Clamp(x / size, 0, 1) * sq.Size.X,
            sq.Position.Y + Mathf.Clamp(z / size, 0, 1) * sq.Size.Y);
    }

    string FireAt(Vector2 p)
    {
        if (_list == null) return null;
        string best = null;
        // Only fires strictly closer than 16 scaled pixels on screen count; the nearest wins and
        // ties keep the earlier fire.
        float bd = HudStyle.Px(16);
        foreach (var f in _list.Fires)
        {
            float d = ToMap(f.X, f.Z).DistanceTo(p);
            if (d < bd) { bd = d; best = f.Id; }
        }
        return best;
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is InputEventMouseMotion mm)
        {
            var h = FireAt(mm.Position);
            // The tooltip is rebuilt only when the hovered fire changes, and undiscovered fires
            // show a placeholder instead of their name.
            if (h != _hover)
            {
                _hover = h;
                TooltipText = h == null ? ""
                    : (_list?.Fires.FirstOrDefault(x => x.Id == h) is { } f ? (f.Discovered ? f.Name : "Keşfedilmedi") : "");
            }
        }
        else if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } mb)
        {
            var h = FireAt(mb.Position);
            // The event is accepted only on a hit, so clicks on empty map space keep propagating.
            if (h != null) { Picked?.Invoke(h); AcceptEvent(); }
        }
    }

    public override void _Draw()
    {
        var sq = Square();
        DrawRect(sq, new Color("14110d"));
        DrawRect(sq.Grow(-2), new Color("1b1812"));
        // izgara (100 m)
        float size = Mathf.Max(1, WorldBuilder.Size);
        // Grid lines fall every 100 world units, and lines at or beyond the world size are
        // skipped.
        for (float m = 100; m < size; m += 100)
        {
            float x = sq.Position.X + m / size * sq.Size.X;
            float z = sq.Position.Y + m / size * sq.Size.Y;
            DrawLine(new Vector2(x, sq.Position.Y), new Vector2(x, sq.End.Y), new Color(1, 1, 1, 0.05f));
            DrawLine(new Vector2(sq.Position.X, z), new Vector2(sq.End.X, z), new Color(1, 1, 1, 0.05f));
        }
        DrawRect(sq, HudStyle.BronzeDark, false, 2);
        HudStyle.DrawTrim(this, sq, 6);
        var font = GetThemeDefaultFont();
        DrawString(font, sq.Position + new Vector2(6, 14), "K", HorizontalAlignment.Left, -1, 11, HudStyle.Muted);

        var list = _list;
        if (list == null)
        {
            DrawString(font, sq.Position + new Vector2(0, sq.Size.Y / 2), "Bu bölgede Yol ateşi yok", HorizontalAlignment.Center, sq.Size.X, 12, HudStyle.Muted);
            return;
        }
        // Seçili ve yakın hedefli özel ateşler arası meyilli çizgi + ücret
        var near = list.Fires.FirstOrDefault(f => f.Id == _near);
        var sel = list.Fires.FirstOrDefault(f => f.Id == _selected);
        // A lookup with no match yields an entry whose Id is null, which is how a missing near or
        // selected fire is detected; no route is drawn when both ids name the same fire.
        if (near.Id != null && sel.Id != null && near.Id != sel.Id)
        {
            Vector2 a = ToMap(near.X, near.Z), b = ToMap(sel.X, sel.Z);
            float d = a.DistanceTo(b);
            // The unit direction floors the length at 1 so coincident points don't divide by zero;
            // the loop then draws 6 px dashes every 12 px, clipping the last dash at the end
            // point.
            Vector2 dir = (b - a) / Mathf.Max(d, 1);
            for (float s = 0; s < d; s += 12)
                DrawLine(a + dir * s, a + dir * Mathf.Min(d, s + 6), new Color(HudStyle.GoldBright, 0.7f), 2);
            // A negative cost suppresses the price label at the route's midpoint.
            if (sel.Cost >= 0)
            {
                var mid = (a + b) / 2;
                string txt = $"{sel.Cost} akçe";
                float tw = font.GetStringSize(txt, HorizontalAlignment.Left, -1, 12).X;
                DrawRect(new Rect2(mid.X - tw / 2 - 4, mid.Y - 14, tw + 8, 18), new Color(0, 0, 0, 0.7f));
                DrawString(font, new Vector2(mid.X - tw / 2, mid.Y), txt, HorizontalAlignment.Left, -1, 12, HudStyle.GoldText);
            }
        }
        foreach (var f in list.Fires)
        {
            var p = ToMap(f.X, f.Z);
            int sz = HudStyle.Px(f.Discovered ? 30 : 24);
            var icon = UlakIcons.Get(f.Discovered ? "fire_lit" : "fire_unlit");
            if (f.Id == _near)
            {
                // Pulse swings between 0 and 1 at 4 radians per second, a period of about 1.6 s,
                // widening the ring by up to 3 px and raising its alpha from 0.5 to 0.9.
                float pulse = 0.5f + 0.5f * Mathf.Sin(_t * 4);
                DrawArc(p, sz * 0.62f + pulse * 3, 0, Mathf.Tau, 28, new Color(HudStyle.GoldBright, 0.5f + 0.4f * pulse), 2.5f, true);
            }
            // Selected and hovered rings use radii different from the near ring, so all three can
            // show around one fire at once.
            if (f.Id == _selected) DrawArc(p, sz * 0.66f, 0, Mathf.Tau, 28, Colors.White, 2, true);
            if (f.Id == _hover) DrawArc(p, sz * 0.6f, 0, Mathf.Tau, 24, HudStyle.TextLight, 1.5f, true);
            if (icon != null)
                DrawTextureRect(icon, new Rect2(p - new Vector2(sz, sz) / 2, new Vector2(sz, sz)), false, f.Discovered ? Colors.White : new Color(1, 1, 1, 0.55f));
            else DrawCircle(p, 6, f.Discovered ? HudStyle.GoldBright : HudStyle.Muted);
            if (f.Discovered)
            {
                // Every " Ateşi" occurrence is removed from the name to shorten the label.
                string name = f.Name.Replace(" Ateşi", "");
                float sw = font.GetStringSize(name, HorizontalAlignment.Left, -1, 10).X;
                // The label's left edge is clamped so names of fires near the border stay inside
                // the square.
                float lx = Mathf.Clamp(p.X - sw / 2, sq.Position.X + 2, sq.End.X - sw - 2);
                DrawString(font, new Vector2(lx, p.Y + sz / 2 + 10), name, HorizontalAlignment.Left, -1, 10, HudStyle.TextLight);
            }
        }
        if (PlayerAt is Vector2 pp)
        {
            // The stored Y holds the world Z, matching ToMap's (x, z) order; the arrow always
            // points up and does not rotate.
            var p = ToMap(pp.X, pp.Y);
            DrawColoredPolygon(new[] { p + new Vector2(0, -7), p + new Vector2(5.5f, 6), p + new Vector2(0, 3), p + new Vector2(-5.5f, 6) }, new Color("8fe0ff"));
            DrawPolyline(new[] { p + new Vector2(0, -7), p + new Vector2(5.5f, 6), p + new Vector2(0, 3), p + new Vector2(-5.5f, 6), p + new Vector2(0, -7) }, Colors.Black, 1.2f, true);
        }
    }
}
