using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// THE tooltip. One instance, built from view data — every window that shows an
/// item uses this, so "what does this thing do / what am I getting" looks and
/// reads the same in the bag, the character sheet, the shop, the smith and the
/// trade window.
///
/// It is content-only: it returns a Control the caller puts somewhere.
/// </summary>
public static class ItemTooltip
{
	public const int Width = 240;
	public const int SideWidth = 172;

	public static readonly Color Better = new("5fd38a");
	public static readonly Color Worse = new("ff7a66");
	public static readonly Color Desc = new("c9b99a");

	private static Font? _italic;

	/// <param name="state">Items + equipment + upgrade rules. Null in the login
	/// preview, where nothing is equipped and every item is a gain.</param>
	public static Control Build(ItemTemplateInfo t, ItemState? state, ItemTipContext ctx)
	{
		var rules = state?.Upgrades;
		ItemStatsInfo stats = ItemState.UpgradedStats(t, ctx.Upgrade, rules);

		// The currently equipped item in this item's slot, if we are comparing.
		ItemSlotInfo? equippedSlot = null;
		ItemTemplateInfo? equippedTemplate = null;
		ItemStatsInfo? equippedStats = null;
		// Comparison needs ItemState, a class that can use the item and a slotted kind; an
		// unusable item is never compared, so its card carries no arrows.
		bool compare = ctx.Compare && state != null && ClassOk(t, ctx)
			&& (t.Type == ItemType.Weapon || t.Type == ItemType.Armor
				|| t.Type == ItemType.Mount);
		if (compare)
		{
			equippedSlot = state!.EquippedFor(t);
			equippedTemplate = state.Template(equippedSlot?.TemplateId);
			// An empty slot compares against all-zero stats, so every stat shows as a gain, and
			// the note below says so.
			equippedStats = equippedTemplate == null
				? new ItemStatsInfo(0, 0, 0, 0, 0, 0, 0)
				: ItemState.UpgradedStats(equippedTemplate, equippedSlot!.Value.Upgrade, rules);
		}

		Control card = Card(t, stats, equippedStats, ctx, rules,
			compare && equippedTemplate == null ? "Yuva boş: hepsi kazanç" : null);
		// No side card when the slot is empty; the note on the main card stands in for it.
		if (!compare || equippedTemplate == null)
			return card;

		// The put-on item, on the opposite side. Side by side.
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 8);
		// EquippedFor returned a slot here, since a template was found for its TemplateId.
		Control equipped = EquippedCard(equippedTemplate, equippedSlot!.Value.Upgrade, rules);
		if (ctx.EquippedOnRight)
		{
			row.AddChild(card);
			row.AddChild(equipped);
		}
		else
		{
			row.AddChild(equipped);
			row.AddChild(card);
		}
		return row;
	}

	/// <summary>The main card: icon + title on one line, each stat row with an
	/// up/down delta arrow against the item put on, class requirements, the
	/// Blacksmith's outcome, the flavour text (italic), and a footer
	/// with the sell price and the context action.</summary>
	private static Control Card(ItemTemplateInfo t, ItemStatsInfo stats,
		ItemStatsInfo? other, ItemTipContext ctx, UpgradeRulesInfo? rules, string? compareNote)
	{
		var col = Column(Width);

		// Icon + title + type line.
		var head = new HBoxContainer();
		head.AddThemeConstantOverride("separation", 8);
		head.AddChild(Icon(t, 37));
		var texts = new VBoxContainer();
		texts.AddThemeConstantOverride("separation", 0);
		// A stack shows its count in place of the upgrade grade in the name.
		Label name = Label(Fit(ctx.Quantity > 1 ? $"{t.Name} ×{ctx.Quantity}" : Texts.ItemName(t, ctx.Upgrade), 24), 14, ItemState.RarityColor(t.Rarity), true);
		texts.AddChild(name);
		texts.AddChild(Label(TypeLine(t), 11, HudStyle.Muted));
		head.AddChild(texts);
		col.AddChild(head);

		List<Control> rows = StatRows(t, stats, other);
		// The separator and stat block appear only if there is something to put in it, so a plain
		// item goes straight from the header to the footer.
		if (rows.Count > 0 || t.MountSpeed > 0f || t.Use != null || t.Cosmetic != null)
		{
			col.AddChild(new HSeparator());
			foreach (Control r in rows)
				col.AddChild(r);
			if (t.MountSpeed > 0f)
				col.AddChild(Label(Texts.MountSpeedLine(t.MountSpeed), 12, HudStyle.Good));
			if (t.Cosmetic is { } cosmetic)
				col.AddChild(Label(
					cosmetic.Cape != null ? "Kullan: pelerin rengini açar" : Fit($"Kullan: \"{cosmetic.Title}\" unvanını açar", 36),
					12, HudStyle.Good));
			if (t.Use is { } consumable)
			{
				string restore = string.Join(" ve ", new[]
				{
					consumable.Hp > 0 ? $"{consumable.Hp} can" : null,
					consumable.Mp > 0 ? $"{consumable.Mp} mana" : null
				}.Where(value => value != null));
				string use = consumable.Duration > 0
					? $"Kullan: {consumable.Duration:0} sn'de {restore}"
					: $"Kullan: hemen {restore}";
				col.AddChild(Label(use, 12, HudStyle.Good));
				col.AddChild(Label($"Bekleme {consumable.Cooldown:0} sn", 11, HudStyle.Muted));
			}
			if (compareNote != null)
				col.AddChild(Label(compareNote, 11, Better));
		}

		// The Blacksmith line: what the NEXT grade does to this item's stats,
		// or that it is at the top grade. Only while the Blacksmith is open.
		if (ctx.SmithOpen && t.Type is ItemType.Weapon or ItemType.Armor && rules is { Levels.Length: > 0 })
		{
			// Grades are indexed from zero: at upgrade n the next step's chance is Levels[n]. Once
			// n reaches the array length there is no next step, which also keeps the index in
			// range.
			if (ctx.Upgrade >= rules.Levels.Length)
				col.AddChild(Label($"Demirci: en yüksek seviye (+{ctx.Upgrade})", 11, HudStyle.GoldText));
			else
			{
				ItemStatsInfo next = ItemState.UpgradedStats(t, ctx.Upgrade + 1, rules);
				var deltas = ItemState.StatLines(stats, next)
					.Where(l => l.Contains('→')).ToList();
				// Chance is a fraction; 0.35 prints as %35.
				col.AddChild(Label(Wrap($"Demirci: +{ctx.Upgrade + 1} %{rules.Levels[ctx.Upgrade].Chance * 100f:0}"
					+ (deltas.Count > 0 ? " (" + string.Join(", ", deltas) + ")" : ""), 38),
					11, HudStyle.GoldText));
			}
		}

		var req = Requirement(t, ctx);
		if (req != null || t.Description.Length > 0)
			col.AddChild(new HSeparator());
		if (req != null)
			col.AddChild(Label(req.Value.Text, 11, req.Value.Met ? HudStyle.TextLight : Worse, !req.Value.Met));
		if (t.Description.Length > 0)
		{
			Label flavor = Label(Wrap(t.Description, 40), 11, Desc);
			if (Italic is { } font) flavor.AddThemeFontOverride("font", font);
			col.AddChild(flavor);
		}

		var foot = new HBoxContainer();
		foot.AddThemeConstantOverride("separation", 4);
		// What right-clicking this item does right now.
		var (hint, hintColor) = ActionHint(t, ctx);
		// Bold only when there is hint text; an empty label still keeps the footer's price pushed
		// to the right by ExpandFill.
		Label action = Label(hint, 11, hintColor, hint.Length > 0);
		action.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		foot.AddChild(action);
		if (t.SellPrice > 0)
		{
			foot.AddChild(new CoinIcon(HudStyle.GoldText) { CustomMinimumSize = new Vector2(16, 16) });
			// Total shown only for stacks; the single price is the per-item sell price.
			foot.AddChild(Label(ctx.Quantity > 1 ? $"{t.SellPrice} (hepsi {t.SellPrice * ctx.Quantity})" : $"{t.SellPrice}", 12, HudStyle.GoldText, true));
		}
		else
			foot.AddChild(Label("Satılamaz", 11, HudStyle.Muted));
		col.AddChild(new HSeparator());
		col.AddChild(foot);

		return Box(col);
	}

	/// <summary>The item currently put on, for the comparison card: its own
	/// icon + name + stats with the same styling, so the two halves read as a
	/// pair instead of a plain stat list. Narrower than the main card.</summary>
	private static Control EquippedCard(ItemTemplateInfo t, int upgrade, UpgradeRulesInfo? rules)
	{
		var col = Column(SideWidth);

		var badgeWrap = new PanelContainer { SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
		badgeWrap.AddThemeStyleboxOverride("panel", HudStyle.Flat(HudStyle.Leather, HudStyle.Bronze, 1, 3, 5, 0));
		badgeWrap.AddChild(Label("Takılı", 10, HudStyle.GoldBright, true));
		col.AddChild(badgeWrap);

		var head = new HBoxContainer();
		head.AddThemeConstantOverride("separation", 6);
		head.AddChild(Icon(t, 27));
		var texts = new VBoxContainer();
		texts.AddThemeConstantOverride("separation", 0);
		texts.AddChild(Label(Fit(Texts.ItemName(t, upgrade), 18), 12, ItemState.RarityColor(t.Rarity), true));
		texts.AddChild(Label(TypeLine(t), 10, HudStyle.Muted));
		head.AddChild(texts);
		col.AddChild(head);

		col.AddChild(new HSeparator());
		ItemStatsInfo stats = ItemState.UpgradedStats(t, upgrade, rules);
		foreach (string line in ItemState.StatLines(stats))
			col.AddChild(Label(line, 11, HudStyle.TextLight));
		if (stats.AttackSpeed > 0f)
			col.AddChild(Label($"Vuruş aralığı {stats.AttackSpeed:0.0} sn", 11, HudStyle.Muted));
		if (t.MountSpeed > 0f)
			col.AddChild(Label(Texts.MountSpeedLine(t.MountSpeed), 11, HudStyle.TextLight));
		if (t.LevelReq > 1)
			col.AddChild(Label($"Seviye {t.LevelReq}", 10, HudStyle.Muted));

		return Box(col);
	}

	public static string TypeLine(ItemTemplateInfo t)
	{
		string type = Texts.ItemTypeName(t.Type);
		string slot = t.Slot != EquipSlot.None ? Texts.SlotName(t.Slot) : "";
		// The slot is left out when it is empty or reads the same as the type name, so no word
		// appears twice.
		return Texts.Rarity(t.Rarity) + " · " + type + (slot.Length > 0 && slot != type ? " · " + slot : "");
	}

	/// <summary>One row per stat the item (or the worn one) has; the main stat
	/// (attack on a weapon, armor otherwise) is drawn larger.</summary>
	private static List<Control> StatRows(ItemTemplateInfo t, ItemStatsInfo s, ItemStatsInfo? e)
	{
		var rows = new List<Control>();
		// The index matches the order of the Add calls below: 0 is attack, 1 is armor, so every
		// non-weapon (armor, mount) gets armor as its main line.
		int main = t.Type == ItemType.Weapon ? 0 : 1;
		Add(0, s.Attack, e?.Attack, "saldırı", false);
		Add(1, s.Armor, e?.Armor, "zırh", false);
		Add(2, s.Hp, e?.Hp, "can", false);
		Add(3, s.Mp, e?.Mp, "mana", false);
		Add(4, s.Crit, e?.Crit, "kritik", true);
		Add(5, s.Resilience, e?.Resilience, "dayanç (PvP)", false);

		if (s.AttackSpeed > 0f)
		{
			// Lower is faster, so the delta is inverted: improving (smaller)
			// shows as a green ▲.
			var row = new HBoxContainer();
			Label lab = Label($"Vuruş aralığı {s.AttackSpeed:0.0} sn", 12, HudStyle.TextLight);
			lab.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			row.AddChild(lab);
			// No delta when the worn item has no interval (not a weapon) or the two differ by
			// 0.001 or less, so rounding noise never shows an arrow.
			if (e is { AttackSpeed: > 0f } o && Math.Abs(s.AttackSpeed - o.AttackSpeed) > 0.001f)
			{
				// d is this item's interval minus the worn one's, so negative means faster and is
				// drawn as a green ▲ with a minus sign, e.g. 1.2 against 1.5 gives "▲ −0.3 sn".
				float d = s.AttackSpeed - o.AttackSpeed;
				row.AddChild(Delta(d < 0, $"{(d > 0 ? "+" : "−")}{Math.Abs(d):0.0} sn"));
			}
			rows.Add(row);
		}
		return rows;

		void Add(int index, float now, float? other, string what, bool percent)
		{
			// A stat is shown if either side has it; when only the worn item has it, the row reads
			// "— what" and the delta is a loss.
			if (now <= 0 && (other ?? 0) <= 0) return;
			string val = now <= 0 ? $"— {what}" : percent ? $"+%{now * 100:0.#} {what}" : $"+{now:0} {what}";
			var row = new HBoxContainer();
			Label lab = Label(val, index == main ? 13 : 12, index == main ? Colors.White : HudStyle.Good, index == main);
			lab.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			row.AddChild(lab);
			// Differences of 0.0001 or less count as equal and get no arrow. Crit is a fraction,
			// so 0.05 against 0.02 shows "▲ +%3".
			if (other is { } o2 && Math.Abs(now - o2) > 0.0001f)
				row.AddChild(Delta(now - o2, percent ? $"%{Math.Abs(now - o2) * 100:0.#}" : $"{Math.Abs(now - o2):0}"));
			rows.Add(row);
		}
	}

	/// <summary>A compare row's delta: an up or down arrow (never green/red
	/// text alone — the shape carries the meaning for colour-blind players)
	/// with the signed amount, in the upgrade/downgrade colours.</summary>
	private static Label Delta(float d, string amount) => Delta(d > 0, (d > 0 ? "+" : "−") + amount);

	private static Label Delta(bool better, string signedAmount)
		=> Label((better ? "▲ " : "▼ ") + signedAmount, 12, better ? Better : Worse, true);

	/// <summary>Whether the hero's class may use the item. Unknown class (the
	/// login preview) means no opinion — every item goes on.</summary>
	public static bool ClassOk(ItemTemplateInfo t, ItemTipContext ctx)
		=> ctx.Class is not { } c || t.Classes.Length == 0 || t.Classes.Contains(c);

	private static (string Text, bool Met)? Requirement(ItemTemplateInfo t, ItemTipContext ctx)
	{
		if (t.LevelReq <= 1 && t.Classes.Length == 0)
			return null;
		// Level 0 or below means the hero's level is unknown, and the requirement counts as met.
		bool levelOk = ctx.Level <= 0 || t.LevelReq <= ctx.Level;
		bool classOk = ClassOk(t, ctx);
		var parts = new List<string>();
		if (t.LevelReq > 1) parts.Add($"Seviye {t.LevelReq}");
		if (t.Classes.Length > 0) parts.Add(string.Join(", ", t.Classes.Select(Texts.ClassName)));
		bool met = levelOk && classOk;
		// The reason names the class first: when both fail, only "not your class" is shown.
		string text = (met ? "" : HudStyle.Glyph("✕", "×") + " ") + string.Join(" · ", parts)
			+ (met ? "" : !classOk ? " (sınıfın değil)" : " (seviyen yetmiyor)");
		return (text, met);
	}

	/// <summary>What right-clicking this item does right now, derived from where
	/// it is and what is open: unequip, offer in trade, give to the Blacksmith,
	/// put in the mount slot, sell, equip or use.</summary>
	public static (string Text, Color Color) ActionHint(ItemTemplateInfo t, ItemTipContext ctx)
	{
		// Outside the bag the only action is unequipping; any other place gets an empty hint.
		if (!ctx.InBag)
			return ctx.Equipped ? ("Sağ tık: çıkar", HudStyle.TextLight) : ("", HudStyle.Muted);
		// Order decides the hint when several windows are open: trade beats smith, smith beats
		// mount, mount beats shop.
		if (ctx.TradeOpen)
			return ("Sağ tık: takasa koy", new Color("9fd8ff"));
		if (ctx.SmithOpen && t.Type is ItemType.Weapon or ItemType.Armor)
			return ("Sağ tık: Demirci'ye koy", new Color("ffb27a"));
		if (t.Type == ItemType.Mount)
			return ("Sağ tık: binek yuvasına tak", HudStyle.TextLight);
		if (ctx.ShopOpen)
			return t.SellPrice > 0
				? ($"Sağ tık: SAT — {t.SellPrice * Math.Max(1, ctx.Quantity)} akçe", HudStyle.GoldText)
				: ("Satılamaz", HudStyle.Muted);
		return t.Type switch
		{
			ItemType.Weapon or ItemType.Armor
				=> ClassOk(t, ctx) ? ("Sağ tık: tak", HudStyle.TextLight) : ("Kullanamazsın", Worse),
			ItemType.Consumable or ItemType.Cosmetic
				=> ("Sağ tık: kullan", HudStyle.TextLight),
			ItemType.Material
				=> ("Demirci yükseltmede kullanır", HudStyle.Muted),
			ItemType.Quest
				=> ("Görev eşyası", new Color("ffd75e")),
			_ => ("Bir tüccara satılabilir", HudStyle.Muted)
		};
	}

	/// <summary>The flavour text is the one thing in the tooltip that is
	/// written like prose — italic, slanted from the game's body face.</summary>
	private static Font? Italic => _italic ??= Ui.BodyFont is { } body
		? new FontVariation { BaseFont = body, VariationTransform = new Transform2D(1, 0, 0.2f, 1, 0, 0) }
		: null;

	// ---- shared building blocks -----------------------------------------

	internal static VBoxContainer Column(int width)
	{
		var c = new VBoxContainer { CustomMinimumSize = new Vector2(width, 0) };
		c.AddThemeConstantOverride("separation", 2);
		return c;
	}

	internal static Control Box(Control content)
	{
		// A flat transparent panel, no border.
		var panel = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
		panel.AddThemeStyleboxOverride("panel", HudStyle.Flat(new Color(0, 0, 0, 0), new Color(0, 0, 0, 0), 0, 0, 2, 2));
		panel.AddChild(content);
		return panel;
	}

	internal static Label Label(string text, int size, Color color, bool bold = false)
	{
		// Labels ignore the mouse so hovering the tooltip does not take events away from whatever
		// lies beneath it.
		var l = new Label { Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
		// Text is never drawn below size 10, whatever the caller asks.
		l.AddThemeFontSizeOverride("font_size", Math.Max(10, size));
		l.AddThemeColorOverride("font_color", color);
		if (bold && Ui.BoldFont is { } bold_font)
			l.AddThemeFontOverride("font", bold_font);
		return l;
	}

	internal static Control Icon(ItemTemplateInfo t, float size)
	{
		var frame = new PanelContainer { CustomMinimumSize = new Vector2(size, size), SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
		// Items with rarity above zero get a thicker rarity-coloured frame.
		frame.AddThemeStyleboxOverride("panel", HudStyle.SlotFlat(ItemState.RarityColor(t.Rarity), t.Rarity > 0 ? 2 : 1));
		// The icon is drawn 4 pixels smaller than the frame to leave room for its border.
		frame.AddChild(IconView.ForItem(t, size - 4));
		return frame;
	}

	/// <summary>
	/// Keeps the result at exactly max characters including the ellipsis: Fit("abcdef", 4) is
	/// "abc…". Needs max of at least 1.
	/// </summary>
	internal static string Fit(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

	/// <summary>Word-wrap for a column narrower than a label's own width:
	/// the column math is character counts, so the text is wrapped at a safe
	/// width before it is measured.</summary>
	internal static string Wrap(string text, int max)
	{
		var sb = new StringBuilder();
		foreach (var paragraph in text.Split('\n'))
		{
			// Paragraph breaks are kept; an empty paragraph still adds its newline, so blank lines
			// survive.
			if (sb.Length > 0) sb.Append('\n');
			int col = 0;
			foreach (var word in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
			{
				// A word that would push the line past max starts a new line; a single word longer
				// than max is never split and overruns. Example: max 10, "aaaa bbbb cc" gives
				// "aaaa bbbb" (9 chars) then "cc".
				if (col > 0 && col + 1 + word.Length > max)
				{
					sb.Append('\n');
					col = 0;
				}
				else if (col > 0)
				{
					sb.Append(' ');
					col++;
				}
				sb.Append(word);
				col += word.Length;
			}
		}
		return sb.ToString();
	}
}
