/*
 * Builds and drives the achievement book window. _Ready lays out a header with points and overall
 * progress, a row of category tabs, a scrolling list and a title picker, then registers the
 * window. Toggle shows or hides it and asks the server for a fresh AchievementList when opening.
 * SetList stores a received list and Rebuild redraws everything from it, filtering and sorting
 * rows by the selected tab (_tab). Rebuild refills the title picker under the _filling flag so
 * OnTitlePicked ignores that refill. Picking a different title sends TitleSelect and updates the
 * badge preview at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Godot;
using LiteNetLib;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Destan Defteri — başarımların tam listesi (açık/kilitli/tamamlanma tarihi/ilerleme), seçilebilir
/// unvanlar ve kategori sekmeleri.
/// </summary>
public partial class AchievementWindow : CanvasLayer
{
	private TrimWindow _win = null!;
	private Label _points = null!, _totalText = null!;
	private ProgressBar _total = null!;
	private VBoxContainer _rows = null!;
	private OptionButton _titles = null!;
	private PanelContainer _badge = null!;
	private Label _badgeText = null!, _titleCount = null!;
	/// <summary>
	/// Category of the selected tab; null means the all-categories tab, which is the starting
	/// selection.
	/// </summary>
	private AchievementCategory? _tab;
	/// <summary>
	/// Tab chips keyed by the category cast to int; the all tab's null category becomes the enum's
	/// default value through GetValueOrDefault, so the same key is used when building and when
	/// relabelling in Rebuild.
	/// </summary>
	private readonly Dictionary<int, Button> _tabButtons = new();
	/// <summary>
	/// True while Rebuild refills the title picker, so OnTitlePicked treats the selection changes
	/// it causes as not coming from the player.
	/// </summary>
	private bool _filling;

	/// <summary>
	/// Tab order here is both the button order on screen and the order Rebuild walks to relabel
	/// counts; the third value names the achievement icon shown on the tab.
	/// </summary>
	private static readonly (AchievementCategory? Cat, string Label, string Icon)[] Tabs =
	{
		(null, "Hepsi", "destan_yazan"),
		(AchievementCategory.Savas, "Savaş", "ilk_kan"),
		(AchievementCategory.Kesif, "Keşif", "ilk_atesler"),
		(AchievementCategory.Gorev, "Görev", "ilk_soz"),
		(AchievementCategory.Zanaat, "Zanaat", "usta_eli"),
		(AchievementCategory.Toplum, "Toplum", "yol_arkadasi"),
		(AchievementCategory.SinirSavasi, "Sınır Savaşı", "sinir_boyu"),
		(AchievementCategory.Zindan, "Zindan", "kemik_kiran"),
		(AchievementCategory.Gizli, "Gizli", "destan_sahibi"),
	};

	public override void _Ready()
	{
		Layer = 2;
		var full = new Control { Theme = HudStyle.GameTheme, MouseFilter = Control.MouseFilterEnum.Ignore };
		full.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		AddChild(full);

		_win = GameWindow.Create("Destan Defteri (" + Keybinds.Label(GameAction.Achievements) + ")",
			out var body, out var titleBar, out _, () => _win.Visible = false);
		_win.Name = "DestanDefteri";
		_win.CustomMinimumSize = new Vector2(HudStyle.Px(780f), HudStyle.Px(640f));
		full.AddChild(_win);

		// Başlık: toplam puan + toplam ilerleme çubuğu
		var head = new HBoxContainer();
		head.AddThemeConstantOverride("separation", 10);
		_points = HudStyle.Bold("", 13, HudStyle.GoldText);
		head.AddChild(_points);
		var totalWrap = new Control { CustomMinimumSize = new Vector2(0f, HudStyle.Px(18f)), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_total = new ProgressBar { MinValue = 0d, MaxValue = 1d, ShowPercentage = false, Name = "ToplamIlerleme" };
		_total.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_total.AddThemeStyleboxOverride("background", HudStyle.BarBackground());
		_total.AddThemeStyleboxOverride("fill", HudStyle.BarFill(HudStyle.Gold));
		totalWrap.AddChild(_total);
		_totalText = HudStyle.Bold("", 11, HudStyle.TextLight, 4);
		_totalText.SetAnchorsPreset(Control.LayoutPreset.FullRect);
		_totalText.HorizontalAlignment = HorizontalAlignment.Center;
		_totalText.VerticalAlignment = VerticalAlignment.Center;
		totalWrap.AddChild(_totalText);
		head.AddChild(totalWrap);
		body.AddChild(head);

		// Kategori sekmeleri
		var tabBar = new HFlowContainer();
		tabBar.AddThemeConstantOverride("h_separation", 4);
		tabBar.AddThemeConstantOverride("v_separation", 4);
		foreach (var (cat, label, icon) in Tabs)
		{
			// Toggle mode lets a tab stay visibly pressed; the Pressed handler below keeps exactly
			// one chip pressed.
			var tab = new Button { Text = label, ToggleMode = true, Name = "Sekme_" + (cat?.ToString() ?? "Hepsi") };
			tab.Icon = Icons.Achievement(icon);
			var chip = HudStyle.Chip(tab);
			chip.AddThemeConstantOverride("icon_max_width", HudStyle.Px(22f));
			// Only the tab matching _tab starts pressed, which is the all tab because _tab is
			// still null here.
			chip.ButtonPressed = cat == _tab;
			var c = cat;
			chip.Pressed += () =>
			{
				_tab = c;
				// SetPressedNoSignal unpresses the other chips without firing their Pressed
				// handlers, so switching tabs triggers only one Rebuild.
				foreach (var t in _tabButtons.Values) t.SetPressedNoSignal(t == chip);
				Rebuild();
			};
			_tabButtons[(int)cat.GetValueOrDefault()] = chip;
			tabBar.AddChild(chip);
		}
		body.AddChild(tabBar);

		// Liste
		var listFrame = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		listFrame.AddThemeStyleboxOverride("panel", HudStyle.Well(5));
		var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		_rows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_rows.AddThemeConstantOverride("separation", 4);
		scroll.AddChild(_rows);
		listFrame.AddChild(scroll);
		body.AddChild(listFrame);

		// Unvan seçici + önizleme
		var picker = new HBoxContainer();
		picker.AddThemeConstantOverride("separation", 8);
		picker.AddChild(HudStyle.Bold("Unvan:", 13, HudStyle.TextLight));
		_titles = new OptionButton { Name = "UnvanSecici", CustomMinimumSize = new Vector2(HudStyle.Px(260f), 0f) };
		_titles.ItemSelected += OnTitlePicked;
		picker.AddChild(_titles);
		_badge = TitleBadge("", out _badgeText);
		_badge.Name = "UnvanRozeti";
		picker.AddChild(_badge);
		_titleCount = Ui.Label("", 11, HudStyle.Muted);
		_titleCount.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		picker.AddChild(_titleCount);
		body.AddChild(picker);

		WindowManager.Register(_win, "destan", WindowDock.Left, titleBar, () => _win.Visible = false);
	}

	public static PanelContainer TitleBadge(string title, out Label text)
	{
		var badge = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		badge.AddThemeStyleboxOverride("panel", HudStyle.Flat(new Color(0.1f, 0.07f, 0.12f, 0.95f), HudStyle.SanText, 1, 9, 10, 2));
		text = HudStyle.Bold(title, 12, HudStyle.GoldBright);
		badge.AddChild(text);
		return badge;
	}

	public AchievementList? List { get; private set; }

	public bool WindowVisible => _win.Visible;

	/// <summary>Aç/kapa. Açarken listeyi tazele (sonradan açılanlar gelsin).</summary>
	public void Toggle()
	{
		_win.Visible = !_win.Visible;
		if (_win.Visible) Net.I.Send(new AchievementListRequest(), DeliveryMethod.ReliableOrdered);
	}

	/// <summary>Escape: açıkken kapat (true).</summary>
	public bool Close()
	{
		var was = _win.Visible;
		_win.Visible = false;
		return was;
	}

	public void SetList(AchievementList l)
	{
		List = l;
		Rebuild();
	}

	private void OnTitlePicked(long index)
	{
		if (_filling || List is not { } l) return;
		// Item 0 is the "(unvansız)" entry added first in Rebuild, so index 0 or below means no
		// title and sends null.
		string? title = index <= 0 ? null : _titles.GetItemText((int)index);
		// Only a real change is sent; re-picking the title the list already holds sends nothing
		// but still refreshes the badge.
		if (title != l.Title) Net.I.Send(new TitleSelect(title), DeliveryMethod.ReliableOrdered);
		// The badge is updated locally right away instead of waiting for a new list.
		ShowBadge(title);
	}

	private void ShowBadge(string? title)
	{
		_badge.Visible = title != null;
		// Guillemets wrap the title so the preview matches how titles appear on achievement rows.
		_badgeText.Text = title == null ? "" : "«" + title + "»";
	}

	/// <summary>Listeyi sekmeye göre yeniden kurar: sürenler üstte, kilitli gizliler ardından, tamamlananlar sonda.</summary>
	private void Rebuild()
	{
		// Rows are only created in _Ready, so a list that arrives before it is stored and drawn on
		// the next Rebuild.
		if (_rows == null) return; // _Ready'den önce gelen bir SetList
		// QueueFree removes old rows at the end of the frame, so new rows are added alongside them
		// until then.
		foreach (var c in _rows.GetChildren()) c.QueueFree();
		if (List is not { } l) return;
		int completed = l.Achievements.Count(a => a.CompletedAt > 0);
		_points.Text = $"Destan puanı: {l.Points}";
		// At least 1 keeps the bar range non-zero when the list is empty; 0 of 0 then shows an
		// empty bar.
		_total.MaxValue = Math.Max(1, l.Achievements.Length);
		_total.Value = completed;
		_totalText.Text = $"{completed} / {l.Achievements.Length} tamamlandı";

		// Sekme adetleri (hangi kategoride ne kadar açık)
		foreach (var tab in Tabs)
		{
			// The all tab (null category) counts every achievement, so its label shows the overall
			// done/total.
			var arr = l.Achievements.Where(a => tab.Cat == null || a.Category == tab.Cat).ToArray();
			_tabButtons[(int)tab.Cat.GetValueOrDefault()].Text = $"{tab.Label} {arr.Count(a => a.CompletedAt > 0)}/{arr.Length}";
		}

		// Sort keys in order: unfinished before finished, then visible before still-locked hidden
		// ones, then highest progress ratio first. For example Progress 7 of Goal 10 (0.7) sorts
		// above 2 of 4 (0.5); a Goal of 0 sorts as 0.
		foreach (var a in l.Achievements.Where(a => _tab == null || a.Category == _tab)
			.OrderBy(a => a.CompletedAt > 0 ? 1 : 0) // tamamlananlar sona
			.ThenBy(a => a.Hidden && a.CompletedAt == 0 ? 1 : 0) // kilitli gizliler açık olanların ardından
			.ThenByDescending(a => a.Goal > 0 ? (float)a.Progress / a.Goal : 0f)) // en çok ilerlenmiş üstte
			_rows.AddChild(Row(a));

		// Unvan seçici: sadece bendekiler, "(unvansız)" en üstte
		_filling = true;
		_titles.Clear();
		_titles.AddItem("(unvansız)");
		foreach (var t in l.Titles) _titles.AddItem(t);
		// Index in the owned titles, or -1 when there is no title or the title is not owned.
		// Adding 1 skips the "(unvansız)" entry: titles ["A","B"] with "B" give 1+1 = 2, while -1
		// gives 0, the no-title entry.
		int selected = l.Title == null ? -1 : Array.IndexOf(l.Titles, l.Title);
		_titles.Selected = selected + 1;
		_filling = false;
		string? cur = l.Title;
		// The badge shows the current title only when it is among the owned titles, matching the
		// picker's fallback to no title.
		ShowBadge(cur != null && Array.IndexOf(l.Titles, cur) >= 0 ? cur : null);
		// Counts achievements that grant a title at all, whether finished or not.
		int titled = l.Achievements.Count(a => a.Title != null);
		_titleCount.Text = $"{l.Titles.Length} unvan açık" + (titled > 0 ? $" ({titled} başarımda unvan var)" : "") + " · adının üstünde görünür";
	}

	/// <summary>Tek başarım satırı: ikon + ad + açıklama (veya "gizli"/"yakında") + ilerleme/tarih.</summary>
	private static Control Row(AchievementInfo a)
	{
		// CompletedAt is read as Unix seconds; 0 means not finished.
		bool done = a.CompletedAt > 0;
		// A finished hidden achievement is shown like any other; only unfinished hidden ones get
		// the dark icon and "yakında" chip.
		bool hidden = a.Hidden && !done; // sürpriz: ikon gölge altında
		var cat = CategoryColor(a.Category);
		var row = new PanelContainer { Name = "Basarim_" + a.Id };
		row.CustomMinimumSize = new Vector2(0f, HudStyle.Px(66f));
		row.AddThemeStyleboxOverride("panel", HudStyle.Flat(
			done ? new Color("2a2215") : new Color("17130f"),
			done ? cat.Lerp(HudStyle.Gold, 0.5f) : HudStyle.BronzeDark,
			done ? 2 : 1, 4, 8, 4));
		var hb = new HBoxContainer();
		hb.AddThemeConstantOverride("separation", 10);
		var icon = UlakIcons.Rect("", HudStyle.Px(52f));
		icon.Texture = Icons.Achievement(a.Id);
		// Three icon tints: full colour when done, near-black when hidden, grey when merely
		// locked.
		icon.Modulate = done ? Colors.White : hidden ? new Color(0.05f, 0.05f, 0.08f, 0.9f) : new Color(0.38f, 0.38f, 0.42f, 0.9f);
		icon.TooltipText = done ? a.Name : hidden ? "Gizli başarım" : "Kilitli";
		icon.MouseFilter = Control.MouseFilterEnum.Pass;
		hb.AddChild(icon);
		var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		col.AddThemeConstantOverride("separation", 2);
		var namerow = new HBoxContainer();
		namerow.AddThemeConstantOverride("separation", 6);
		var name = HudStyle.Bold(a.Name, 14, done ? HudStyle.GoldBright : hidden ? HudStyle.Muted : HudStyle.TextLight);
		name.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		namerow.AddChild(name);
		if (hidden) namerow.AddChild(Chip("yakında", new Color("6a5a86"), HudStyle.TextLight));
		if (a.Title is { } tt) namerow.AddChild(Chip("«" + tt + "»", new Color("3a2646"), HudStyle.GoldBright));
		if (a.San > 0) namerow.AddChild(Chip("+" + a.San + " Şan", new Color("2f2038"), HudStyle.SanText));
		namerow.AddChild(Chip(a.Points + " puan", new Color("2c2412"), HudStyle.GoldText));
		col.AddChild(namerow);
		// A hidden achievement with an empty description gets a generic hint; a visible one with
		// none gets no description line.
		string desc = a.Description.Length > 0 ? a.Description : hidden ? "Gizli başarım: koşulunu keşfettikçe açılır." : "";
		if (desc.Length > 0) col.AddChild(Ui.Label(desc, 12, HudStyle.Muted));
		if (done)
		{
			// The completion time is converted to local time and formatted with Turkish month
			// names, for example "5 Mart 2024".
			string when = DateTimeOffset.FromUnixTimeSeconds(a.CompletedAt).ToLocalTime().ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("tr-TR"));
			col.AddChild(HudStyle.Text("Tamamlandı · " + when, 11, HudStyle.Good));
		}
		else if (!hidden && a.Goal > 1)
		{
			var barWrap = new Control { CustomMinimumSize = new Vector2(0f, HudStyle.Px(16f)) };
			// Progress is clamped to Goal so an over-full value still fills the bar exactly.
			var bar = new ProgressBar { MinValue = 0d, MaxValue = a.Goal, Value = Math.Min(a.Progress, a.Goal), ShowPercentage = false, Name = "Ilerleme" };
			bar.SetAnchorsPreset(Control.LayoutPreset.FullRect);
			bar.AddThemeStyleboxOverride("background", HudStyle.BarBackground());
			bar.AddThemeStyleboxOverride("fill", HudStyle.BarFill(cat.Darkened(0.12f)));
			barWrap.AddChild(bar);
			// The integer percentage rounds down and is capped at 100: 1 of 3 shows %33, and 7 of
			// 3 shows %100 though the text still reads 7 / 3.
			var pct = HudStyle.Bold($"{a.Progress} / {a.Goal}  (%{(a.Goal > 0 ? Math.Min(100, a.Progress * 100 / a.Goal) : 0)})", 11, HudStyle.TextLight, 4);
			pct.SetAnchorsPreset(Control.LayoutPreset.FullRect);
			pct.HorizontalAlignment = HorizontalAlignment.Center;
			pct.VerticalAlignment = VerticalAlignment.Center;
			barWrap.AddChild(pct);
			col.AddChild(barWrap);
		}
		hb.AddChild(col);
		row.AddChild(hb);
		return row;
	}

	private static PanelContainer Chip(string text, Color bg, Color fg)
	{
		var p = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
		// The border is a lightened copy of the background, so each chip's outline follows its
		// fill colour.
		p.AddThemeStyleboxOverride("panel", HudStyle.Flat(bg, bg.Lightened(0.25f), 1, 8, 7, 1));
		p.AddChild(HudStyle.Bold(text, 11, fg));
		return p;
	}

	/// <summary>Kategoriye göre renk.</summary>
	public static Color CategoryColor(AchievementCategory c) => c switch
	{
		AchievementCategory.Savas => new Color("d64636"),
		AchievementCategory.Kesif => new Color("6ebeee"),
		AchievementCategory.Gorev => new Color("e0b85a"),
		AchievementCategory.Zanaat => new Color("e08a4a"),
		AchievementCategory.Toplum => new Color("82d66e"),
		AchievementCategory.SinirSavasi => new Color("6096e8"),
		AchievementCategory.Zindan => new Color("ba78f0"),
		_ => new Color("c896ff"),
	};
}
