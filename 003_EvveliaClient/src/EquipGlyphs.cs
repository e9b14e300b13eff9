/*
 * Draws a line-art silhouette for one equipment slot onto a Godot canvas item, with every point
 * given in unit coordinates inside the target rectangle. Draw picks the shape by slot and maps
 * each point through a local helper, so one glyph scales to any box size in the caller's colour.
 */
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>
/// Ekipman slot silüetleri — kutu 0..1 içinde vektör çizim.
/// </summary>
public static class EquipGlyphs
{
    /// <summary>
    /// Nothing is cached; each call issues fresh draw commands, so it has to run while ci is
    /// handling its draw pass, the only time Godot accepts them.
    /// </summary>
    public static void Draw(CanvasItem ci, EquipSlot slot, Rect2 r, Color c)
    {
        // Stroke width is 6% of the box width, floored at 1.5 so small icons stay visible: a
        // 20-wide box gives 1.2, raised to 1.5, and a 40-wide box gives 2.4.
        float w = Mathf.Max(1.5f, r.Size.X * 0.06f);
        float x0 = r.Position.X, y0 = r.Position.Y, sx = r.Size.X, sy = r.Size.Y;
        // Maps unit coordinates into the rectangle: for r at (10,20) with size 40x40, P(0.5,0.62)
        // gives (30,44.8); a non-square box stretches points per axis, while arc and circle radii
        // below follow width only.
        Vector2 P(float u, float v) => new(x0 + u * sx, y0 + v * sy);
        void L(float u1, float v1, float u2, float v2)
            => ci.DrawLine(P(u1, v1), P(u2, v2), c, w, true);

        // A slot value with no case draws nothing.
        switch (slot)
        {
            // Angles Pi to Tau pass through 3Pi/2, which points up in Godot's y-down space, so the
            // arc is a dome sitting on the brim line at v 0.62; its radius spans u 0.16 to 0.84
            // and the brim lines reach past it.
            case EquipSlot.Head:
                // Kask bombesi (ark) + siper şeritleri + tepe düğmesi
                ci.DrawArc(P(0.5f, 0.62f), sx * 0.34f, Mathf.Pi, Mathf.Tau, 14, c, w, true);
                L(0.10f, 0.62f, 0.90f, 0.62f);
                L(0.16f, 0.75f, 0.84f, 0.75f);
                L(0.50f, 0.28f, 0.50f, 0.16f);
                break;
            // Segments meet at (0.40,0.12), (0.60,0.12) and (0.50,0.32), so the V neckline joins
            // the shoulders and the centre line.
            case EquipSlot.Body:
                // V boyun + omuz kavisleri + orta çizgi
                L(0.20f, 0.18f, 0.40f, 0.12f); L(0.60f, 0.12f, 0.80f, 0.18f);
                L(0.40f, 0.12f, 0.50f, 0.32f); L(0.60f, 0.12f, 0.50f, 0.32f);
                L(0.20f, 0.18f, 0.24f, 0.90f); L(0.80f, 0.18f, 0.76f, 0.90f);
                L(0.24f, 0.90f, 0.76f, 0.90f); L(0.50f, 0.32f, 0.50f, 0.90f);
                break;
            case EquipSlot.Hands:
                // Avuç çerçevesi + dört parmak + başparmak
                L(0.30f, 0.90f, 0.30f, 0.45f); L(0.70f, 0.90f, 0.70f, 0.45f);
                L(0.30f, 0.90f, 0.70f, 0.90f); L(0.34f, 0.45f, 0.34f, 0.18f);
                L(0.46f, 0.45f, 0.46f, 0.12f); L(0.58f, 0.45f, 0.58f, 0.15f);
                L(0.70f, 0.45f, 0.70f, 0.22f); L(0.30f, 0.60f, 0.14f, 0.42f);
                break;
            case EquipSlot.Feet:
                // Konç + taban + burun
                L(0.30f, 0.12f, 0.30f, 0.70f); L(0.55f, 0.12f, 0.55f, 0.60f);
                L(0.30f, 0.70f, 0.22f, 0.86f); L(0.22f, 0.86f, 0.86f, 0.86f);
                L(0.86f, 0.86f, 0.82f, 0.70f); L(0.82f, 0.70f, 0.55f, 0.60f);
                break;
            // Angles 0.15 to Pi-0.15 sweep through Pi/2, downward on screen, so the chain sags
            // below its centre at v 0.2 toward the pendant and leaves a small gap at the top.
            case EquipSlot.Neck:
                // Zincir + pandantif
                ci.DrawArc(P(0.5f, 0.2f), sx * 0.34f, 0.15f, Mathf.Pi - 0.15f, 14, c, w, true);
                // DrawCircle fills the disc, unlike the stroked outlines.
                ci.DrawCircle(P(0.5f, 0.68f), sx * 0.09f, c);
                break;
            // Both ring slots share one glyph: a closed circle with a small chevron above it.
            case EquipSlot.Ring1:
            case EquipSlot.Ring2:
                ci.DrawArc(P(0.5f, 0.58f), sx * 0.26f, 0f, Mathf.Tau, 18, c, w, true);
                L(0.42f, 0.30f, 0.50f, 0.20f); L(0.50f, 0.20f, 0.58f, 0.30f);
                break;
            case EquipSlot.Mount:
                // Binek başı silüeti — kulaklar + uzun burun
                L(0.30f, 0.90f, 0.36f, 0.45f);   // Boyun
                L(0.36f, 0.45f, 0.48f, 0.16f);   // Alın
                L(0.48f, 0.16f, 0.56f, 0.26f);   // Kulak ucu
                L(0.56f, 0.26f, 0.86f, 0.52f);   // Burun
                L(0.86f, 0.52f, 0.80f, 0.62f);   // Çene
                L(0.80f, 0.62f, 0.60f, 0.56f);   // Çene → ense
                L(0.60f, 0.56f, 0.62f, 0.90f);   // Ense → boyun
                L(0.42f, 0.24f, 0.40f, 0.10f);   // İkinci kulak
                break;
            case EquipSlot.Weapon:
                // Kılıç: ağız + balçak + kabza ucu
                L(0.24f, 0.86f, 0.82f, 0.16f);   // Ağız (köşegen)
                L(0.24f, 0.62f, 0.46f, 0.86f);   // Balçak
                L(0.16f, 0.94f, 0.28f, 0.82f);   // Kabza ucu
                break;
            case EquipSlot.Offhand:
                // Kalkan: üst kenar + iki yan iniş + sivri alt
                L(0.20f, 0.18f, 0.80f, 0.18f);
                L(0.20f, 0.18f, 0.22f, 0.55f); L(0.80f, 0.18f, 0.78f, 0.55f);
                L(0.22f, 0.55f, 0.50f, 0.90f); L(0.78f, 0.55f, 0.50f, 0.90f);
                ci.DrawCircle(P(0.5f, 0.46f), sx * 0.07f, c);   // Orta kabara
                break;
        }
    }
}
