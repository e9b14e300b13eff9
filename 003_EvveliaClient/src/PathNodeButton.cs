/*
 * Draws one node of the path graph and forwards clicks on it to its owning PathWindow. The caller
 * works out the node's state (rank, whether the point and chain requirements are met, whether a
 * point can be spent now) and passes it in as a fixed Status tuple. Nodes that grant a skill are
 * drawn as a diamond, and the rest as a box showing an icon or an abbreviation. A "mini" copy used
 * inside tooltips draws only the base shape and ignores the mouse. A full node can animate a
 * pulse, show a custom tooltip, and report hover and clicks to its owner.
 */
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Yol grafiğindeki tek bir yetenek düğümü.
/// Beceri veren düğümler elmas, diğerleri kutu olarak çizilir.
/// </summary>
public partial class PathNodeButton : Control
{
    public PathNodeInfo Node { get; }
    private readonly PathInfo _path;
    public (int Rank, bool FinOk, bool ChainOk, bool CanSpend, int FinTotal) Status { get; }
    private readonly bool _mini;       // ipucu penceresindeki küçük kopya
    private readonly Texture2D? _tex;
    private bool _hover;
    private bool _selected;            // seçili düğüm kesikli çerçeveyle çizilir
    private PathWindow? _owner;
    private float _pulse;

    /// <summary>
    /// This parameterless constructor builds an inert mini node with no path and no owner, so it
    /// ignores input and draws only a placeholder.
    /// </summary>
    public PathNodeButton()
        : this(new PathNodeInfo("", "", "", 1, 1, null, null), null, (0, false, false, false, 0), true, null!)
    { }

    public PathNodeButton(PathNodeInfo n, PathInfo path, (int Rank, bool FinOk, bool ChainOk, bool CanSpend, int FinTotal) status, bool mini, PathWindow owner)
    {
        Node = n; _path = path; Status = status; _mini = mini; _owner = owner;
        // Yola yerli yetenekleri, ikon eşlemesindeki etiketlerle birleştirip ikon arıyoruz.
        var known = path?.Nodes.Where(x => x.GrantSkill != null).Select(x => (k: x.GrantSkill!, label: x.Name)) ?? [];
        _tex = UiIcons.PathNode(n.Description, n.GrantSkill, known.Concat(UiIcons.KnownSkills));

        // A mini copy ignores the mouse, so the tooltip it sits in does not take hover or clicks.
        MouseFilter = mini ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
        // A non-empty TooltipText is what makes Godot call _MakeCustomTooltip. Mini nodes get an
        // empty string, so they never show a tooltip.
        TooltipText = mini ? "" : n.Name;// kendi özel ipucumuzu kullanıyoruz
        MouseEntered += () =>
        {
            _hover = true;
            _owner?.Hovered(Node.Id);
            QueueRedraw();
        };
        MouseExited += () => { _hover = false; QueueRedraw(); };
        // Per-frame processing runs only for spendable full-size nodes, because only those draw
        // the pulse that _Process advances.
        SetProcess(!mini && Status.CanSpend);// yalnız harcanabilenlerin parıltısı döner
    }

    public void SetSelected(bool on)
    {
        // Returning early here avoids a redraw when the selection state has not changed.
        if (_selected == on) return;
        _selected = on;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        _pulse += (float)delta;
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent e)
    {
        // Only a left-button press on a node that has an owner reacts. The node is always selected
        // first, and a point is spent only if Status allows it; otherwise an error sound plays.
        // AcceptEvent stops the click from reaching controls underneath.
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.Pressed && _owner != null)
        {
            _owner.Select(Node.Id);
            if (Status.CanSpend) _owner.Spend(Node.Id);
            else Sfx.Ui("ui_error", -16f);
            AcceptEvent();
        }
    }

    public override GodotObject? _MakeCustomTooltip(string forText)
    {
        if (forText.Length == 0) return null;
        var box = ItemTooltip.Column(240);
        box.AddChild(ItemTooltip.Label(Node.Name, 14, HudStyle.GoldBright, bold: true));
        box.AddChild(ItemTooltip.Label($"{Node.Tier}. kat · rütbe {Status.Rank}/{Node.MaxRank}", 11, HudStyle.Gold));
        box.AddChild(new HSeparator());
        foreach (var (t, c) in PathTexts.EffectLines(Node, Status.Rank))
            box.AddChild(ItemTooltip.Label(ItemTooltip.Wrap(t, 40), 12, c));
        if (!Status.FinOk) box.AddChild(ItemTooltip.Label($"✕ Yola {Status.FinTotal} puan harcanmalı", 11, ItemTooltip.Worse));
        // The prerequisite is found by matching Node.Requires against the path's node ids. If no
        // node matches, only the "Önce: " prefix is shown.
        if (!Status.ChainOk) box.AddChild(ItemTooltip.Label("✕ Önce: " + _path?.Nodes.FirstOrDefault(x => x.Id == Node.Requires)?.Name, 11, ItemTooltip.Worse));
        box.AddChild(ItemTooltip.Label(Status.CanSpend ? "Tıkla: 1 puan harca" : Status.Rank >= Node.MaxRank ? "En yüksek rütbe" : "Şimdilik alınamaz", 11, HudStyle.Muted));
        return box;
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        var (rank, finOk, chainOk, canSpend, _) = Status;
        bool maxed = rank >= Node.MaxRank;
        // A node counts as locked only at full size, only when a requirement is unmet, and only
        // while its rank is 0. Once a node has a rank, it never shows the lock.
        bool locked = !_mini && (!finOk || !chainOk) && rank == 0;

        // The rim colour follows a priority order: maxed, then ranked, then spendable, then the
        // default. Mini copies override this using only whether the node grants a skill.
        var rim = maxed ? HudStyle.GoldBright
                : rank > 0 ? HudStyle.Gold
                : canSpend ? HudStyle.Bronze
                : HudStyle.BronzeDark;
        if (_mini) rim = Node.GrantSkill != null ? HudStyle.Gold : HudStyle.Bronze;
        int frameW = maxed || _selected ? 3 : 2;
        // Zemin: rütbe alınmışsa sıcak ton.
        var fill = rank > 0 ? new Color(0.22f, 0.16f, 0.07f) : new Color(0.07f, 0.06f, 0.05f, 0.96f);

        if (Node.GrantSkill != null)
        {
            // Beceri veren düğüm → elmas.
            var c = r.GetCenter();
            // The radius comes from the width alone, so the diamond assumes a square control. Its
            // vertices run top, right, bottom, left.
            float rad = Size.X / 2f;
            var diamond = new[] { c + new Vector2(0, -rad), c + new Vector2(rad, 0), c + new Vector2(0, rad), c + new Vector2(-rad, 0) };
            DrawColoredPolygon(diamond, fill);
            // The first vertex is repeated at the end so the outline closes.
            DrawPolyline([.. diamond, diamond[0]], rim, frameW, true);
            // The icon rectangle is 1.24 times the radius, centred. For a 64 px node the radius is
            // 32, so the icon is about 39.7 px square.
            var ir = new Rect2(c - new Vector2(rad, rad) * 0.62f, new Vector2(rad, rad) * 1.24f);
            if (_tex != null)
                DrawTextureRect(_tex, ir, false, locked ? new Color(0.4f, 0.4f, 0.4f) : Colors.White);
        }
        else if (_tex != null)
        {
            DrawStyleBox(HudStyle.SlotFlat(_mini ? rim : rim, frameW, fill), r);
            float pad = _mini ? 2f : 5f;
            // The icon tint is grey 0.4 when locked, white when ranked or mini, and otherwise
            // dimmed to 0.8.
            DrawTextureRect(_tex, r.Grow(-pad), false,
                locked ? new Color(0.4f, 0.4f, 0.4f) : (rank > 0 || _mini) ? Colors.White : new Color(0.8f, 0.8f, 0.8f));
        }
        else
        {
            // İkonu olmayan düğüm: kutunun ortasına adın kısaltması yazılır.
            DrawStyleBox(HudStyle.SlotFlat(rim, frameW, fill), r);
            var font = ThemeDB.FallbackFont;
            int fs = _mini ? 11 : HudStyle.Px(26);
            string txt = SkillSlot.IconText(Node.Name);
            var ms = font.GetStringSize(txt, fontSize: fs);
            // The text is centred horizontally, with its baseline placed 0.35 × the font size
            // below the vertical centre.
            DrawString(font, new Vector2((Size.X - ms.X) / 2f, Size.Y / 2f + fs * 0.35f), txt,
                fontSize: fs, modulate: locked ? new Color(HudStyle.Muted, 0.6f) : rank > 0 ? HudStyle.GoldBright : HudStyle.TextLight);
        }
        // Mini copies stop here, skipping the selection, pulse, lock and rank overlays.
        if (_mini) return;

        if (_selected)
            HudStyle.DrawDashedRect(this, r.Grow(4), HudStyle.GoldBright, 1.5f);

        // Şimdi harcanabilen: nabız çerçeve + sağ üstte artı.
        if (canSpend)
        {
            // The pulse swings between 0 and 1 at 4 rad/s, about 1.57 s per cycle. The border
            // therefore grows 2 to 4 px and its alpha moves between 0.35 and 0.75.
            float pulse = 0.5f + 0.5f * Mathf.Sin(_pulse * 4f);
            DrawRect(r.Grow(2 + 2 * pulse), new Color(HudStyle.GoldBright, 0.35f + 0.4f * pulse), false, 2);
            // The plus badge is centred 9 px in from the top-right corner, with a radius of 8.
            var pp = new Vector2(Size.X - 9, 9);
            DrawCircle(pp, 8, HudStyle.Ink);
            DrawLine(pp - new Vector2(4, 0), pp + new Vector2(4, 0), HudStyle.GoldBright, 2);
            DrawLine(pp - new Vector2(0, 4), pp + new Vector2(0, 4), HudStyle.GoldBright, 2);
        }
        if (locked)
        {
            // Sol altta kilit.
            var lp = new Vector2(5, Size.Y - 15);
            DrawRect(new Rect2(lp.X - 3, lp.Y - 3, 17, 17), new Color(0, 0, 0, 0.8f));
            DrawRect(new Rect2(lp.X - 1, lp.Y + 3, 11, 8), new Color("d9d2c0"));
            // The arc from Pi to Tau is the upper half in Godot's y-down space, forming the lock's
            // shackle above its 11×8 body.
            DrawArc(lp + new Vector2(4.5f, 3), 3.5f, Mathf.Pi, Mathf.Tau, 8, new Color("d9d2c0"), 1.5f);
        }

        // Rütbe: sağ altta siyah şeridin içinde.
        string rt = $"{rank}/{Node.MaxRank}";
        var fn = ThemeDB.FallbackFont;
        int rfs = 10;
        // The strip is the text width plus 8 px. The text sits 4 px in from the strip's left edge,
        // with its baseline 4 px above the strip's bottom.
        float rw = fn.GetStringSize(rt, fontSize: rfs).X + 8;
        var rb = new Rect2(Size.X - rw + 4, Size.Y - rfs - 2, rw, rfs + 4);
        DrawRect(rb, new Color(0, 0, 0, 0.8f));
        DrawString(fn, new Vector2(rb.Position.X + 4, rb.End.Y - 4), rt, fontSize: rfs,
            modulate: maxed ? HudStyle.GoldBright : rank > 0 ? HudStyle.Gold : HudStyle.Muted);
    }
}
