using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Yetenek kitabı (Y): iki sekme — sınıf yetenekleri ve genel eylemler (zıpla, etkileşim,
/// otomatik saldırı, hedef, bin/in). Kart sürüklenerek ya da çift tıkla eylem çubuğuna konur;
/// kartın çipi çubuktaki yuvasını gösterir, tıklanınca o yuva parlar.
/// </summary>
public partial class SkillBook : CanvasLayer
{
    /// <summary>One card; two cards sit side by side in a row.</summary>
    public static readonly Vector2 CardSize = new(HudStyle.Px(390), HudStyle.Px(150));
    public static readonly Vector2 WindowSize = new(CardSize.X * 2 + HudStyle.Px(60), HudStyle.Px(720));

    /// <summary>The action bar the cards are placed on; set before the book enters the tree.</summary>
    public ActionBar Bar { get; set; } = null!;

    /// <summary>HUD notice: text and whether it is an error.</summary>
    public event Action<string, bool>? Notice;

    /// <summary>The equipped mount: item id (its icon) and name; both null without one.</summary>
    public Func<(string Icon, string Name)>? MountInfo { get; set; }

    public int PlayerLevel { get; private set; }
    public bool WindowVisible => _win.Visible;

    private TrimWindow _win = null!;
    private Button _skillsTab = null!, _generalTab = null!;
    private ScrollContainer _skillsPage = null!, _generalPage = null!;
    private GridContainer _skillGrid = null!, _generalGrid = null!;
    private SkillInfo[] _skills = Array.Empty<SkillInfo>();
    private readonly List<SkillBookCard> _cards = new();
    private readonly List<GeneralCard> _generals = new();
    // Skills that came with the latest list and were not in the one before; framed until the book
    // closes.
    private readonly HashSet<string> _fresh = new();

    public override void _Ready()
    {
        Layer = 2;
        var holder = new Control { Theme = HudStyle.GameTheme, MouseFilter = Control.MouseFilterEnum.Ignore };
        holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(holder);

        _win = GameWindow.Create("Yetenek kitabı (" + Keybinds.Label(GameAction.SkillBook) + ")", out var body, out var header, out _, () => Close());
        _win.Name = "YetenekKitabiPenceresi";
        _win.CustomMinimumSize = WindowSize;
        holder.AddChild(_win);

        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", 6);
        var group = new ButtonGroup();
        _skillsTab = HudStyle.Chip(new Button { Text = "Yetenekler", ToggleMode = true, ButtonGroup = group, ButtonPressed = true, Name = "Sekme_Yetenekler" });
        _generalTab = HudStyle.Chip(new Button { Text = "Genel", ToggleMode = true, ButtonGroup = group, Name = "Sekme_Genel" });
        _skillsTab.Pressed += () => ShowPage(false);
        _generalTab.Pressed += () => ShowPage(true);
        tabs.AddChild(_skillsTab);
        tabs.AddChild(_generalTab);
        body.AddChild(tabs);

        _skillsPage = Page("YetenekListesi", out _skillGrid);
        body.AddChild(_skillsPage);
        _generalPage = Page("GenelEylemler", out _generalGrid);
        body.AddChild(_generalPage);
        body.AddChild(Ui.Label("Sürükle: çubuğa koy · Çift tık: ilk boş yuva · Çip: çubuktaki yuvası parlar", 11, HudStyle.Muted));

        // As with the path window, the height gives way to the docking space and the width stays.
        WindowManager.Register(_win, "yetenek_kitabi", WindowDock.Left, header, () => Close(), maxH =>
            _win.CustomMinimumSize = new Vector2(WindowSize.X, Mathf.Min(WindowSize.Y, maxH)));

        // A skill the bar places by itself (a new unlock) moves its card's chip.
        Bar.SkillPlaced += _ => RefreshChips();
        BuildSkills();
        BuildGeneral();
        ShowPage(false);
    }

    private static ScrollContainer Page(string name, out GridContainer grid)
    {
        var scroll = new ScrollContainer
        {
            Name = name, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        grid = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        grid.AddThemeConstantOverride("h_separation", HudStyle.Px(8));
        grid.AddThemeConstantOverride("v_separation", HudStyle.Px(8));
        scroll.AddChild(grid);
        return scroll;
    }

    // --- Dışarıdan ---

    public void Open()
    {
        _win.Visible = true;
        RefreshChips();
    }

    /// <summary>Esc: kapatır; pencere zaten kapalıysa false.</summary>
    public bool Close()
    {
        bool had = _win.Visible;
        _win.Visible = false;
        // Closing the book counts as having seen the new skills.
        if (had && _fresh.Count > 0)
        {
            _fresh.Clear();
            foreach (var c in _cards) c.SetNew(false);
        }
        return had;
    }

    public void Toggle()
    {
        if (_win.Visible) Close();
        else Open();
    }

    /// <summary>Tab 0 shows the skills; any later tab the general actions.</summary>
    public void SelectTab(int tab) => ShowPage(tab > 0);

    private void ShowPage(bool general)
    {
        _skillsPage.Visible = !general;
        _generalPage.Visible = general;
        _skillsTab.SetPressedNoSignal(!general);
        _generalTab.SetPressedNoSignal(general);
    }

    public void SetLevel(int level)
    {
        PlayerLevel = level;
        foreach (var c in _cards) c.SetLevel(level);
    }

    public void SetSkills(SkillInfo[] skills)
    {
        // The first list marks nothing as new; later lists mark the ids the previous one lacked.
        if (_skills.Length > 0)
            foreach (var s in skills)
                if (!_skills.Any(o => o.Id == s.Id)) _fresh.Add(s.Id);
        _skills = skills;
        BuildSkills();
    }

    public void RefreshGeneral() => BuildGeneral();

    private void BuildSkills()
    {
        // Before _Ready the grid does not exist; _Ready builds from the stored list.
        if (_skillGrid == null) return;
        Clear(_skillGrid);
        _cards.Clear();
        foreach (var s in _skills)
        {
            var card = new SkillBookCard(s, this);
            _skillGrid.AddChild(card);
            card.SetLevel(PlayerLevel);
            if (_fresh.Contains(s.Id)) card.SetNew(true);
            _cards.Add(card);
        }
        RefreshChips();
    }

    private void BuildGeneral()
    {
        if (_generalGrid == null) return;
        Clear(_generalGrid);
        _generals.Clear();
        var mount = MountInfo?.Invoke() ?? (null, null);
        foreach (var g in GeneralActions.All)
        {
            var card = new GeneralCard(g, this, mount);
            _generalGrid.AddChild(card);
            _generals.Add(card);
        }
        RefreshChips();
    }

    private static void Clear(Node n)
    {
        foreach (var c in n.GetChildren())
        {
            n.RemoveChild(c);
            c.QueueFree();
        }
    }

    /// <summary>Each card's chip shows its bar slot's key, or a dash when it is not on the bar.</summary>
    public void RefreshChips()
    {
        if (Bar == null) return;
        foreach (var c in _cards)
        {
            int slot = Bar.Layout.IndexOf(ActionKind.Skill, c.Skill.Id);
            c.SetChip(slot, Bar.KeyLabel(slot));
        }
        foreach (var g in _generals)
        {
            int slot = Bar.Layout.IndexOf(ActionKind.General, g.Action.Id);
            g.SetChip(slot, Bar.KeyLabel(slot));
        }
    }

    /// <summary>Makes the given bar slot flash; a card not on the bar passes -1 and nothing happens.</summary>
    public void Highlight(int barSlot)
    {
        if (barSlot < 0 || barSlot >= ActionBarLayout.Total) return;
        Bar.Slot(barSlot).Flash();
    }

    /// <summary>Double click on a skill card: into the first empty bar slot.</summary>
    public void Place(SkillInfo s)
    {
        if (s.Locked)
        {
            Notice?.Invoke($"{s.Name}: {s.UnlockLevel}. seviyede açılır.", true);
            return;
        }
        Put(new ActionRef(ActionKind.Skill, s.Id), s.Name);
    }

    /// <summary>Double click on a general card: into the first empty bar slot.</summary>
    public void PlaceGeneral(GeneralActions.Info g) => Put(new ActionRef(ActionKind.General, g.Id), g.Name);

    private void Put(ActionRef a, string name)
    {
        // An action already on the bar keeps its slot; PlaceInFirstEmpty returns that slot.
        int slot = Bar.PlaceInFirstEmpty(a);
        if (slot < 0)
        {
            Notice?.Invoke("Eylem çubuğunda boş yuva yok: önce bir yuvayı boşalt.", true);
            return;
        }
        Notice?.Invoke($"{name} çubukta: {Bar.KeyLabel(slot)}", false);
        RefreshChips();
    }

    public override void _Notification(int what)
    {
        // Drags onto the bar, and slots dragged off it, end here; the chips follow the new layout.
        if (what == NotificationDragEnd && _win is { Visible: true }) RefreshChips();
    }
}
