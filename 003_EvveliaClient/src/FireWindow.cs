/*
 * Runs the fire-travel window: it builds a list, a map, a send button, a progress bar and a cancel
 * button, and keeps them in step with server messages. SetList, OnChannel and OnChannelStop take
 * server state and turn its durations into deadlines on a local clock that _Process advances each
 * frame. A selection from the map's Picked event or from a row's Pressed event goes through
 * Select, which checks the fire and then rebuilds the rows and the map. UpdateBar and UpdateSend
 * turn the deadlines, the selection and the gold amount into the bar text and the send button's
 * state. Pressing the buttons sends FireTravel or FireCancel.
 */
using System;
using System.Linq;
using System.Globalization;
using Godot;
using LiteNetLib;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Yol ateşleri penceresi: haritadan ya da listeden keşfedilmiş bir ateş seçilir; "Yolla" hedefi sunucuya
/// yollar, çubuk dolunca yolculuk tamamlanır.</summary>
public partial class FireWindow : CanvasLayer
{
    private TrimWindow? _win;
    private Label? _near, _gold, _sendHint, _barText;
    private VBoxContainer? _rows;
    private Button? _cancel, _send;
    private ProgressBar? _bar;
    private FireMap? _map;
    public FireList? List { get; private set; }
    /// <summary>
    /// Deadlines are compared against _now, which counts seconds since this node started
    /// processing, not wall-clock time.
    /// </summary>
    private double _cooldownUntil;
    /// <summary>
    /// A value of -1 for _channelUntil means no channel is running, and every check uses &gt;= 0
    /// against it.
    /// </summary>
    private double _channelUntil = -1, _channelLen = 1, _now;
    private string? _channelTo;
    private string? _selected;
    public bool WindowVisible => _win?.Visible == true;
    /// <summary>Cüzdandaki akçe; yetmiyorsa "Yolla" kapalı kalır.</summary>
    public Func<long>? Gold { get; set; }
    /// <summary>Harita üstünde oyuncunun konumu.</summary>
    public Func<Vector2>? PlayerPos { get; set; }
    /// <summary>Haritadan ya da listeden seçilen ateş.</summary>
    public string? Selected => _selected;
    /// <summary>
    /// Holds the cooling state from the last UpdateBar call, so UpdateSend runs only when that
    /// state flips.
    /// </summary>
    private bool _wasCooling;

    public override void _Ready()
    {
        Layer = 2;
        // Ignore lets clicks pass through the full-screen holder to whatever lies beneath, outside
        // the window itself.
        var layer = new Control { Theme = HudStyle.GameTheme, MouseFilter = Control.MouseFilterEnum.Ignore };
        layer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(layer);
        _win = GameWindow.Create("Yol ateşleri (" + Keybinds.Label(GameAction.Fires) + ")", out var body, out var titleBar,
            out _, () => _win!.Visible = false);
        _win.Name = "YolAtesleri";
        _win.CustomMinimumSize = new Vector2(HudStyle.Px(760), HudStyle.Px(540));
        layer.AddChild(_win);

        // üst şerit: yakındaki ateş + cüzdan
        var top = new HBoxContainer();
        _near = HudStyle.Text("", 12, HudStyle.Muted);
        _near.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _near.ClipText = true; _near.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        top.AddChild(_near);
        _gold = HudStyle.Bold("", 13, HudStyle.GoldText);
        top.AddChild(_gold);
        body.AddChild(top);

        // liste | harita — haritadan ateşe dokunarak da seçilir
        var split = new HBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        split.AddThemeConstantOverride("separation", 8);
        var side = new PanelContainer { CustomMinimumSize = new Vector2(HudStyle.Px(380), 0), SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        side.AddThemeStyleboxOverride("panel", HudStyle.Well(5));
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _rows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _rows.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_rows);
        side.AddChild(scroll);
        split.AddChild(side);
        _map = new FireMap { Name = "AtesHaritasi", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        _map.Picked += Select;
        split.AddChild(_map);
        body.AddChild(split);

        // alt şerit: Yolla + çubuk + Vazgeç
        var bot = new HBoxContainer();
        bot.AddThemeConstantOverride("separation", 10);
        _send = new Button { Name = "AtesYolla", Text = "Yolla", CustomMinimumSize = new Vector2(HudStyle.Px(220), HudStyle.Px(40)) };
        HudStyle.Primary(_send);
        // If nothing is selected, the press does nothing; otherwise the server is asked to travel
        // to the selected fire.
        _send.Pressed += () => { if (_selected is { } s) Net.I.Send(new FireTravel(s), DeliveryMethod.ReliableOrdered); };
        bot.AddChild(_send);
        var barHost = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, HudStyle.Px(26)) };
        _bar = new ProgressBar { MinValue = 0, MaxValue = 1, ShowPercentage = false, Name = "AtesCubugu" };
        _bar.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _bar.AddThemeStyleboxOverride("background", HudStyle.BarBackground());
        barHost.AddChild(_bar);
        _barText = HudStyle.Bold("", 12, HudStyle.TextLight, 4);
        _barText.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _barText.HorizontalAlignment = HorizontalAlignment.Center; _barText.VerticalAlignment = VerticalAlignment.Center;
        barHost.AddChild(_barText);
        bot.AddChild(barHost);
        _cancel = new Button { Name = "AtesVazgec", Text = "Vazgeç", Visible = false };
        HudStyle.Chip(_cancel);
        _cancel.Pressed += () => Net.I.Send(new FireCancel(), DeliveryMethod.ReliableOrdered);
        bot.AddChild(_cancel);
        body.AddChild(bot);
        _sendHint = HudStyle.Text("", 11, HudStyle.Bad);
        body.AddChild(_sendHint);
        body.AddChild(Ui.Label("Ateşin yanına gelince keşfedilir. Yürümek, hasar almak ya da savaşa girmek yolculuğu keser (3 sn).", 11, HudStyle.Muted));

        WindowManager.Register(_win, "ates", WindowDock.Left, titleBar, () => _win!.Visible = false);
        // Runs once at start so the bar and its text begin in the idle state before any server
        // data arrives.
        UpdateBar();
    }

    /// <summary>
    /// Opening the window asks the server for a fresh list, whose answer arrives through SetList.
    /// </summary>
    public void Toggle() { _win!.Visible = !_win.Visible; if (_win.Visible) Net.I.Send(new FireListRequest(), DeliveryMethod.ReliableOrdered); }
    /// <summary>Görünürse pencereyi kapatır ve true döner.</summary>
    public bool Close() => _win!.Visible && !(_win.Visible = false);
    /// <summary>
    /// The 0.1 floor keeps the bar's division nonzero. If there is no list or the fire id is
    /// unknown, the default entry's Name is null, so the raw FireId is shown instead.
    /// </summary>
    public void OnChannel(FireChannel c) { _channelLen = Math.Max(0.1, c.Duration); _channelUntil = _now + _channelLen; _channelTo = List?.Fires.FirstOrDefault(f => f.Id == c.FireId).Name ?? c.FireId; _cancel!.Visible = true; UpdateSend(); }
    public void OnChannelStop() { _channelUntil = -1; _cancel!.Visible = false; UpdateBar(); UpdateSend(); }

    public void SetList(FireList l)
    {
        List = l;
        // The cooldown is given as seconds remaining, so it is pinned to the local clock when the
        // list arrives.
        _cooldownUntil = _now + l.CooldownSeconds;
        // The selection is kept only if the new list still has it as a discovered fire that is not
        // the one nearby. Otherwise the first such fire is picked, or null if there is none.
        if (_selected is null || l.Fires.All(f => f.Id != _selected || !f.Discovered || f.Id == l.NearFireId))
            _selected = l.Fires.Where(f => f.Discovered && f.Id != l.NearFireId).Select(f => f.Id).FirstOrDefault();
        Rebuild();
    }

    public void Select(string id)
    {
        var f = List?.Fires.FirstOrDefault(f => f.Id == id);
        // Unknown ids match the default entry with Discovered false, so they are ignored, just
        // like undiscovered fires and the fire the player stands at.
        if (f is not { Discovered: true } || id == List?.NearFireId) return;
        _selected = id;
        Rebuild();
    }


    /// <summary>
    /// Gold is read every frame, so the wallet text follows spending without a list refresh. With
    /// no PlayerPos, the map gets null.
    /// </summary>
    public override void _Process(double delta) { _now += delta; UpdateBar(); _map!.PlayerAt = PlayerPos?.Invoke(); _gold!.Text = Gold is { } g ? $"Cüzdan: {g():N0} akçe" : ""; }

    private void UpdateBar()
    {
        if (_bar is null) return;
        // The channel takes precedence, so a cooldown that overlaps a channel does not count as
        // cooling.
        bool cooling = _cooldownUntil > _now && _channelUntil < 0;
        if (_channelUntil >= 0)
        {
            double left = Math.Max(0, _channelUntil - _now);
            // The bar fills as time runs out; for example, with a length of 3 s and 2 s left, the
            // value is 1 - 2/3, about 0.33.
            _bar.Value = 1 - left / _channelLen;
            _bar.AddThemeStyleboxOverride("fill", HudStyle.BarFill(HudStyle.Gold));
            // Invariant culture keeps a dot as the decimal separator in the seconds shown.
            _barText!.Text = string.Create(CultureInfo.InvariantCulture, $"{_channelTo} yoluna çıkılıyor… {left:0.0} sn");
        }
        else if (_cooldownUntil > _now)
        {
            double left = _cooldownUntil - _now;
            // The bar shows remaining time as a fraction of 60 seconds; for example, 30 s left
            // gives 0.5.
            _bar.Value = left / 60;
            _bar.AddThemeStyleboxOverride("fill", HudStyle.BarFill(new Color("3d6a9a")));
            _barText!.Text = string.Create(CultureInfo.InvariantCulture, $"Ateşler dinleniyor: {left:0} sn");
        }
        else
        {
            _bar.Value = 0; _barText!.Text = _win!.Visible ? "Yolculuğa hazır" : "";
        }
        // bekleme başlayınca ya da bitince Yolla düğmesi de güncellenir
        if (cooling != _wasCooling) { _wasCooling = cooling; UpdateSend(); }
    }

    private void UpdateSend()
    {
        if (_send is null) return;
        string hint = "";
        var f = List?.Fires.FirstOrDefault(f => f.Id == _selected);
        // The first matching reason wins, and any non-empty hint disables the button. For example,
        // with Cost 50 and 30 gold, "Akçen yetmiyor" is shown. If Gold is unset, the gold check is
        // skipped, and a negative Cost marks the fire as unreachable.
        if (List is null || List.Fires.Length == 0) hint = "Bu bölgede Yol ateşi yok.";
        else if (List.NearFireId is null) hint = "Keşfettiğin bir Yol ateşinin yanına git.";
        else if (_selected is null || f is not { Discovered: true }) hint = "Haritadan ya da listeden keşfedilmiş bir hedef seç.";
        else if (_channelUntil >= 0) hint = "Yolculuk sürüyor.";
        else if (_cooldownUntil > _now) hint = $"Ateşler dinleniyor ({_cooldownUntil - _now:0} sn).";
        else if (f.Value.Cost >= 0 && Gold is { } g && g() < f.Value.Cost) hint = "Akçen yetmiyor.";
        else if (f.Value.Cost < 0) hint = "Bu ateşe şu an gidilemez.";
        _send.Text = f is { Discovered: true, Cost: >= 0 } && _selected is not null ? $"Yolla · {f.Value.Name} · {f.Value.Cost} akçe" : "Yolla";
        _send.Disabled = hint.Length > 0;
        _sendHint!.Text = hint;
    }

    private void Rebuild()
    {
        // QueueFree removes the old rows at the end of the frame, while the new rows below are
        // added at once.
        foreach (var ch in _rows!.GetChildren()) ch.QueueFree();
        if (List is null || List.Fires.Length == 0)
        {
            _near!.Text = "Bu bölgede Yol ateşi yok.";
            _map!.Set(null, null, null);
            UpdateSend();
            return;
        }
        var near = List.Fires.FirstOrDefault(f => f.Id == List.NearFireId);
        _near!.Text = List.NearFireId is not null ? $"Yanındaki ateş: {near.Name}  ·  Keşfedilen: {List.Fires.Count(f => f.Discovered)}/{List.Fires.Length}" : $"Bir Yol ateşinin yanına git. Keşfedilen: {List.Fires.Count(f => f.Discovered)}/{List.Fires.Length}";
        foreach (var f in List.Fires)
        {
            var info = f;
            // The last flag marks rows whose cost is more than the current gold; it is false when
            // Gold is unset.
            var row = new FireRow(info, info.Id == List.NearFireId, info.Id == _selected, Gold is { } g && g() < info.Cost) { Name = "AtesGit_" + info.Id };
            // Copies the id into a local so each row's handler selects its own fire.
            string id = info.Id;
            row.Pressed += () => Select(id);
            // Setting the pressed state without a signal avoids calling Select, and so Rebuild,
            // again from inside Rebuild.
            row.SetPressedNoSignal(info.Id == _selected);
            _rows.AddChild(row);
        }
        _map!.Set(List, _selected, List.NearFireId);
        UpdateSend();
    }
}
