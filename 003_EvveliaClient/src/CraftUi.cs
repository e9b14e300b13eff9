/*
 * Builds the crafting window in code and redraws it from the bound Craft and Items state. _Ready
 * creates the node tree once. After that, Refresh clears and rebuilds the profession strip, the
 * recipe list and the selected recipe's detail, but only while the window is visible. A craft
 * leaves through CraftRequested, and PressCraft sets a pending flag that locks the button until
 * OnResult or OnError clears it, or until _Process drops it after four seconds. While the window
 * is open, _Process also polls StationStatus for every catalog station and redraws when any
 * nearness changes.
 */
using System;
using System.Linq;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// Zanaat penceresi: meslek seviyeleri, üretim tarifleri, seçili tarifin ayrıntısı ve üretim.
/// Üretim isteği CraftRequested ile dışarı verilir; cevap OnResult() ya da OnError() ile gelir.
public partial class CraftUi : CanvasLayer
{
    /// Üretim isteği: (tarif, adet 1–20).
    public event Action<string, int> CraftRequested;

    /// Üretim yerinin ustasına yakın mıyız; yakınsa ustanın adı. Varsayılan: (false, null).
    public System.Func<StationInfo, (bool near, string ownerName)> StationStatus { get; set; } =
        _ => (false, null);

    // ---- Bağlanılan durum ----
    public CraftState Craft { get; set; }
    /// <summary>
    /// Item templates, bag counts and gold are read from here on every redraw, and Open reads Craft
    /// at once, so both properties must be assigned before the window is opened.
    /// </summary>
    public ItemState Items { get; set; }

    // ---- Arayüz düğümleri ----
    private Control _root;
    private PanelContainer _win;
    private HBoxContainer _profRow;
    private VBoxContainer _list;          // tarif listesi
    private VBoxContainer _detail;        // seçili tarifin ayrıntısı
    private Label _result;                // son üretimin sonucu / hata
    private Label _footer;
    private SpinBox _count;
    private Button _craftButton;
    private Button _maxButton;

    // ---- Arayüz durumu ----
    /// Seçili tarif.
    public string Selected { get; private set; }
    private bool _pending;                 // istek yola çıktı, cevabı bekleniyor
    private bool _rebuilding;              // ayrıntı kurulurken adet değişimi yeniden çizim tetiklemesin
    /// <summary>
    /// Seconds left before an unanswered request is dropped; PressCraft sets it to 4.0 and _Process
    /// counts it down only while _pending is true.
    /// </summary>
    private double _pendingLeft;
    /// Üretim yerlerine yakınlık değişir; pencere açıkken 0,25 sn'de bir denetlenir,
    /// imza değişmedikçe yeniden çizilmez.
    private string _stationSig = "";
    /// <summary>
    /// Countdown to the next station poll; it starts at zero, so the first visible frame polls at
    /// once. With no stations the signature stays empty and never triggers a redraw.
    /// </summary>
    private double _stationTick;

    /// <summary>
    /// Creates every node the other methods touch, so PressCraft, Select and the result handlers
    /// need _Ready to have run first.
    /// </summary>
    public override void _Ready()
    {
        Layer = 2;
        // The full-screen root ignores the mouse, so clicks outside the window pass through to
        // whatever lies under this layer.
        _root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Theme = HudStyle.GameTheme };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        _win = new PanelContainer { Visible = false, Name = "ZanaatPenceresi", CustomMinimumSize = new Vector2(780, 0) };
        var mainVbox = new VBoxContainer();
        mainVbox.AddThemeConstantOverride("separation", 8);
        _win.AddChild(mainVbox);

        // Başlık ve kapatma düğmesi.
        var titleRow = new HBoxContainer();
        // The title shows the key currently bound to the crafting action, read once when the
        // window is built.
        var title = Ui.Title("Zanaat (" + Keybinds.Label(GameAction.Crafting) + ")", 22, Ui.Accent);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        titleRow.AddChild(title);
        var xButton = new Button { Text = "×", FocusMode = Control.FocusModeEnum.None, TooltipText = "Kapat (Esc)" };
        xButton.Pressed += () => Close();
        titleRow.AddChild(xButton);
        mainVbox.AddChild(titleRow);

        // Meslekler şeridi.
        _profRow = new HBoxContainer();
        _profRow.AddThemeConstantOverride("separation", 10);
        mainVbox.AddChild(_profRow);

        mainVbox.AddChild(new HSeparator());

        // Tarifler + ayrıntı.
        var body = new HBoxContainer();
        body.AddThemeConstantOverride("separation", 12);
        mainVbox.AddChild(body);

        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(260, 330), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_list);
        body.AddChild(scroll);

        var detailWrap = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(480, 330) };
        detailWrap.AddThemeConstantOverride("separation", 6);
        body.AddChild(detailWrap);

        _detail = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _detail.AddThemeConstantOverride("separation", 5);
        detailWrap.AddChild(_detail);

        var actionRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        actionRow.AddThemeConstantOverride("separation", 8);
        actionRow.AddChild(Ui.Label("Adet", 14, Ui.Muted));
        _count = new SpinBox { MinValue = 1, MaxValue = 20, Value = 1, Step = 1, CustomMinimumSize = new Vector2(90, 0) };
        // The count field takes focus only when clicked, so a count has to be typed after clicking
        // into it.
        _count.GetLineEdit().FocusMode = Control.FocusModeEnum.Click;
        // Changing the count redraws the detail so material needs and gold scale with it. The
        // guard matters because BuildDetail lowers MaxValue: with a count of 12 and only 5
        // possible crafts, the value clamps to 5, and that change would otherwise start a nested
        // rebuild.
        _count.ValueChanged += _ => { if (!_rebuilding) RebuildDetail(); };
        actionRow.AddChild(_count);
        _maxButton = new Button { Text = "En çok", FocusMode = Control.FocusModeEnum.None, TooltipText = "Malzemen ve akçen yettiği kadar" };
        // Sets the count to MaxCrafts, with a floor of 1; the spin box still caps it at its
        // MaxValue, so 35 possible crafts becomes 20.
        _maxButton.Pressed += () => { var rr = Craft.Recipe(Selected); if (rr != null) _count.Value = Math.Max(1, CraftState.MaxCrafts(rr, Items)); };
        actionRow.AddChild(_maxButton);
        _craftButton = new Button { Text = "Üret", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(120, 38), Name = "ZanaatUret" };
        // Reads the selection and count at press time; PressCraft rejects the press if a request
        // is already pending.
        _craftButton.Pressed += () => PressCraft(Selected, (int)_count.Value);
        actionRow.AddChild(_craftButton);
        detailWrap.AddChild(actionRow);

        _result = Ui.Label("", 14);
        _result.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _result.CustomMinimumSize = new Vector2(460, 0);
        detailWrap.AddChild(_result);

        _footer = Ui.Label("", 12, Ui.Muted);
        _footer.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _footer.CustomMinimumSize = new Vector2(740, 0);
        mainVbox.AddChild(_footer);

        _root.AddChild(_win);
        _win.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
        // Plays the open or close sound on every visibility change, whichever path caused it.
        _win.VisibilityChanged += () => Sfx.Ui(_win.Visible ? Sfx.WindowOpen : Sfx.WindowClose, -16f);
        WindowManager.Register(_win, "zanaat", WindowDock.Left, titleRow, () => Close());
    }

    public bool IsOpen => _win.Visible;
    public bool Pending => _pending;
    /// <summary>
    /// Reflects the button state from the last BuildDetail, so it is only current after a Refresh
    /// has run with the window open.
    /// </summary>
    public bool CanCraftNow => _craftButton != null && !_craftButton.Disabled && !_pending;
    /// <summary>
    /// Opening without a station keeps the previous selection, or falls back to the catalog's first
    /// recipe.
    /// </summary>
    public void Toggle() { if (_win.Visible) Close(); else Open(null); }

    /// Pencereyi açar; bir üretim yeri verilirse onun tariflerinden birini seçer.
    public void Open(string stationId)
    {
        // Without a loaded catalog the station choice is skipped and the selection can stay null.
        if (stationId != null && Craft.Catalog != null)
        {
            // Önce becerinin ve malzemenin yettiği bir tarif, yoksa bu yerin ilk tarifi.
            var here = Craft.Catalog.Recipes.Where(r => r.StationId == stationId).ToList();
            var pick = here.FirstOrDefault(r => Craft.Level(r.ProfessionId) >= r.MinSkill && CraftState.MaxCrafts(r, Items) > 0)
                       ?? here.FirstOrDefault();
            // Switches only when the current selection belongs to another station, so reopening at
            // the same station keeps the player's chosen recipe.
            if (pick != null && Craft.Recipe(Selected)?.StationId != stationId) Selected = pick.Id;
        }
        // Stays null when the catalog is missing or has no recipes; BuildDetail then shows a
        // message and disables both buttons.
        if (Selected == null) Selected = Craft.Catalog?.Recipes.FirstOrDefault()?.Id;
        _win.Visible = true;
        Refresh();
    }

    /// <summary>
    /// Returns true only when this call actually hid a visible window.
    /// </summary>
    public bool Close()
    {
        bool was = _win.Visible;
        _win.Visible = false;
        return was;
    }

    /// Bir tarifi seçer (istek göndermez).
    public void Select(string recipeId)
    {
        // The last result message is kept when the same recipe is selected again, and cleared when
        // switching to another one.
        if (Selected != recipeId) _result.Text = "";
        Selected = recipeId;
        // Resetting the count can fire ValueChanged and redraw the detail once before Refresh
        // redraws everything.
        _count.Value = 1;
        Refresh();
    }

    /// Pencere açıkken meslekleri, listeyi ve ayrıntıyı yeniden çizer.
    public void Refresh()
    {
        // Hidden windows skip all drawing; Open makes the window visible before calling this, so
        // its redraw always runs.
        if (_win == null || !_win.Visible) return;
        RebuildProfessions();
        RebuildList();
        RebuildDetail();
        _footer.Text = $"Toplama: düğüme sağ tıkla ya da {Keybinds.Label(GameAction.Interact)} tuşuna bas (≤ 4 m; yürürsen ya da "
            + "saldırıya uğrarsan kesilir). Üretim: üretim yerinin ustasının 6 m yakınında; malzemeler yalnızca çantadan harcanır.";
    }

    // ---------------------------------------------------------------- istem

    /// Üretim isteği verir (adet 1–20 arası); cevap gelene ya da süre dolana dek düğme kilitlenir.
    public bool PressCraft(string recipeId, int count)
    {
        // Returns false without sending anything for a null or unknown recipe, or while another
        // request is pending.
        if (recipeId == null || _pending || Craft.Recipe(recipeId) == null) return false;
        _pending = true;
        _pendingLeft = 4.0;
        // Disabled here directly; every later BuildDetail keeps it disabled while _pending is
        // true.
        _craftButton.Disabled = true;
        _result.Text = "";
        // The count is clamped before sending, so 25 goes out as 20 and 0 as 1.
        CraftRequested?.Invoke(recipeId, Math.Clamp(count, 1, 20));
        return true;
    }

    public void OnResult(CraftResult r)
    {
        // Clearing the flag before Refresh lets BuildDetail re-enable the button and redraw bag
        // counts and gold after the craft.
        _pending = false;
        // Falls back to the raw item id when no template is known for the result.
        string itemName = Items.Template(r.ItemId)?.Name ?? r.ItemId;
        _result.Text = Texts.CraftDone(itemName, r.Quantity)
            + (r.Gold > 0 ? $" · −{r.Gold} akçe" : "");
        _result.AddThemeColorOverride("font_color", Ui.Ok);
        Refresh();
        // The window flashes with a warm tint that fades back to white over 0.6 seconds.
        var flash = _win.CreateTween();
        _win.SelfModulate = new Color(1.25f, 1.2f, 0.9f);
        flash.TweenProperty(_win, "self_modulate", Colors.White, 0.6);
    }

    public void OnError(string code)
    {
        _pending = false;
        // The server's code is turned into a readable message and shown in the error colour until
        // the next craft or recipe switch.
        _result.Text = Texts.CraftError(code);
        _result.AddThemeColorOverride("font_color", Ui.Error);
        Refresh();
    }

    /// Cevapsız kalan istek 4 sn sonra düşer; pencere açıkken üretim yerlerine yakınlık denetlenir.
    public override void _Process(double delta)
    {
        // The compound assignment decrements before comparing; at 60 frames per second the flag
        // drops after about 240 frames.
        if (_pending && (_pendingLeft -= delta) <= 0)
        {
            _pending = false;
            // Cevap gelmedi: düğme yeniden açılsın.
            Refresh();
        }
        // Station nearness is polled only while the window is open and a catalog is loaded.
        if (!_win.Visible || Craft.Catalog == null) return;
        _stationTick -= delta;
        if (_stationTick > 0) return;
        _stationTick = 0.25;
        // One character per station in catalog order: with three stations and only the second one
        // near, the signature is "010".
        string sig = string.Join(",", Craft.Catalog.Stations.Select(s => StationStatus(s).near ? "1" : "0"));
        if (sig != _stationSig) { _stationSig = sig; Refresh(); }
    }

    // ------------------------------------------------------------- çizimler

    private void RebuildProfessions()
    {
        Clear(_profRow);
        // Without a catalog the strip shows only a notice, and the list and detail show nothing or
        // a message too.
        if (Craft.Catalog == null) { _profRow.AddChild(Ui.Label(Texts.CraftNoCatalog, 14, Ui.Muted)); return; }
        foreach (var p in Craft.Catalog.Professions)
        {
            var s = Craft.Skill(p.Id);
            var col = new VBoxContainer { CustomMinimumSize = new Vector2(140, 0),
                TooltipText = $"{p.Name} ({Texts.ProfessionKindName(p.Kind)})\n{p.Description}" };
            // The column passes the mouse so its tooltip works, while every child ignores the
            // mouse so none of them swallows the hover.
            col.MouseFilter = Control.MouseFilterEnum.Pass;
            col.AddThemeConstantOverride("separation", 1);
            var head = new HBoxContainer();
            var name = Ui.Label(p.Name, 14, p.Kind == ProfessionKind.Gather ? new Color("b8e0a0") : new Color("f0d890"));
            name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            name.MouseFilter = Control.MouseFilterEnum.Ignore;
            head.AddChild(name);
            var lvl = Ui.Label($"Sv {s.Level}", 14, Ui.Accent);
            lvl.MouseFilter = Control.MouseFilterEnum.Ignore;
            head.AddChild(lvl);
            head.MouseFilter = Control.MouseFilterEnum.Ignore;
            col.AddChild(head);
            // A profession counts as maxed at level 20 or when no XP to the next level is given;
            // its bar is then drawn full as 1/1.
            bool max = s.Level >= 20 || s.XpToNext <= 0;
            // The Max call keeps MaxValue at least 1 even when XpToNext is zero or negative.
            var bar = new ProgressBar { MaxValue = Math.Max(1L, max ? 1L : s.XpToNext), Value = max ? 1 : s.Xp, ShowPercentage = false,
                CustomMinimumSize = new Vector2(140, 8),
                MouseFilter = Control.MouseFilterEnum.Ignore };
            bar.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = Ui.XpColor, CornerRadiusTopLeft = 2, CornerRadiusTopRight = 2, CornerRadiusBottomLeft = 2, CornerRadiusBottomRight = 2 });
            bar.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = new Color(0.1f, 0.12f, 0.1f, 0.9f), ContentMarginTop = 4, ContentMarginBottom = 4 });
            col.AddChild(bar);
            var xpLabel = Ui.Label(max ? "en yüksek seviye" : $"{s.Xp}/{s.XpToNext} deneyim", 11, Ui.Muted);
            xpLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
            col.AddChild(xpLabel);
            _profRow.AddChild(col);
        }
    }

    /// Sol liste: üretici mesleklerin tarifleri, gereken seviyeye göre sıralı.
    private void RebuildList()
    {
        Clear(_list);
        var catalog = Craft.Catalog;
        if (catalog == null) return;
        // Only crafting professions get a list section; gathering professions appear only in the
        // strip above.
        foreach (var p in catalog.Professions.Where(p => p.Kind == ProfessionKind.Craft))
        {
            // Recipes are sorted by required level, and professions with no recipes get no heading
            // at all.
            var recipes = catalog.Recipes.Where(r => r.ProfessionId == p.Id).OrderBy(r => r.MinSkill).ToList();
            if (recipes.Count == 0) continue;
            // The section's station is taken from its lowest-level recipe and shown under the
            // heading, with a "nearby" marker when in range.
            var station = Craft.Station(recipes[0].StationId);
            bool near = station != null && StationStatus(station).near;
            _list.AddChild(Ui.Title($"{p.Name} — Sv {Craft.Level(p.Id)}", 16, Ui.Accent));
            if (station != null)
                _list.AddChild(Ui.Label(station.Name + (near ? " · yakında" : ""), 12, near ? Ui.Ok : Ui.Muted));
            foreach (var r in recipes)
            {
                var tpl = Items.Template(r.ResultId);
                bool skillOk = Craft.Level(r.ProfessionId) >= r.MinSkill;
                int canMake = CraftState.MaxCrafts(r, Items);
                var button = new Button
                {
                    ToggleMode = true,
                    ButtonPressed = r.Id == Selected,
                    Alignment = HorizontalAlignment.Left,
                    FocusMode = Control.FocusModeEnum.None,
                    CustomMinimumSize = new Vector2(236, 36),
                    Name = "Tarif_" + r.Id,
                    TooltipText = skillOk ? "" : $"{p.Name} {r.MinSkill}. seviye gerekir"
                };
                Ui.Selectable(button);
                var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
                // The row is laid over the whole button with small insets, because a Button does
                // not lay out its child controls itself.
                row.SetAnchorsPreset(Control.LayoutPreset.FullRect);
                row.OffsetLeft = 4;
                row.OffsetRight = -10;
                row.AddThemeConstantOverride("separation", 6);
                var icon = Icons.ItemIcon(tpl, r.ResultId, 28, 1);
                icon.MouseFilter = Control.MouseFilterEnum.Ignore;
                icon.Modulate = skillOk ? Colors.White : new Color(0.5f, 0.5f, 0.5f);
                row.AddChild(icon);
                // Recipes the player lacks the level for are muted; otherwise the result's rarity
                // colour is used, or the default colour when no template is known.
                Color? nameColor = !skillOk ? Ui.Muted : tpl != null ? ItemState.RarityColor(tpl.Rarity) : null;
                var name = Ui.Label(RecipeName(r), 14, nameColor);
                name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
                name.VerticalAlignment = VerticalAlignment.Center;
                name.MouseFilter = Control.MouseFilterEnum.Ignore;
                name.ClipText = true;
                row.AddChild(name);
                // Shows the required level when it is lacking, the number of possible crafts when
                // there is at least one, and nothing otherwise.
                var countLabel = Ui.Label(!skillOk ? $"Sv {r.MinSkill}" : canMake > 0 ? $"×{canMake}" : "", 12, !skillOk ? Ui.Error : Ui.Ok);
                countLabel.VerticalAlignment = VerticalAlignment.Center;
                countLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
                row.AddChild(countLabel);
                button.AddChild(row);
                // Clicking selects the recipe without sending anything; Select then rebuilds this
                // list.
                string id = r.Id;
                button.Pressed += () => Select(id);
                _list.AddChild(button);
            }
        }
    }

    /// <summary>
    /// Uses the recipe's own name when it is not empty, then the result template's name, then the
    /// result id.
    /// </summary>
    private string RecipeName(RecipeInfo r)
        => r.Name.Length > 0 ? r.Name : Items.Template(r.ResultId)?.Name ?? r.ResultId;

    /// <summary>
    /// The flag is reset in finally, so an exception in BuildDetail cannot leave count changes
    /// ignored for good.
    /// </summary>
    private void RebuildDetail()
    {
        _rebuilding = true;
        try { BuildDetail(); }
        finally { _rebuilding = false; }
    }

    private void BuildDetail()
    {
        Clear(_detail);
        // A null or unknown selection shows a notice instead of details, with both buttons
        // disabled.
        var recipe = Craft.Recipe(Selected);
        if (recipe == null)
        {
            _detail.AddChild(Ui.Label(Craft.Catalog == null ? Texts.CraftNoCatalog : Texts.CraftNoRecipe, 15, Ui.Muted));
            _craftButton.Disabled = true;
            _maxButton.Disabled = true;
            return;
        }
        var tpl = Items.Template(recipe.ResultId);
        var prof = Craft.Profession(recipe.ProfessionId);
        var station = Craft.Station(recipe.StationId);
        int level = Craft.Level(recipe.ProfessionId);
        bool skillOk = level >= recipe.MinSkill;

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 10);
        var icon = Icons.ItemIcon(tpl, recipe.ResultId, 52, 2);
        // The result tooltip shows the recipe's output count, not a single item.
        if (tpl != null) icon.TooltipText = ItemState.Tooltip(tpl, recipe.ResultCount, false, false, 0, null, false);
        head.AddChild(icon);
        var info = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        Color? titleColor = tpl != null ? ItemState.RarityColor(tpl.Rarity) : null;
        info.AddChild(Ui.Title(RecipeName(recipe) + (recipe.ResultCount > 1 ? $" ×{recipe.ResultCount}" : ""), 20, titleColor));
        if (tpl != null && tpl.Description.Length > 0)
        {
            var desc = Ui.Label(tpl.Description, 13, new Color("d8cfae"));
            desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            desc.CustomMinimumSize = new Vector2(400, 0);
            info.AddChild(desc);
        }
        head.AddChild(info);
        _detail.AddChild(head);

        _detail.AddChild(Ui.Label($"Meslek: {prof?.Name ?? recipe.ProfessionId} {recipe.MinSkill}. seviye (sen: {level})", 14, skillOk ? Ui.TextColor : Ui.Error));
        if (station != null)
        {
            var (near, ownerName) = StationStatus(station);
            string stationText = near
                ? $"Üretim yeri: {station.Name} — {ownerName ?? "usta"} yanında ✓"
                : $"Üretim yeri: {station.Name} — uzaktasın (ustanın 6 m yakınına git)";
            _detail.AddChild(Ui.Label(stationText, 14, near ? Ui.Ok : new Color("e0b06b")));
        }

        _detail.AddChild(Ui.Title("Malzemeler", 16, Ui.Accent));
        // Every per-craft amount below is multiplied by the chosen count.
        int times = Math.Max(1, (int)_count.Value);
        foreach (var mat in recipe.Materials)
        {
            var matTpl = Items.Template(mat.TemplateId);
            // Counts only the bag, matching the footer's rule that materials are spent from the
            // bag alone.
            int have = Items.BagCount(mat.TemplateId);
            // Three pieces per craft with a count of 4 needs 12, shown as have/12 and green only
            // when the bag holds at least 12.
            int need = mat.Count * times;
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            var matIcon = Icons.ItemIcon(matTpl, mat.TemplateId, 30, 1);
            if (matTpl != null) matIcon.TooltipText = ItemState.Tooltip(matTpl, 1, false, false, 0, null, false);
            row.AddChild(matIcon);
            Color? matColor = matTpl != null ? ItemState.RarityColor(matTpl.Rarity) : null;
            var matName = Ui.Label(matTpl?.Name ?? mat.TemplateId, 14, matColor);
            matName.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            matName.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(matName);
            var amount = Ui.Label($"{have}/{need}", 14, have >= need ? Ui.Ok : Ui.Error);
            amount.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(amount);
            _detail.AddChild(row);
        }

        // The fee scales the same way: 15 per craft with a count of 4 shows 60, compared against
        // the player's gold.
        long gold = recipe.Gold * times;
        _detail.AddChild(Ui.Label($"Ustalık payı: {gold} akçe (sende {Items.Gold})", 14, Items.Gold >= gold ? new Color("ffd36b") : Ui.Error));
        // The XP shown is per craft and depends on the player's level and the recipe's minimum
        // level.
        _detail.AddChild(Ui.Label($"Meslek deneyimi: +{Formulas.ProfessionXpGain(recipe.Xp, level, recipe.MinSkill)} her üretimde", 13, Ui.XpColor));

        int maxCrafts = CraftState.MaxCrafts(recipe, Items);
        // Caps the count between 1 and 20: 0 possible crafts gives 1, 7 gives 7, and 35 gives 20.
        // Lowering it can clamp the current value.
        _count.MaxValue = Math.Max(1, Math.Min(20, Math.Max(1, maxCrafts)));
        // The max button is disabled when at most one craft is possible, since pressing it could
        // only set 1.
        _maxButton.Disabled = maxCrafts <= 1;
        // A recipe with no known station passes the station check.
        bool stationOk = station == null || StationStatus(station).near;
        // Any one failing condition is enough to lock the button: a pending request, too low a
        // level, no affordable craft, or being away from the station.
        _craftButton.Disabled = _pending || !skillOk || maxCrafts < 1 || !stationOk;
        // The first failing reason wins: level, then materials or gold, then station. Materials
        // are blamed when any single-craft amount is short; otherwise gold is. A pending request
        // alone leaves the tooltip empty.
        _craftButton.TooltipText = !skillOk ? Texts.CraftError("skill_too_low")
            : maxCrafts < 1
                ? (recipe.Materials.Any(m => Items.BagCount(m.TemplateId) < m.Count) ? Texts.CraftError("no_materials") : Texts.CraftError("no_gold"))
            : !stationOk ? Texts.CraftError("no_station")
            : "";
    }

    /// <summary>
    /// Children are detached at once and freed at the end of the frame, so the rebuilt children do
    /// not share the container's layout with the old ones.
    /// </summary>
    private static void Clear(Node n) { foreach (var c in n.GetChildren()) { n.RemoveChild(c); c.QueueFree(); } }
}
