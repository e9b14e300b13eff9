/*
 * Builds, in code, a UI layer for founding a boy, viewing and managing its members, and answering
 * incoming boy invites. _Ready creates all widgets once. After that, SetBoy switches between the
 * creation form and the boy card and rebuilds the member rows from a BoyInfo. Every request that
 * changes boy state goes to Net.I as a protocol message with ReliableOrdered delivery. The local
 * player's rank, found by matching MyCharacterId in the member list, decides which rows, buttons
 * and menu items appear. Shared state covers the current Boy, the picked tamga, the popup's action
 * list indexed by item id, and the pending invite with a countdown that _Process ticks down each
 * frame.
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
/// Boy penceresi. Boyda değilken boy kurma formu (ad + tamga) görünür. Boydayken boy kartı,
/// üye listesi, davet satırı ve rütbeye göre işlemler görünür. Gelen boy davetleri ayrı bir
/// kartta, kalan süreyle gösterilir.
/// </summary>
public partial class BoyWindow : CanvasLayer
{
    /// <summary>Oyuncunun kendi karakter kimliği; üye listesinde kendi satırını tanımak için.</summary>
    public long MyCharacterId { get; set; }

    /// <summary>
    /// Raised with ready-to-show text for the host to display, such as validation errors, invite
    /// confirmations, declines and expiries.
    /// </summary>
    public event Action<string>? Notice;
    /// <summary>
    /// Raised with a member's name when the whisper item is chosen from that member's menu; it is
    /// only offered for online members other than the player.
    /// </summary>
    public event Action<string>? WhisperRequested;

    /// <summary>
    /// Null whenever the player has no boy; SetBoy also maps a BoyInfo with BoyId 0 to null.
    /// </summary>
    public BoyInfo? Boy { get; private set; }

    public bool IsOpen => _win.Visible;
    public bool InviteVisible => _invitePanel.Visible;

    /// <summary>
    /// Reads the Rank of the member whose CharacterId equals MyCharacterId, so MyCharacterId must
    /// be set before SetBoy for rank-gated controls to appear.
    /// </summary>
    public BoyRank MyRank
    {
        get
        {
            var b = Boy;
            if (b == null) return BoyRank.None;
            return b.Members.FirstOrDefault(m => m.CharacterId == MyCharacterId).Rank;
        }
    }

    /// <summary>
    /// Gold colour used for the boy's tamga, its name, and the selected icon in the tamga grids.
    /// </summary>
    public static readonly Color TamgaColor = new("e8c66a");

    private Control _root = null!;
    private PanelContainer _win = null!;
    private VBoxContainer _createBox = null!;
    private VBoxContainer _boyBox = null!;
    private VBoxContainer _rows = null!;
    private LineEdit _nameField = null!;
    private LineEdit _inviteField = null!;
    private Label _nameHint = null!;
    private Label _boyName = null!;
    private Label _boySub = null!;
    private Button _createButton = null!;
    private Button _changeTamga = null!;
    private HBoxContainer _inviteRow = null!;
    private Control _boyTamga = null!;
    private Control _changeGrid = null!;
    /// <summary>
    /// Index of the tamga chosen in the creation form; it starts at 0 and is sent with BoyCreate.
    /// </summary>
    private int _pickedTamga;
    private PopupMenu _menu = null!;
    private readonly List<Button> _createTamgaButtons = new();
    /// <summary>
    /// Callbacks for the popup menu, where each menu item's id equals its index in this list;
    /// ShowMenu clears and refills it together with the menu.
    /// </summary>
    private readonly List<Action> _menuActions = new();

    // Davet kartı
    private PanelContainer _invitePanel = null!;
    private Label _inviteText = null!;
    private Label _inviteTime = null!;
    private Control _inviteTamga = null!;
    /// <summary>
    /// The invite currently on the card; null means no card is showing and _Process does nothing.
    /// </summary>
    private BoyInviteReceived? _invite;
    /// <summary>
    /// Seconds left before the shown invite expires, reduced by the frame delta in _Process.
    /// </summary>
    private double _inviteLeft;

    public override void _Ready()
    {
        // A higher layer value draws this UI above canvas layers with lower values.
        Layer = 2;
        // The full-screen root ignores the mouse so its empty area does not block clicks meant for
        // the game or for other layers underneath.
        _root = new Control { Theme = HudStyle.GameTheme, MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        BuildWindow();
        BuildInvite();

        _menu = new PopupMenu { Theme = HudStyle.GameTheme };
        _menu.AddThemeFontSizeOverride("font_size", 15);
        // The range check ignores ids with no matching action, such as a stale id or one outside
        // the rebuilt list.
        _menu.IdPressed += id =>
        {
            if (id >= 0 && id < _menuActions.Count) _menuActions[(int)id]();
        };
        AddChild(_menu);

        // Starts with no boy, so the creation form is shown and ValidateCreate sets the initial
        // button and hint state.
        SetBoy(null);
    }

    // ------------------------------------------------------------------
    // Pencere kurulumu
    // ------------------------------------------------------------------

    private void BuildWindow()
    {
        _win = new PanelContainer { Visible = false, CustomMinimumSize = new Vector2(540, 0) };
        _root.AddChild(_win);

        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 8);
        _win.AddChild(v);

        var header = new HBoxContainer();
        var title = Ui.Title("Boy", 22);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        header.AddChild(title);
        var close = new Button { Text = "×", FocusMode = Control.FocusModeEnum.None, TooltipText = "Kapat (G / Esc)" };
        close.Pressed += () => _win.Visible = false;
        header.AddChild(close);
        v.AddChild(header);
        WindowManager.Register(_win, "boy", WindowDock.Free, header, null, null);

        // Boy kurma formu
        _createBox = new VBoxContainer();
        _createBox.AddThemeConstantOverride("separation", 8);
        v.AddChild(_createBox);

        var intro = Ui.Label(BoyWarTexts.BoyNoneIntro, 14, Ui.Muted);
        intro.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        intro.CustomMinimumSize = new Vector2(480, 0);
        _createBox.AddChild(intro);

        // MaxLength caps typing at 20 characters; whether a name is valid is still decided by
        // BoyRules.IsValidName.
        _nameField = new LineEdit { PlaceholderText = BoyWarTexts.BoyNamePlaceholder, MaxLength = 20 };
        _nameField.TextChanged += _ => ValidateCreate();
        _nameField.TextSubmitted += _ => TryCreate();
        _nameField.GuiInput += e => EscapeReleases(_nameField, e);
        _createBox.AddChild(_nameField);

        _nameHint = Ui.Label(BoyWarTexts.BoyNameHint, 12, Ui.Muted);
        _createBox.AddChild(_nameHint);

        _createBox.AddChild(Ui.Label(BoyWarTexts.BoyPickTamga, 14));
        // The creation grid stores its buttons in _createTamgaButtons so ValidateCreate can sync
        // their pressed state; picking a tamga updates _pickedTamga and validates again.
        _createBox.AddChild(TamgaGrid(_createTamgaButtons, i => { _pickedTamga = i; ValidateCreate(); }, () => _pickedTamga));

        var createRow = new HBoxContainer();
        createRow.AddThemeConstantOverride("separation", 10);
        var cost = Ui.Label(BoyWarTexts.BoyCost, 14, new Color("ffd36b"));
        cost.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        cost.VerticalAlignment = VerticalAlignment.Center;
        createRow.AddChild(cost);
        // Starts disabled; only ValidateCreate enables it, once both the name and the picked tamga
        // pass BoyRules.
        _createButton = new Button { Text = "Boy kur", FocusMode = Control.FocusModeEnum.None, Disabled = true };
        _createButton.Pressed += TryCreate;
        createRow.AddChild(_createButton);
        _createBox.AddChild(createRow);

        // Boy kartı
        _boyBox = new VBoxContainer { Visible = false };
        _boyBox.AddThemeConstantOverride("separation", 8);
        v.AddChild(_boyBox);

        var card = new HBoxContainer();
        card.AddThemeConstantOverride("separation", 12);
        _boyBox.AddChild(card);
        // Passes getters instead of values, so a QueueRedraw after SetBoy is enough to show the
        // new tamga; with no boy it falls back to index 0.
        _boyTamga = TamgaDraw.MakeControl(() => Boy?.Tamga ?? 0, () => TamgaColor, 56f, 4f);
        card.AddChild(_boyTamga);
        var names = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        names.AddThemeConstantOverride("separation", 0);
        card.AddChild(names);
        _boyName = Ui.Title("", 24, TamgaColor);
        names.AddChild(_boyName);
        _boySub = Ui.Label("", 13, Ui.Muted);
        names.AddChild(_boySub);

        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0, 280),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _boyBox.AddChild(scroll);
        _rows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _rows.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_rows);

        _inviteRow = new HBoxContainer();
        _inviteRow.AddThemeConstantOverride("separation", 6);
        _boyBox.AddChild(_inviteRow);
        _inviteField = new LineEdit { PlaceholderText = BoyWarTexts.BoyInvitePlaceholder, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MaxLength = 16 };
        _inviteField.TextSubmitted += _ => InviteFromField();
        _inviteField.GuiInput += e => EscapeReleases(_inviteField, e);
        _inviteRow.AddChild(_inviteField);
        var inviteButton = new Button { Text = BoyWarTexts.BoyInviteButton, FocusMode = Control.FocusModeEnum.None };
        inviteButton.Pressed += InviteFromField;
        _inviteRow.AddChild(inviteButton);

        // The change grid hides itself after any pick, and it sends BoySetTamga only when the
        // picked index differs from the boy's current tamga, so re-picking the same one sends
        // nothing.
        _changeGrid = TamgaGrid(null, i =>
        {
            _changeGrid.Visible = false;
            if (Boy != null && i != Boy.Tamga)
                Net.I.Send(new BoySetTamga(i), DeliveryMethod.ReliableOrdered);
        }, () => Boy?.Tamga ?? 0);
        _changeGrid.Visible = false;
        _boyBox.AddChild(_changeGrid);

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 8);
        _boyBox.AddChild(buttons);
        _changeTamga = new Button { Text = BoyWarTexts.BoyChangeTamga, FocusMode = Control.FocusModeEnum.None };
        _changeTamga.Pressed += () => _changeGrid.Visible = !_changeGrid.Visible;
        buttons.AddChild(_changeTamga);
        buttons.AddChild(new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill });
        var leave = new Button { Text = "Boydan ayrıl", FocusMode = Control.FocusModeEnum.None };
        leave.Pressed += ConfirmLeave;
        buttons.AddChild(leave);

        // Growing in both directions with a Center preset keeps the window centred as its content
        // changes size.
        _win.GrowHorizontal = Control.GrowDirection.Both;
        _win.GrowVertical = Control.GrowDirection.Both;
        _win.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    /// <summary>12 tamgalık seçim ızgarası; seçili tamga altın rengiyle çizilir.</summary>
    private static GridContainer TamgaGrid(List<Button>? buttons, Action<int> picked, Func<int> selected)
    {
        var grid = new GridContainer { Columns = 6 };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        var group = new ButtonGroup();
        for (int i = 0; i < BoyRules.TamgaCount; i++)
        {
            // Copies the loop variable so that each button's lambdas capture their own index and
            // not the shared counter.
            int index = i;
            var b = new Button
            {
                ToggleMode = true,
                ButtonGroup = group,
                FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = new Vector2(60, 60),
                TooltipText = TamgaDraw.Name(i),
            };
            // The icon colour is read from selected() at draw time, so the icons change colour
            // only after they are redrawn.
            var icon = TamgaDraw.MakeControl(() => index, () => selected() == index ? TamgaColor : Ui.TextColor, 52f, 3.5f);
            icon.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            b.AddChild(icon);
            // A ButtonGroup keeps only one button pressed. Every toggle redraws the whole grid so
            // the old and new selections both repaint, and picked runs only for the button being
            // turned on.
            b.Toggled += on =>
            {
                grid.PropagateCall(CanvasItem.MethodName.QueueRedraw);
                if (on) picked(index);
            };
            // On each visibility change the button's pressed state is resynced to selected()
            // without emitting Toggled, so reopening a grid shows the current tamga without
            // calling picked.
            b.VisibilityChanged += () =>
            {
                b.SetPressedNoSignal(selected() == index);
                icon.QueueRedraw();
            };
            grid.AddChild(b);
            buttons?.Add(b);
        }
        return grid;
    }

    /// <summary>Esc alandan odağı bırakır (pencereyi kapatmadan).</summary>
    private static void EscapeReleases(LineEdit field, InputEvent e)
    {
        // Acts only on an Escape key press; accepting the event keeps Escape from also closing the
        // window.
        if (e is not InputEventKey k || !k.Pressed || k.Keycode != Key.Escape) return;
        field.ReleaseFocus();
        field.AcceptEvent();
    }

    private void ValidateCreate()
    {
        string name = _nameField.Text;
        bool ok = BoyRules.IsValidName(name);
        // The hint turns red only when the name is non-empty and invalid, so an empty field stays
        // muted.
        _nameHint.AddThemeColorOverride("font_color", name.Length > 0 && !ok ? Ui.Error : Ui.Muted);
        _createButton.Disabled = !ok || !BoyRules.IsValidTamga(_pickedTamga);
        // Syncs the grid to _pickedTamga without signals, then redraws every icon so the gold
        // highlight follows the pressed button.
        for (int i = 0; i < _createTamgaButtons.Count; i++)
            _createTamgaButtons[i].SetPressedNoSignal(i == _pickedTamga);
        foreach (var b in _createTamgaButtons)
            b.PropagateCall(CanvasItem.MethodName.QueueRedraw);
    }

    private void TryCreate()
    {
        // Trims the name before checking it and sending it; the tamga is not checked again here,
        // because the Enter path skips the button's disabled state.
        string name = _nameField.Text.Trim();
        if (!BoyRules.IsValidName(name))
        {
            Notice?.Invoke(BoyWarTexts.BoyError("invalid_name"));
            return;
        }
        _nameField.ReleaseFocus();
        Net.I.Send(new BoyCreate(name, _pickedTamga), DeliveryMethod.ReliableOrdered);
    }

    private void InviteFromField()
    {
        string name = _inviteField.Text.Trim();
        // The field is cleared and unfocused before sending; blank or whitespace-only input sends
        // nothing.
        _inviteField.Text = "";
        _inviteField.ReleaseFocus();
        if (name.Length == 0) return;
        Invite(name);
    }

    public void Invite(string name)
    {
        Net.I.Send(new BoyInvite(name), DeliveryMethod.ReliableOrdered);
        // The notice is shown right after sending, without waiting for any server reply.
        Notice?.Invoke(name + " boya davet edildi.");
    }

    public void Toggle()
    {
        // Each time the window opens, the tamga change grid is collapsed and current boy info is
        // requested from the server; closing sends nothing.
        _win.Visible = !_win.Visible;
        if (!_win.Visible) return;
        _changeGrid.Visible = false;
        Net.I.Send(new BoyInfoRequest(), DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Açık menüyü ya da pencereyi kapatır; bir şey kapandıysa true.</summary>
    public bool Close()
    {
        // An open member menu closes first, so one Escape closes the menu and a second closes the
        // window; false tells the caller that nothing was closed.
        if (_menu.Visible)
        {
            _menu.Hide();
            return true;
        }
        if (!_win.Visible) return false;
        _win.Visible = false;
        return true;
    }

    public void SetBoy(BoyInfo? boy)
    {
        // Treats a BoyInfo whose BoyId is 0 the same as null, meaning no boy.
        Boy = boy != null && boy.BoyId != 0 ? boy : null;
        _createBox.Visible = Boy == null;
        _boyBox.Visible = Boy != null;

        // Each row is removed from the container before QueueFree, because freeing is deferred and
        // the old rows would otherwise stay in the list next to the newly built ones for a frame.
        foreach (var child in _rows.GetChildren())
        {
            _rows.RemoveChild(child);
            child.QueueFree();
        }

        var b = Boy;
        if (b == null)
        {
            _changeGrid.Visible = false;
            ValidateCreate();
            return;
        }

        // Read once, after Boy has been updated, because MyRank depends on the new member list.
        var myRank = MyRank;
        _boyName.Text = b.Name;
        // For example, a Han in a three-member boy with two members online gets the side name, the
        // member-count text, "Çevrimiçi: 2" and the rank part; a player not found in the list gets
        // no rank part.
        _boySub.Text = $"{Texts.SideName(b.Side)} · {BoyWarTexts.MemberCount(b.Members.Length)} · "
                       + $"Çevrimiçi: {b.Members.Count(m => m.Online)}"
                       + (myRank != BoyRank.None ? " · Rütben: " + BoyWarTexts.RankName(myRank) : "");
        _boyTamga.QueueRedraw();
        _boyTamga.TooltipText = TamgaDraw.Name(b.Tamga);

        // Only a Han or Bey sees the invite row, and only a Han sees the change-tamga button;
        // losing Han rank also collapses an open change grid.
        _inviteRow.Visible = myRank == BoyRank.Han || myRank == BoyRank.Bey;
        _changeTamga.Visible = myRank == BoyRank.Han;
        if (myRank != BoyRank.Han) _changeGrid.Visible = false;

        foreach (var m in b.Members)
            _rows.AddChild(MemberRow(m, myRank));
    }

    private Control MemberRow(BoyMemberInfo m, BoyRank myRank)
    {
        bool me = m.CharacterId == MyCharacterId;
        // Offline members' rows are drawn at half opacity; the colours below also mark the
        // player's own name and online state.
        var row = new HBoxContainer { Modulate = m.Online ? Colors.White : new Color(1, 1, 1, 0.5f) };
        row.AddThemeConstantOverride("separation", 8);

        var dot = new Panel
        {
            CustomMinimumSize = new Vector2(10, 10),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            TooltipText = m.Online ? "Çevrimiçi" : "Çevrimdışı",
        };
        dot.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = m.Online ? new Color("5fd35a") : new Color("5a5f5a"),
            CornerRadiusTopLeft = 5,
            CornerRadiusTopRight = 5,
            CornerRadiusBottomLeft = 5,
            CornerRadiusBottomRight = 5,
        });
        row.AddChild(dot);

        var rank = Ui.Label(BoyWarTexts.RankName(m.Rank), 14, RankColor(m.Rank));
        rank.CustomMinimumSize = new Vector2(40, 0);
        row.AddChild(rank);

        var name = Ui.Label(m.Name, 15, me ? new Color("ffe9a8") : m.Online ? Ui.TextColor : Ui.Muted);
        name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        name.ClipText = true;
        row.AddChild(name);

        var cls = Ui.Label(Texts.ClassName(m.Class), 13, SocialUi.ClassColor(m.Class).Lightened(0.35f));
        cls.CustomMinimumSize = new Vector2(64, 0);
        row.AddChild(cls);

        var level = Ui.Label($"Sv {m.Level}", 13, Ui.Muted);
        level.CustomMinimumSize = new Vector2(44, 0);
        row.AddChild(level);

        // The actions are computed when the row is built, so they reflect the rank at the last
        // SetBoy; an empty list disables the ▾ button.
        var actions = Actions(m, myRank);
        var more = new Button
        {
            Text = "▾",
            FocusMode = Control.FocusModeEnum.None,
            Disabled = actions.Count == 0,
            TooltipText = actions.Count == 0 ? "" : "İşlemler",
        };
        more.AddThemeFontSizeOverride("font_size", 13);
        // Opens the menu just below the button's bottom-left corner, using the member's name as
        // its header.
        more.Pressed += () => ShowMenu(m.Name, more.GetScreenPosition() + new Vector2(0, more.Size.Y), actions);
        row.AddChild(more);
        return row;
    }

    public static Color RankColor(BoyRank r) => r switch
    {
        BoyRank.Han => new Color("ffd36b"),
        BoyRank.Bey => new Color("b9d2e8"),
        _ => Ui.Muted,
    };

    /// <summary>Üye satırının menüsündeki işlemler; kendi rütbene ve üyenin rütbesine göre.</summary>
    private List<(string, Action)> Actions(BoyMemberInfo m, BoyRank myRank)
    {
        var list = new List<(string, Action)>();
        // The player's own row offers only leaving the boy, with no whisper or rank items.
        if (m.CharacterId == MyCharacterId)
        {
            list.Add(("Boydan ayrıl", ConfirmLeave));
            return list;
        }
        if (m.Online)
            list.Add((Texts.MenuWhisper, () => WhisperRequested?.Invoke(m.Name)));

        // A Han can promote an Er to Bey or demote a Bey to Er, and can transfer hanlık to or kick
        // any other member; hanlık is transferred by sending BoySetRank with Han after
        // confirmation.
        if (myRank == BoyRank.Han)
        {
            if (m.Rank == BoyRank.Er)
                list.Add(("Bey yap", () => Net.I.Send(new BoySetRank(m.CharacterId, BoyRank.Bey), DeliveryMethod.ReliableOrdered)));
            if (m.Rank == BoyRank.Bey)
                list.Add(("Er yap", () => Net.I.Send(new BoySetRank(m.CharacterId, BoyRank.Er), DeliveryMethod.ReliableOrdered)));
            list.Add(("Hanlığı devret", () => Confirm("Hanlığı devret", BoyWarTexts.TransferConfirm(m.Name), "Devret",
                () => Net.I.Send(new BoySetRank(m.CharacterId, BoyRank.Han), DeliveryMethod.ReliableOrdered))));
            list.Add(("Boydan çıkar", () => ConfirmKick(m)));
        }
        else if (myRank == BoyRank.Bey && m.Rank == BoyRank.Er)
        {
            // A Bey can kick only Er members; every other rank combination yields at most the
            // whisper item.
            list.Add(("Boydan çıkar", () => ConfirmKick(m)));
        }
        return list;
    }

    private void ConfirmKick(BoyMemberInfo m)
    {
        Confirm("Boydan çıkar", BoyWarTexts.KickConfirm(m.Name), "Çıkar",
            () => Net.I.Send(new BoyKick(m.CharacterId), DeliveryMethod.ReliableOrdered));
    }

    private void ConfirmLeave()
    {
        var b = Boy;
        if (b == null) return;
        // The confirmation text takes the boy name, whether the player is the sole member (member
        // count at most 1), and whether the player is Han.
        Confirm("Boydan ayrıl", BoyWarTexts.LeaveConfirm(b.Name, b.Members.Length <= 1, MyRank == BoyRank.Han), "Ayrıl",
            () => Net.I.Send(new BoyLeave(), DeliveryMethod.ReliableOrdered));
    }

    private void Confirm(string title, string text, string ok, Action action)
    {
        var dialog = new ConfirmationDialog
        {
            Title = title,
            DialogText = text,
            OkButtonText = ok,
            CancelButtonText = "Vazgeç",
        };
        // The action is subscribed before the freeing handler, so it runs first on confirm; on
        // cancel the dialog is only freed.
        dialog.Confirmed += action;
        dialog.Confirmed += dialog.QueueFree;
        dialog.Canceled += dialog.QueueFree;
        _root.AddChild(dialog);
        dialog.PopupCentered();
    }

    private void ShowMenu(string title, Vector2 at, List<(string, Action)> items)
    {
        // An empty list leaves the menu unopened; the disabled ▾ button already blocks this in
        // normal use.
        if (items.Count == 0) return;
        _menu.Clear();
        _menuActions.Clear();
        _menu.AddSeparator(title);
        foreach (var (label, action) in items)
        {
            // Each item's id is set to the action's future index, which is the id that IdPressed
            // maps back into _menuActions.
            _menu.AddItem(label, _menuActions.Count);
            _menuActions.Add(action);
        }
        _menu.ResetSize();
        // ResetSize shrinks the menu to fit its items, so a zero-size rect only sets the popup's
        // position.
        _menu.Popup(new Rect2I((Vector2I)at, Vector2I.Zero));
    }

    // ------------------------------------------------------------------
    // Davet kartı
    // ------------------------------------------------------------------

    private void BuildInvite()
    {
        _invitePanel = new PanelContainer { Visible = false };
        _root.AddChild(_invitePanel);

        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 10);
        _invitePanel.AddChild(v);

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 10);
        v.AddChild(head);
        _inviteTamga = TamgaDraw.MakeControl(() => _invite?.Tamga ?? 0, () => TamgaColor, 40f, 3f);
        head.AddChild(_inviteTamga);
        var title = Ui.Title(BoyWarTexts.BoyInviteTitle, 20);
        title.VerticalAlignment = VerticalAlignment.Center;
        head.AddChild(title);

        _inviteText = Ui.Label("", 16);
        v.AddChild(_inviteText);
        _inviteTime = Ui.Label("", 13, Ui.Muted);
        v.AddChild(_inviteTime);

        var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        buttons.AddThemeConstantOverride("separation", 12);
        v.AddChild(buttons);
        var accept = new Button { Text = "Kabul", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(110, 0) };
        accept.Pressed += AcceptInvite;
        buttons.AddChild(accept);
        var decline = new Button { Text = BoyWarTexts.Decline, FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(110, 0) };
        decline.Pressed += DeclineInvite;
        buttons.AddChild(decline);

        _invitePanel.GrowHorizontal = Control.GrowDirection.Both;
        // Anchors the card at the top centre with a 300 margin, sized to its contents.
        _invitePanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop, Control.LayoutPresetMode.Minsize, 300);
    }

    public void ShowInvite(BoyInviteReceived inv)
    {
        _invite = inv;
        // A missing or non-positive expiry falls back to 60 seconds. A new invite replaces any
        // invite already shown, together with its timer.
        _inviteLeft = inv.ExpiresInSeconds > 0f ? inv.ExpiresInSeconds : 60f;
        _inviteText.Text = BoyWarTexts.InviteText(inv);
        _inviteTamga.QueueRedraw();
        _inviteTamga.TooltipText = TamgaDraw.Name(inv.Tamga);
        _invitePanel.Visible = true;
        // Fills in the time label at once, without waiting for the next _Process tick.
        UpdateInviteTime();
    }

    public void AcceptInvite()
    {
        if (_invite == null) return;
        Net.I.Send(new BoyAccept(_invite.BoyId), DeliveryMethod.ReliableOrdered);
        HideInvite();
    }

    public void DeclineInvite()
    {
        if (_invite == null) return;
        Net.I.Send(new BoyDecline(_invite.BoyId), DeliveryMethod.ReliableOrdered);
        // Sends the decline, then notifies the host using the boy name before HideInvite clears
        // _invite.
        Notice?.Invoke("\"" + _invite.BoyName + "\" boyunun daveti reddedildi.");
        HideInvite();
    }

    private void HideInvite()
    {
        _invite = null;
        _invitePanel.Visible = false;
    }

    private void UpdateInviteTime()
    {
        // Rounds up and clamps at zero; for example, 4.2 seconds left shows "5 sn".
        _inviteTime.Text = $"Kalan süre: {Math.Ceiling(Math.Max(0d, _inviteLeft)):0} sn";
    }

    /// <summary>Açık davetin süresini sayar; süre dolunca kartı kapatır.</summary>
    public override void _Process(double delta)
    {
        // Idle when no invite is pending, so hiding the card also stops the countdown.
        if (_invite == null) return;
        _inviteLeft -= delta;
        // On expiry only a local notice is shown and the card is hidden; no decline message is
        // sent to the server.
        if (_inviteLeft <= 0)
        {
            Notice?.Invoke("\"" + _invite.BoyName + "\" boyunun davetinin süresi doldu.");
            HideInvite();
            return;
        }
        UpdateInviteTime();
    }
}
