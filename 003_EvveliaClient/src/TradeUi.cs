/*
 * Shows the player-to-player trade window and the incoming trade invite. Every edit sends a full
 * offer to the server through Net.I, and the window is redrawn from TradeState snapshots passed to
 * SetState. The client never edits Current itself: adding or removing bag slots, changing gold,
 * locking and confirming all send messages and wait for the next state. Current and its Revision
 * are shared by all these steps, so the lock and confirm buttons only work in the matching status.
 * Bag surfaces query Offered, BagTint and ToggleBagSlot while a trade is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using LiteNetLib;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
namespace Evvelia.Client;

/// <summary>
/// Oyuncudan oyuncuya takas penceresi ve takas isteği. İki taraf, kilit ve onay aşamalı;
/// her teklif değişikliği kilitleri açar (sunucu).
/// </summary>
public partial class TradeUi : CanvasLayer
{
    public ItemState State { get; set; }
    /// <summary>Durum çubuğu uyarıları.</summary>
    public event Action<string, bool> Notice;
    /// <summary>
    /// Çanta değişti — açık torba yüzeylerinin yeniden çizilmesi için.
    /// </summary>
    public event Action BagChanged;

    /// <summary>Açık takas; kapalıyken null.</summary>
    public TradeState Current { get; private set; }
    /// <summary>
    /// Open and Locked count as an active trade; a Cancelled state stays in Current until Close
    /// runs, but IsOpen is then false.
    /// </summary>
    public bool IsOpen => Current is { Status: TradeStatus.Open or TradeStatus.Locked };

    public bool WindowVisible => _win.Visible;
    public bool InviteVisible => _invitePanel.Visible;
    /// <summary>
    /// Counts how many state updates cleared earlier locks or confirmations; only SetState
    /// increments it.
    /// </summary>
    public int ResetFlashes { get; private set; }
    /// <summary>
    /// Returns an empty string once the fade callback has hidden the warning.
    /// </summary>
    public string FlashText => _flash.Visible ? _flash.Text : "";

    public override void _Ready()
    {
        // Layer 2 draws the UI above lower canvas layers. The root ignores the mouse, so clicks
        // outside the panels reach what lies beneath.
        Layer = 2;
        _root = new Control { Theme = HudStyle.GameTheme, MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);
        BuildWindow();
        BuildInvite();
    }

    // ---- pencere ----

    private Control _root;
    private PanelContainer _win;
    private PanelContainer _invitePanel;
    private Label _title, _theirName, _theirGold, _flash;
    // Her tarafın üstünde durum şeridi: 0 bekliyor, 1 kilitlendi, 2 onaylandı.
    private TradeStatusStrip _myStatus, _theirStatus;
    private Label _inviteText;
    private Label _inviteTime;
    private LineEdit _gold;
    private Button _lock, _confirm;
    /// <summary>
    /// Eight slots per side, matching the eight-item limit enforced in AddBagSlot.
    /// </summary>
    private readonly TradeSlot[] _mine = new TradeSlot[8];
    private readonly TradeSlot[] _theirs = new TradeSlot[8];

    private void BuildWindow()
    {
        // The window's close action is Cancel, so closing it also sends a cancel when a trade
        // exists.
        _win = GameWindow.Create(Texts.TradeTitle, out var vb, out var bottom, out _title, Cancel);
        _win.Name = "TakasPenceresi";
        _win.Visible = false;
        _root.AddChild(_win);

        var sides = new HBoxContainer();
        sides.AddThemeConstantOverride("separation", HudStyle.Px(18));
        vb.AddChild(sides);
        // The partner column returns its name label into _theirName; the player's own name label
        // is discarded.
        sides.AddChild(Column(mine: true, out _myStatus, out var goldRow, out _));
        sides.AddChild(new VSeparator());
        sides.AddChild(Column(mine: false, out _theirStatus, out var theirGoldRow, out _theirName));

        goldRow.AddChild(new CoinIcon());
        goldRow.AddChild(Ui.Label(Texts.TradeGoldLabel, 12, HudStyle.GoldText));
        _gold = new LineEdit
        {
            Name = "TakasAkce", Text = "0",
            CustomMinimumSize = new Vector2(HudStyle.Px(150), HudStyle.Px(34)),
            MaxLength = 12, Alignment = HorizontalAlignment.Right,
        };
        _gold.AddThemeFontSizeOverride("font_size", 13);
        // Gold is sent both on Enter and on losing focus, so leaving the field also commits what
        // was typed.
        _gold.TextSubmitted += _ => SubmitGold();
        _gold.FocusExited += SubmitGold;
        goldRow.AddChild(_gold);

        theirGoldRow.AddChild(new CoinIcon());
        theirGoldRow.AddChild(Ui.Label(Texts.TradeGoldLabel, 12, HudStyle.GoldText));
        var theirGoldBox = new PanelContainer { CustomMinimumSize = new Vector2(HudStyle.Px(150), HudStyle.Px(34)) };
        theirGoldBox.AddThemeStyleboxOverride("panel", HudStyle.Well(4));
        _theirGold = HudStyle.Bold("0", 13, HudStyle.GoldText);
        _theirGold.HorizontalAlignment = HorizontalAlignment.Right;
        _theirGold.VerticalAlignment = VerticalAlignment.Center;
        theirGoldBox.AddChild(_theirGold);
        theirGoldRow.AddChild(theirGoldBox);

        _flash = Ui.Label(Texts.TradeChanged, 13, new Color("ffb347"));
        _flash.HorizontalAlignment = HorizontalAlignment.Center;
        _flash.AddThemeColorOverride("font_outline_color", Colors.Black);
        _flash.AddThemeConstantOverride("outline_size", 4);
        // Alpha starts at zero and the label is hidden until Flash shows it.
        _flash.Modulate = new Color(1, 1, 1, 0);
        _flash.Visible = false;
        vb.AddChild(_flash);

        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 12);
        vb.AddChild(row);
        _lock = HudStyle.Chip(new Button
        {
            Name = "Kilitle", Text = "Kilitle",
            CustomMinimumSize = new Vector2(HudStyle.Px(170), HudStyle.Px(40)),
        });
        _lock.Pressed += Lock;
        row.AddChild(_lock);
        _confirm = HudStyle.Primary(new Button { Name = "Onayla", Text = "Onayla",
            FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(HudStyle.Px(170), HudStyle.Px(40)) });
        _confirm.Pressed += Confirm;
        row.AddChild(_confirm);
        var cancel = HudStyle.Chip(new Button { Name = "Iptal", Text = "İptal (Esc)", CustomMinimumSize = new Vector2(HudStyle.Px(170), HudStyle.Px(40)) });
        cancel.Pressed += Cancel;
        row.AddChild(cancel);

        var hint = Ui.Label(Texts.TradeHint, 11, HudStyle.Muted);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        hint.CustomMinimumSize = new Vector2(HudStyle.Px(600), 0);
        vb.AddChild(hint);

        _win.GrowHorizontal = Control.GrowDirection.Both;
        _win.GrowVertical = Control.GrowDirection.Both;
        _win.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
        // After centring, the window is nudged 150 px left and 40 px up from the screen centre.
        _win.Position -= new Vector2(150f, 40f);
        WindowManager.Register(_win, "takas", WindowDock.Left, bottom);
    }

    /// <summary>
    /// Builds one side of the trade: a name title, a status strip, a four-column grid filled with
    /// that side's eight slots, and an empty gold row that the caller fills. Slots hold a
    /// back-reference to this window and know which side they belong to.
    /// </summary>
    private Control Column(bool mine, out TradeStatusStrip status, out HBoxContainer goldRow, out Label name)
    {
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", HudStyle.Px(8));
        name = Ui.Title(mine ? Texts.TradeYou : "", HudStyle.Px(24), HudStyle.GoldBright);
        col.AddChild(name);
        status = new TradeStatusStrip { Name = mine ? "BenimDurum" : "OnunDurum" };
        col.AddChild(status);
        var well = new PanelContainer();
        well.AddThemeStyleboxOverride("panel", HudStyle.Well(6));
        col.AddChild(well);
        var grid = new GridContainer { Columns = 4 };
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        well.AddChild(grid);
        var slots = mine ? _mine : _theirs;
        for (var i = 0; i < slots.Length; i++)
        {
            slots[i] = new TradeSlot { Trade = this, Mine = mine, Name = (mine ? "Benim" : "Onun") + "_" + i };
            grid.AddChild(slots[i]);
        }
        goldRow = new HBoxContainer();
        goldRow.AddThemeConstantOverride("separation", 8);
        col.AddChild(goldRow);
        return col;
    }

    private void BuildInvite()
    {
        _invitePanel = new PanelContainer { Visible = false, Name = "TakasIstegi" };
        _root.AddChild(_invitePanel);
        var vb = new VBoxContainer();
        vb.AddThemeConstantOverride("separation", 10);
        _invitePanel.AddChild(vb);
        vb.AddChild(Ui.Title(Texts.TradeInviteTitle, 20, Ui.Accent));
        _inviteText = Ui.Label("", 16);
        vb.AddChild(_inviteText);
        _inviteTime = Ui.Label("", 13, Ui.Muted);
        vb.AddChild(_inviteTime);
        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 12);
        vb.AddChild(row);
        var accept = new Button { Text = Texts.TradeAccept, FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(110, 0) };
        accept.Pressed += AcceptInvite;
        row.AddChild(accept);
        var decline = new Button { Text = Texts.TradeDecline, FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(110, 0) };
        decline.Pressed += DeclineInvite;
        row.AddChild(decline);
        _invitePanel.GrowHorizontal = Control.GrowDirection.Both;
        // The panel is anchored at the top centre with a 200 px margin and grows in both
        // horizontal directions.
        _invitePanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop, Control.LayoutPresetMode.Minsize, 200);
    }

    // ---- istek ----

    private TradeInvite _invite;
    private double _inviteLeft;

    public void ShowInvite(TradeInvite inv)
    {
        _invite = inv;
        // A non-positive timeout from the invite falls back to 30 seconds, which _Process then
        // counts down.
        _inviteLeft = inv.Seconds > 0 ? inv.Seconds : 30;
        _inviteText.Text = Texts.TradeInviteText(inv.FromName);
        _inviteTime.Text = Texts.TradeInviteTime(_inviteLeft);
        _invitePanel.Visible = true;
    }

    public void AcceptInvite()
    {
        if (_invite == null) return;
        // The response carries no trade id; it answers the invite that is currently pending.
        Net.I.Send(new TradeRespond(true), DeliveryMethod.ReliableOrdered);
        HideInvite();
    }

    public void DeclineInvite()
    {
        if (_invite == null) return;
        Net.I.Send(new TradeRespond(false), DeliveryMethod.ReliableOrdered);
        Notice?.Invoke(_invite.FromName + " adlı oyuncunun takas isteği reddedildi.", false);
        HideInvite();
    }

    /// <summary>
    /// Clearing _invite also stops the countdown in _Process and turns Accept and Decline into
    /// no-ops.
    /// </summary>
    public void HideInvite()
    {
        _invite = null;
        _invitePanel.Visible = false;
    }

    // ---- durum ----

    /// <summary>
    /// Sunucudan gelen takas durumu; true dönüş: teklif değişikliği önceki kilitleri ya da
    /// onayları sıfırladı ve iki taraf artık kilitli değil.
    /// </summary>
    public bool SetState(TradeState s)
    {
        var prev = Current;
        Current = s;
        var noOneToConfirm = false;
        if (s.Status == TradeStatus.Cancelled)
        {
            // A cancelled trade only hides the window; no flash is shown and no bag refresh is
            // raised.
            _win.Visible = false;
            return false;
        }
        // Any live trade state supersedes a pending invite.
        HideInvite();
        // Her teklif değişikliği iki kilidi de açar (sunucu). Aynı takas + farklı sürüm = bu.
        if (prev != null && prev.TradeId == s.TradeId && prev.Revision != s.Revision)
        {
            var hadLocks = prev.Mine.Locked || prev.Theirs.Locked || prev.Mine.Confirmed || prev.Theirs.Confirmed;
            noOneToConfirm = hadLocks && !(s.Mine.Locked && s.Theirs.Locked);
            Flash(hadLocks ? Texts.TradeChanged : Texts.TradeChangedSoft);
            if (hadLocks) { ResetFlashes++; _myStatus.FlashReset(); _theirStatus.FlashReset(); }
        }
        _win.Visible = true;
        Show(s);
        // Bag views redraw so that offered-item tints follow the new offer.
        BagChanged?.Invoke();
        return noOneToConfirm;
    }

    public void Close()
    {
        Current = null;
        _win.Visible = false;
        HideInvite();
        // Releasing focus can raise FocusExited, but SubmitGold returns at once because Current is
        // already null.
        _gold.ReleaseFocus();
        BagChanged?.Invoke();
    }

    private void Show(TradeState s)
    {
        _title.Text = "Takas — " + s.PartnerName;
        _theirName.Text = s.PartnerName;
        Fill(_mine, s.Mine.Items);
        Fill(_theirs, s.Theirs.Items);
        SideStatus(_myStatus, s.Mine);
        SideStatus(_theirStatus, s.Theirs);
        _theirGold.Text = s.Theirs.Gold.ToString();
        // The gold field is not overwritten while the player is typing in it; otherwise each
        // incoming state would replace the typed value.
        if (!_gold.HasFocus()) _gold.Text = s.Mine.Gold.ToString();
        _gold.Editable = !s.Mine.Confirmed;
        // Locking is allowed only in Open status before this side has locked. Confirming needs
        // Locked status and no confirmation yet.
        _lock.Disabled = s.Mine.Locked || s.Status != TradeStatus.Open;
        _lock.Text = s.Mine.Locked ? Texts.TradeLocked : "Kilitle";
        _lock.TooltipText = s.Mine.Locked ? "Teklifler kilitli. Bir değişiklik iki kilidi de açar." : "Gördüğün iki teklifi kilitle.";
        _confirm.Disabled = s.Status != TradeStatus.Locked || s.Mine.Confirmed;
        _confirm.Text = s.Mine.Confirmed ? Texts.TradeConfirmed : "Onayla";
        _confirm.TooltipText = s.Status == TradeStatus.Locked ? "İkiniz de onaylayınca takas yapılır." : "Önce ikiniz de kilitlemelisiniz.";
    }

    /// <summary>
    /// Slot i shows items[i] with its template and the shared upgrade table; when there are fewer
    /// items, the remaining slots get null and are emptied. Any items past the eighth are not
    /// shown.
    /// </summary>
    private void Fill(TradeSlot[] slots, TradeItemInfo[] items)
    {
        for (var i = 0; i < slots.Length; i++)
            slots[i].Set(i < items.Length ? items[i] : null,
                i < items.Length ? State.Template(items[i].TemplateId) : null, State.Upgrades);
    }

    /// <summary>
    /// Bir tarafın şerit durumu: onaylandıysa 2, kilitliyse 1, değilse 0.
    /// </summary>
    private static void SideStatus(TradeStatusStrip strip, TradeOffer o)
        => strip.Set(o.Confirmed ? 2 : o.Locked ? 1 : 0);

    /// <summary>Test: (solun, sağın) şerit durumu (0 bekliyor / 1 kilitli / 2 onaylı).</summary>
    public (int mine, int theirs) StripStates => (_myStatus.State, _theirStatus.State);

    /// <summary>Uyarı yazısı bir süre sonra solar.</summary>
    private Tween _flashTween;

    private void Flash(string text)
    {
        _flash.Text = text;
        _flash.Visible = true;
        // Killing the running tween restarts the timing, so a new warning holds for 2.2 s and then
        // fades over 0.8 s before hiding. The earlier fade does not cut the new one short.
        _flashTween?.Kill();
        _flash.Modulate = Colors.White;
        _flashTween = CreateTween();
        _flashTween.TweenInterval(2.2f);
        _flashTween.TweenProperty(_flash, "modulate:a", 0f, 0.8f);
        _flashTween.TweenCallback(Callable.From(() => _flash.Visible = false));
    }

    // ---- teklif düzenleme ----

    /// <summary>Çanta yuvasındaki eşya şu an takasta mı (teklif rengi). Hud çağırır.</summary>
    public bool Offered(int bagSlot)
        => Current != null && Current.Mine.Items.Any(i => i.Slot == bagSlot);

    /// <summary>Takasa konabilen eşya: yasak türlerden değil ve satış fiyatı var.</summary>
    public static bool Tradeable(ItemTemplateInfo t)
        => t != null && t.Type is not (ItemType.Quest or ItemType.Mount) && t.SellPrice > 0;

    /// <summary>Teklifte = bej; takasa konmaz = soluk.</summary>
    public Color BagTint(int bagSlot)
    {
        // When no trade is active or the bag slot is empty, the normal white tint is used.
        if (!IsOpen || State.Bag[bagSlot] is not { } it) return Colors.White;
        if (Offered(bagSlot)) return new Color(1f, 0.85f, 0.45f, 0.55f);
        return Tradeable(State.Template(it.TemplateId)) ? Colors.White : new Color(0.38f, 0.38f, 0.38f, 0.8f);
    }

    /// <summary>İki-tık: teklifteyse geri çek, değilse ekle. Kabul edildi mi.</summary>
    public bool ToggleBagSlot(int bagSlot)
    {
        if (!IsOpen || Current == null) return false;
        // Withdrawing sends the current slot list without this slot and keeps the same gold. The
        // method returns true even when AddBagSlot later rejects the item.
        if (Offered(bagSlot)) { SendOffer(Current.Mine.Items.Select(i => i.Slot).Where(x => x != bagSlot), Current.Mine.Gold); return true; }
        AddBagSlot(bagSlot);
        return true;
    }

    public void AddBagSlot(int bagSlot)
    {
        if (!IsOpen || Current == null || Offered(bagSlot)) return;
        if (State.Bag[bagSlot] is not { } it) return;
        if (!Tradeable(State.Template(it.TemplateId)))
        {
            Notice?.Invoke(Texts.TradeNotTradeable, true);
            return;
        }
        // The limit is checked against the last server state, so several quick additions before a
        // reply can each pass this check.
        if (Current.Mine.Items.Length >= 8)
        {
            Notice?.Invoke("Takasa en çok 8 yuva konabilir.", true);
            return;
        }
        // The whole slot list plus the new slot is sent; the local offer only changes when the
        // server replies with a new state.
        SendOffer(Current.Mine.Items.Select(i => i.Slot).Append(bagSlot), Current.Mine.Gold);
    }

    /// <summary>Sağ tık: teklifteyse geri çek.</summary>
    public void RemoveBagSlot(int bagSlot)
    {
        if (Current != null && Offered(bagSlot))
            SendOffer(Current.Mine.Items.Select(i => i.Slot).Where(x => x != bagSlot), Current.Mine.Gold);
    }

    public void SetGold(long gold) { _gold.Text = gold.ToString(); SubmitGold(); }

    private void SubmitGold()
    {
        if (!IsOpen || Current == null) return;
        // Dots and spaces are removed first, so "1.000" becomes 1000 and "1 500" becomes 1500; an
        // empty field counts as 0.
        var raw = _gold.Text.Trim().Replace(".", "").Replace(" ", "");
        if (!long.TryParse(raw.Length == 0 ? "0" : raw, out var g) || g < 0)
        {
            Notice?.Invoke(Texts.TradeError("invalid_gold"), true);
            // On unparsable or negative input, the field goes back to the last offered gold.
            _gold.Text = Current.Mine.Gold.ToString();
            return;
        }
        // Example: with 300 gold on hand and 500 typed, a warning appears, the value is clamped to
        // 300, and the field shows 300.
        if (g > State.Gold) { Notice?.Invoke(Texts.TradeError("invalid_gold"), true); g = State.Gold; _gold.Text = g.ToString(); }
        // Nothing is sent when the amount equals the current offer, which avoids a new revision
        // and lock resets when focus leaves an unchanged field.
        if (g != Current.Mine.Gold)
            SendOffer(Current.Mine.Items.Select(i => i.Slot), g);
    }

    /// <summary>
    /// Materialises the slot sequence into an array and sends it reliably and in order with the
    /// gold amount.
    /// </summary>
    private static void SendOffer(IEnumerable<int> slots, long gold)
        => Net.I.Send(new TradeSetOffer(slots.ToArray(), gold), DeliveryMethod.ReliableOrdered);

    public void Lock()
    {
        if (Current is { Status: TradeStatus.Open } && !Current.Mine.Locked)
            Net.I.Send(new TradeLock(Current.Revision), DeliveryMethod.ReliableOrdered);
    }

    public void Confirm()
    {
        if (Current is { Status: TradeStatus.Locked } && !Current.Mine.Confirmed)
            Net.I.Send(new TradeConfirm(Current.Revision), DeliveryMethod.ReliableOrdered);
    }

    public void Cancel()
    {
        // The window is hidden at once; Current stays set until the server's Cancelled state or
        // Close arrives.
        if (Current != null) Net.I.Send(new TradeCancel(), DeliveryMethod.ReliableOrdered);
        _win.Visible = false;
    }

    // Esc: takas penceresi açıksa takası iptal eder, değilse bekleyen isteği reddeder.
    public override void _Input(InputEvent e)
    {
        // Only the first physical press of Escape counts; held-key repeats are ignored.
        if (e is not InputEventKey { Pressed: true, Echo: false } k || k.PhysicalKeycode != Key.Escape) return;
        // The open window takes precedence over a pending invite, and marking the input handled
        // keeps Escape from reaching other handlers.
        if (_win.Visible)
        {
            Cancel();
            GetViewport().SetInputAsHandled();
            return;
        }
        if (_invitePanel.Visible)
        {
            DeclineInvite();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Process(double delta)
    {
        // The countdown runs only while an invite is pending.
        if (_invite == null) return;
        _inviteLeft -= delta;
        // On expiry the panel is only hidden; unlike Decline, no response is sent.
        if (_inviteLeft <= 0) { HideInvite(); return; }
        _inviteTime.Text = Texts.TradeInviteTime(_inviteLeft);
    }
}
