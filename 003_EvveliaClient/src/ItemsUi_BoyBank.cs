/*
 * Builds and drives the boy bank view inside the item window's bank section. The view has a
 * selector between the player's own bank and the shared boy bank, a tabbed 8×5 slot grid, daily
 * limit meters, a gold row, a ledger and a status card. Pressing the boy view button sends
 * BoyBankRequest. The server answers through OnBoyBankOpen, later OnBoyBankUpdate deltas,
 * OnBoyBankLog lines, or an error that OnBoyBankError may claim. The open and update handlers
 * store the snapshot in _boyOpen and _boyItems, and RefreshBoyBank reads both to redraw the
 * selected tab, tab labels, rank badge and meters. _boyRequested marks an outstanding open so that
 * only errors belonging to it are taken.
 */
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Eşya penceresindeki boy ambarı görünümü: boyun ortak ambarı (sekmeler + akçe + defter).
/// Kalan günlük haklar sunucudan gelir; burası hak hesabı yapmaz.
/// </summary>
public partial class ItemsUi
{
    // -------- Kurulum --------

    private void BuildBoyBank(VBoxContainer body, Control ownInset)
    {
        // Kept so ShowBoyView can hide the own-bank grid while the boy panel takes its place.
        _ownInset = ownInset;

        // Sahiplik seçici: kendi ambarım / boy ambarı.
        var owner = new HBoxContainer { Name = "AmbarGorunum" };
        owner.AddThemeConstantOverride("separation", 4);
        _ownView = HudStyle.Chip(new Button { Text = "Kendi ambarım", ToggleMode = true,
            ButtonPressed = true, Name = "KendiAmbar" });
        // Going back to the own bank needs no server reply, so this switches immediately.
        _ownView.Pressed += () => ShowBoyView(false);
        _boyView = HudStyle.Chip(new Button { Text = "Boy ambarı", ToggleMode = true,
            Name = "BoyAmbari", TooltipText = "Boyunun ortak ambarı (2 sekme × 40 yuva + akçe)." });
        // The boy view is not shown here. RequestBoyBank only asks, and the panel appears once
        // OnBoyBankOpen arrives.
        _boyView.Pressed += RequestBoyBank;
        owner.AddChild(_ownView);
        owner.AddChild(_boyView);
        body.AddChild(owner);
        // Index 0 puts the selector above everything else already in the body.
        body.MoveChild(owner, 0);

        _boyPanel = new VBoxContainer { Visible = false, Name = "BoyAmbariPaneli" };
        _boyPanel.AddThemeConstantOverride("separation", HudStyle.Px(6));

        _boyContent = new VBoxContainer { Name = "BoyAmbariIcerik" };
        _boyContent.AddThemeConstantOverride("separation", HudStyle.Px(6));
        _boyPanel.AddChild(_boyContent);

        // Üst çubuk: boy adı + rütbe + sekme seçici.
        var tabRow = new HBoxContainer();
        tabRow.AddThemeConstantOverride("separation", 6);
        _boyName = HudStyle.Bold("", 14, HudStyle.GoldBright);
        _boyName.VerticalAlignment = VerticalAlignment.Center;
        tabRow.AddChild(_boyName);
        _boyRankBadge = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            Name = "BoyRutbe" };
        _boyRank = HudStyle.Bold("", 11, HudStyle.Ink);
        _boyRankBadge.AddChild(_boyRank);
        tabRow.AddChild(_boyRankBadge);
        tabRow.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        for (var t = 0; t < _boyTabs.Length; t++)
        {
            // A per-iteration copy is needed because a C# for-loop variable is shared by every
            // lambda. Without it, every button would select the final value of t.
            int tab = t;
            var bt = HudStyle.Chip(new Button { Text = $"{t + 1}. sekme", ToggleMode = true,
                ButtonPressed = t == 0, Name = $"BoySekme_{t}" });
            bt.Pressed += () => SelectBoyTab(tab);
            _boyTabs[t] = bt;
            tabRow.AddChild(bt);
        }
        _boyContent.AddChild(tabRow);

        // Günlük sınırlar: çekme ve akçe AYRI kovalardır.
        var limits = new HBoxContainer { Name = "BoySinirlar" };
        limits.AddThemeConstantOverride("separation", HudStyle.Px(14));
        limits.AddChild(HudStyle.Bold("Bugün:", 11, HudStyle.Muted));
        _boyWithdrawMeter = new LimitMeter("Çekiş", HudStyle.TextLight)
        { Name = "BoyCekisHakki", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _boyGoldMeter = new LimitMeter("Akçe", HudStyle.GoldText)
        { Name = "BoyAkceHakki", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        limits.AddChild(_boyWithdrawMeter);
        limits.AddChild(_boyGoldMeter);
        _boyContent.AddChild(limits);

        // 40 yuvalık ızgara (8×5).
        var well = new PanelContainer();
        well.AddThemeStyleboxOverride("panel", HudStyle.Well(5));
        var grid = new GridContainer { Columns = 8 };
        grid.AddThemeConstantOverride("h_separation", HudStyle.Px(6));
        grid.AddThemeConstantOverride("v_separation", HudStyle.Px(6));
        well.AddChild(grid);
        // A slot's Index is its grid position on the current tab, not its bank slot. BoySlot turns
        // one into the other using the selected tab.
        for (int i = 0; i < _boySlots.Length; i++)
        {
            var slot = new ItemSlotControl { Ui = this, IsBoyBank = true, Index = i,
                Name = $"BoyAmbar_{i}" };
            _boySlots[i] = slot;
            grid.AddChild(slot);
        }
        // A PanelContainer stacks its children, so this label lies over the grid. Ignoring the
        // mouse keeps it from catching pointer events meant for the slots beneath.
        _boyLocked = HudStyle.Bold("✕ Bu sekme Bey ve Han içindir", 14, HudStyle.TextLight, 5);
        _boyLocked.HorizontalAlignment = HorizontalAlignment.Center;
        _boyLocked.VerticalAlignment = VerticalAlignment.Center;
        _boyLocked.MouseFilter = Control.MouseFilterEnum.Ignore;
        _boyLocked.Visible = false;
        well.AddChild(_boyLocked);
        _boyContent.AddChild(well);

        var gold = new HBoxContainer();
        gold.AddThemeConstantOverride("separation", 6);
        gold.AddChild(new CoinIcon(HudStyle.GoldText, false) { TooltipText = "Boy akçesi" });
        _boyGold = HudStyle.Bold("", 13, HudStyle.GoldText);
        _boyGold.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _boyGold.VerticalAlignment = VerticalAlignment.Center;
        _boyGold.Name = "BoyAkce";
        gold.AddChild(_boyGold);
        var depositGold = HudStyle.Chip(new Button { Text = "Akçe koy…", Name = "BoyAkceKoy",
            TooltipText = "Çantandaki akçeden boy ambarına koy (sınırsız)." });
        depositGold.Pressed += () => AskBoyGold(deposit: true);
        gold.AddChild(depositGold);
        var withdrawGold = HudStyle.Chip(new Button { Text = "Akçe çek…", Name = "BoyAkceCek",
            TooltipText = "Boy ambarından akçe çek (günlük sınır rütbeye göre)." });
        withdrawGold.Pressed += () => AskBoyGold(deposit: false);
        gold.AddChild(withdrawGold);
        _boyLogToggle = HudStyle.Chip(new Button { Text = "Defter", ToggleMode = true, Name = "BoyDefter",
            TooltipText = "Son 100 işlem: kim, ne, ne zaman." });
        // The ledger and the hint share the space under the gold row, so they swap visibility. The
        // log is only requested when a banker is known (BankerId nonzero).
        _boyLogToggle.Toggled += on =>
        {
            _boyLogScroll.Visible = on;
            _boyHint.Visible = !on;
            WindowManager.Refit(_bankWin);
            if (on && BankerId != 0)
                Net.I.Send(new BoyBankLogRequest(BankerId));
        };
        gold.AddChild(_boyLogToggle);
        _boyContent.AddChild(gold);

        _boyLogScroll = new ScrollContainer
        {
            Visible = false,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(0f, HudStyle.Px(165)),
            Name = "BoyDefterKaydir",
        };
        var logWell = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        logWell.AddThemeStyleboxOverride("panel", HudStyle.Well(4));
        _boyLog = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Name = "BoyDefterSatirlari" };
        _boyLog.AddThemeConstantOverride("separation", 1);
        logWell.AddChild(_boyLog);
        _boyLogScroll.AddChild(logWell);
        _boyContent.AddChild(_boyLogScroll);

        _boyHint = Ui.Label("Sürükle: çanta ↔ boy ambarı (Shift: adet) · Sağ tık: öbür tarafa · "
            + "Er yalnızca 1. sekme", 11, HudStyle.Muted);
        _boyContent.AddChild(_boyHint);

        // The status card replaces the content when ShowBoyState runs. The 300 px minimum height
        // keeps the window from collapsing around the short message.
        _boyState = new VBoxContainer { Visible = false, Name = "BoyAmbariDurum",
            CustomMinimumSize = new Vector2(0f, HudStyle.Px(300)),
            Alignment = BoxContainer.AlignmentMode.Center };
        _boyState.AddThemeConstantOverride("separation", HudStyle.Px(10));
        var bankIcon = UiIcons.Rect("bank_in", HudStyle.Px(72));
        bankIcon.Modulate = new Color(1f, 1f, 1f, 0.45f);
        bankIcon.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        _boyState.AddChild(bankIcon);
        _boyStateTitle = HudStyle.Bold("", 16, HudStyle.GoldBright);
        _boyStateTitle.HorizontalAlignment = HorizontalAlignment.Center;
        _boyState.AddChild(_boyStateTitle);
        _boyStateText = Ui.Label("", 12, HudStyle.Muted);
        _boyStateText.HorizontalAlignment = HorizontalAlignment.Center;
        _boyStateText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _boyStateText.CustomMinimumSize = new Vector2(HudStyle.Px(420), 0);
        _boyStateText.SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter;
        _boyState.AddChild(_boyStateText);
        _boyRetry = HudStyle.Primary(new Button { Text = "Yeniden dene", Name = "BoyYenidenDene",
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter });
        _boyRetry.Pressed += OnBoyStateButton;
        _boyState.AddChild(_boyRetry);
        _boyPanel.AddChild(_boyState);

        body.AddChild(_boyPanel);
        // Inserted right after the own-bank inset so both views occupy the same position in the
        // body.
        body.MoveChild(_boyPanel, ownInset.GetIndex() + 1);
    }

    private void RequestBoyBank()
    {
        // A toggle button flips itself when pressed, so its state is reset to match the panel. For
        // example, pressing it while the panel is hidden turns it back off until a server open
        // calls ShowBoyView(true).
        _boyView.SetPressedNoSignal(_boyPanel.Visible);
        // With no banker known there is nothing to ask, and the view stays as it was.
        if (BankerId == 0)
            return;
        // This lets OnBoyBankError claim the answer even though the panel is not yet visible.
        _boyRequested = true;
        Net.I.Send(new BoyBankRequest(BankerId));
    }

    private void ShowBoyView(bool on)
    {
        if (_boyPanel == null)
            return;
        // The own inset, bank count and bank hint are hidden together so only one view shows.
        // Refit resizes the window to the new content.
        _boyPanel.Visible = on;
        _ownInset.Visible = !on;
        _bankCount.Visible = !on;
        _bankHint.Visible = !on;
        WindowManager.Refit(_bankWin);
        // Setting the buttons without signals avoids re-entering the Pressed handlers, such as
        // RequestBoyBank.
        _ownView.SetPressedNoSignal(!on);
        _boyView.SetPressedNoSignal(on);
        // Leaving the boy view drops any outstanding request, so a late error for it is no longer
        // claimed.
        if (!on)
            _boyRequested = false;
    }

    private void ShowBoyState(string title, string text, bool retry)
    {
        // The boy view is shown first so the card appears in place of the own bank, with the
        // normal content hidden behind it.
        ShowBoyView(true);
        _boyContent.Visible = false;
        _boyState.Visible = true;
        _boyStateTitle.Text = title;
        _boyStateText.Text = text;
        // Without retry, the button offers the boy window and shows its current keybind.
        // _boyRetryIsBoy records this mode for OnBoyStateButton.
        _boyRetry.Text = retry ? "Yeniden dene" : $"Boy penceresi ({Keybinds.Label(GameAction.Boy)})";
        _boyRetryIsBoy = !retry;
        WindowManager.Refit(_bankWin);
    }

    /// <summary>Boy ambarı istekleri boy hatalarıyla geri döner; yalnızca boy ambarı açılışına ait
    /// olanları ele al.</summary>
    public bool OnBoyBankError(string code)
    {
        // The error is not claimed while the bank window is closed, or when no open is pending and
        // the boy panel is hidden. Returning false leaves the code to other handling.
        if (!BankOpenNow || (!_boyRequested && !_boyPanel.Visible))
            return false;
        switch (code)
        {
            // Sunucu ambarı okuyamadı: durumu söyle, yeniden denemeyi sun.
            case "bank_unavailable":
                ShowBoyState("Boy ambarı şu an kapalı",
                    "Ambar defterleri okunamadı; sunucu yarım dakikada bir yeniden deniyor. "
                    + "Eşyaların güvende: okunamayan hiçbir şey silinmez. Biraz sonra yeniden dene.", true);
                return true;
            case "not_in_boy":
                ShowBoyState("Bir boya üye değilsin",
                    "Boy ambarı boyun ortak sandığıdır. Bir boya katıl ya da kendi boyunu kur.", false);
                return true;
            // Any other code, such as too_far, is not handled here even when the view is open.
            default:
                return false;
        }
    }

    private void SelectBoyTab(int tab)
    {
        // Only the chosen tab button is pressed. RefreshBoyBank then redraws the grid from that
        // tab's slot range.
        _boyTab = tab;
        for (var i = 0; i < _boyTabs.Length; i++)
            _boyTabs[i].SetPressedNoSignal(i == tab);
        RefreshBoyBank();
    }

    // -------- Sunucu olayları --------

    public void OnBoyBankOpen(BoyBankOpen o)
    {
        // An open meant for another banker is dropped so it cannot overwrite this window's view.
        if (o.BankerId != BankerId)
            return;
        _boyOpen = o;
        _boyRequested = false;
        // An open is a full snapshot, so earlier slots are cleared first. Entries whose slot index
        // falls outside the array are skipped.
        System.Array.Clear(_boyItems);
        foreach (var s in o.Slots)
            if (s.Slot >= 0 && s.Slot < _boyItems.Length)
                _boyItems[s.Slot] = s;
        _boyContent.Visible = true;
        _boyState.Visible = false;
        ShowBoyView(true);
        // Rütbe 2. sekmeye yetmiyorsa 1. sekmeye dön.
        if (_boyTab == 1 && !BoyRules.BankTabAllowed(o.Rank, 1))
            _boyTab = 0;
        // This also calls RefreshBoyBank, which draws the newly stored snapshot.
        SelectBoyTab(_boyTab);
        if (_boyLogToggle.ButtonPressed)
            Net.I.Send(new BoyBankLogRequest(BankerId));
    }

    public void OnBoyBankUpdate(BoyBankUpdate u)
    {
        // Updates are matched by boy id rather than banker, and are ignored until an open has
        // arrived.
        if (_boyOpen == null || u.BoyId != _boyOpen.BoyId)
            return;
        foreach (var s in u.Slots)
            if (s.Slot >= 0 && s.Slot < _boyItems.Length)
                _boyItems[s.Slot] = s.Quantity > 0 ? s : null;
        // The record copy replaces only gold and the two daily allowances. The rank, name and boy
        // id from the open are kept.
        _boyOpen = _boyOpen with { Gold = u.Gold, WithdrawsLeft = u.WithdrawsLeft, GoldLeft = u.GoldLeft };
        RefreshBoyBank();
        // Defter açıksa yeni satırlar için yeniden iste.
        if (_boyLogToggle.ButtonPressed && BankerId != 0)
            Net.I.Send(new BoyBankLogRequest(BankerId));
    }

    public void OnBoyBankLog(BoyBankLog l)
    {
        // QueueFree deletes at the end of the frame, so the old rows stay children until then.
        // BoyLogRows skips rows queued this way.
        foreach (var c in _boyLog.GetChildren())
            c.QueueFree();
        // Shading flips for each entry, so the second, fourth and later rows get the tinted
        // background.
        var alt = false;
        foreach (var e in l.Entries)
        {
            _boyLog.AddChild(LogRow(e, alt));
            alt = !alt;
        }
        // The placeholder is a Label rather than a PanelContainer, so BoyLogRows does not count
        // it.
        if (l.Entries.Length == 0)
            _boyLog.AddChild(Ui.Label("Defter boş: henüz kimse bir şey koymadı.",
                11, HudStyle.Muted));
    }

    /// <summary>
    /// The seconds are truncated into the largest fitting unit. For example, 90 gives "1 dk önce"
    /// and 7300 gives 7300/3600 = 2, "2 sa önce"; 86400 or more falls through to days.
    /// </summary>
    private static string Ago(double s) =>
        s < 60 ? "az önce"
        : s < 3600 ? $"{(int)(s / 60)} dk önce"
        : s < 86400 ? $"{(int)(s / 3600)} sa önce"
        : $"{(int)(s / 86400)} gün önce";

    /// <summary>
    /// An unknown code is returned unchanged, so the player still sees something.
    /// </summary>
    public static string BoyBankErrorText(string code) => code switch
    {
        "not_in_boy" => "Bir boya üye değilsin.",
        "too_far" => "Ambarcı'ya fazla uzaksın.",
        "no_permission" => "Rütben bu sekmeye yetmiyor (Er yalnızca 1. sekme).",
        "daily_limit" => "Bugünkü çekme hakkın bitti.",
        "bank_full" => "Boy ambarının bu sekmesi dolu.",
        "bag_full" => "Çantanda yer yok.",
        "not_bankable" => "Görev eşyası, binek ve Şan eşyası boy ambarına konmaz.",
        "no_gold" => "Yeterli akçen yok.",
        "bank_no_gold" => "Boy ambarında o kadar akçe yok.",
        "in_trade" => "Takas sürerken boy ambarı kullanılamaz.",
        "empty_slot" => "Yuva boş (başkası almış olabilir).",
        "slot_occupied" => "Yuva dolu.",
        "bank_unavailable" => "Boy ambarı şu an kullanılamıyor; biraz sonra yeniden dene.",
        "bank_not_empty" => "Boy ambarında eşya ya da akçe varken boy dağıtılamaz: önce ambarı boşaltın.",
        _ => code,
    };

    private void RefreshBoyBank()
    {
        if (_boyOpen == null)
            return;
        var d = _boyOpen;
        // A locked tab still shows its items, but dimmed and with the lock label over them.
        var tabOpen = BoyRules.BankTabAllowed(d.Rank, _boyTab);

        for (var i = 0; i < _boySlots.Length; i++)
        {
            var s = _boyItems[BoySlot(i)];
            _boySlots[i].Set(s, State.Template(s?.TemplateId));
            // Locked slots are drawn at 30% alpha; open ones at full white.
            _boySlots[i].Modulate = tabOpen ? Colors.White : new Color(1, 1, 1, 0.3f);
        }
        _boyLocked.Visible = !tabOpen;

        for (var t = 0; t < _boyTabs.Length; t++)
        {
            var filled = 0;
            // Each tab's fill count reads its 40 slots directly from the back-to-back array. For
            // example, tab 1 covers slots 40 to 79, whatever tab is selected.
            for (var i = 0; i < 40; i++)
                if (_boyItems[t * 40 + i].HasValue)
                    filled++;
            var allowed = BoyRules.BankTabAllowed(d.Rank, t);
            // A disallowed tab gets a ✕ prefix but stays clickable. Selecting it shows the lock
            // overlay.
            _boyTabs[t].Text = $"{(allowed ? "" : "✕ ")}{t + 1}. sekme  {filled}/40";
            _boyTabs[t].TooltipText = allowed ? $"{t + 1}. sekme: {filled} dolu yuva"
                : $"{t + 1}. sekme yalnızca Bey ve Han içindir ({filled} dolu yuva)";
        }

        _boyName.Text = d.BoyName;
        _boyRank.Text = $" {RankGlyph(d.Rank)} {BoyWarTexts.RankName(d.Rank)} ";
        // The badge background takes the rank colour each refresh, so a rank change from a new
        // open recolours it.
        _boyRankBadge.AddThemeStyleboxOverride("panel", HudStyle.Flat(BoyWindow.RankColor(d.Rank), HudStyle.Ink, 1, 8, 4, 0));
        // The Han text names no daily numbers. Bey and every other rank read their limits from
        // BoyRules.
        _boyRankBadge.TooltipText = d.Rank switch
        {
            BoyRank.Han => "Han: iki sekme, çekme sınırı yok.",
            BoyRank.Bey => $"Bey: iki sekme; günde {BoyRules.BankWithdrawsPerDay(d.Rank)} çekiş, "
                + $"{BoyRules.BankGoldPerDay(d.Rank)} akçe.",
            _ => $"Er: yalnızca 1. sekme; günde {BoyRules.BankWithdrawsPerDay(d.Rank)} çekiş, "
                + $"{BoyRules.BankGoldPerDay(d.Rank)} akçe.",
        };
        // Each meter shows what is left out of the rank's daily allowance, both taken from the
        // server snapshot and BoyRules.
        _boyWithdrawMeter.Set(d.WithdrawsLeft, BoyRules.BankWithdrawsPerDay(d.Rank), "");
        _boyGoldMeter.Set(d.GoldLeft, BoyRules.BankGoldPerDay(d.Rank), "");
        _boyGold.Text = $"Boy akçesi: {d.Gold}";
    }

    // -------- Durum (sınama ve dünya okur) --------

    /// <summary>The last boy bank the server opened; null before any.</summary>
    public BoyBankOpen? BoyOpen => _boyOpen;
    /// <summary>
    /// False both before BuildBoyBank has run and while the own bank is showing.
    /// </summary>
    public bool BoyViewOpen => _boyPanel is { Visible: true };
    /// <summary>The status card's title while it shows, "" while the content does.</summary>
    public string BoyStateShown => _boyState is { Visible: true } ? _boyStateTitle.Text : "";
    /// <summary>Ledger lines shown (the empty-ledger placeholder is not a line).</summary>
    public int BoyLogRows => _boyLog?.GetChildren().OfType<PanelContainer>().Count(r => !r.IsQueuedForDeletion()) ?? 0;

    /// <summary>
    /// The grid shows one tab of 40 slots; the item array holds the tabs back to back, so grid
    /// index 5 on tab 1 is slot 45.
    /// </summary>
    private int BoySlot(int index) => _boyTab * _boySlots.Length + index;

    /// <summary>One ledger line: who, what, how long ago; every second line is shaded.</summary>
    private PanelContainer LogRow(BoyBankLogEntry e, bool alt)
    {
        var row = new PanelContainer();
        // Alternate rows get a faint warm tint at 5% alpha; the others stay fully transparent.
        row.AddThemeStyleboxOverride("panel", HudStyle.Flat(alt ? new Color(1f, 0.9f, 0.7f, 0.05f) : new Color(0, 0, 0, 0),
            new Color(0, 0, 0, 0), 0, 2, 6, 2));
        var line = new HBoxContainer();
        line.AddThemeConstantOverride("separation", 8);
        row.AddChild(line);
        var who = HudStyle.Bold(e.Name, 11, HudStyle.TextLight, 0);
        who.CustomMinimumSize = new Vector2(HudStyle.Px(140), 0);
        line.AddChild(who);
        // Without a known template, the raw template id is shown instead of a name.
        var item = State.Template(e.TemplateId)?.Name ?? e.TemplateId;
        // Item actions show a name and quantity, and gold actions show the amount. An unrecognised
        // action gives an empty, muted line.
        var (what, color) = e.Action switch
        {
            BoyBankAction.Deposit => ($"koydu: {item} ×{e.Quantity}", HudStyle.Good),
            BoyBankAction.Withdraw => ($"aldı: {item} ×{e.Quantity}", HudStyle.TextLight),
            BoyBankAction.GoldIn => ($"akçe koydu: {e.Gold}", HudStyle.GoldText),
            BoyBankAction.GoldOut => ($"akçe çekti: {e.Gold}", HudStyle.GoldText),
            _ => ("", HudStyle.Muted),
        };
        var whatLabel = Ui.Label(what, 11, color);
        whatLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        line.AddChild(whatLabel);
        line.AddChild(Ui.Label(Ago(e.AgoSeconds), 11, HudStyle.Muted));
        return row;
    }

    /// <summary>
    /// Han and Bey get their own glyphs; every other rank falls to the dot.
    /// </summary>
    private static string RankGlyph(BoyRank r) => r switch
    {
        BoyRank.Han => "♛",
        BoyRank.Bey => "★",
        _ => "•",
    };
}
