/*
 * Shows one item slot as a Godot panel: a bag, equipment, bank, boy-bank or pouch slot, chosen by
 * flags. It draws the item's icon, quantity, upgrade, rarity, new-item and lock markers, and a
 * cooldown sweep. Right clicks and drag-and-drop go to the owning ItemsUi. _Ready builds the child
 * nodes and then replays Set, because a Set call made before _Ready only stores the item. A
 * dragged slot is encoded as a string tag such as "bag:3" or "split:3". Accepts parses that tag on
 * the target slot, and ItemsUi.OnDrop carries out the move.
 */
using System;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Bir eşya yuvası: çanta, ekipman, banka, kasa ya da torba; eşyalar sürükle-bırak ile taşınır.</summary>
public partial class ItemSlotControl : PanelContainer
{
    public static readonly int BagSize = HudStyle.Px(56);    // eşya yuvası
    public static readonly int EquipSize = HudStyle.Px(64);
    private static readonly StringName PCd = "cd";
    public ItemsUi? Ui { get; set; }

    public bool IsEquip { get; set; }
    public int Index { get; set; }
    /// <summary>
    /// Always gives the bag size, even for equipment slots, which are drawn at EquipSize.
    /// </summary>
    public static int SlotSize => BagSize;
    public bool IsBank { get; set; }          // hesap deposu yuvası
    public bool IsPouch { get; set; }         // torba yuvası
    /// <summary>Kasa yuvası.</summary>
    public bool IsBoyBank { get; set; }

    /// <summary>
    /// The kind flags are not kept exclusive. A slot counts as a bag only when none of the other
    /// four is set.
    /// </summary>
    public bool IsBag => !IsEquip && !IsBank && !IsPouch && !IsBoyBank;

    /// <summary>Ekipman yuvası bu sınıf için kullanılamaz.</summary>
    public bool Unavailable { get; set; }

    public ItemSlotInfo? Item { get; private set; }
    public ItemTemplateInfo? Template { get; private set; }

    /// <summary>
    /// The flags are checked in the order eq, bank, pouch, boy. A bank slot with Index 5 gives
    /// "bank:5", and Accepts matches these prefixes.
    /// </summary>
    public string DragTag => $"{(IsEquip ? "eq" : IsBank ? "bank" : IsPouch ? "pouch" : IsBoyBank ? "boy" : "bag")}:{Index}";

    private IconView _icon = null!;
    private Label _qty = null!;
    private Label _cd = null!;
    private Label _plus = null!;
    private Label _req = null!;
    private Label _quest = null!;                 // görev eşyasında "!"
    private PanelContainer _plusBadge = null!;
    private ColorRect _sweep = null!;
    private ColorRect _redShade = null!;
    private ShaderMaterial _sweepMat = null!;
    private StyleBoxFlat _box = null!;
    private bool _hover;
    private bool _fresh;
    private bool _dim;                            // soluk gösterim
    private bool _locked;                         // kilitli eşya — gri ton + kilit simgesi
    private bool _unusable;                       // kullanılamıyor: kırmızı ton + ikonun altında sebep
    private bool _dragSource;                     // sürükleme KAYNAĞI — yarı saydam
    /// <summary>
    /// Starts at -1 so the first SetCooldown call always writes the label, because secs is never
    /// negative.
    /// </summary>
    private int _cdShown = -1;
    private int _dropState;                       // bırakma belirteci: 0 yok, 1 kabul, -1 ret
    private int _targetHint;                      // hedef vurgusu: 0 yok, 1 iyi, 2 kötü, diğer altın
    /// <summary>
    /// A value of -1 is at least 1 away from any fraction in 0..1, so the next SetCooldown call
    /// always passes its threshold and redraws the sweep.
    /// </summary>
    private float _cdFrac = -1f;
    /// <summary>
    /// Fades from 1 to 0 over 0.6 seconds in _Process.
    /// </summary>
    private float _glow;                          // yeni gelen eşyanın sönen parıltısı (SetFresh belirler)

    public override void _Ready()
    {
        // Equipment slots use the larger size. This is read only here, so IsEquip must be set
        // before the node enters the tree.
        int size = IsEquip ? EquipSize : BagSize;
        CustomMinimumSize = new Vector2(size, size);
        MouseFilter = MouseFilterEnum.Stop;

        _box = HudStyle.SlotFlat(HudStyle.BronzeDark, 1);
        // The 3-pixel margins on each side match the inner control being 6 pixels smaller than the
        // slot.
        _box.ContentMarginTop = _box.ContentMarginBottom = _box.ContentMarginRight = _box.ContentMarginLeft = 3;
        AddThemeStyleboxOverride("panel", _box);
        TooltipText = " ";          // boş olmayan herhangi bir metin; çizim _MakeCustomTooltip'te

        // The inner control and its overlays ignore the mouse, so hover, drag and drop events
        // reach this panel.
        var inner = new Control
        {
            MouseFilter = MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(size - 6, size - 6),
        };
        AddChild(inner);

        _icon = new IconView { Visible = false };
        _icon.SetAnchorsPreset(LayoutPreset.FullRect);
        inner.AddChild(_icon);

        // Kullanılamayan eşyada ikonun üstüne kırmızı ton.
        _redShade = new ColorRect { Color = new Color(0.75f, 0.12f, 0.08f, 0.30f), MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _redShade.SetAnchorsPreset(LayoutPreset.FullRect);
        inner.AddChild(_redShade);

        _sweepMat = ActionSlot.NewSweepMaterial();
        _sweep = new ColorRect { Material = _sweepMat, Color = Colors.White, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _sweep.SetAnchorsPreset(LayoutPreset.FullRect);
        inner.AddChild(_sweep);

        _qty = HudStyle.Bold("", 11, Colors.White, 3);
        _qty.HorizontalAlignment = HorizontalAlignment.Right;
        _qty.VerticalAlignment = VerticalAlignment.Bottom;
        _qty.SetAnchorsPreset(LayoutPreset.FullRect);
        _qty.OffsetRight = 2;
        _qty.OffsetBottom = 3;
        inner.AddChild(_qty);

        // Kullanılamama sebebi ikonun altında.
        _req = HudStyle.Bold("", 10, HudStyle.Bad, 3);
        _req.VerticalAlignment = VerticalAlignment.Bottom;
        _req.SetAnchorsPreset(LayoutPreset.FullRect);
        _req.OffsetLeft = -1;
        _req.OffsetBottom = 3;
        inner.AddChild(_req);

        _quest = HudStyle.Bold("!", 11, new Color("ffd75e"), 3);
        _quest.Position = new Vector2(0, -4);
        _quest.Visible = false;
        inner.AddChild(_quest);

        _plusBadge = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _plusBadge.Position = new Vector2(-3, -3);
        _plusBadge.AddThemeStyleboxOverride("panel", HudStyle.Badge(new Color(0.12f, 0.08f, 0.05f, 0.92f)));
        _plus = HudStyle.Bold("", 10, Colors.White, 3);
        _plusBadge.AddChild(_plus);
        inner.AddChild(_plusBadge);

        _cd = HudStyle.Bold("", 13, Colors.White, 5);
        _cd.HorizontalAlignment = HorizontalAlignment.Center;
        _cd.VerticalAlignment = VerticalAlignment.Center;
        _cd.SetAnchorsPreset(LayoutPreset.FullRect);
        inner.AddChild(_cd);

        GuiInput += OnGuiInput;
        MouseEntered += () =>
        {
            _hover = true;
            // The `== true` comparison also covers a null Ui. When MarkSeen reports the item as
            // newly seen, the new-item dot is cleared on the first hover.
            if ((Ui?.State.MarkSeen(Item)) == true) SetFresh(false);
            // Hovering a bag item highlights the equipment slot it would go to. MouseExited clears
            // that highlight with the same template.
            if (IsBag && Template != null) Ui?.HintEquipTarget(Template, true);
            ApplyBorder();
        };
        MouseExited += () =>
        {
            _hover = false;
            // Clears the drop marker, since _CanDropData is no longer called once the cursor
            // leaves.
            _dropState = 0;
            if (IsBag && Template != null) Ui?.HintEquipTarget(Template, false);
            ApplyBorder();
        };

        // Replays any item and template that Set stored before _Ready, when the child nodes did
        // not exist yet.
        Set(Item, Template);
    }

    public void Set(ItemSlotInfo? item, ItemTemplateInfo? template)
    {
        // Compares item ids, so two empty slots give false. The glow only animates when a
        // different item arrives, not on refreshes of the same item.
        bool changed = Item?.ItemId != item?.ItemId;
        Item = item;
        Template = template;
        // Before _Ready there are no child nodes, so the values are only stored.
        if (_icon == null) return;

        bool hasItem = item.HasValue && template != null;
        _icon.Visible = hasItem;
        // A quantity of 1 shows no number.
        _qty.Text = hasItem && item!.Value.Quantity > 1 ? NumText.Int(item.Value.Quantity) : "";
        int plus = hasItem ? item!.Value.Upgrade : 0;
        _plus.Text = plus > 0 ? $"+{plus}" : "";
        _plusBadge.Visible = plus > 0;
        _plus.AddThemeColorOverride("font_color", ItemState.UpgradeColor(plus));
        _quest.Visible = hasItem && template!.Type == ItemType.Quest;
        if (hasItem) _icon.SetItem(template!);

        // The new-item state is kept only for bag slots. Other slots always clear it.
        SetFresh(hasItem && IsBag && Ui?.State.IsFresh(item) == true, changed);

        // Equipment and pouch slots are never tinted red. A null reason means the item is usable
        // or the slot is empty.
        string? reason = hasItem && !IsEquip && !IsPouch && Ui != null ? Ui.UnusableReason(template!) : null;
        _unusable = reason != null;
        _redShade.Visible = _unusable;
        _req.Text = reason ?? "";

        // Empty bag, bank and boy-bank slots get an empty text, so Godot shows no tooltip for
        // them.
        TooltipText = hasItem ? template!.Name
            : IsEquip ? $"{Texts.SlotName((EquipSlot)(byte)Index)} (boş){(Unavailable ? " · sınıfın bu yuvayı kullanmaz" : "")}"
            : IsPouch ? "Torba yuvası: çantadan torba (Deri Torba, Keçe Heybe) sürükle ya da torbaya sağ tıkla; çantaya yuva ekler." : "";
        _cdFrac = -1f;   // ikon değişince yeniden kur
        ApplyBorder();
    }

    private void SetFresh(bool on, bool animate = false)
    {
        // Returns early when the state is unchanged. A Set call on an item that is still new
        // therefore does not restart the glow. The glow starts only on the switch to on, and only
        // with animate.
        if (_fresh == on) return;
        _fresh = on;
        if (on && animate) _glow = 1f;   // yalnız eşya değiştiğinde parlar
        QueueRedraw();
    }

    public void SetDim(bool dim)
    {
        if (_dim == dim) return;
        _dim = dim;
        ApplyModulate();
    }

    public void SetLocked(bool locked)
    {
        if (_locked == locked) return;
        _locked = locked;
        ApplyModulate();
        QueueRedraw();
    }

    public void SetTargetHint(int state)
    {
        if (_targetHint == state) return;
        _targetHint = state;
        QueueRedraw();
    }

    private void ApplyModulate()
    {
        // A drag source takes precedence: alpha 0.4 beats the dim 0.25. Locking only greys out the
        // colour channels.
        float a = _dragSource ? 0.4f : _dim ? 0.25f : 1f;
        Modulate = _locked ? new Color(0.5f, 0.5f, 0.5f, a) : new Color(1f, 1f, 1f, a);
    }

    // Kenar rengi ve kalınlığı nadirliğe göre, hover'da altın.
    private void ApplyBorder()
    {
        if (_box == null) return;
        bool hasItem = Item.HasValue && Template != null;
        ItemRarity rarity = hasItem ? Template!.Rarity : ItemRarity.Common;
        // Border width is 2 for Good and Rare, 3 for Epic, and 1 otherwise. Hover raises it to at
        // least 2, so a hovered Epic stays 3 and a hovered Common becomes 2.
        int w = hasItem ? (rarity switch { ItemRarity.Good or ItemRarity.Rare => 2, ItemRarity.Epic => 3, _ => 1 }) : 1;
        _box.BorderWidthTop = _box.BorderWidthBottom = _box.BorderWidthRight = _box.BorderWidthLeft
            = _hover ? Math.Max(2, w) : w;
        _box.BorderColor = _hover ? HudStyle.GoldBright : hasItem ? ItemState.RarityColor(rarity) : HudStyle.BronzeDark;
        // Rare ve üstünde hücreye çok hafif nadirlik tonu; diğerlerinde koyu zemin.
        _box.BgColor = hasItem && (byte)rarity >= (byte)ItemRarity.Rare
            ? new Color(ItemState.RarityColor(rarity).Darkened(0.82f), 1f)
            : new Color(0.07f, 0.06f, 0.05f, 1f);
        QueueRedraw();
    }

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        bool hasItem = Item.HasValue && Template != null;

        // Uncommon ve üstü eşyada nadirlik renginde hale.
        if (hasItem && (byte)Template!.Rarity >= (byte)ItemRarity.Good && HudStyle.Glow != null)
        {
            var glowColor = ItemState.RarityColor(Template.Rarity);
            glowColor.A = Template.Rarity == ItemRarity.Good ? 0.35f : 0.6f;
            DrawTextureRect(HudStyle.Glow!, rect, false, glowColor);
        }

        // Boş ekipman yuvası: yuvanın silueti; kullanılamıyorsa çapraz tarama.
        if (!hasItem && IsEquip)
        {
            if (Unavailable)
            {
                // Yasak yuva: çapraz tarama
                for (float dx = -Size.Y; dx < Size.X; dx += 6f)
                {
                    Vector2 a = dx < 0 ? new Vector2(0, -dx) : new Vector2(dx, 0);
                    Vector2 b = dx + Size.Y > Size.X ? new Vector2(Size.X, Size.X - dx) : new Vector2(dx + Size.Y, Size.Y);
                    DrawLine(a, b, new Color(HudStyle.Bronze, 0.45f), 1f);
                }
            }
            else
            {
                // The glyph fills the rect shrunk by 20% of the width on each side.
                EquipGlyphs.Draw(this, (EquipSlot)(byte)Index, rect.Grow(-Size.X * 0.2f), new Color(0.80f, 0.76f, 0.68f, 0.35f));
            }
        }

        // Boş torba yuvası: torba silueti (gövde çemberi + ağız çizgisi).
        if (!hasItem && IsPouch)
        {
            Color ink = new Color(0.80f, 0.76f, 0.68f, 0.35f);
            // The body circle sits at 60% of the height with a radius of 24% of the width. The
            // mouth line spans 38% to 62% of the width at 30% of the height.
            DrawArc(new Vector2(Size.X / 2, Size.Y * 0.6f), Size.X * 0.24f, 0, Mathf.Tau, 16, ink, 1.5f, true);
            DrawLine(new Vector2(Size.X * 0.38f, Size.Y * 0.30f), new Vector2(Size.X * 0.62f, Size.Y * 0.30f), ink, 1.5f);
        }

        // Nadirlik işareti — sağ alt köşede: Rare 1, Epic 2 küçük daire.
        if (hasItem && (byte)Template!.Rarity >= (byte)ItemRarity.Rare)
        {
            var tint = ItemState.RarityColor(Template.Rarity);
            Color edge = tint.Lightened(0.25f);
            // The dots step 6 pixels left from 5 pixels inside the bottom-right corner. Each one
            // is a black ring around a lightened rarity colour.
            int count = Template.Rarity == ItemRarity.Epic ? 2 : 1;
            for (int i = 0; i < count; i++)
            {
                var pos = new Vector2(Size.X - 5 - i * 6, Size.Y - 5);
                DrawCircle(pos, 2.4f, Colors.Black);
                DrawCircle(pos, 1.7f, edge);
            }
        }

        // Yeni eşya noktası (sağ üst) ve sönen parıltı çerçevesi.
        if (_fresh)
        {
            var c = new Vector2(Size.X - 5, 5);
            DrawCircle(c, 3.4f, Colors.Black);
            DrawCircle(c, 2.6f, HudStyle.GoldBright);
            // The frame is drawn only while the glow is still fading, at up to 0.8 alpha.
            if (_glow > 0f) DrawRect(rect.Grow(-1), new Color(HudStyle.GoldBright, _glow * 0.8f), false, 2f);
        }

        // Kilitli eşya — kilit simgesi (sağ üst)
        if (_locked)
        {
            // The lock body is a 9 by 7 rectangle that starts 4 pixels down. The shackle is the
            // arc from pi to tau, which is the upper half because y points down.
            const float lw = 9, lh = 7;
            var o = new Vector2(Size.X - lw - 3, 3);
            DrawRect(new Rect2(o.X, o.Y + 4, lw, lh), new Color("e8e0cc"));
            DrawArc(new Vector2(o.X + lw / 2, o.Y + 4), 3, Mathf.Pi, Mathf.Tau, 8, new Color("e8e0cc"), 1.5f);
        }

        // Bırakma belirteci: yeşil = kabul, kırmızı = ret; yoksa hedef vurgusu (iyi/kötü/altın).
        if (_dropState != 0) HudStyle.DrawDashedRect(this, rect.Grow(-1), _dropState > 0 ? HudStyle.Good : HudStyle.Bad, 2, 4);
        else if (_targetHint != 0) HudStyle.DrawDashedRect(this, rect.Grow(-1), _targetHint == 1 ? HudStyle.Good : _targetHint == 2 ? HudStyle.Bad : HudStyle.GoldBright, 2, 4);
    }

    public override void _Process(double delta)
    {
        if (_glow <= 0f) return;
        // For example, a 0.016-second frame lowers the glow by about 0.027. Redraws stop once it
        // reaches 0, because the early return skips them.
        _glow = Mathf.Max(0f, _glow - (float)delta / 0.6f);
        QueueRedraw();
    }

    /// <summary>Yuvadaki eşyanın bekleme süresini gösterir:
    /// ikona radyal süpürme + üzerinde geri sayım.</summary>
    public void SetCooldown(double remaining, double total = 0)
    {
        if (_cd == null) return;
        // For example, remaining 3 and total 12 gives 0.25. Remaining time of 0.05 or less counts
        // as finished and hides both the sweep and the number.
        float f = remaining > 0.05 && total > 0 ? (float)Math.Clamp(remaining / total, 0, 1)
            : remaining > 0.05 ? 1f : 0f;   // total bilinmiyorsa süpürme dolu; geri sayım remaining'den gelir
        // The small threshold avoids resetting the shader parameter for changes too small to see.
        if (Mathf.Abs(f - _cdFrac) > 0.003f)
        {
            _cdFrac = f;
            _sweep.Visible = f > 0;
            if (f > 0) _sweepMat.SetShaderParameter(PCd, f);
        }
        // Rounds up, so 2.3 seconds left shows "3". The label is rewritten only when the whole
        // second changes.
        int secs = remaining > 0.05 ? (int)Math.Ceiling(remaining) : 0;
        if (secs == _cdShown) return;
        _cdShown = secs;
        _cd.Text = secs > 0 ? NumText.Int(secs) : "";
    }

    private void OnGuiInput(InputEvent e)
    {
        // Only the press of the right button counts. AcceptEvent keeps the click from reaching
        // controls underneath. Ui must be assigned by then.
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Right && mb.Pressed)
        {
            Ui!.OnSlotRightClick(this);
            AcceptEvent();
        }
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // Returning a Nil variant means an empty slot starts no drag.
        if (Item == null || Template == null) return default;
        // Shift ile çantadan sürükleme: yığını böl
        bool splitMode = IsBag && Input.IsKeyPressed(Key.Shift) && Item.Value.Quantity > 1;
        var preview = IconView.ForItem(Template, 34);
        if (splitMode)
        {
            var lbl = HudStyle.Bold("böl", 10, HudStyle.GoldBright, 4);
            lbl.Position = new Vector2(2, 20);
            preview.AddChild(lbl);
        }
        SetDragPreview(preview);
        // The source stays faded until NotificationDragEnd, which arrives whether the drop lands
        // or is cancelled.
        _dragSource = true;
        ApplyModulate();
        // A split drag carries "split:3" instead of "bag:3", so targets can tell the two apart.
        return splitMode ? $"split:{Index}" : DragTag;
    }

    public override void _Notification(int what)
    {
        if (what == NotificationDragEnd)   // bırakıldı / iptal
        {
            if (_dragSource) { _dragSource = false; ApplyModulate(); }
            if (_dropState != 0) { _dropState = 0; QueueRedraw(); }
        }
    }

    /// <summary>Eşyanın kendi ipucu paneli; imleç ekranın solundaysa buna göre yerleşim bağlamı verilir.</summary>
    public override GodotObject? _MakeCustomTooltip(string forText)
    {
        if (Template == null || forText.Length == 0) return null;
        Vector2 mp = GetViewport().GetMousePosition();
        var ctx = Ui?.TipContext(Template, Item?.Quantity ?? 1, Item?.Upgrade ?? 0, IsBag,
            mp.X < GetViewportRect().Size.X / 2f) ?? default;
        // Bank and boy-bank items always show a comparison and are never marked as in the bag or
        // equipped. Pouch items are only cleared of those two marks.
        if (IsBank || IsBoyBank) ctx = ctx with { Compare = true, InBag = false, Equipped = false };
        if (IsPouch) ctx = ctx with { InBag = false, Equipped = false };
        return ItemTooltip.Build(Template, Ui?.State, ctx);
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        bool ok = Accepts(data);
        // A string tag from another slot shows green or red. The slot's own tag, or data that is
        // not a string, shows no marker.
        int state = data.VariantType == Variant.Type.String && data.AsString() != DragTag ? (ok ? 1 : -1) : 0;
        if (state != _dropState) { _dropState = state; QueueRedraw(); }
        return ok;
    }

    private bool Accepts(Variant data)
    {
        if (data.VariantType != Variant.Type.String) return false;
        string tag = data.AsString();
        if (tag == DragTag) return false;
        // Parses "bag:7" to 7, and gives -1 for any other tag. The source template is looked up
        // only for bag sources.
        int bagIdx = tag.StartsWith("bag:", StringComparison.Ordinal) && int.TryParse(tag.AsSpan(4), out int n) ? n : -1;
        var src = bagIdx >= 0 ? Ui?.State.Template(Ui.State.Bag[bagIdx]?.TemplateId) : null;
        if (IsEquip)
        {
            // Equipment accepts only bag items whose template fits this slot index.
            if (bagIdx < 0) return false;   // ekipmana yalnız çantadan
            return src != null && ItemsUi.FitsSlot(src, (EquipSlot)(byte)Index);
        }
        if (IsPouch) return src != null && src.Type == ItemType.Pouch;   // yalnız torba kabul edilir
        // Bank slots take items from the bag or from other bank slots, but not from the boy-bank,
        // and the reverse holds for boy-bank slots.
        if (IsBank) return bagIdx >= 0 || tag.StartsWith("bank:", StringComparison.Ordinal);   // çantadan ya da banka içinden
        if (IsBoyBank) return bagIdx >= 0 || tag.StartsWith("boy:", StringComparison.Ordinal);   // çantadan ya da kasa içinden
        // Çantaya: çanta, ekipman, banka, kasa, torba ve takas kaynakları; bölme yalnız başka yuvaya
        if (bagIdx < 0 && !tag.StartsWith("eq:", StringComparison.Ordinal) && !tag.StartsWith("bank:", StringComparison.Ordinal)
            && !tag.StartsWith("boy:", StringComparison.Ordinal) && !tag.StartsWith("pouch:", StringComparison.Ordinal)
            && !tag.StartsWith("takas-", StringComparison.Ordinal))
        {
            // Bag slot 2 rejects "split:2" but accepts "split:5". Any other unrecognised prefix is
            // rejected, while all the listed source prefixes are accepted.
            if (tag.StartsWith("split:", StringComparison.Ordinal)) return tag != $"split:{Index}";
            return false;
        }
        return true;
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        // Clears the marker before handing off. Whether Shift is held at the moment of the drop is
        // passed to OnDrop.
        _dropState = 0;
        QueueRedraw();
        Ui!.OnDrop(data.AsString(), this, Input.IsKeyPressed(Key.Shift));
    }
}
