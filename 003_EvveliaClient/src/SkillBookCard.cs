using System;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using Array = System.Array;

namespace Evvelia.Client;

/// <summary>Kitap'ta bir beceri: simge · ad · rozetler · açıklama · (kilitliyse) ilerleme.
/// Rozet, beceri çubuktaysa kısayolunu, değilse bir çizgi gösterir.
/// Boyutlar HiDPI ölçeği için <see cref="HudStyle.Px"/> üzerinden.</summary>
public partial class SkillBookCard : PanelContainer
{
    private readonly SkillBook _book;
    private readonly Button _chip;
    private readonly Label  _left; // kilitli: "5 seviye kaldı" / "açılıyor"
    private readonly ProgressBar _progress;
    private readonly StyleBoxFlat _box; // seçiliyken çerçeve altın+kalın olsun diye

    public SkillInfo Skill { get; }
    private int _barSlot = -1;
    private bool _new;

    /// <summary>Godot'un istediği varsayılan yapıcı — gerçek kart daima
    /// iki parametreli yapıcıdan geçer.</summary>
    public SkillBookCard()
    {
        // The placeholder skill is unlocked, and _book and _box stay null here.
        Skill = new SkillInfo("", "", "", SkillTarget.Self, 0f, 0, 0f, 0f, 0f, 1,
            false, Array.Empty<SkillEffectInfo>(), 0f, false, false);
    }

    public SkillBookCard(SkillInfo s, SkillBook book)
    {
        Skill = s; _book = book;
        CustomMinimumSize = SkillBook.CardSize;
        MouseFilter = MouseFilterEnum.Stop;
        _box = HudStyle.Flat(new Color(0.09f, 0.072f, 0.058f, 1f), HudStyle.BronzeDark, 1, 5, 6, 5);
        AddThemeStyleboxOverride("panel", _box);
        // Ad satıra sığmıyorsa bile herkes görsün (rozetlerin yerini kaymasın diye
        // sığdırıp kesiyoruz).
        TooltipText = s.Name;

        // Containers ignore the mouse so clicks and double clicks reach the card's _GuiInput.
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8);
        AddChild(row);

        // Simge: gerçek simge ya da harfli yedek.
        var icon = new SkillBookIcon(s, book) { SizeFlagsVertical = SizeFlags.ShrinkBegin };
        row.AddChild(icon);

        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 0); // satırlar arası sıkış ama aynı blok: rozetler yakın
        row.AddChild(col);

        // Ad ile rozet aynı satırda.
        var nameRow = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        // Ad 22 karaktere sığdırılır; tamamı yardım balonunda (TooltipText).
        var title = ItemTooltip.Label(ItemTooltip.Fit(s.Name, 22), 13,
            s.Locked ? HudStyle.Muted : HudStyle.GoldBright, bold: true);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill; // rozeti sağa itsin
        title.ClipText = true;
        nameRow.AddChild(title);
        // Buton (Label değil): tıklanınca çubuktaki yuvası parlasın.
        _chip = HudStyle.Chip(new Button
        {
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(HudStyle.Px(44), 0),
            Name = "Cip",
        });
        _chip.AddThemeFontSizeOverride("font_size", 11);
        // _barSlot is read when the click happens, so the chip highlights whichever slot SetChip
        // set most recently.
        _chip.Pressed += () => _book?.Highlight(_barSlot);
        nameRow.AddChild(_chip);

        col.AddChild(nameRow);
        col.AddChild(ItemTooltip.Label(SkillCard.Meta(s), 11,
            s.Locked ? HudStyle.Muted : new Color("a8c8ff")));
        // Mana maliyeti burada kısa ve belirgin.
        if (s.ManaCost > 0)
            col.AddChild(ItemTooltip.Label($"{s.ManaCost} mana", 11,
                s.Locked ? HudStyle.Muted : HudStyle.ManaBlue));
        col.AddChild(ItemTooltip.Label(TwoLines(s.Description, 38), 11, // kart sabit en-boy
            s.Locked ? new Color(HudStyle.Muted, 0.8f) : HudStyle.TextLight));

        if (s.Locked)
        {
            var bar = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            bar.AddThemeConstantOverride("separation", 6);
            _progress = new ProgressBar
            {
                ShowPercentage = false, MaxValue = 1,
                CustomMinimumSize = new Vector2(HudStyle.Px(120), HudStyle.Px(6)),
                SizeFlagsVertical = SizeFlags.ShrinkCenter,
            };
            _progress.AddThemeStyleboxOverride("background",
                HudStyle.Flat(HudStyle.WellBg, HudStyle.BronzeDark, 1, radius: 0));
            _progress.AddThemeStyleboxOverride("fill",
                HudStyle.Flat(HudStyle.Gold, new Color(0, 0, 0, 0), 0, radius: 0));
            bar.AddChild(_progress);
            _left = ItemTooltip.Label("", 10, HudStyle.Muted);
            bar.AddChild(_left);
            col.AddChild(bar);
        }

        // The badge starts in the "not on the bar" state, or the unlock label for a locked skill.
        // The chip must already exist at this point because SetChip writes to it.
        SetChip(-1, "");
    }

    /// <summary>Açıklamayı en fazla iki satıra indir: sığmıyorsa "…" — kart yüksekliği
    /// sabit kalsın diye satır sayısı sabit.</summary>
    private static string TwoLines(string text, int max)
    {
        var lines = ItemTooltip.Wrap(text, max).Split('\n');
        // With more than two lines, the second is fitted to max-1 so that "…" can follow. Any
        // lines after the second are dropped, so card height stays the same.
        return lines.Length <= 2 ? string.Join("\n", lines)
            : lines[0] + "\n" + ItemTooltip.Fit(lines[1], max - 1) + (lines[1].Length < max - 1 ? "…" : "");
    }

    /// <summary>Oyuncu seviyesi → kilit ilerlemesi: açılıştan en çok beş seviye
    /// önceden dolmaya başlar.</summary>
    public void SetLevel(int level)
    {
        // Only locked cards build the bar and label, so unlocked cards, and any card made by the
        // parameterless constructor, skip this method.
        if (!Skill.Locked || _progress is null) return;
        // Filling starts at most five levels before unlocking and never below level 1. With
        // UnlockLevel 12 it starts at 7, so level 9 gives (9-7)/5 = 0.4 and level 12 or higher
        // clamps to 1.
        var from = Math.Max(1, Skill.UnlockLevel - 5);
        // A level of zero or less leaves the bar empty and the label blank. The divisor is floored
        // at 1, so a skill that unlocks at level 1 (from = 1) does not divide by zero.
        _progress.Value = level <= 0 ? 0 : Math.Clamp((float)(level - from) /
            Math.Max(1, Skill.UnlockLevel - from), 0, 1);
        var left = Skill.UnlockLevel - level;
        _left.Text = level <= 0 ? "" : (left > 0 ? $"{left} seviye kaldı" : "açılıyor");
    }

    /// <param name="barSlot">Çubuktaysa 0'dan; değilse -1.</param>
    /// <param name="key">Gösterilecek rozet metni (örn. "Alt+3") — yalnız çubuktaysa.</param>
    public void SetChip(int barSlot, string key)
    {
        _barSlot = barSlot;
        var t = Skill.Locked ? Texts.UnlockLabel(Skill.UnlockLevel)
              : barSlot >= 0 ? key : "—";
        // Text is written only when it changes, so repeated calls with the same value leave the
        // button alone.
        if (_chip.Text != t) _chip.Text = t;     // metin değişmediyse dokunma
        // A locked skill, or one not on the bar, has no slot to highlight, so the chip cannot be
        // pressed.
        _chip.Disabled = Skill.Locked || barSlot < 0;
        _chip.TooltipText = Skill.Locked ? $"{Skill.UnlockLevel}. seviyede açılır"
                          : barSlot >= 0 ? "Çubukta: tıkla, yuvası parlasın"
                          : "Çubukta değil: sürükle ya da çift tıkla";
    }

    public void SetNew(bool on)
    {
        _new = on;
        // This changes the shared _box instance that the panel override uses, so the frame updates
        // in place without setting the override again.
        _box.BorderColor = on ? HudStyle.GoldBright : HudStyle.BronzeDark;
        _box.BorderWidthBottom = _box.BorderWidthLeft = _box.BorderWidthRight = _box.BorderWidthTop
            = on ? 2 : 1;
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent e)
    {
        // A double click places the skill on the bar. AcceptEvent keeps the click from passing on
        // to parent controls.
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left && mb.DoubleClick)
        {
            _book?.Place(Skill);
            AcceptEvent();
        }
    }

    public override GodotObject _MakeCustomTooltip(string forText)
    {
        // An empty tooltip text shows no tooltip. Locked skills get no drag/double-click hint,
        // since they cannot be placed.
        return string.IsNullOrEmpty(forText) ? null
             : SkillCard.Build(Skill, Skill.Locked ? null
                : "Sürükle: çubuğa koy · Çift tık: ilk boş yuva", _book?.PlayerLevel ?? 0);
    }

    /// <summary>Kilitli becerinin kartına küçük bir asma kilit çizer.</summary>
    public override void _Draw()
    {
        // The padlock is drawn only for locked cards wide enough to hold it, at a fixed offset
        // from the card's top-left.
        if (!Skill.Locked || Size.X < 20) return;
        var o = new Vector2(HudStyle.Px(30), HudStyle.Px(30));
        var c = new Color("d9d2c0");
        DrawRect(new Rect2(o.X - 1, o.Y + 3, 11, 8), c);
        DrawArc(new Vector2(o.X + 4.5f, o.Y + 3), 3.5f, Mathf.Pi, Mathf.Pi * 2, 8, c, 1.5f);
    }
}
