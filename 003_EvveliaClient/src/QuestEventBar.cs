/*
 * Shows a quest strip at the top of the HUD with a kind badge, the quest title, wave diamonds, a
 * countdown bar for defence steps and a health bar for the centre building. OnEvent stores each
 * incoming event along with the ward callback, then calls Refresh. Each frame, _Process counts the
 * remaining time down and calls Refresh, which polls the callback so the health bar follows live
 * values. WaveCleared and FloorDefenceEliminated start a three-second timer that hides the strip.
 * _Ready must run first because it builds every control the other methods write to.
 */
using System;
using Godot;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Üstteki görev barı: aktif görevin adı, aşaması, zamanı ve savunmada
/// merkez binanın durumu. Hud kendi veriyi çekmez; zaman sayar, rozeti
/// köşesine koyar — veri <see cref="OnEvent"/> ile gelir.
/// </summary>
public partial class QuestEventBar : PanelContainer
{
	public string QuestId { get; private set; } = "";
	/// <summary>
	/// Stays false during the auto-hide countdown, even while the strip is still on screen.
	/// </summary>
	public bool Active => Visible && _hideIn < 0;
	public int Wave => _wave;
	public float SecondsLeft => _left;
	public string Text => _text.Text;

	private Label _title = null!, _kind = null!, _text = null!, _timeText = null!, _wardText = null!;
	private Control _pips = null!;
	private ProgressBar _time = null!, _ward = null!;
	private HBoxContainer _timeRow = null!;
	private float _duration, _left;
	private int _wave, _waves;
	/// <summary>Aktif merkez binanın (dayanım, üst sınır, ad) bilgisini verir.</summary>
	private Func<(int, int, string)?>? _wardInfo;
	/// <summary>
	/// A negative value means no hide is pending, and a non-negative value is the seconds left
	/// until the strip hides.
	/// </summary>
	private double _hideIn = -1;

	public override void _Ready()
	{
		Visible = false;
		MouseFilter = MouseFilterEnum.Ignore;
		Name = "GorevOlayCubugu";
		CustomMinimumSize = new Vector2(HudStyle.Px(520), 0);
		AddThemeStyleboxOverride("panel", HudStyle.Flat(new Color(0.080f, 0.064f, 0.050f, 0.90f), HudStyle.Bronze, 1, 6, 14, 8));

		VBoxContainer col = new() { MouseFilter = MouseFilterEnum.Ignore };
		col.AddThemeConstantOverride("separation", 4);
		AddChild(col);

		HBoxContainer head = new() { MouseFilter = MouseFilterEnum.Ignore };
		head.AddThemeConstantOverride("separation", 8);
		_kind = HudStyle.Bold("", 11, HudStyle.Ink);
		PanelContainer badge = new() { MouseFilter = MouseFilterEnum.Ignore };
		badge.AddThemeStyleboxOverride("panel", HudStyle.Flat(HudStyle.Gold, HudStyle.GoldBright, 1, 4, 6, 1));
		badge.AddChild(_kind);
		head.AddChild(badge);
		_title = HudStyle.Bold("", 14, HudStyle.GoldBright, 4);
		_title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		head.AddChild(_title);
		_pips = new Control { CustomMinimumSize = new Vector2(HudStyle.Px(150), HudStyle.Px(20)), MouseFilter = MouseFilterEnum.Ignore };
		_pips.Draw += DrawPips;
		head.AddChild(_pips);
		col.AddChild(head);

		_timeRow = Row(out _time, out _timeText, new Color("d8a84a"));
		col.AddChild(_timeRow);
		col.AddChild(Row(out _ward, out _wardText, new Color("4fb06a")));

		_text = HudStyle.Text("", 12, HudStyle.TextLight, 4);
		_text.HorizontalAlignment = HorizontalAlignment.Center;
		col.AddChild(_text);
	}

	/// <summary>
	/// Bars use a 0..1 range, so callers assign fractions rather than raw values.
	/// </summary>
	private static HBoxContainer Row(out ProgressBar bar, out Label text, Color fill)
	{
		HBoxContainer box = new() { MouseFilter = MouseFilterEnum.Ignore };
		box.AddThemeConstantOverride("separation", 8);
		bar = new ProgressBar { ShowPercentage = false, SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, HudStyle.Px(14)), SizeFlagsVertical = SizeFlags.ShrinkCenter, MaxValue = 1, MouseFilter = MouseFilterEnum.Ignore };
		bar.AddThemeStyleboxOverride("background", HudStyle.Flat(HudStyle.WellBg, HudStyle.BronzeDark, 1, 3, 0, 0));
		bar.AddThemeStyleboxOverride("fill", HudStyle.Flat(fill, new Color(0, 0, 0, 0), 0, 3, 0, 0));
		box.AddChild(bar);
		text = HudStyle.Bold("", 11, HudStyle.TextLight, 3);
		text.CustomMinimumSize = new Vector2(HudStyle.Px(230), 0);
		box.AddChild(text);
		return box;
	}

	public void OnEvent(QuestStepEvent ev, QuestInfo? quest, QuestStepInfo? step, Func<(int, int, string)?> ward)
	{
		var defense = step?.Type == Shared.QuestStepType.Defend;
		QuestId = ev.QuestId;
		_wardInfo = ward;
		_title.Text = quest?.Title ?? ev.QuestId;
		_kind.Text = defense ? "SAVUNMA" : "EŞLİK";
		// Uses the event's wave count if it has one, otherwise the step definition's, otherwise 0,
		// which draws no pips.
		_waves = ev.Waves > 0 ? ev.Waves : step?.Waves ?? 0;
		_wave = ev.Wave;

		// The duration is only reset when a wave begins, and escort steps get 0, which hides the
		// time row. For example, if the step Duration is 90 and the event says 85, the duration
		// becomes 90.
		if (ev.Kind == QuestEventKind.FloorDefenceWaveBegan)
		{
			// Parti süresi bellidir — en iyi tahminde sabitlenir
			_duration = defense ? Math.Max(step?.Duration ?? 0, ev.SecondsLeft) : 0;
		}
		// Later events can only raise the duration, so _left / _duration stays at or below 1.
		if (defense && ev.SecondsLeft > 0)
			_duration = Math.Max(_duration, ev.SecondsLeft);
		_left = ev.SecondsLeft;
		_timeRow.Visible = defense && _duration > 0;

		_text.Text = ev.Text;
		_text.AddThemeColorOverride("font_color", ev.Kind switch
		{
			QuestEventKind.FloorDefenceEliminated => HudStyle.Bad,
			QuestEventKind.WaveCleared => HudStyle.Good,
			QuestEventKind.QuestCompleted => HudStyle.GoldText,
			_ => HudStyle.TextLight,
		});
		// Any other event kind cancels a pending hide.
		_hideIn = ev.Kind is QuestEventKind.WaveCleared or QuestEventKind.FloorDefenceEliminated ? 3 : -1;
		// Setting the wave to the total makes every pip fill during the hide countdown.
		if (ev.Kind == QuestEventKind.WaveCleared)
			_wave = _waves;

		Visible = true;
		_pips.QueueRedraw();
		Refresh();
	}

	public void Hide(string questId)
	{
		if (QuestId == questId)
			Visible = false;
	}

	/// <summary>
	/// Şeridin üstünü verilen y konumuna taşır; yüksekliği korunur.
	/// </summary>
	public void SetTop(float y)
	{
		var delta = y - OffsetTop;
		// Moves under half a pixel are skipped, and both offsets shift by the same delta.
		if (Mathf.Abs(delta) < 0.5f)
			return;
		OffsetTop += delta;
		OffsetBottom += delta;
	}

	public override void _Process(double delta)
	{
		if (!Visible)
			return;
		// The decrement happens inside the condition, and once hidden the strip stays hidden until
		// the next OnEvent.
		if (_hideIn >= 0 && (_hideIn -= delta) < 0)
		{
			Visible = false;
			return;
		}
		// The clock freezes while a hide is pending and never goes below 0.
		if (_hideIn < 0 && _left > 0)
			_left = Math.Max(0, _left - (float)delta);
		Refresh();
	}

	private void Refresh()
	{
		if (_timeRow.Visible)
		{
			_time.Value = _duration > 0 ? _left / _duration : 0;
			// For example, _left 65.2 gives ts 66 and the text "Kalan 1:06".
			var ts = Mathf.CeilToInt(_left);
			_timeText.Text = $"Kalan {ts / 60}:{ts % 60:00}";
		}
		// Merkez binanın durumu: dayanım çubuğu gerçekten düşsün; binanın
		// adı yazının başına gelir.
		var w = _wardInfo?.Invoke();
		// The ward row is hidden when there is no callback or when the callback returns null.
		_ward.GetParent<Control>().Visible = w != null;
		if (w is (int hp, int max, var name))
		{
			// A max of 0 gives 0 instead of dividing by zero. For example, hp 250 of 1000 gives
			// 0.25, shows "%25", and turns red because it is under 0.3.
			var f = max > 0 ? hp / (float)max : 0;
			_ward.Value = f;
			_wardText.Text = $"{ItemTooltip.Fit(name, 20)} %{Mathf.RoundToInt(f * 100)}";
			_wardText.AddThemeColorOverride("font_color", f < 0.3f ? HudStyle.Bad : HudStyle.TextLight);
		}
	}

	/// <summary>Her parti bir ibre; geçilenler dolar, şu an süren parti yanar.</summary>
	private void DrawPips()
	{
		if (_waves <= 0)
			return;
		// At most 10 pips are drawn, right-aligned, with start being the width minus n*(d+gap).
		var n = Math.Min(_waves, 10);
		var d = HudStyle.Px(16);
		var gap = 4f;
		var start = _pips.Size.X - (n * (d + gap));
		for (var i = 0; i < n; i++)
		{
			var r = new Rect2(start + (i * (d + gap)), (_pips.Size.Y - d) / 2, d, d);
			// With 5 waves on wave 3, pips 0 and 1 are gold and pip 2 glows ember, but it only
			// glows when no hide is pending.
			var on = i < _wave - 1 || (_hideIn >= 0 && _wave >= _waves && i < _wave);
			var now = i == _wave - 1 && _hideIn < 0;
			var c = r.GetCenter();
			var rr = d / 2f;
			// The diamond points run top, right, bottom, left, and the outline repeats the first
			// point to close the shape.
			Vector2[] pts = [c + new Vector2(0, -rr), c + new Vector2(rr, 0), c + new Vector2(0, rr), c + new Vector2(-rr, 0)];
			_pips.DrawColoredPolygon(pts, on ? HudStyle.Gold : now ? new(HudStyle.Ember, 0.9f) : new Color(0, 0, 0, 0.5f));
			_pips.DrawPolyline([.. pts, pts[0]], now ? HudStyle.GoldBright : HudStyle.Bronze, now ? 2.5f : 1.2f, true);
		}
	}
}
