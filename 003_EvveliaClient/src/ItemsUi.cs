/*
 * Part of the ItemsUi canvas layer that handles two screens. The first is the dialog for putting
 * gold into or taking gold out of an open boy bank box; it sends one BoyBankGold request with a
 * signed amount. The second is the character window: an equipment doll with a lazily built
 * preview, a tab for stat allocation and derived values, and a tab for gear totals. The Smoke
 * methods let tests open, close and steer these controls directly. The _equipSlots and _derived
 * dictionaries are filled only while the window is built, so later refreshes reach only controls
 * that exist.
 */
using System;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class ItemsUi : CanvasLayer
{
    /// <summary>Akçe iletişim penceresi (sınama için açık tutulur).</summary>
    public ConfirmationDialog? BoyGoldDialog { get; private set; }

    // ---- Boy sandığı paraları (HOT-010) ----
    private void AskBoyGold(bool deposit)
    {
        // Nothing is shown unless a box snapshot is open and a banker id is known, because the
        // request needs both.
        if (_boyOpen is not { } box || BankerId == 0)
        {
            return;
        }
        // Depositing is capped by the gold in the bag. For withdrawing, a negative GoldLeft means
        // no daily limit, so the cap is all box gold; otherwise it is the smaller of the two. For
        // example, Gold 500 with GoldLeft 200 gives 200, and GoldLeft -1 gives 500.
        var max = deposit ? State.Gold : box.GoldLeft < 0 ? box.Gold : Math.Min(box.Gold, box.GoldLeft);
        var dialog = new ConfirmationDialog
        {
            Title = deposit ? "Boy ambarına akçe koy" : "Boy ambarından akçe çek",
            OkButtonText = deposit ? "Koy" : "Çek",
            CancelButtonText = "Vazgeç",
            Theme = HudStyle.GameTheme,
            Name = deposit ? "BoyAkceKoyPenceresi" : "BoyAkceCekPenceresi",
        };
        var col = new VBoxContainer { CustomMinimumSize = new Vector2(HudStyle.Px(440), 0) };
        col.AddThemeConstantOverride("separation", HudStyle.Px(8));
        var info = new GridContainer { Columns = 2 };
        info.AddThemeConstantOverride("h_separation", HudStyle.Px(16));
        // Each call adds a name cell and a value cell to the two-column grid, so each call forms
        // one row.
        void InfoLine(string name, string value, Color color)
        {
            info.AddChild(Ui.Label(name, 12, HudStyle.Muted));
            info.AddChild(HudStyle.Bold(value, 12, color));
        }
        InfoLine("Çantandaki akçe", State.Gold.ToString(), HudStyle.GoldText);
        InfoLine("Boy akçesi", box.Gold.ToString(), HudStyle.GoldText);
        if (!deposit)
        {
            // The remaining allowance is shown against the rank's daily limit from BoyRules, in
            // red once nothing is left.
            InfoLine("Bugün çekebileceğin", box.GoldLeft < 0 ? "sınırsız (Han)" : $"{box.GoldLeft} / {BoyRules.BankGoldPerDay(box.Rank)}", box.GoldLeft == 0 ? HudStyle.Bad : HudStyle.TextLight);
        }
        else
        {
            InfoLine("Koymak", "sınırsız (deftere yazılır)", HudStyle.TextLight);
        }
        col.AddChild(info);
        var amounts = new HBoxContainer();
        amounts.AddThemeConstantOverride("separation", 6);
        amounts.AddChild(new CoinIcon(HudStyle.GoldText, false));
        // With max 0 the range becomes 0..1 and the OK button is disabled below. With max 40 the
        // range is 1..40 starting at 40. With max 5000 it starts at 100.
        var spin = new SpinBox
        {
            MinValue = max > 0 ? 1 : 0,
            MaxValue = Math.Max(1, max),
            Value = Math.Min(Math.Max(1, max), 100),
            Rounded = true,
            Name = "BoyAkceMiktar",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        amounts.AddChild(spin);
        // Quick-amount chips above max are disabled. With max 250, the 10 and 100 chips work and
        // 1000 does not.
        foreach (var q in new long[] { 10, 100, 1000 })
        {
            var b = HudStyle.Chip(new Button { Text = q.ToString(), Disabled = max < q });
            b.Pressed += () => spin.Value = Math.Min(q, max);
            amounts.AddChild(b);
        }
        var all = HudStyle.Chip(new Button { Text = "Hepsi", Disabled = max <= 0 });
        all.Pressed += () => spin.Value = max;
        amounts.AddChild(all);
        col.AddChild(amounts);
        // The reason is chosen in order: an empty bag when depositing, then a used-up daily
        // allowance, then an empty box. An unlimited allowance with zero box gold falls through to
        // the empty-box message.
        if (max <= 0)
        {
            col.AddChild(Ui.Label(deposit ? "Çantanda akçe yok."
                : box.GoldLeft == 0 ? "Bugünkü akçe çekme hakkın bitti." : "Boy ambarında akçe yok.", 12, HudStyle.Bad));
        }
        HudStyle.Primary(dialog.GetOkButton()).Disabled = max <= 0;
        dialog.AddChild(col);
        // BankerId is checked again at confirm time because it can change while the dialog is
        // open. The sign carries the direction, so withdrawing 100 sends -100.
        dialog.Confirmed += () =>
        {
            if (spin.Value >= 1 && BankerId != 0)
            {
                Net.I.Send(new BoyBankGold(BankerId,
                    deposit ? (long)spin.Value : -(long)spin.Value));
            }
        };
        // Every hide frees the dialog, whether it comes from OK, cancel or SmokeBoyGoldDialog, so
        // each AskBoyGold call builds a fresh one.
        dialog.VisibilityChanged += () =>
        {
            if (!dialog.Visible && GodotObject.IsInstanceValid(dialog))
            {
                dialog.QueueFree();
            }
        };
        _root.AddChild(dialog);
        dialog.PopupCentered();
        // The property keeps the latest dialog even after it has been freed, which is why callers
        // check IsInstanceValid first.
        BoyGoldDialog = dialog;
    }

    /// <summary>
    /// Opening builds a new dialog. Closing only hides the last one, and the VisibilityChanged
    /// handler then frees it.
    /// </summary>
    public void SmokeBoyGoldDialog(bool deposit, bool open)
    {
        if (open)
        {
            AskBoyGold(deposit);
            return;
        }
        if (BoyGoldDialog is { } dialog && GodotObject.IsInstanceValid(dialog))
        {
            dialog.Hide();
        }
    }
    /// <summary>Durum satırına kod basar (boş: içerik).</summary>
    public void SmokeBoyState(string? code)
    {
        // A null code restores the normal view: content when a box is open, otherwise the state
        // row.
        if (code is null)
        {
            _boyContent.Visible = _boyOpen is not null;
            _boyState.Visible = _boyOpen is null;
            return;
        }
        _boyRequested = true; // mantığı gerçek istekle denetlenir
        // Any other code is passed through the error handler as if the server had reported it.
        OnBoyBankError(code);
    }

    public void SmokeRequestBoy() => RequestBoyBank();
    public void SmokeBoyLog(bool on) => _boyLogToggle.ButtonPressed = on;

    /// <summary>
    /// Adds the quantities of every non-empty slot holding the template. It returns 0 when no slot
    /// matches.
    /// </summary>
    public int BoyItemTotal(string templateId) => _boyItems.Where(s => s?.TemplateId == templateId).Sum(s => s!.Value.Quantity);
    /// <summary>
    /// Returns the first matching slot index in order, or null when the template is absent.
    /// </summary>
    public int? BoySlotOf(string templateId)
    {
        for (var i = 0; i < _boyItems.Length; i++)
        {
            if (_boyItems[i]?.TemplateId == templateId)
            {
                return i;
            }
        }
        return null;
    }

    /// <summary>Sınama: boy ambarında sekme seçer.</summary>
    public void SmokeBoyTab(int tab) => SelectBoyTab(tab);

    /// <summary>Durum düğmesi: boy penceresini ister ya da sunucuya yeniden sorar.</summary>
    private void OnBoyStateButton()
    {
        // The button has two roles set elsewhere: asking the owner to open the boy window, or
        // sending the bank request again.
        if (_boyRetryIsBoy)
        {
            BoyWindowRequested?.Invoke();
            return;
        }
        RequestBoyBank();
    }

    // ---------- Karakter penceresi ----------
    private void BuildCharacter()
    {
        // The title shows the key currently bound to the character action. Closing only hides the
        // window, so its controls survive between openings.
        _charWin = GameWindow.Create("Karakter (" + Keybinds.Label(GameAction.Character) + ")",
            out var col, out var head, out _charTitle, () => _charWin.Visible = false);
        _charWin.Name = "KarakterPenceresi";
        _charWin.CustomMinimumSize = CharWindowSize;
        _root.AddChild(_charWin);
        // The emblem, sub-label and score are moved to fixed positions in the head row: first,
        // third and second to last.
        _charEmblem = new EmblemView(Class, 22f) { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        head.AddChild(_charEmblem);
        head.MoveChild(_charEmblem, 0);
        _charSub = Ui.Label("", 12, HudStyle.Muted);
        _charSub.VerticalAlignment = VerticalAlignment.Center;
        head.AddChild(_charSub);
        head.MoveChild(_charSub, 2);
        _score = HudStyle.Bold("", 13, HudStyle.GoldBright);
        _score.VerticalAlignment = VerticalAlignment.Center;
        _score.MouseFilter = Control.MouseFilterEnum.Pass;
        _score.TooltipText = "Ekipman puanı: takılı eşyaların (binek hariç) seviye isteği + 3 × nadirlik + Demirci seviyesi ortalaması.";
        head.AddChild(_score);
        head.MoveChild(_score, head.GetChildCount() - 2);

        var row = new HBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 10);
        col.AddChild(row);
        row.AddChild(BuildDoll());
        row.AddChild(new VSeparator());
        row.AddChild(BuildStatTabs());
        // Only showing the window does work here. It builds the preview on first show and
        // refreshes the name line every time.
        _charWin.VisibilityChanged += () =>
        {
            if (!_charWin.Visible)
            {
                return;
            }
            EnsurePreview();
            RefreshIdentity();
        };
    }

    /// <summary>Sol sütun: yanlarda yuvalar, ortada önizleme, altında iki el yuvası.</summary>
    private Control BuildDoll()
    {
        // The left column holds head, body, hands and feet. The middle holds the preview above
        // weapon and offhand. The right column holds neck, both rings and mount.
        var doll = new HBoxContainer { CustomMinimumSize = new Vector2(HudStyle.Px(500), 0), Alignment = BoxContainer.AlignmentMode.Center };
        doll.AddThemeConstantOverride("separation", 8);
        doll.AddChild(SlotColumn(new[] { EquipSlot.Head, EquipSlot.Body, EquipSlot.Hands, EquipSlot.Feet }, false));
        var middle = new VBoxContainer();
        middle.AddThemeConstantOverride("separation", HudStyle.Px(10));
        _previewHolder = new PanelContainer { CustomMinimumSize = new Vector2(HudStyle.Px(240), HudStyle.Px(380)) };
        _previewHolder.AddThemeStyleboxOverride("panel", HudStyle.Well(1));
        middle.AddChild(_previewHolder);
        var hands = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        hands.AddThemeConstantOverride("separation", HudStyle.Px(10));
        hands.AddChild(EquipSlotControl(EquipSlot.Weapon));
        hands.AddChild(EquipSlotControl(EquipSlot.Offhand));
        middle.AddChild(hands);
        doll.AddChild(middle);
        doll.AddChild(SlotColumn(new[] { EquipSlot.Neck, EquipSlot.Ring1, EquipSlot.Ring2, EquipSlot.Mount }, true));
        return doll;
    }

    /// <summary>
    /// Reads 0 until the preview has been built by the first show.
    /// </summary>
    public int PreviewGearPieces => _preview?.GearPieces ?? 0;
    public void SetPreviewGear(ItemRarity? main, ItemRarity? off)
    {
        // The look is stored so EnsurePreview can apply it later. It is forwarded at once only if
        // the preview already exists.
        _previewGear = (main, off);
        _preview?.SetGear(main, off);
    }

    public int PreviewArmorPieces => _preview?.ArmorPieces ?? 0;
    public void SetPreviewArmor(ArmorLook look)
    {
        _previewArmor = look;
        _preview?.SetArmor(look);
    }

    /// <summary>Önizleme yalnız pencere ilk kez gösterilince kurulur.</summary>
    private void EnsurePreview()
    {
        // The null check makes the preview build only once for the window's lifetime.
        if (_preview != null)
        {
            return;
        }
        _preview = new CharacterPreview
        {
            ClassBackdrop = true,
            Name = "KarakterOnizleme",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        _previewHolder.AddChild(_preview);
        // Önceden istenen silah ve zırh görünümü önizleme kurulunca da uygulanır.
        _preview.SetGear(_previewGear.main, _previewGear.off);
        if (_previewArmor is { } pending)
        {
            _preview.SetArmor(pending);
        }
        // Show is deferred until after the current frame's work, when the new preview is already
        // in the tree.
        Callable.From(() => _preview?.Show(Class, Side, 0)).CallDeferred();
    }

    private void RefreshIdentity()
    {
        _charEmblem.Class = Class;
        // An empty name falls back to a generic title, and a level below 1 is shown as 1.
        _charTitle.Text = CharacterName.Length > 0 ? CharacterName : "Karakter";
        _charSub.Text = $"Sv {Math.Max(1, Level)} {Texts.ClassName(Class)} · {Texts.SideName(Side)}";
    }

    /// <summary>Sağ sütun: stat dağıtma, türetilen değerler ve takılı eşyaların toplamı.</summary>
    private Control BuildStatTabs()
    {
        var tabs = new TabContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        tabs.Name = "KarakterSekmeleri";
        tabs.CustomMinimumSize = new Vector2(HudStyle.Px(340), 0);

        // TabContainer uses each child's Name as the tab title, so these names are what players
        // read.
        var stats = new ScrollContainer { Name = "Özellikler", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        tabs.AddChild(stats);
        var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        col.AddThemeConstantOverride("separation", 1);
        stats.AddChild(col);
        var head = new HBoxContainer();
        head.AddChild(Group("Temel"));
        _freePoints = HudStyle.Bold("", 11, new Color("ffd75e"));
        _freePoints.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _freePoints.HorizontalAlignment = HorizontalAlignment.Right;
        head.AddChild(_freePoints);
        col.AddChild(head);

        var star = HudStyle.Glyph("★", "*");
        // Walks the five StatType values 0..4. The same index is used for _statNames, _statValues
        // and _statPlus. The main stat gets a star and gold text.
        for (var i = 0; i < 5; i++)
        {
            var stat = (StatType)(byte)i;
            var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
            row.AddThemeConstantOverride("separation", 4);
            var name = Ui.Label(Texts.StatName(stat) + (stat == MainStat ? " " + star : ""), 12,
                stat == MainStat ? HudStyle.GoldBright : HudStyle.TextLight);
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            name.MouseFilter = Control.MouseFilterEnum.Pass;
            _statNames[i] = name;
            row.AddChild(name);
            _statValues[i] = HudStyle.Bold("", 12, Colors.White);
            _statValues[i].HorizontalAlignment = HorizontalAlignment.Right;
            _statValues[i].MouseFilter = Control.MouseFilterEnum.Pass;
            row.AddChild(_statValues[i]);
            var plus = new Button { Text = "+", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(20, 18), Name = $"StatArti_{stat}" };
            plus.AddThemeFontSizeOverride("font_size", 12);
            // The stat is declared inside the loop, so each button's lambda captures its own stat.
            plus.Pressed += () => AddPending(stat);
            _statPlus[i] = plus;
            row.AddChild(plus);
            col.AddChild(row);
        }
        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actions.AddThemeConstantOverride("separation", 4);
        // Cancel and apply start hidden, so they appear only after points are pending.
        _cancel = new Button { Text = "Vazgeç", FocusMode = Control.FocusModeEnum.None, Name = "StatVazgec", Visible = false };
        _cancel.AddThemeFontSizeOverride("font_size", 12);
        _cancel.Pressed += ClearPending;
        actions.AddChild(_cancel);
        _apply = new Button { Text = "Uygula", FocusMode = Control.FocusModeEnum.None, Name = "StatUygula", Visible = false };
        HudStyle.Primary(_apply);
        _apply.AddThemeFontSizeOverride("font_size", 12);
        _apply.Pressed += ApplyPending;
        actions.AddChild(_apply);
        col.AddChild(actions);

        col.AddChild(Group("Saldırı"));
        // Each key registers a value label that SetDerived later fills, so the keys must match on
        // both sides.
        Derived(col, "attack", "Saldırı gücü", "Otomatik saldırı ve yeteneklerin taban gücü (silah × ana stat + seviye).");
        Derived(col, "crit", "Kritik olasılığı", "Kritik vuruş ×1,5 hasar. Çeviklik ve eşyalar artırır.");
        Derived(col, "speed", "Vuruş aralığı", "Otomatik saldırı aralığı (kısa daha hızlı).");
        Derived(col, "range", "Saldırı menzili", "Otomatik saldırının erişimi.");
        col.AddChild(Group("Savunma"));
        Derived(col, "armor", "Zırh", "Güç ve zırh eşyaları artırır.");
        Derived(col, "reduce", "Hasar azaltma", "Zırhın gelen hasarı azaltması: zırh / (100 + zırh).");
        Derived(col, "hp", "Can", "Dayanıklılık ve seviyeyle artar.");
        Derived(col, "resil", "Dayanç (PvP)", "Yalnızca oyunculardan gelen hasarı azaltır (puan × %0,25, en çok %10).");
        col.AddChild(Group("Destek"));
        Derived(col, "mp", "Mana", "Bilgelik ve seviyeyle artar.");
        Derived(col, "heal", "İyileştirme gücü", "Ruh artırır.");

        col.AddChild(new HSeparator());
        _resetStats = new Button { Text = "Statları sıfırla", FocusMode = Control.FocusModeEnum.None, Name = "StatSifirla" };
        _resetStats.AddThemeFontSizeOverride("font_size", 12);
        _resetStats.Pressed += ConfirmResetStats;
        col.AddChild(_resetStats);

        // Second tab: the equipment summary text and a hint about slot highlighting.
        var gear = new VBoxContainer { Name = "Ekipman" };
        gear.AddThemeConstantOverride("separation", 4);
        tabs.AddChild(gear);
        gear.AddChild(Group("Takılı eşyaların toplamı"));
        _gearSummary = Ui.Label("", 12, HudStyle.TextLight);
        gear.AddChild(_gearSummary);
        gear.AddChild(Ui.Label("Çantadaki eşyanın üstüne gelince takılacağı yuva\nyeşil (daha iyi) ya da kızıl (daha kötü) kesik\nkenarla parlar.", 11, HudStyle.Muted));

        return tabs;
    }

    private static Label Group(string text) => Ui.Title(text, 13, HudStyle.Gold);

    /// <summary>
    /// Registers the value label under the key. Repeating a key replaces the earlier reference, and
    /// the older row is no longer updated.
    /// </summary>
    private void Derived(VBoxContainer col, string key, string name, string tip)
    {
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass, TooltipText = tip };
        var label = Ui.Label(name, 12, HudStyle.TextLight);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(label);
        var value = HudStyle.Bold("", 12, Colors.White);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(value);
        _derived[key] = value;
        col.AddChild(row);
    }

    /// <summary>
    /// Unknown keys are ignored. The color override is set on every call, so leaving the color out
    /// resets it to white.
    /// </summary>
    private void SetDerived(string key, string text, Color? color = null)
    {
        if (!_derived.TryGetValue(key, out var label))
        {
            return;
        }
        label.Text = text;
        label.AddThemeColorOverride("font_color", color ?? Colors.White);
    }

    private ItemSlotControl EquipSlotControl(EquipSlot slot)
    {
        // Index holds the slot as a byte, the same index RefreshEquipment uses into
        // State.Equipment.
        var box = new ItemSlotControl { Ui = this, IsEquip = true, Index = (byte)slot, Name = $"Ekipman_{slot}" };
        _equipSlots[slot] = box;
        return box;
    }

    private void RefreshEquipment()
    {
        foreach (var (slot, controlSlot) in _equipSlots)
        {
            var piece = State.Equipment[(byte)slot];
            // The offhand slot is greyed out when no catalog item for this class fits it.
            controlSlot.Unavailable = slot == EquipSlot.Offhand && !ClassUsesSlot(EquipSlot.Offhand);
            controlSlot.Set(piece, State.Template(piece?.TemplateId));
        }
        _score.Text = $"Ekipman puanı {EquipScore()}";
    }

    /// <summary>Sınıfın bu yuvaya takabileceği bir eşya var mı.</summary>
    private bool ClassUsesSlot(EquipSlot slot)
    {
        // A template matches when its slot is equal and its class list is empty (open to all) or
        // includes this class. The catalog is scanned linearly.
        foreach (var template in State.Catalog.Values)
        {
            if (template.Slot == slot && (template.Classes.Length == 0 || template.Classes.Contains(Class)))
            {
                return true;
            }
        }
        return State.Catalog.Count == 0; // henüz gelmediyse varsay
    }

    /// <summary>Binek dışındaki takılı parçaların ortalama seviye işareti.</summary>
    public int EquipScore()
    {
        var sum = 0;
        var count = 0;
        for (var i = 0; i < State.Equipment.Length; i++)
        {
            // The mount slot, empty slots and pieces whose template is unknown are skipped and not
            // counted.
            if (i == (int)EquipSlot.Mount || State.Equipment[i] is not { } piece)
            {
                continue;
            }
            if (State.Template(piece.TemplateId) is not { } template)
            {
                continue;
            }
            // For example, LevelReq 10, rarity 2 and upgrade 1 give 17. LevelReq 20, rarity 1 and
            // upgrade 0 give 23. The sum is 40 over 2 pieces, so the average is 20.
            sum += template.LevelReq + 3 * (int)template.Rarity + piece.Upgrade;
            count++;
        }
        // With no counted pieces the score is 0, which avoids dividing by zero. MathF.Round rounds
        // halves to even, so 20.5 becomes 20.
        return count == 0 ? 0 : (int)MathF.Round(sum / (float)count);
    }

    /// <summary>
    /// Adds up upgraded stats over every equipped piece, the mount included. Values are summed as
    /// floats and truncated to int on return. The count includes only pieces with a known template.
    /// </summary>
    private ItemStatsInfo GearTotals(out int count)
    {
        float attack = 0, armor = 0, hp = 0, mp = 0, crit = 0, dodge = 0, resilience = 0;
        count = 0;
        foreach (var piece in State.Equipment)
        {
            if (piece is null || State.Template(piece.Value.TemplateId) is not { } template)
            {
                continue;
            }
            // Each piece's stats come from its template, its upgrade level and the shared upgrade
            // table in State.
            var stats = ItemState.UpgradedStats(template, piece.Value.Upgrade, State.Upgrades);
            attack += stats.Attack; armor += stats.Armor; hp += stats.Hp;
            mp += stats.Mp; crit += stats.Crit; resilience += stats.Resilience;
            count++;
        }
        return new ItemStatsInfo((int)attack, (int)armor, (int)hp, (int)mp, crit, dodge, (int)resilience);
    }
}
