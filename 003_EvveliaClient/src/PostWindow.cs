/*
 * Shows the mailbox of the post the player stands at and lets them write letters, talking to the
 * server only through Net.I.Send messages. The server drives it: Open loads the inbox and postage
 * rates, Apply changes, adds or removes one letter, SetStatus passes on the unread count, and Sent
 * clears the form once a send went through. Reads, takes, deletes and sends are only requested
 * here; the shown list changes when the matching update comes back through Apply. The inbox list
 * and detail pane are rebuilt from _inbox and _selected on every change, and the compose page from
 * _attach and the bag in Items. A PostId of zero means no post is open and blocks sending.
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
/// Ulak penceresi: gelen mektupları gösterir, okutur, aldırır, sildirir; mektup yazdırır. Mektup akçe ve
/// çantadaki eşyayı taşır, en çok 4 ek. Posta ücreti ek başına artar.
/// </summary>
public partial class PostWindow : CanvasLayer
{
    /// <summary>
    /// Id of the post this window was opened at; set by Open, reset to zero when the window hides,
    /// and sent with every take, delete and send request.
    /// </summary>
    public long PostId { get; private set; }
    public bool WindowVisible => _win.Visible;
    /// <summary>
    /// Bag state used to name items, list what can be attached and read the wallet; while it is
    /// null nothing can be attached and the wallet counts as zero.
    /// </summary>
    public ItemState? Items { get; set; }
    /// <summary>
    /// Unread count as reported by the server through SetStatus, kept apart from the count
    /// UpdateStatus works out from the loaded inbox.
    /// </summary>
    public int Unread { get; private set; }
    public IReadOnlyList<MailInfo> Inbox => _inbox;

    public event Action<int>? UnreadChanged;
    /// <summary>Yazma ekranında önerilen kişiler: (ad, sınıf, çevrimiçi mi).</summary>
    public Func<IEnumerable<(string Name, string Class, bool Online)>>? Contacts { get; set; }

    private TrimWindow _win = null!;
    private Label _title = null!, _status = null!, _postage = null!, _toHint = null!, _sendHint = null!;
    private VBoxContainer _list = null!, _detail = null!, _inboxPage = null!, _composePage = null!;
    private HBoxContainer _slots = null!;
    private FlowContainer _contactRow = null!;
    private Button _inboxTab = null!, _composeTab = null!, _sendBtn = null!;
    private LineEdit _to = null!, _subject = null!, _body = null!;
    private SpinBox _gold = null!;
    private OptionButton _pick = null!;
    /// <summary>
    /// Id of the letter shown in the detail pane; an id not found in _inbox makes RebuildDetail
    /// show the prompt to pick a letter.
    /// </summary>
    private long _selected;
    /// <summary>
    /// Fallback rates only; Open replaces them with the rates of the post actually visited.
    /// </summary>
    private long _postageBase = 10, _postagePerItem = 10;
    private int _capacity = 50;
    /// <summary>
    /// Bag slot indices of the attachments in the order they were added, at most ULAK_CAP and with
    /// no duplicates; Send passes them to the server as they stand.
    /// </summary>
    private readonly List<int> _attach = new();
    private readonly List<MailInfo> _inbox = new();
    private HashSet<string> _contactNames = new();

    public override void _Ready()
    {
        Layer = 2;
        // The full-screen root ignores the mouse so clicks outside the window still reach the game
        // underneath.
        var root = new Control { Theme = HudStyle.GameTheme, MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);
        // The close callback hides the window and also drops PostId, so closing by the title bar
        // ends the link to the post.
        _win = GameWindow.Create("Ulak", out var content, out var depo, out _title, HideAndLeavePost);
        _win.Name = "UlakPenceresi";
        _win.CustomMinimumSize = new Vector2(HudStyle.Px(840), HudStyle.Px(660));
        root.AddChild(_win);

        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", 6);
        _inboxTab = HudStyle.Chip(new Button { Text = "Gelen", ToggleMode = true, Name = "UlakGelen", Icon = UlakIcons.Get("mail_closed"), ExpandIcon = true });
        _composeTab = HudStyle.Chip(new Button { Text = "Yaz", ToggleMode = true, Name = "UlakYaz", Icon = UlakIcons.Get("parcel"), ExpandIcon = true });
        foreach (var b in new[] { _inboxTab, _composeTab }) b.AddThemeConstantOverride("icon_max_width", HudStyle.Px(30));
        _inboxTab.Pressed += () => ShowPage(false);
        _composeTab.Pressed += () => ShowPage(true);
        tabs.AddChild(_inboxTab);
        tabs.AddChild(_composeTab);
        _status = HudStyle.Text("", 11, HudStyle.Muted); _status.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; _status.HorizontalAlignment = HorizontalAlignment.Right; _status.VerticalAlignment = VerticalAlignment.Center;
        tabs.AddChild(_status);
        content.AddChild(tabs);

        // Gelen: solda mektuplar, sağda seçilen mektup.
        _inboxPage = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        var inbox = new HBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        inbox.AddThemeConstantOverride("separation", 8);
        var left = new PanelContainer { CustomMinimumSize = new Vector2(HudStyle.Px(330), 0), SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        left.AddThemeStyleboxOverride("panel", HudStyle.Well(5));
        var lscroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 3);
        lscroll.AddChild(_list);
        left.AddChild(lscroll);
        inbox.AddChild(left);
        var right = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        right.AddThemeStyleboxOverride("panel", HudStyle.Inset(10));
        var dscroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _detail = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _detail.AddThemeConstantOverride("separation", 7);
        dscroll.AddChild(_detail);
        right.AddChild(dscroll);
        inbox.AddChild(right);
        _inboxPage.AddChild(inbox);
        content.AddChild(_inboxPage);

        _composePage = new VBoxContainer { Visible = false, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _composePage.AddThemeConstantOverride("separation", 6);
        // Field adds each line edit to _composePage itself, so the order of these calls sets their
        // order on the page.
        _to = Field("Alıcı (aynı boydan karakter adı)", 16, "UlakAlici");
        _to.TextChanged += _ => RefreshContacts();
        _toHint = HudStyle.Text("", 11, HudStyle.Muted);
        _composePage.AddChild(_toHint);
        _contactRow = new HFlowContainer { Name = "UlakKisiler" };
        _contactRow.AddThemeConstantOverride("h_separation", 4);
        _contactRow.AddThemeConstantOverride("v_separation", 4);
        _composePage.AddChild(_contactRow);
        _subject = Field("Konu", 40, "UlakKonu");
        _body = Field("Metin", 400, "UlakMetin");
        var golds = new HBoxContainer();
        golds.AddThemeConstantOverride("separation", 8);
        golds.AddChild(Ui.Label("Akçe", 13));
        _gold = new SpinBox { MinValue = 0, MaxValue = 1_000_000_000, Step = 1, Name = "UlakAkce", CustomMinimumSize = new Vector2(HudStyle.Px(180), 0) };
        // The extra gold changes the total, which can flip the send button between enabled and
        // disabled.
        _gold.ValueChanged += _ => UpdatePostage();
        golds.AddChild(_gold);
        _composePage.AddChild(golds);
        _composePage.AddChild(Ui.Label($"Ekler (çanta penceresinden eşyayı yuvaya sürükle; en çok {ULAK_CAP}, yığının tamamı gider)", 11, HudStyle.Muted));
        _slots = new HBoxContainer();
        _slots.AddThemeConstantOverride("separation", 6);
        _composePage.AddChild(_slots);
        var pickRow = new HBoxContainer();
        pickRow.AddThemeConstantOverride("separation", 6);
        _pick = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Name = "UlakEsyaSec" };
        pickRow.AddChild(_pick);
        var add = HudStyle.Chip(new Button { Text = "Ekle", Name = "UlakEkle" });
        add.Pressed += AddFromPicker;
        pickRow.AddChild(add);
        _composePage.AddChild(pickRow);
        var feePanel = new PanelContainer();
        feePanel.AddThemeStyleboxOverride("panel", HudStyle.Well(8));
        _postage = HudStyle.Text("", 12, HudStyle.TextLight);
        feePanel.AddChild(_postage);
        _composePage.AddChild(feePanel);
        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 10);
        _sendBtn = HudStyle.Primary(new Button { Text = "Gönder", Name = "UlakGonder", CustomMinimumSize = new Vector2(HudStyle.Px(200), HudStyle.Px(40)) });
        _sendBtn.Pressed += Send;
        actions.AddChild(_sendBtn);
        _sendHint = HudStyle.Text("", 11, HudStyle.Bad); _sendHint.VerticalAlignment = VerticalAlignment.Center;
        actions.AddChild(_sendHint);
        _composePage.AddChild(actions);
        _composePage.AddChild(Ui.Label("Görev eşyası, binek ve Şan eşyası gönderilemez. Gelmeyen mektup 30 gün sonra sana döner.", 11, HudStyle.Muted));
        content.AddChild(_composePage);

        // Registered with the same close callback, so closing through the window manager also
        // zeroes PostId.
        WindowManager.Register(_win, "ulak", WindowDock.Left, depo, HideAndLeavePost);
        // Start on the inbox page with the tab buttons' toggle state matching it.
        ShowPage(false);
    }

    private LineEdit Field(string placeholder, int max, string name)
    {
        var e = Ui.Field(placeholder);
        e.MaxLength = max;
        e.Name = name;
        // Every field refreshes the postage panel because the send hint also depends on whether a
        // recipient is typed.
        e.TextChanged += _ => UpdatePostage();
        _composePage.AddChild(e);
        return e;
    }

    /// <summary>Pencereyi gizler ve ulakla bağı bırakır.</summary>
    private void HideAndLeavePost()
    {
        // With PostId back at zero the send button stays disabled and Send returns early until
        // Open is called again.
        _win.Visible = false; PostId = 0;
    }

    /// <summary>Esc: açıksa kapatır ve true döner.</summary>
    public bool Close()
    {
        // Visibility is read before hiding so the caller learns whether this window consumed the
        // Esc press.
        var was = _win.Visible;
        HideAndLeavePost();
        return was;
    }

    private void ShowPage(bool compose)
    {
        // In ToggleMode pressing the active tab would untoggle it; setting both buttons without
        // signals keeps exactly one lit and does not fire Pressed again.
        _inboxPage.Visible = !compose; _composePage.Visible = compose;
        _inboxTab.SetPressedNoSignal(!compose); _composeTab.SetPressedNoSignal(compose);
        // The compose page is rebuilt on entry so the picker and slots match the bag as it is now.
        if (compose) RefreshCompose();
    }

    private void UpdateStatus(int capacity)
    {
        // Counts unread letters in the loaded inbox; for example three letters with one unread and
        // capacity 50 give the tab "Gelen (1)" and the status "3/50 mektup".
        var unread = _inbox.Count(m => !m.Read);
        _inboxTab.Text = unread > 0 ? $"Gelen ({unread})" : "Gelen";
        _status.Text = $"{_inbox.Count}/{capacity} mektup";
    }

    public void Open(MailOpen m)
    {
        PostId = m.PostId;
        _postageBase = m.PostageBase;
        _postagePerItem = m.PostagePerItem;
        _capacity = m.Capacity;
        _title.Text = "Ulak · " + m.PostName;
        // The inbox is replaced wholesale, since Open carries the full list.
        _inbox.Clear(); _inbox.AddRange(m.Inbox);
        // The previous selection survives a reopen if that letter is still there; otherwise the
        // first letter is picked, and on an empty inbox the default entry's Id, which
        // RebuildDetail's m.Id <= 0 check treats as nothing selected.
        if (_inbox.All(x => x.Id != _selected)) _selected = _inbox.FirstOrDefault().Id;
        _win.Visible = true;
        RebuildInbox();
        UpdateStatus(m.Capacity);
    }

    public void Apply(MailUpdate u)
    {
        var i = _inbox.FindIndex(x => x.Id == u.MailId);
        if (u.Mail is { } mail)
        {
            // Fewer items or less gold than before means something was taken, so the take sound
            // plays; the letter is then replaced in place, keeping its list position.
            if (i >= 0) { var old = _inbox[i]; if (mail.Items.Length < old.Items.Length || mail.Gold < old.Gold) UlakIcons.PlayEvent("mail_take"); _inbox[i] = mail; }
            else _inbox.Insert(0, mail);
        }
        else if (i >= 0) _inbox.RemoveAt(i);
        // Same fallback as in Open, in case the removed letter was the selected one.
        if (_inbox.All(x => x.Id != _selected)) _selected = _inbox.FirstOrDefault().Id;
        // A hidden window is not rebuilt; the next Open replaces the inbox and rebuilds anyway.
        if (_win.Visible) { RebuildInbox(); UpdateStatus(_capacity); }
    }

    public void SetStatus(MailStatus s) { Unread = s.Unread; UnreadChanged?.Invoke(s.Unread); }

    public void Sent(MailSent s)
    {
        // The recipient is kept, so further letters to the same person need no retyping.
        _subject.Text = _body.Text = "";
        _gold.Value = 0;
        _attach.Clear();
        RefreshCompose();
    }

    private void RebuildInbox()
    {
        // QueueFree frees the old rows at the end of the frame, so new rows can be added right
        // away.
        foreach (var c in _list.GetChildren()) c.QueueFree();
        // On an empty inbox only the placeholder is added, since the loop below has nothing to
        // add.
        if (_inbox.Count == 0)
        {
            var empty = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
            var gift = UlakIcons.Rect("mail_open", HudStyle.Px(64));
            gift.Modulate = new Color(1, 1, 1, 0.5f);
            empty.AddChild(gift);
            empty.AddChild(Ui.Label("Kutun boş.", 12, HudStyle.Muted));
            _list.AddChild(empty);
        }
        foreach (var m in _inbox)
        {
            var row = new MailRow(m) { Name = $"Mektup_{m.Id}" };
            row.SetPressedNoSignal(m.Id == _selected);
            // The id is copied so each row's handler keeps its own letter's id.
            var id = m.Id;
            row.Pressed += () => {
                _selected = id;
                var cur = _inbox.FirstOrDefault(x => x.Id == id);
                // Only unread letters send a read request; selecting an already-read letter is
                // purely local.
                if (!cur.Read) { Net.I.Send(new MailRead(id), DeliveryMethod.ReliableOrdered); }
                // Rebuilding also redraws every row's pressed state so only the newly selected row
                // is lit, and refreshes the detail pane.
                RebuildInbox(); // okununca zarfı açık çizilir
            };
            _list.AddChild(row);
        }
        RebuildDetail();
    }

    /// <summary>Mektubun yaşını dakika, saat ya da gün olarak yazar.</summary>
    private static string Ago(float s) => s < 3600 ? $"{Math.Max(1, s / 60):0} dk önce" : s < 86400 ? $"{s / 3600:0} sa önce" : $"{s / 86400:0} gün önce";

    private void RebuildDetail()
    {
        foreach (var c in _detail.GetChildren()) c.QueueFree();
        var m = _inbox.FirstOrDefault(x => x.Id == _selected);
        // Also reached when _selected is zero on an empty inbox.
        if (m.Id <= 0) { _detail.AddChild(Ui.Label("Bir mektup seç.", 12, HudStyle.Muted)); return; }
        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 8);
        head.AddChild(UlakIcons.Rect(m.Read ? "mail_open" : "mail_closed", HudStyle.Px(40)));
        var name = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        var subj = HudStyle.Bold(m.Subject.Length > 0 ? m.Subject : "(konusuz)", 16, HudStyle.GoldBright, 4);
        subj.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        name.AddChild(subj);
        name.AddChild(Ui.Label($"{(m.Returned ? "İade eden" : "Gönderen")}: {m.From} · {Ago(m.SentAgoSeconds)}", 11, HudStyle.Muted));
        head.AddChild(name);
        _detail.AddChild(head);
        // Kalan süre: çubuk ve yazı.
        if (m.ExpiresInSeconds >= 0)
        {
            // For example 1,296,000 seconds left gives 15 days, a half-full bar and the bronze
            // fill; under 10 days it turns bright gold and under 3 days red.
            var days = m.ExpiresInSeconds / 86400f;
            var bar = Mathf.Clamp(m.ExpiresInSeconds / 2_592_000f, 0f, 1f); // 30 gün üzerinden
            var timer = new ProgressBar { MinValue = 0, MaxValue = 1, Value = bar, ShowPercentage = false, CustomMinimumSize = new Vector2(0, HudStyle.Px(8)), Name = "MektupSure" };
            timer.AddThemeStyleboxOverride("background", HudStyle.BarBackground());
            timer.AddThemeStyleboxOverride("fill", HudStyle.BarFill(days < 3f ? HudStyle.Bad : days < 10f ? HudStyle.GoldBright : HudStyle.Bronze));
            _detail.AddChild(timer);
            _detail.AddChild(Ui.Label(m.Returned ? $"İade mektubu: {days:0.#} gün sonra yok olur" : $"Alınmazsa {days:0.#} gün sonra göndericiye döner", 11, days < 3f ? HudStyle.Bad : HudStyle.Muted));
        }
        else
        {
            _detail.AddChild(Ui.Label("Süresiz", 11, HudStyle.Muted));
        }
        var body = Ui.Label(m.Body.Length > 0 ? m.Body : "(metin yok)", 13, m.Body.Length > 0 ? HudStyle.TextLight : HudStyle.Muted);
        body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        body.CustomMinimumSize = new Vector2(HudStyle.Px(200), 0);
        _detail.AddChild(body);
        foreach (var it in m.Items)
        {
            // The template may be missing; the label then falls back to the raw TemplateId and
            // ItemColor to the plain text color.
            var t = Items?.Template(it.TemplateId);
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            row.AddChild(IconView.ForItem(t, HudStyle.Px(44)));
            var l = Ui.Label($"{t?.Name ?? it.TemplateId}{(it.Upgrade > 0 ? $" +{it.Upgrade}" : "")} ×{it.Quantity}", 13, ItemColor(t));
            l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            l.VerticalAlignment = VerticalAlignment.Center;
            row.AddChild(l);
            var take = HudStyle.Chip(new Button { Text = "Al", Name = $"MektupAl_{it.Slot}" });
            var slot = it.Slot;
            // The attachment's slot number asks for that one item; the gold button below uses -1
            // and take-all uses -2 in the same field.
            take.Pressed += () => Net.I.Send(new MailTake(PostId, m.Id, slot), DeliveryMethod.ReliableOrdered);
            row.AddChild(take);
            _detail.AddChild(row);
        }
        if (m.Gold > 0)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 8);
            var l = HudStyle.Bold($"{m.Gold:N0} akçe", 14, HudStyle.GoldText, 4);
            l.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            row.AddChild(l);
            var take = HudStyle.Chip(new Button { Text = "Akçeyi al", Name = "MektupAkce" });
            take.Pressed += () => Net.I.Send(new MailTake(PostId, m.Id, -1), DeliveryMethod.ReliableOrdered);
            row.AddChild(take);
            _detail.AddChild(row);
        }
        var btns = new HBoxContainer();
        btns.AddThemeConstantOverride("separation", 6);
        // Delete is offered only for an empty letter, so gold or items must be taken out before a
        // letter can be removed.
        if (m.Gold > 0 || m.Items.Length > 0)
        {
            var all = HudStyle.Primary(new Button { Text = "Hepsini al", Name = "MektupHepsi", CustomMinimumSize = new Vector2(HudStyle.Px(160), HudStyle.Px(36)) });
            all.Pressed += () => Net.I.Send(new MailTake(PostId, m.Id, -2), DeliveryMethod.ReliableOrdered);
            btns.AddChild(all);
        }
        else
        {
            var del = HudStyle.Chip(new Button { Text = "Sil", Name = "MektupSil" });
            del.Pressed += () => Net.I.Send(new MailDelete(PostId, m.Id), DeliveryMethod.ReliableOrdered);
            btns.AddChild(del);
        }
        _detail.AddChild(btns);
    }

    /// <summary>
    /// Tints the item's icon color 55% of the way toward white so the name stays readable on the
    /// dark pane.
    /// </summary>
    private static Color ItemColor(ItemTemplateInfo? t) => t != null ? ItemState.IconColor(t).Lerp(Colors.White, 0.55f) : HudStyle.TextLight;

    /// <summary>Yazarken görünen kişiler: arkadaş + parti + boy. Çevrimiçiler üstte; bir ada basınca o yazılır.</summary>
    private void RefreshContacts()
    {
        foreach (var c in _contactRow.GetChildren()) c.QueueFree();
        // A null Contacts delegate gives an empty list, which selects the "no contacts" hint
        // below.
        var all = (Contacts?.Invoke() ?? Array.Empty<(string, string, bool)>()).ToList();
        _contactNames = all.Select(c => c.Name.ToLowerInvariant()).ToHashSet();
        var typed = _to.Text.Trim();
        // Filtering is a case-insensitive substring match; online contacts sort first, then by
        // name, and at most ten pass.
        var shown = all
            .Where(c => typed.Length == 0 || c.Name.Contains(typed, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(c => c.Online).ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(10).ToList();
        foreach (var (name, clazz, online) in shown)
        {
            // The exact match is skipped after Take(10), so a full list can show nine chips.
            if (string.Equals(name, typed, StringComparison.OrdinalIgnoreCase)) continue; // yazılan zaten o
            var b = HudStyle.Chip(new Button { Text = (online ? "● " : "○ ") + name + "  ·  " + clazz, Name = "UlakKisi_" + name, TooltipText = online ? "Çevrimiçi" : "Çevrimdışı (mektup yine ulaşır)" });
            if (online) b.AddThemeColorOverride("font_color", HudStyle.Good);
            var picked = name;
            // Setting Text from code does not raise TextChanged, so the chip row and postage are
            // refreshed here by hand.
            b.Pressed += () => { _to.Text = picked; _to.CaretColumn = picked.Length; RefreshContacts(); UpdatePostage(); };
            _contactRow.AddChild(b);
        }
        // When nothing matches, the default tuple has a null Name, which picks the suggestion or
        // unknown-name hint.
        var exact = all.FirstOrDefault(c => string.Equals(c.Name, typed, StringComparison.OrdinalIgnoreCase));
        _toHint.Text = typed.Length == 0
            ? (all.Count > 0 ? "Kişilerinden seç ya da adı yaz:" : "Adı yaz (arkadaş, parti ya da boy kişin yok).")
            : exact.Name != null
                ? $"Alıcı: {exact.Name} ({exact.Class}, {(exact.Online ? "çevrimiçi" : "çevrimdışı")})"
                : (shown.Count > 0 ? "Öneriler:" : "Kişi listende yok; ad doğruysa yine gönderilir.");
    }

    private void RefreshCompose()
    {
        // The picker is rebuilt on every refresh, so already attached slots drop out of it and
        // detached ones return.
        _pick.Clear();
        if (Items is { } items)
        {
            // Çantadaki eklenebilir eşyalar; binek ve Şan eşyası listeye girmez.
            for (var i = 0; i < items.BagCapacity; i++)
            {
                if (items.Bag[i] is not { } s || _attach.Contains(i)) continue;
                var t = items.Template(s.TemplateId);
                if (t == null || t.Type == ItemType.Mount || t.Type == ItemType.Quest) continue;
                // The bag index is stored as the item's id so AddFromPicker can read it back with
                // GetItemId.
                _pick.AddItem($"{t.Name}{(s.Upgrade > 0 ? $" +{s.Upgrade}" : "")} ×{s.Quantity}", i);
            }
        }
        foreach (var c in _slots.GetChildren()) c.QueueFree();
        for (var i = 0; i < ULAK_CAP; i++)
        {
            // Slots past the current attachments get -1 and show as empty drop targets.
            var bag = i < _attach.Count ? _attach[i] : -1;
            var slot = new MailAttachSlot { Name = $"UlakEk_{i}", Window = this, BagSlot = bag, Items = Items };
            _slots.AddChild(slot);
        }
        RefreshContacts();
        UpdatePostage();
    }

    private const int ULAK_CAP = 4;

    private void AddFromPicker()
    {
        // Selected is -1 when the picker is empty or nothing is chosen.
        if (_pick.Selected < 0) return;
        TryAttach(_pick.GetItemId(_pick.Selected));
    }

    /// <summary>Çantadaki eşyayı, uygunsa, en çok 4 ekten birine ekler.</summary>
    public bool TryAttach(int bagSlot)
    {
        // Full slots, a duplicate or an unfit item leave _attach unchanged and return false so the
        // caller can reject a drop.
        if (_attach.Count >= ULAK_CAP || _attach.Contains(bagSlot) || !CanAttach(bagSlot)) return false;
        _attach.Add(bagSlot);
        RefreshCompose();
        return true;
    }

    /// <summary>Çantadaki eşya ek olarak eklenebilir mi.</summary>
    public bool CanAttach(int bagSlot)
    {
        // Out-of-range slots and an unset bag are refused before the bag is indexed.
        if (Items is not { } items || bagSlot < 0 || bagSlot >= items.BagCapacity) return false;
        if (items.Bag[bagSlot] is not { } s) return false;
        var t = items.Template(s.TemplateId);
        return t != null && t.Type != ItemType.Mount && t.Type != ItemType.Quest
            && !_attach.Contains(bagSlot) && _attach.Count < ULAK_CAP;
    }

    /// <summary>Bir eki geri çıkarır.</summary>
    public void Detach(int bagSlot)
    {
        // Removing a slot that is not attached changes nothing, but the page is still refreshed.
        _attach.Remove(bagSlot);
        RefreshCompose();
    }

    /// <summary>
    /// Base rate plus one rate per attachment: with both at 10 and three attachments, 10 + 30 = 40
    /// akçe.
    /// </summary>
    private long Fee => _postageBase + _postagePerItem * _attach.Count;

    private void UpdatePostage()
    {
        // Field handlers can fire before _Ready has built the fee label; until then there is
        // nothing to update.
        if (_postage == null) return;
        var extra = (long)_gold.Value;
        // Attached gold is paid on top of the fee, so 40 akçe fee plus 500 gold needs 540 in the
        // wallet.
        var total = Fee + extra;
        var have = Items?.Gold ?? 0;
        var enough = have >= total;
        _postage.Text = $"Posta ücreti: {_postageBase} akçe"
            + (_attach.Count > 0 ? $"\nEşya: {_attach.Count} × {_postagePerItem} = {_postagePerItem * _attach.Count} akçe" : "")
            + (extra > 0 ? $"\nEklenen akçe: {extra:N0}" : "")
            + $"\nToplam: {total:N0} akçe   ·   Cüzdan: {have:N0} akçe{(enough ? "" : "  (yetmiyor)")}";
        _postage.AddThemeColorOverride("font_color", enough ? HudStyle.TextLight : HudStyle.Bad);
        // Only the first failing check shows: missing recipient, then too little gold, then no
        // open post; any hint disables the button.
        var hint = _to.Text.Trim().Length == 0 ? "Alıcı yaz." : !enough ? "Akçen yetmiyor." : PostId == 0 ? "Ulağın yanında değilsin." : "";
        _sendBtn.Disabled = hint.Length > 0;
        _sendHint.Text = hint;
    }

    private void Send()
    {
        // Guards against a send after the window lost its post, even if the button were still
        // enabled.
        if (PostId == 0) return;
        // The form is not cleared here; Sent clears it once the server confirms.
        Net.I.Send(new MailSend(PostId, _to.Text.Trim(), _subject.Text, _body.Text, (long)_gold.Value, _attach.ToArray()), DeliveryMethod.ReliableOrdered);
    }

    /// <summary>Çanta değişince artık tutulamayan ekleri düşürür ve yazma ekranını yeniler.</summary>
    public void OnBagChanged()
    {
        // When the compose page is not visible nothing is pruned; the next refresh reads the bag
        // again anyway.
        if (!_win.Visible || !_composePage.Visible) return;
        // Attachments whose bag slot emptied or now holds a mount or quest item are dropped.
        _attach.RemoveAll(i => !CanKeep(i));
        RefreshCompose();
    }

    private bool CanKeep(int slot)
    {
        // Keeps a slot only if it still holds an item with a known template that is neither a
        // mount nor a quest item.
        return Items is { } items && items.Bag[slot] is { } s && items.Template(s.TemplateId) is { } t
            && t.Type != ItemType.Mount && t.Type != ItemType.Quest;
    }

    /// <summary>Pencereyi verilen örnek mektuplarla açar.</summary>
    public void ShowDemo(MailInfo[] demo, bool compose)
    {
        _inbox.Clear(); _inbox.AddRange(demo);
        // The first sample letter is selected, or none if the array is empty.
        _selected = demo.Length > 0 ? demo[0].Id : 0;
        _title.Text = "Ulak · Ulak Çapar";
        _win.Visible = true;
        RebuildInbox();
        // A fixed capacity of 50 is shown, since no MailOpen supplies one here.
        UpdateStatus(50);
        ShowPage(compose);
    }

    public void DemoCompose(string to, string subject, string body, long gold, params int[] bagSlots)
    {
        _to.Text = to; _subject.Text = subject; _body.Text = body; _gold.Value = gold;
        _attach.Clear();
        // CanAttach drops empty, unknown, mount and quest slots from the requested list.
        _attach.AddRange(bagSlots.Where(CanAttach));
        ShowPage(true);
        RefreshCompose();
    }

    /// <summary>
    /// Selecting this way sends no read request, unlike pressing a row.
    /// </summary>
    public void SelectMail(long id) { _selected = id; RebuildInbox(); }
}
