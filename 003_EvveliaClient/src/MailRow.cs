/*
 * Draws the rows of a mail list and the attachment slots of a mail being written. MailRow is a
 * toggle button whose borders and custom drawing follow the read flag: unread mail gets a gold
 * dot, brighter colours and a lighter border. Each row shows the subject, the sender and a
 * one-line body preview, cut with an ellipsis to fit. MailAttachSlot is either an empty hole
 * (BagSlot -1) that accepts dragged "bag:N" data through the window's CanAttach and TryAttach, or
 * a filled slot that shows the item and calls Detach on a left click. BagSlot and Items are read
 * only in _Ready, so they must be set before the node enters the tree.
 */
using System;
using System.Globalization;
using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Posta listesi kalemi: okundu/okunmamis, eki var mi —
/// sekme acmadan listeden okunur.
/// </summary>
public partial class MailRow : Button
{
    private readonly MailInfo _m;

    public MailRow(MailInfo m)
    {
        _m = m;
        ToggleMode = true;
        FocusMode = FocusModeEnum.None;
        ClipText = true;
        CustomMinimumSize = new Vector2(0, HudStyle.Px(80));
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var n = HudStyle.Flat(m.Read ? new Color("1e1712") : new Color("2c2114"),
            m.Read ? HudStyle.BronzeDark : HudStyle.Bronze, 1, 4, 0, 0);
        AddThemeStyleboxOverride("normal", n);
        AddThemeStyleboxOverride("hover", HudStyle.Flat(HudStyle.Leather, HudStyle.Bronze, 1, 4, 0, 0));
        AddThemeStyleboxOverride("pressed", HudStyle.Flat(new Color("4a3620"), HudStyle.GoldBright, 2, 4, 0, 0));
        AddThemeStyleboxOverride("hover_pressed", HudStyle.Flat(new Color("55402a"), HudStyle.GoldBright, 2, 4, 0, 0));
        AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        TooltipText = $"{m.From}: {(m.Subject.Length > 0 ? m.Subject : "(konusuz)")}";
    }

    /// <summary>
    /// Returns s unchanged when it fits. Otherwise it drops the last character until s plus "…"
    /// fits, but it stops at one character, so a very narrow width can still overflow.
    /// </summary>
    private static string Fit(Font f, string s, int size, float width)
    {
        if (f.GetStringSize(s, HorizontalAlignment.Left, -1, size).X <= width) return s;
        while (s.Length > 1 && f.GetStringSize(s + "…", HorizontalAlignment.Left, -1, size).X > width) s = s[..^1];
        return s + "…";
    }

    public override void _Draw()
    {
        base._Draw();
        int p = HudStyle.Px(8);
        var x = p + HudStyle.Px(26);
        // The radius scales with HudStyle.Px, but the +8 and +6 offsets are raw pixels.
        if (!_m.Read) DrawCircle(new Vector2(p + 8, p + 6), HudStyle.Px(4), HudStyle.Gold);
        var fade = _m.Read ? 0.65f : 1f;
        var bold = ThemeDB.FallbackFont;
        var serif = GetThemeFont("font", "MailBody") ?? ThemeDB.FallbackFont;
        // An empty subject is shown as "(konusuz)". The text goes through Fit only when its full
        // width reaches the space left of the right padding.
        var subj = bold.GetStringSize(_m.Subject.Length > 0 ? _m.Subject : "(konusuz)",
            HorizontalAlignment.Left, -1, HudStyle.Px(15)).X >= Size.X - x - p
            ? Fit(bold, _m.Subject.Length > 0 ? _m.Subject : "(konusuz)", HudStyle.Px(15), Size.X - x - p)
            : (_m.Subject.Length > 0 ? _m.Subject : "(konusuz)");
        // The shortened subject is measured again so the sender starts 8 scaled pixels after it.
        // The sender gets only the width that is left, and DrawString clips anything past that.
        var sz = bold.GetStringSize(subj, HorizontalAlignment.Left, -1, HudStyle.Px(15));
        DrawString(bold, new Vector2(x, p + 13), subj, HorizontalAlignment.Left, Size.X - x - p, HudStyle.Px(15),
            _m.Read ? new Color(HudStyle.TextDark, fade) : new Color(HudStyle.Gold));
        DrawString(bold, new Vector2(x + sz.X + HudStyle.Px(8), p + 13), _m.From, HorizontalAlignment.Left,
            Size.X - x - p - sz.X - HudStyle.Px(8), HudStyle.Px(14), new Color(HudStyle.TextDark, fade * 0.85f));
        // The preview adds the attachment count. For example, body "Selam" with 2 items becomes
        // "Selam  · 2 ek", and an empty body gives "(mesaj yok)".
        string body = (_m.Body.Length > 0 ? _m.Body : "(mesaj yok)") +
            (_m.Items.Length > 0 ? $"  · {_m.Items.Length} ek" : "");
        DrawString(serif, new Vector2(x, p + 40), Fit(serif, body, HudStyle.Px(15), Size.X - x - p),
            HorizontalAlignment.Left, -1, HudStyle.Px(15), new Color((_m.Read ? HudStyle.TextDark : HudStyle.Parchment), fade));
    }
}

/// <summary>
/// Ekin yerlesecegi delik: canta esyasi surukle-birak ile eklenir, tiklayinca cikarilir.
/// </summary>
public partial class MailAttachSlot : PanelContainer
{
    public PostWindow Window { get; set; } = null!;
    public ItemState Items { get; set; } = null!;
    public int BagSlot { get; set; } = -1;          // -1 = delik, >=0 = eki tutan bag indeksi

    public override void _Ready()
    {
        int px = HudStyle.Px(64);
        CustomMinimumSize = new Vector2(px, px);
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", HudStyle.SlotTexture(BagSlot < 0)
            ?? (StyleBox)HudStyle.SlotFlat(HudStyle.BronzeDark, 2));
        // If the bag entry at BagSlot is null, the slot gets no icon and falls through to the drag
        // hint tooltip.
        if (BagSlot >= 0 && Items?.Bag[BagSlot] is { } s)
        {
            var t = Items.Template(s.TemplateId);
            AddChild(IconView.ForItem(t, px - 10));
            // The count label is left blank for a quantity of 1 or less, so only stacks show a
            // number.
            var l = HudStyle.Bold(s.Quantity <= 1 ? "" : s.Quantity.ToString(CultureInfo.InvariantCulture),
                11, HudStyle.TextLight, 4);
            l.HorizontalAlignment = HorizontalAlignment.Right;
            l.VerticalAlignment = VerticalAlignment.Bottom;
            l.MouseFilter = MouseFilterEnum.Ignore;
            AddChild(l);
            TooltipText = $"{t?.Name ?? s.TemplateId} ×{s.Quantity} (çıkarmak için tıkla)";
        }
        else TooltipText = "Çanta penceresinden eşyayı buraya sürükle";
        MouseEntered += () => { _hover = true; QueueRedraw(); };
        MouseExited += () => { _hover = false; QueueRedraw(); };
        GuiInput += e =>
        {
            // Only a filled slot responds. Clicking an empty hole does nothing.
            if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } && BagSlot >= 0)
                Window.Detach(BagSlot);
        };
    }

    private bool _hover, _drop;

    /// <summary>
    /// Accepts only string data of the form "bag:&lt;int&gt;". For example, "bag:5" gives slot 5,
    /// while "bag:x" or a non-string gives false and slot -1.
    /// </summary>
    private static bool Tag(Variant data, out int slot)
    {
        slot = -1;
        return data.VariantType == Variant.Type.String && data.AsString() is { } s && s.StartsWith("bag:", StringComparison.Ordinal)
            && int.TryParse(s["bag:".Length..], out slot);
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        // _drop is the "acceptable drag is hovering" flag. A redraw is queued only when it
        // changes, which avoids redrawing on every mouse move.
        bool ok = BagSlot < 0 && Tag(data, out var i) && Window.CanAttach(i);
        if (_drop != ok) { _drop = ok; QueueRedraw(); }
        return ok;
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        // This relies on Godot calling _DropData only after _CanDropData returned true, so the
        // empty-hole check is not repeated here.
        if (Tag(data, out var i)) Window.TryAttach(i);
    }

    public override void _Notification(int what)
    {
        // The highlight stays on after the cursor leaves, so it is cleared when any drag ends,
        // whether or not the drop landed here.
        if (what == NotificationDragEnd && _drop) { _drop = false; QueueRedraw(); }
    }

    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        // An empty hole draws a dashed frame and a plus, turning gold during an acceptable drag. A
        // filled slot draws a frame only while hovered, to show that a click removes the
        // attachment.
        if (BagSlot < 0)
        {
            HudStyle.DrawDashedRect(this, r.Grow(-4), _drop ? HudStyle.GoldBright : HudStyle.BronzeDark,
                1.5f, 4);
            var f = GetThemeDefaultFont();
            DrawString(f, new Vector2(0, Size.Y / 2 + 8), "+", HorizontalAlignment.Center, Size.X, 22,
                _drop ? HudStyle.GoldBright : HudStyle.BronzeDark);
        }
        else if (_hover)
        {
            DrawRect(r.Grow(-1), new Color(HudStyle.Bad, 0.9f), false, 2);   // cikaracagini goster
        }
    }
}
