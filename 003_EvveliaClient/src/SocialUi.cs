/*
 * Builds and runs a social HUD layer: a chat node, party member frames with a loot-mode toggle, a
 * timed party-invite popup, a friends window, and one shared right-click context menu. Outside
 * code pushes state in through SetParty, SetPartyAuras, ShowInvite, SetFriends and
 * SetFriendOnline, and each of these clears and rebuilds the rows it owns. Player choices leave
 * either as protocol messages passed to Net.I.Send or as events (WhisperRequested,
 * TargetRequested, TradeRequested, BoyInviteRequested, Notice) for the host to act on. PartySlot
 * must be assigned before _Ready runs, and _Process counts down a pending invite every frame.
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
/// Sohbet, parti çerçeveleri, parti daveti penceresi ve arkadaş listesi.
/// Parti daveti oyuncuya sağ tık → "Partiye davet et" menüsünden gider.
/// </summary>
public partial class SocialUi : CanvasLayer
{
    /// <summary>
    /// Full-rect root under this layer; the chat, invite panel and friends window hang from it,
    /// while the party frames go into PartySlot instead.
    /// </summary>
    private Control _root;

    public ChatUi Chat { get; private set; }
    /// <summary>
    /// Container supplied by the host; BuildPartyFrames adds the party box to it during _Ready, so
    /// it has to be set before this node enters the tree.
    /// </summary>
    public Godot.VBoxContainer PartySlot { get; set; }
    /// <summary>
    /// Compared with each member's CharacterId to find your own row, decide leadership and pick the
    /// self-only menu.
    /// </summary>
    public long MyCharacterId { get; set; }
    public long MyEntityId { get; set; }

    /// <summary>
    /// Raised with a name when a menu item or friend row asks to whisper; the receiver opens the
    /// whisper itself.
    /// </summary>
    public event Action<string> WhisperRequested;
    public event Action<long> TargetRequested;       // sol tık → hedef seç
    /// <summary>
    /// Carries short status lines (invite sent, declined, expired) for the host to show.
    /// </summary>
    public event Action<string> Notice;

    /// <summary>
    /// Null when not in a party; SetParty replaces it whole and nothing here edits it.
    /// </summary>
    public PartyUpdate Party { get; private set; }
    /// <summary>
    /// False whenever there is no party, so leader-only menu items and the loot toggle stay off.
    /// </summary>
    public bool IsLeader => Party is not null && Party.LeaderCharacterId == MyCharacterId;
    private Godot.VBoxContainer _partyBox;
    private Godot.VBoxContainer _partyRows;
    private Godot.Label _partyTitle;
    private Godot.Button _lootButton;
    /// <summary>
    /// One PopupMenu reused for every context menu; ShowMenu refills it each time it opens.
    /// </summary>
    private Godot.PopupMenu _menu;

    public override void _Ready()
    {
        // Layer 1 draws this UI above nodes on the default canvas layer 0.
        Layer = 1;
        // Ignore keeps the full-screen root from swallowing clicks meant for the world behind it;
        // child panels still take their own input.
        _root = new Control { Theme = HudStyle.GameTheme, MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);
        Chat = new ChatUi { Name = "Sohbet" };
        _root.AddChild(Chat);
        // BuildPartyFrames needs PartySlot, and the invite and friends builders need _root, which
        // is created just above.
        BuildPartyFrames();

        BuildInvite();
        BuildFriends();
        // İmleç konumunda "küçük, çubuksuz liste" — Godot'un kendi bağlam menüsü.
        _menu = new PopupMenu { Theme = HudStyle.GameTheme };
        _menu.AddThemeFontSizeOverride("font_size", 15);
        // Item ids are indices into _menuActions; the bounds check drops the title separator,
        // whose id is -1, and any id without an action.
        _menu.IdPressed += id =>
        {
            if (id >= 0 && id < _menuActions.Count)
                _menuActions[(int)id]();
        };
        AddChild(_menu);

    }

    /// <summary>
    /// Runs parallel to the menu items: the action at index n belongs to the item with id n, and
    /// both are cleared and refilled together in ShowMenu.
    /// </summary>
    private readonly List<Action> _menuActions = new();

    /// <summary>
    /// İmleç konumunda bağlam menüsü — başlığıyla birlikte en büyük madde kadar
    /// genişler.
    /// </summary>
    private void ShowMenu(string title, Godot.Vector2 at, params (string, Action)[] items)
    {
        // Clearing both lists together keeps ids and actions aligned; e.g. a title plus three
        // items gives ids 0, 1, 2 mapped to actions 0, 1, 2.
        _menu.Clear();
        _menuActions.Clear();
        _menu.AddSeparator(title);
        foreach (var (label, act) in items)
        {
            _menu.AddItem(label, _menuActions.Count);
            _menuActions.Add(act);
        }
        // ResetSize sets the popup to the minimum size of the new items, so it fits the widest
        // label rather than keeping an earlier menu's size.
        _menu.ResetSize();
        // The zero-size rect only places the popup at the cursor; its size comes from ResetSize.
        _menu.Popup(new Rect2I((Vector2I)at, Vector2I.Zero));
    }

    /// <summary>Boya (genel kanal) üyesine nişan daveti. Denetim GameSync'te.</summary>
    public Func<string, bool> CanInviteToBoy { get; set; }
    public event Action<string> TradeRequested;
    public event Action<string> BoyInviteRequested;

    /// <summary>
    /// Dünyadaki BİR OYUNCUYA sağ tık: Godot'un kendi tarzı küçük, çubuksuz
    /// liste — imleç konumunda, başlık satırıyla aynı stil. (Parti çerçevesine
    /// bas → üyeye özel menü: ShowMemberMenu.)
    /// </summary>
    public void ShowPlayerMenu(string name, long entityId, Godot.Vector2 at)
    {
        // Membership is checked by entity id here, so a member standing in the world is recognised
        // without comparing names.
        bool inParty = Party is not null && Party.Members.Any(m => m.EntityId == entityId);
        ShowMenu(name, at, PlayerMenuItems(name, inParty).ToArray());
    }

    /// <summary>
    /// Kanal satırındaki (whisper/sistem mesajındaki) isme sağ tık — oyuncu
    /// yakında olmasa da menüden "Partiye davet et" diyebilesin. Kimliği
    /// bilinmediği için menüdeki diğer aksiyonlar isimle çalışıyor; parti
    /// üyeliği de isim üzerinden okunuyor.
    /// </summary>
    public void ShowNameMenu(string name, Godot.Vector2 at)
    {
        // Clicking your own name in a chat line opens nothing.
        if (NameEquals(name, MyName))
            return;
        // With no entity id known, membership falls back to NameEquals on member names.
        bool inParty = Party is not null && Party.Members.Any(m => NameEquals(m.Name, name));
        ShowMenu(name, at, PlayerMenuItems(name, inParty).ToArray());
    }

    /// <summary>
    /// Builds the item list shared by world and chat-name menus, in the order invite, band invite,
    /// whisper, trade, add friend; whisper is always present.
    /// </summary>
    private System.Collections.Generic.List<(string, System.Action)> PlayerMenuItems(string name, bool inMyParty)
    {
        var items = new System.Collections.Generic.List<(string, System.Action)>();
        // Invite appears only for a non-member, and only when you have no party or you lead it;
        // e.g. a plain member gets no invite item.
        if (!inMyParty && (Party == null || IsLeader))
            items.Add((Texts.MenuInviteParty, () => Invite(name)));
        // The host decides through CanInviteToBoy; a null delegate counts as false because of the
        // == true test.
        if (CanInviteToBoy?.Invoke(name) == true)
            items.Add((Texts.MenuInviteBoy, () => BoyInviteRequested?.Invoke(name)));
        items.Add((Texts.MenuWhisper, () => WhisperRequested?.Invoke(name)));
        // Trade is offered only while something is subscribed to TradeRequested, so the item
        // always has a receiver.
        if (TradeRequested is not null)
            items.Add((Texts.MenuTrade, () => TradeRequested(name)));
        // Add-friend is hidden when the name already matches a friend under NameEquals.
        if (!Friends.Any(f => NameEquals(f.Name, name)))
            items.Add((Texts.MenuAddFriend, () => AddFriend(name)));
        return items;
    }

    /// <summary>Açık menüdeki dolu maddelerin yazıları (başlık dahil).</summary>
    public IReadOnlyList<string> MenuLabels =>
        Enumerable.Range(0, _menu.ItemCount).Select(i => _menu.GetItemText(i)).Where(t => t.Length > 0).ToList();

    /// <summary>Yazısı verilen maddeyi seçer; bulunamazsa false.</summary>
    public bool PressMenu(string label)
    {
        // Matches items by exact text and the first match wins; the title entry has id -1, so
        // pressing it returns false instead of running anything.
        for (int i = 0; i < _menu.ItemCount; i++)
        {
            if (_menu.GetItemText(i) != label)
                continue;
            int id = _menu.GetItemId(i);
            if (id < 0 || id >= _menuActions.Count)
                return false;
            // Hiding before running the action means an action that opens a new menu through
            // ShowMenu leaves that new menu on screen.
            _menu.Hide();
            _menuActions[id]();
            return true;
        }
        return false;
    }

    /// <summary>Menü açıksa kapatır, tüketti mi döndürür.</summary>
    public bool CloseMenu()
    {
        // Returns true only when it really hid a visible menu, so the caller can treat the key
        // press as used.
        if (!_menu.Visible)
            return false;
        _menu.Hide();
        return true;
    }

    /// <summary>
    /// Sends the invite request and reports it as sent right away; the notice does not wait for any
    /// reply.
    /// </summary>
    public void Invite(string name)
    {
        Net.I.Send(new PartyInvite(name));
        Notice?.Invoke(name + " partiye davet edildi.");
    }

    /// <summary>
    /// Leaving is only requested here; the frames change once a new party state arrives through
    /// SetParty.
    /// </summary>
    public void Leave() => Net.I.Send(new PartyLeave());

    /// <summary>
    /// Builds the hidden party box inside PartySlot: a title row holding the loot button, then a
    /// rows container that SetParty refills.
    /// </summary>
    private void BuildPartyFrames()
    {
        _partyBox = new Godot.VBoxContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _partyBox.AddThemeConstantOverride("separation", 3);
        PartySlot.AddChild(_partyBox);
        var titleRow = new Godot.HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        titleRow.AddThemeConstantOverride("separation", 6);
        _partyBox.AddChild(titleRow);
        _partyTitle = Ui.Title("Parti", 15, ChatUi.PartyColor);
        _partyTitle.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _partyTitle.VerticalAlignment = VerticalAlignment.Center;
        titleRow.AddChild(_partyTitle);
        // Ganimet kipi başlık satırında. Yalnız lider tıklayabiliyor; küçük bir
        // rozet gibi duruyor, tıklanınca kip değişiyor.
        _lootButton = new Godot.Button { FocusMode = Control.FocusModeEnum.None };
        _lootButton.AddThemeFontSizeOverride("font_size", 12);
        // Every button state gets its own flat style: hover is lighter, disabled darker and more
        // transparent, normal and pressed share one colour.
        foreach (var kind in new[] { "normal", "hover", "pressed", "disabled" })
        {
            var style = new StyleBoxFlat
            {
                BgColor = kind switch
                {
                    "hover" => new Color(0.30f, 0.32f, 0.25f, 0.9f),
                    "disabled" => new Color(0.10f, 0.12f, 0.10f, 0.6f),
                    _ => new Color(0.18f, 0.20f, 0.16f, 0.85f),
                },
                ContentMarginLeft = 7, ContentMarginRight = 7, ContentMarginTop = 1, ContentMarginBottom = 1,
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4,
            };
            _lootButton.AddThemeStyleboxOverride(kind, style);
        }
        _lootButton.AddThemeColorOverride("font_disabled_color", Ui.Muted);
        _lootButton.Pressed += () =>
        {
            // Checked again at click time, on top of non-leaders already having a disabled button.
            if (Party is null || !IsLeader) return;
            // Flips FreeForAll to RoundRobin and any other mode to FreeForAll; the button text
            // only changes when SetParty receives a new state.
            var next = Party.LootMode == PartyLootMode.FreeForAll ? PartyLootMode.RoundRobin : PartyLootMode.FreeForAll;
            Net.I.Send(new PartySetLootMode(next));
        };
        titleRow.AddChild(_lootButton);
        _partyRows = new Godot.VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _partyRows.AddThemeConstantOverride("separation", 3);
        _partyBox.AddChild(_partyRows);
    }

    public void SetParty(PartyUpdate party)
    {
        // A null party hides the box and leaves it empty; otherwise every row is rebuilt from
        // scratch.
        Party = party;
        _partyBox.Visible = party is not null;
        foreach (var child in _partyRows.GetChildren(false))
        {
            // RemoveChild detaches each row at once so the new rows line up immediately, while
            // QueueFree frees the old node at the end of the frame.
            _partyRows.RemoveChild(child);
            child.QueueFree();
        }
        if (party is null)
            return;
        // Shows the member count over a fixed 6, e.g. three members gives "Parti (3/6)".
        _partyTitle.Text = $"Parti ({party.Members.Length}/6)";
        _lootButton.Text = $"Ganimet: {Texts.LootMode(party.LootMode)}";
        _lootButton.Disabled = !IsLeader;
        _lootButton.TooltipText = IsLeader
            ? "Tıkla: Serbest ↔ Sırayla\nSerbest: sahiplik süresince her üye alır.\nSırayla: her ganimet sıradaki üyenin."
            : "Ganimet kipini yalnızca lider değiştirir.";
        // Aura rows belonged to the rows just removed; MemberRow registers a fresh one for each
        // online member with a known entity id.
        _memberAuras.Clear();
        // Four or more members switch every row to compact form: smaller emblem, thinner bars,
        // tighter padding.
        foreach (var m in party.Members)
            _partyRows.AddChild(MemberRow(m, compact: party.Members.Length >= 4));
    }

    /// <summary>Üye aura sıraları (her HUD karesinde).</summary>
    public void SetPartyAuras(Func<long, IReadOnlyList<AuraView>> aurasOf)
    {
        // Meant to run each HUD frame; the callback returns the aura list for an entity id, and
        // each registered row is refilled from it.
        foreach (var (entityId, row) in _memberAuras)
        {
            // Rows whose Godot object has already been freed are skipped rather than touched.
            if (!GodotObject.IsInstanceValid(row))
                continue;
            var list = aurasOf(entityId);
            row.Set(list);
            bool need = list.Count > 0;
            // Visible is written only when it changes, hiding the row while the member has no
            // auras.
            if (row.Visible != need) row.Visible = need;
        }
    }

    /// <summary>
    /// Builds one clickable frame per member: emblem, name line with crown and state glyph, HP and
    /// MP bars and an optional aura row, with colours and tooltip picked from online, dead, zone
    /// and range state.
    /// </summary>
    private Control MemberRow(PartyMemberInfo m, bool compact = false)
    {
        bool isSelf = m.CharacterId == MyCharacterId;
        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop, CustomMinimumSize = new Vector2(250, 0) };
        var style = HudStyle.Flat(HudStyle.Felt, isSelf ? HudStyle.Gold : HudStyle.BronzeDark, 1, 4, 6, compact ? 2 : 4);
        style.BorderWidthLeft = 3;
        style.BorderColor = isSelf ? HudStyle.Gold : HudStyle.Bronze;
        panel.AddThemeStyleboxOverride("panel", style);
        // Dead needs the member online with a real max HP; e.g. Hp 0 with MaxHp 120 is dead, while
        // Hp 0 with MaxHp 0 is not.
        bool dead = m.Online && m.Hp <= 0 && m.MaxHp > 0;
        if (dead)
            style.BorderColor = new Color("8a2a24"); // düştü
        bool far = !m.Online || !m.InRange;
        // Zone 0 is used when no entered-zone data is present.
        var myZone = Net.I.Entered?.ZoneId ?? 0;
        // Only online members other than you can be marked as in another zone; your own row never
        // is.
        bool awayZone = m.Online && !isSelf && m.ZoneId != myZone; // başka bölgede: deney/loot payı yok
        // Çevrimdışı DONUK; uzaktaki yalnız hafif soluk.
        panel.Modulate = !m.Online ? new Color(1f, 1f, 1f, 0.45f) : dead ? new Color(1f, 0.82f, 0.8f, 0.92f) : far ? new Color(1f, 1f, 1f, 0.68f) : Colors.White;
        // Out-of-range state for the glyph and level text: an online other member in your zone,
        // outside range and alive, so away and dead take precedence.
        bool farZone = m.Online && !isSelf && !awayZone && !m.InRange && !dead;
        // Tooltip priority is offline, then another zone, then out of range, then the click hint.
        panel.TooltipText = !m.Online ? "Çevrimdışı" :
            awayZone ? Texts.PartyAway(m.ZoneId) :
            !m.InRange ? "Uzakta (50 m dışında: deneyim/ganimet paylaşılmaz)" :
            "Sol tık: hedef seç · Sağ tık: menü";
        var row = new Godot.HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 6);
        panel.AddChild(row);
        var emblem = new EmblemView(m.Class, compact ? 28 : 32) { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        row.AddChild(emblem);
        // Bilgi ve can çubuğu, emblemin yanına — TEK SÜTUN.
        var stack = new Godot.VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        stack.AddThemeConstantOverride("separation", compact ? 1 : 2);
        row.AddChild(stack);
        var info = new Godot.HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        info.AddThemeConstantOverride("separation", 4);
        stack.AddChild(info);
        if (m.IsLeader)
        {
            var crown = Ui.Label("♛", 14, new Color("ffd36b"));
            crown.TooltipText = "Parti lideri";
            crown.MouseFilter = Control.MouseFilterEnum.Pass;
            info.AddChild(crown);
        }
        // Durum ve ölüm: ikon + renk.
        if (dead || farZone)
            info.AddChild(new PartyStateGlyph(dead) { TooltipText = dead ? "Düştü" : "Menzil dışı" });
        var nameLabel = Ui.Label(m.Name, 14, dead ? new Color("e0a49c") : (isSelf ? new Color("ffe9a8") : ChatUi.PartyColor));
        nameLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        nameLabel.ClipText = true;
        info.AddChild(nameLabel);
        // The status text puts away zone before dead before out of range; an offline member shows
        // only "Çevrimdışı" with no level.
        info.AddChild(Ui.Label(m.Online
            ? awayZone ? $"Sv {m.Level} · başka bölgede" :
              dead ? $"Sv {m.Level} · Düştü" :
              farZone ? $"Sv {m.Level} · Uzakta" :
              $"Sv {m.Level}"
            : "Çevrimdışı", 12,
            awayZone ? new Color("c9a6ff") : dead ? new Color("ff9a8a") : farZone ? new Color("9fc3d6") : Ui.Muted));
        // Can çubuğu + çevrimdışı/ölüm kilidi.
        var hp = new HudBar(Ui.HpColor, 200f, compact ? 11 : 12, fontSize: 9) { LowThreshold = 0.30f, ShowPercent = GameSettings.BarPercent };
        // Offline rows get an empty override text and dead rows get "Düştü"; live rows keep the
        // bar's normal text.
        if (!m.Online)
            hp.SetOverride("");               // çevrimdışı
        else if (dead)
            hp.SetOverride("Düştü");          // ölü
        // Math.Max passes at least 1 as the maximum, so a member with MaxHp 0 gives a 0/1 bar
        // rather than a zero maximum; the MP bar below does the same.
        hp.Set(m.Hp, Math.Max(1, m.MaxHp), true);
        stack.AddChild(hp);
        var mpBar = new HudBar(Ui.MpColor, 200f, compact ? 4 : 5, fontSize: 12) { NoText = true };
        mpBar.Set(m.Mp, Math.Max(1, m.MaxMp), true);
        stack.AddChild(mpBar);
        // Only online members with a known entity id get an aura row, because SetPartyAuras looks
        // auras up by entity id.
        if (m.EntityId != 0 && m.Online)
        {
            var auraRow = new AuraRow(18, false, 8) { Visible = false };
            stack.AddChild(auraRow);
            _memberAuras[m.EntityId] = auraRow;
        }
        panel.GuiInput += e =>
        {
            // Only mouse button presses count; releases and other events pass through untouched.
            if (e is not InputEventMouseButton { Pressed: true } mb)
                return;
            // Left click targets only when an entity id is known; a left click on a member with id
            // 0 falls to the final return and is not consumed.
            if (mb.ButtonIndex == MouseButton.Left && m.EntityId != 0)
                TargetRequested?.Invoke(m.EntityId);
            else if (mb.ButtonIndex == MouseButton.Right)
                ShowMemberMenu(m, mb.GlobalPosition);
            else
                return;
            // Accepting the handled click keeps it from reaching controls or the world below.
            panel.AcceptEvent();
        };
        return panel;
    }

    /// <summary>
    /// Maps entity id to aura row for the current frames; cleared in SetParty and filled by
    /// MemberRow.
    /// </summary>
    private readonly Dictionary<long, AuraRow> _memberAuras = new();

    /// <summary>
    /// Your own frame offers only leaving the party.
    /// </summary>
    private void ShowMemberMenu(PartyMemberInfo m, Vector2 at)
    {
        if (m.CharacterId == MyCharacterId)
        {
            ShowMenu(m.Name, at, ("Partiden ayrıl", Leave));
            return;
        }
        var items = new System.Collections.Generic.List<(string, System.Action)>();
        if (m.Online)
            items.Add((Texts.MenuWhisper, () => WhisperRequested?.Invoke(m.Name)));
        // Promote is offered only for online members, while kick is offered for any member, online
        // or not.
        if (IsLeader)
        {
            if (m.Online)
                items.Add(("Lider yap", () => Net.I.Send(new PartyPromote(m.CharacterId))));
            items.Add(("Partiden çıkar", () => Net.I.Send(new PartyKick(m.CharacterId))));
        }
        // Friends are matched by character id here, unlike the name match in PlayerMenuItems.
        if (!Friends.Any(f => f.CharacterId == m.CharacterId))
            items.Add((Texts.MenuAddFriend, () => AddFriend(m.Name)));
        ShowMenu(m.Name, at, items.ToArray());
    }

    /// <summary>
    /// Maps each of the three listed classes to a fixed colour; any other value gets grey.
    /// </summary>
    public static Godot.Color ClassColor(CharacterClass c) => c switch
    {
        CharacterClass.Alp => new Color("a8462f"),
        CharacterClass.Mergen => new Color("4f7a35"),
        CharacterClass.Kam => new Color("5a4a9a"),
        _ => new Color("555555"),
    };

    private Godot.PanelContainer _invitePanel;
    private Godot.Label _inviteText;
    private Godot.Label _inviteTime;
    /// <summary>
    /// The pending invite; null means no invite is open, which turns off accept, decline and the
    /// countdown.
    /// </summary>
    private PartyInviteReceived _invite;
    /// <summary>
    /// Seconds left on the invite, reduced in _Process by each frame's delta.
    /// </summary>
    private double _inviteLeft;

    private void BuildInvite()
    {
        _invitePanel = new PanelContainer { Visible = false };
        _root.AddChild(_invitePanel);
        var box = new Godot.VBoxContainer();
        box.AddThemeConstantOverride("separation", 10);
        _invitePanel.AddChild(box);
        box.AddChild(Ui.Title("Parti daveti", 20));
        _inviteText = Ui.Label("");
        box.AddChild(_inviteText);
        _inviteTime = Ui.Label("", 13, Ui.Muted);
        box.AddChild(_inviteTime);
        var row = new Godot.HBoxContainer { Alignment = Godot.BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 12);
        box.AddChild(row);
        var accept = new Godot.Button { Text = "Kabul", FocusMode = Control.FocusModeEnum.None };
        accept.CustomMinimumSize = new Vector2(110, 0);
        accept.Pressed += AcceptInvite;
        row.AddChild(accept);
        var decline = new Godot.Button { Text = "Reddet", FocusMode = Control.FocusModeEnum.None };
        decline.CustomMinimumSize = new Vector2(110, 0);
        decline.Pressed += DeclineInvite;
        row.AddChild(decline);
        _invitePanel.GrowHorizontal = Control.GrowDirection.Both;
        // Anchored top-centre with a 120 px offset and growing both ways, so it stays centred as
        // its text changes width.
        _invitePanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop, Control.LayoutPresetMode.Minsize, 120);
    }

    /// <summary>
    /// A new invite replaces any open one and restarts the countdown from ExpiresInSeconds.
    /// </summary>
    public void ShowInvite(PartyInviteReceived inv)
    {
        _invite = inv;
        _inviteLeft = inv.ExpiresInSeconds;
        _inviteText.Text = inv.FromName + " seni partisine çağırıyor.";
        _invitePanel.Visible = true;
        UpdateInviteTime();
    }

    public void AcceptInvite()
    {
        if (_invite is null)
            return;
        // The answer names the inviter by character id, and the panel closes right after sending.
        Net.I.Send(new PartyAccept(_invite.FromCharacterId));
        HideInvite();
    }

    public void DeclineInvite()
    {
        if (_invite is null)
            return;
        Net.I.Send(new PartyDecline(_invite.FromCharacterId));
        Notice?.Invoke(_invite.FromName + " adlı oyuncunun daveti reddedildi.");
        HideInvite();
    }

    private void HideInvite()
    {
        _invite = null;
        _invitePanel.Visible = false;
    }

    /// <summary>
    /// Rounds up and clamps at zero; e.g. 4.2 seconds left shows "Kalan süre: 5 sn".
    /// </summary>
    private void UpdateInviteTime()
        => _inviteTime.Text = "Kalan süre: " + Math.Ceiling(Math.Max(0, _inviteLeft)).ToString("0") + " sn";

    private Godot.PanelContainer _friendsWin;
    private Godot.VBoxContainer _friendRows;
    private Godot.LineEdit _friendName;
    private Godot.Label _friendCount;
    /// <summary>
    /// Never null: starts as an empty array and is replaced by SetFriends.
    /// </summary>
    public FriendInfo[] Friends { get; private set; } = Array.Empty<FriendInfo>();

    /// <summary>
    /// Builds the hidden friends window: header with online count and close button, a scrolling row
    /// list, and a name field with an add button, then renders the empty list once.
    /// </summary>
    private void BuildFriends()
    {
        _friendsWin = new PanelContainer { Visible = false, CustomMinimumSize = new Vector2(430, 0) };
        _root.AddChild(_friendsWin);
        var box = new Godot.VBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        _friendsWin.AddChild(box);
        // Başlık + kapat (×) satırı.
        var head = new Godot.HBoxContainer();
        var titleLabel = Ui.Title("Arkadaşlar", 20);
        titleLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(titleLabel);
        _friendCount = Ui.Label("", 13, Ui.Muted);
        _friendCount.VerticalAlignment = VerticalAlignment.Center;
        head.AddChild(_friendCount);
        var close = new Godot.Button { Text = "×", FocusMode = Control.FocusModeEnum.None, TooltipText = "Kapat (O / Esc)" };
        close.Pressed += () => _friendsWin.Visible = false;
        head.AddChild(close);
        box.AddChild(head);
        var scroll = new Godot.ScrollContainer { CustomMinimumSize = new Vector2(0, 200), HorizontalScrollMode = Godot.ScrollContainer.ScrollMode.Disabled };
        box.AddChild(scroll);
        _friendRows = new Godot.VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _friendRows.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_friendRows);
        box.AddChild(new Godot.HSeparator());
        var addRow = new Godot.HBoxContainer();
        addRow.AddThemeConstantOverride("separation", 6);
        box.AddChild(addRow);
        // MaxLength 16 limits what can be typed here; the text is trimmed again before sending.
        _friendName = new Godot.LineEdit { PlaceholderText = "Karakter adı", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MaxLength = 16 };
        // Pressing Enter in the field does the same as pressing Ekle.
        _friendName.TextSubmitted += _ => AddFromField();
        // Esc ad kutusundan odağı bırakır.
        _friendName.GuiInput += e =>
        {
            if (e is InputEventKey { Pressed: true, Keycode: Key.Escape })
            {
                _friendName.ReleaseFocus();
                // AcceptEvent stops this Esc press from travelling further once it has left the
                // field.
                _friendName.AcceptEvent();
            }
        };
        addRow.AddChild(_friendName);
        var add = new Godot.Button { Text = "Ekle", FocusMode = Control.FocusModeEnum.None };
        add.Pressed += AddFromField;
        addRow.AddChild(add);
        // CENTER_RIGHT = dikey ORTALI + sağa yaslı; liste büyüyünce panel
        // yukarı+aşağı genişler.
        _friendsWin.GrowHorizontal = Godot.Control.GrowDirection.Begin;
        _friendsWin.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterRight, Control.LayoutPresetMode.Minsize, 24);
        _friendsWin.GrowVertical = Godot.Control.GrowDirection.Both;
        SetFriends(Array.Empty<FriendInfo>());
    }

    private void AddFromField()
    {
        // The field is cleared and unfocused in every case; blank or whitespace-only input sends
        // nothing.
        var name = _friendName.Text.Trim();
        _friendName.Text = "";
        _friendName.ReleaseFocus();
        if (name.Length > 0)
            AddFriend(name);
    }

    /// <summary>
    /// Only sends the request; the list changes when SetFriends or SetFriendOnline is called.
    /// </summary>
    public void AddFriend(string name) => Net.I.Send(new FriendAdd(name));
    public void RemoveFriend(string name) => Net.I.Send(new FriendRemove(name));

    /// <summary>Arkadaş Listesi'ni aç/kapat.</summary>
    public void ToggleFriends() => _friendsWin.Visible = !_friendsWin.Visible;
    /// <summary>ESC: açıksa kapatır, tüketti mi döndürür.</summary>
    public bool CloseFriends()
    {
        // A true return means the Esc press was used to close this window.
        if (!_friendsWin.Visible)
            return false;
        _friendsWin.Visible = false;
        return true;
    }
    public bool FriendsVisible => _friendsWin.Visible;
    public bool InviteVisible => _invitePanel.Visible;
    public string MyName { get; set; } = "";

    public void SetFriends(FriendInfo[] friends)
    {
        Friends = friends;
        RenderFriends();
    }

    /// <summary>
    /// Matching records are replaced with a copy carrying the new flag; an unknown id changes
    /// nothing, but the list is still redrawn.
    /// </summary>
    public void SetFriendOnline(long characterId, bool online)
    {
        for (int i = 0; i < Friends.Length; i++)
            if (Friends[i].CharacterId == characterId)
                Friends[i] = Friends[i] with { Online = online };
        RenderFriends();
    }

    private void RenderFriends()
    {
        // Same detach-then-free pattern as the party rows, so the rebuilt list shows at once.
        foreach (var child in _friendRows.GetChildren(false))
        {
            _friendRows.RemoveChild(child);
            child.QueueFree();
        }
        // Online count over a fixed cap of 50, e.g. two of seven friends online gives "2 çevrimiçi
        // · 7/50".
        _friendCount.Text = $"{Friends.Count(f => f.Online)} çevrimiçi · {Friends.Length}/50";
        if (Friends.Length == 0)
        {
            var empty = Ui.Label("Listen boş. Aşağıya bir ad yazıp ekle ya da bir oyuncuya sağ tıkla.", 13, Ui.Muted);
            empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            empty.CustomMinimumSize = new Vector2(360, 0);
            _friendRows.AddChild(empty);
            return;
        }
        // OrderByDescending on the bool puts online friends first; the sort is stable, so each
        // group keeps the array order.
        foreach (var f in Friends.OrderByDescending(f => f.Online))
        {
            var row = new Godot.HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            // Çevrimiçi/çevrimdışı durum noktası.
            var dot = new Godot.Panel
            {
                CustomMinimumSize = new Vector2(10, 10),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                TooltipText = f.Online ? "Çevrimiçi" : "Çevrimdışı",
            };
            dot.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = f.Online ? new Color("5fd35a") : new Color("5a5f5a"),
                CornerRadiusTopLeft = 5, CornerRadiusTopRight = 5,
                CornerRadiusBottomLeft = 5, CornerRadiusBottomRight = 5,
            });
            row.AddChild(dot);
            var info = new Godot.VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            info.AddThemeConstantOverride("separation", 0);
            info.AddChild(Ui.Label(f.Name, 15, f.Online ? Ui.TextColor : Ui.Muted));
            // Side colour is blue for AkBoylar and red for any other side.
            info.AddChild(Ui.Label($"{Texts.ClassName(f.Class)} · Sv {f.Level} · {Texts.SideName(f.Side)}",
                12, f.Side == Side.AkBoylar ? new Color("8fbfdf") : new Color("d0877f")));
            row.AddChild(info);
            // Whisper is offered only to online friends, while remove is offered to everyone.
            if (f.Online)
            {
                var whisper = SmallButton("Fısılda");
                // The name is copied into a local for the lambda, so each button whispers its own
                // row's friend.
                var target = f.Name;
                whisper.Pressed += () => WhisperRequested?.Invoke(target);
                row.AddChild(whisper);
            }
            var remove = SmallButton("Sil");
            var removeName = f.Name;
            remove.TooltipText = removeName + " adlı kişiyi listeden çıkar";
            remove.Pressed += () => RemoveFriend(removeName);
            row.AddChild(remove);
            _friendRows.AddChild(row);
        }
    }

    private static Godot.Button SmallButton(string text)
    {
        var b = new Godot.Button { Text = text, FocusMode = Control.FocusModeEnum.None, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        b.AddThemeFontSizeOverride("font_size", 13);
        return b;
    }

    /// <summary>
    /// Karakter adı karşılaştırması — NameRules ad anahtarı üzerinden.
    /// </summary>
    public static bool NameEquals(string a, string b) => NameRules.ToNameKey(a) == NameRules.ToNameKey(b);

    /// <summary>
    /// Does nothing without a pending invite; otherwise subtracts the frame time, refreshes the
    /// label and closes the invite once time runs out.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_invite is null)
            return;
        _inviteLeft -= delta;
        // At or below zero the invite closes here with a notice and no decline message is sent.
        if (_inviteLeft <= 0)
        {
            Notice?.Invoke(_invite.FromName + " adlı oyuncunun davetinin süresi doldu.");
            HideInvite();
            return;
        }
        UpdateInviteTime();
    }
}
