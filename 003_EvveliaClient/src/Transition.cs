/*
 * Runs screen transitions with a full-screen veil that fades to black, optionally shows a loading
 * screen (title, subtitle, animated dots, rotating tips), swaps the scene, then fades back. Go
 * drives the sequence: fade in, wait until a dark frame is drawn, change the scene, apply
 * settings, hold for a minimum loading time, then fade out. ShowLoading can raise the loading
 * screen before Go runs and hands its subtitle over through _subOverride. _busy stops transitions
 * from overlapping, and requests made during a transition only replace _target.
 */
using Godot;

namespace Evvelia.Client;

/// <summary>Kulis → yükleme ekranı → oyun, hepsi kararma geçişiyle.</summary>
public partial class Transition : CanvasLayer
{
    /// <summary>
    /// Durations in seconds; MinLoading is the shortest time the loading screen stays up, counted
    /// from the start of the scene swap.
    /// </summary>
    public const double FadeOut = 0.25, FadeIn = 0.35, MinLoading = 1.1, TipSeconds = 5;

    private ColorRect _veil;
    private Control _loading;
    private Label _tip, _dots, _title;
    private string[] _tips = System.Array.Empty<string>();
    private int _tipIndex;
    private double _tipLeft, _dotT;
    private string _target;
    private bool _busy;
    public bool Busy => _busy;
    private Label _sub;

    public override void _Ready()
    {
        // The high layer draws the veil above lower canvas layers, and Always keeps tweens and
        // _Process running while the tree is paused.
        Layer = 100;
        ProcessMode = ProcessModeEnum.Always;
        var root = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Theme = Ui.Theme };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);

        _veil = new ColorRect { Color = new Color(0.03f, 0.035f, 0.03f, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        _veil.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(_veil);

        _loading = new Control { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _loading.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _veil.AddChild(_loading);
        var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Alignment = BoxContainer.AlignmentMode.Center };
        col.AddThemeConstantOverride("separation", 14);
        col.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _loading.AddChild(col);
        _title = Ui.Title(Texts.GameTitle, 72, Ui.Accent); _title.HorizontalAlignment = HorizontalAlignment.Center; col.AddChild(_title);
        _sub = Ui.Label(Texts.LoadingWorld, 18, Ui.Muted); _sub.HorizontalAlignment = HorizontalAlignment.Center; col.AddChild(_sub);
        _dots = Ui.Label("", 24, Ui.Accent); _dots.HorizontalAlignment = HorizontalAlignment.Center; col.AddChild(_dots);

        var card = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        card.AddThemeStyleboxOverride("panel", Ui.HudPanel(18, 12));
        // The tip card is anchored bottom-centre, 48 px from the edge, and grows upward and to
        // both sides so wrapped tip text stays centred.
        card.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterBottom, Control.LayoutPresetMode.Minsize, 48);
        card.GrowHorizontal = Control.GrowDirection.Both;
        card.GrowVertical = Control.GrowDirection.Begin;
        _loading.AddChild(card);
        var cv = new VBoxContainer();
        card.AddChild(cv);
        cv.AddChild(Ui.Label("İpucu", 13, Ui.Accent));
        _tip = Ui.Label("", 17, Ui.TextColor);
        _tip.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _tip.CustomMinimumSize = new Vector2(720, 0);
        cv.AddChild(_tip);
    }

    public async void ShowLoading(string subtitle)
    {
        _subOverride = subtitle;
        _sub.Text = subtitle;
        _tips = Texts.AllTips();
        _tipIndex = (int)(GD.Randi() % (uint)_tips.Length);
        _tip.Text = _tips[_tipIndex];
        _tipLeft = TipSeconds;
        _loading.Visible = true;
        // If a Go is already running, its own fades control the veil, so this call only updates
        // the loading screen.
        if (!_busy) await Fade(1, Net.I.AutoTest != null ? 0.05 : FadeOut);
    }

    public async void Go(string scenePath, bool loading = true)
    {
        // _target is stored before the busy check, so a call during a transition redirects it: the
        // swap loop or the re-run at the end picks up the new path.
        _target = scenePath;
        if (_busy) return;
        _busy = true;
        bool fast = Net.I.AutoTest != null;
        try
        {
            // The subtitle from ShowLoading is used once and then cleared, so later transitions
            // fall back to the default text.
            _sub.Text = _subOverride ?? Texts.LoadingWorld; _subOverride = null;
            // If ShowLoading already raised the screen, its tip is kept instead of being drawn
            // again.
            if (loading && !_loading.Visible)
            {
                _tips = Texts.AllTips();
                _tipIndex = (int)(GD.Randi() % (uint)_tips.Length);
                _tip.Text = _tips[_tipIndex];
                _tipLeft = TipSeconds;
            }
            _loading.Visible = loading;
            await Fade(1, fast ? 0.05 : loading ? FadeIn : FadeOut);
            // Sahne değişmeden karanlık çerçeveyi kesinlikle ekrana gönder — yoksa takas kareyi kararmıştan ortası aydınlığa
            // atlatıyordu. Headless'ta GPU çerçevesi yok: işlem karesiyle yetinilir.
            if (DisplayServer.GetName() == "headless") await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            else await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);

            double started = Time.GetTicksMsec() / 1000.0;
            // Each pass takes and clears the target; if Go was called during the two-frame wait,
            // another swap happens before the fade-out.
            while (_target != null)
            {
                var t = _target; _target = null;
                GetTree().ChangeSceneToFile(t);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame); // sahne geliş kancaları (_Ready) çalışsın
            }
            var cur = GetTree().CurrentScene;
            if (cur != null) GameSettings.ApplyToScene(cur);

            // Example: the swap starts at 10.0 s and the six frames end at 10.4 s, so left is 0.7
            // s and a timer covers the rest; if loading took 1.5 s, left is negative and nothing
            // waits.
            if (loading && !fast)
            {
                for (int i = 0; i < 6; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                double left = MinLoading - (Time.GetTicksMsec() / 1000.0 - started);
                if (left > 0) await ToSignal(GetTree().CreateTimer(left), SceneTreeTimer.SignalName.Timeout);
            }
            await Fade(0, fast ? 0.05 : FadeIn);
        }
        finally { _loading.Visible = false; _busy = false; }
        // A target set during the fade-out starts a new transition without the loading screen.
        if (_target != null) Go(_target, false);
    }

    /// <summary>Oyun hazır olunca: kararmadan gelen sahneyi aç (kulisten oyuna akış).</summary>
    public async void FadeFromBlack(double seconds = FadeIn) { _veil.Color = new Color(_veil.Color, 1); await Fade(0, seconds); }

    /// <summary>
    /// Each call tweens only the veil's alpha, in Process pause mode so it also runs while the game
    /// is paused.
    /// </summary>
    private async System.Threading.Tasks.Task Fade(float to, double seconds)
    {
        var tw = CreateTween();
        tw.SetPauseMode(Tween.TweenPauseMode.Process);
        tw.TweenProperty(_veil, "color:a", to, seconds).SetTrans(Tween.TransitionType.Sine);
        await ToSignal(tw, Tween.SignalName.Finished);
        // After the fade, a mostly opaque veil blocks mouse input and a mostly clear one lets it
        // through.
        _veil.MouseFilter = to > 0.5f ? Control.MouseFilterEnum.Stop : Control.MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        if (!_loading.Visible) return;
        // The dot count cycles 1, 2, 3 at 2.5 steps per second: _dotT 0.5 gives 2 dots, and 1.2
        // gives 3 % 3 = 0, so 1 dot.
        _dotT += delta; _dots.Text = string.Join(" ", System.Linq.Enumerable.Repeat("•", 1 + (int)(_dotT * 2.5) % 3));
        // Tips only rotate when there are at least two, advancing every TipSeconds and wrapping
        // back to the first.
        if (_tips.Length > 1 && (_tipLeft -= delta) <= 0) { _tipIndex = (_tipIndex + 1) % _tips.Length; _tip.Text = _tips[_tipIndex]; _tipLeft = TipSeconds; }
    }

    private string _subOverride;
}
