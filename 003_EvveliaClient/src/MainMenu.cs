/*
 * Shows the main menu in front of the game world at evening, with the camera circling a fixed
 * point and the menu fading in over it. `_Ready` builds the world and camera, builds the menu, and
 * starts `Intro` without awaiting it. `Intro` waits, saves a frame without the menu as
 * `Ui.Backdrop`, and fades the menu in. Play saves one more frame and goes to Login. The static
 * `Angle` keeps the orbit position between menu instances. `Credits` loads the embedded
 * attribution markdown and turns it into RichTextLabel BBCode for the credits panel.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>
/// Ana menü: akşam saatine ayarlanmış gün-gece döngüsü ve yavaşça dönen
/// kamerayla dünyanın önünde açılır.
/// </summary>
public partial class MainMenu : Node3D
{
    /// <summary>Sahne dönüşlerinde (ayarlar/giriş) yay açıyla devam eder.</summary>
    public static float Angle { get; private set; } = 0.9f;
    /// <summary>
    /// This is read from the static `Angle` when the node is created, so a new menu picks up the
    /// orbit where the last one stopped. `UpdateCamera` writes it back on every step.
    /// </summary>
    private float _angle = Angle;

    private static readonly Vector3 Focus = new(66, 2.5f, 66);
    /// <summary>
    /// The camera stays 30 units from `Focus` on the ground plane and 6.5 above it, so its height
    /// is always 2.5 + 6.5 = 9.
    /// </summary>
    private const float OrbitRadius = 30f;
    private const float OrbitHeight = 6.5f;
    private const float OrbitSpeed = 0.03f; // rad/s — ~3,5 dk/tur, dikkat dağıtmaz

    private Camera3D _cam;
    private DayNight _dn;
    private Control _ui;
    private SettingsWindow _settings;
    private Control _credits;
    private Button _play;

    public override void _Ready()
    {
        Audio.I?.EnterMenu();

        // Ana menü atlanırsa sahne kurulmaz; otomatik testte doğrudan Login'e geçilir.
        if (Net.I.SkipMainMenu)
        {
            // Without `AutoTest` the node returns empty and `_cam` stays null. `_Process` checks
            // for that. The scene change is deferred so it does not run inside `_Ready`.
            if (Net.I.AutoTest != null)
                Callable.From(() => GetTree().ChangeSceneToFile("res://scenes/Login.tscn")).CallDeferred();
            return;
        }

        (_dn, _cam) = BuildScene(this);
        _cam.MakeCurrent();
        // With a zero step the camera is placed and `DayNight` is updated before the first frame
        // draws, and the angle does not move.
        UpdateCamera(0);

        var canvas = new CanvasLayer { Layer = 5 };
        AddChild(canvas);
        // The menu starts fully transparent. `Intro` fades it in, and `OnPlay` reads this alpha to
        // decide whether to capture a frame.
        _ui = new Control { Theme = Ui.Theme, Modulate = new Color(1, 1, 1, 0) };
        _ui.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        canvas.AddChild(_ui);
        BuildUi();

        Net.I.Transition.FadeFromBlack(1.2);
        Intro();
    }

    /// <summary>Menü arka planı: dünya kurulur, saat akşama ayarlanır,
    /// 3B etiketler gizlenir ve bir kamera eklenir.</summary>
    public static (DayNight, Camera3D) BuildScene(Node3D root)
    {
        WorldBuilder.Use(1);
        var dn = WorldBuilder.Build(root);
        dn.SetTime(18.2f, 7200);
        // Passing false for `owned` also finds Label3D nodes built in code that have no owner set.
        foreach (Node n in root.FindChildren("*", "Label3D", true, false))
            ((Label3D)n).Visible = false;
        var cam = new Camera3D { Fov = 55f, Far = 600 };
        root.AddChild(cam);
        // This runs last, so the tree it receives already holds both the world and the camera.
        GameSettings.ApplyToScene(root);
        return (dn, cam);
    }

    public static Vector3 PlaceCamera(Camera3D cam, float angle)
    {
        // With the starting angle 0.9, cos·30 ≈ 18.6 and sin·30 ≈ 23.5, so the camera sits near
        // (84.6, 9, 89.5).
        var pos = Focus + new Vector3(Mathf.Cos(angle) * OrbitRadius, OrbitHeight, Mathf.Sin(angle) * OrbitRadius);
        cam.Position = pos;
        // The camera aims 1.2 above the orbit centre, at (66, 3.7, 66).
        cam.LookAt(Focus + new Vector3(0, 1.2f, 0), Vector3.Up);
        return pos;
    }

    private async void OnPlay()
    {
        // A press while Play is disabled, or before the menu is more than half faded in, skips the
        // capture and goes straight to Login.
        if (!_play.Disabled && _ui.Modulate.A > 0.5f)
        {
            _play.Disabled = true;
            // Sonraki ekranın arka planı için menü arayüzü olmadan tek kare yakalanır.
            _ui.Visible = false;
            // Waiting for FramePostDraw means the viewport texture holds a frame drawn without the
            // menu.
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            // The node may have left the tree during the await. In that case it stops before
            // touching the viewport, and no scene change is requested.
            if (!IsInsideTree()) return;
            Ui.Backdrop = ImageTexture.CreateFromImage(GetViewport().GetTexture().GetImage());
            _ui.Visible = true;
        }
        Net.I.GoTo("res://scenes/Login.tscn");
    }

    private async Task Intro()
    {
        // `processAlways` keeps the timer running while the tree is paused. The 1.4 s wait is
        // longer than the 1.2 s given to `FadeFromBlack`.
        await ToSignal(GetTree().CreateTimer(1.4, processAlways: true), SceneTreeTimer.SignalName.Timeout);
        await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
        if (!IsInsideTree()) return;
        // `_ui` is still at zero alpha here, so the backdrop shows only the world.
        Ui.Backdrop = ImageTexture.CreateFromImage(GetViewport().GetTexture().GetImage());
        CreateTween().TweenProperty(_ui, "modulate:a", 1f, 0.8).SetTrans(Tween.TransitionType.Sine);
        _play.GrabFocus();
        if (Net.I.MenuShotsDir is { } dir) await MenuShots(dir);
    }

    private void BuildUi()
    {
        // solda koyu, sağa doğru saydamlaşan şerit
        Gradient grad = new()
        {
            Colors = [new Color(0.02f, 0.03f, 0.02f, 0.88f), new Color(0.02f, 0.03f, 0.02f, 0)],
            Offsets = [0, 1],
        };
        // The 256×4 gradient is stretched over the left 62% of the screen. Since the fill starts
        // at 0.30, about the first 30% stays at 0.88 alpha, and the rest fades to transparent.
        _ui.AddChild(new TextureRect
        {
            Texture = new GradientTexture2D
            {
                Gradient = grad, Width = 256, Height = 4,
                FillFrom = new Vector2(0.30f, 0f), FillTo = new Vector2(1.0f, 0f),
            },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            AnchorBottom = 1f, AnchorRight = 0.62f,
        });

        var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 12);
        col.AnchorTop = 0.5f; col.AnchorBottom = 0.5f;
        col.OffsetLeft = 96;
        // The top and bottom anchors sit at the middle and growth goes both ways, so the column
        // stays vertically centred as buttons are added.
        col.GrowVertical = Control.GrowDirection.Both;
        _ui.AddChild(col);

        var title = Ui.Title(Texts.GameTitle, 112, Ui.Accent);
        Ui.Outlined(title, 10);
        col.AddChild(title);
        var sub = Ui.Outlined(Ui.Label(Texts.GameTagline, 22, Ui.TextColor), 6);
        col.AddChild(sub);
        col.AddChild(new Control { CustomMinimumSize = new Vector2(0, 26) });

        // Play is 58 px tall with font size 26. The other buttons take the default 50 px height.
        _play = AddButton(Texts.MenuPlay, OnPlay, 58, 26);
        AddButton(Texts.MenuSettings, () =>
        {
            // Settings and credits hide each other, so at most one of these two panels is shown at
            // a time.
            _credits.Visible = false;
            _settings.Open();
        }, size: 20);
        AddButton(Texts.MenuCredits, () =>
        {
            _settings.Visible = false;
            _credits.Visible = !_credits.Visible;
        }, size: 20);
        AddButton(Texts.MenuQuit, () => Shutdown.Quit(GetTree()));

        // ayarlar ve emeği geçenler panelleri büyük pencere olarak üstte açılır
        _settings = new SettingsWindow { Visible = false };
        _settings.Closed += () => _play.GrabFocus();
        _ui.AddChild(_settings);
        _credits = BuildCredits();
        _ui.AddChild(_credits);

        Button AddButton(string text, Action onPressed, int h = 50, int size = 20)
        {
            var button = new Button
            {
                Text = text,
                CustomMinimumSize = new Vector2(320, h),
                Alignment = HorizontalAlignment.Left,
            };
            button.AddThemeFontSizeOverride("font_size", size);
            // The font override is added only when a title font is loaded; otherwise the theme
            // font is used.
            if (Ui.TitleFont is Font font) button.AddThemeFontOverride("font", font);
            button.Pressed += onPressed;
            col.AddChild(button);
            return button;
        }
    }

    private Control BuildCredits()
    {
        // kapatma düğmesiyle gizlenen, ortalanmış pencere
        var center = new CenterContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        PanelContainer panel = Ui.Window(Texts.MenuCredits, out VBoxContainer vbox, () => center.Visible = false, 28);
        panel.CustomMinimumSize = new Vector2(820, 560);
        center.AddChild(panel);
        var body = new RichTextLabel
        {
            BbcodeEnabled = true, FitContent = false, ScrollActive = true,
            SelectionEnabled = true, SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(780, 460),
        };
        body.AddThemeFontSizeOverride("normal_font_size", 15);
        body.AddThemeFontSizeOverride("bold_font_size", 15);
        if (Ui.BoldFont is Font bold) body.AddThemeFontOverride("bold_font", bold);
        body.AddThemeColorOverride("default_color", Ui.TextColor);
        // `TechInfo` is added after the conversion, so its `[color]` tags are not escaped by
        // `Inline`.
        body.Text = Credits.ToBbcode(Credits.Load()) + TechInfo;
        vbox.AddChild(body);
        return center;
    }

    /// <summary>Emeği geçenlerin altındaki teknik satır: motor, .NET ve protokol sürümü.</summary>
    private static string TechInfo
    {
        get
        {
            var v = Engine.GetVersionInfo();
            // `ToHtml(false)` leaves out the alpha, giving a six-digit colour for the BBCode tag.
            return $"\n\n[color=#{Ui.Muted.ToHtml(false)}]Godot {v["major"].AsInt32()}.{v["minor"].AsInt32()}.{v["patch"].AsInt32()}" +
                $" · .NET {System.Environment.Version} · protokol 24[/color]";
        }
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Escape only closes the credits panel. Marking the input as handled keeps other nodes
        // from also reacting to it.
        if (e is InputEventKey { Pressed: true, Keycode: Key.Escape } && _credits.Visible)
        {
            _credits.Visible = false;
            _play.GrabFocus();
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _Process(double delta)
    {
        if (_cam is null) return; // ana menü atlandıysa sahne kurulmadı
        UpdateCamera((float)delta);
    }

    private void UpdateCamera(float dt)
    {
        // At 60 fps, dt ≈ 0.0167, so the angle grows by about 0.0005 rad per frame. It is never
        // wrapped.
        _angle += OrbitSpeed * dt;
        Angle = _angle;
        _dn.Update(dt, PlaceCamera(_cam, _angle));
    }

    /// <summary>menushots: ana menü + ayarlar + emeği geçenler görselleri.</summary>
    private async Task MenuShots(string dir)
    {
        // Each shot waits for its delay and then for a finished frame. It creates the folder if
        // needed and saves the viewport as PNG.
        async Task Shot(string name, double delay)
        {
            await ToSignal(GetTree().CreateTimer(delay, processAlways: true), SceneTreeTimer.SignalName.Timeout);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            DirAccess.MakeDirRecursiveAbsolute(dir);
            var path = Path.Combine(dir, name + ".png");
            GetViewport().GetTexture().GetImage().SavePng(path);
            GD.Print("[menushots] " + path);
        }

        await Shot("20_ana_menu", 1.2);
        _settings.Open();
        await Shot("21_ayarlar", 0.5);
        _settings.ShowTab(2); // Kontroller
        await Shot("21b_ayarlar_kontroller", 0.4);
        _settings.Close();
        _credits.Visible = true;
        await Shot("21c_emegi_gecenler", 0.4);
        // The app quits once all four images are saved.
        Shutdown.Quit(GetTree());
    }
}

/// <summary>Gömülü ATTRIBUTION.md dosyasından emeği geçenler metni.</summary>
public static class Credits
{
    public static string Load()
    {
        // The name must match the manifest name of the embedded resource. When no resource has
        // that name, the stream is null and the fallback below is used.
        using var s = typeof(Credits).Assembly.GetManifestResourceStream("ATTRIBUTION.md");
        if (s is null)
            return "# Emeği Geçenler\n\nATTRIBUTION.md bulunamadı.";
        using var reader = new StreamReader(s);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The markdown of the credits file as RichTextLabel BBCode: headings, list items, table rows
    /// (cells joined by a middle dot, alignment rows dropped), **bold**, `code` and links. Square
    /// brackets in the text are escaped first, so they never read as tags.
    /// </summary>
    public static string ToBbcode(string markdown)
    {
        var sb = new System.Text.StringBuilder();
        // CRLF is changed to LF first, so Windows line endings leave no stray `\r` in lines.
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var l = raw.TrimEnd();
            // Alignment rows are dropped completely, with no empty line left in their place.
            if (IsAlignmentRow(l)) continue;
            if (l.StartsWith("### ", StringComparison.Ordinal)) l = "[b]" + Inline(l[4..]) + "[/b]";
            else if (l.StartsWith("## ", StringComparison.Ordinal)) l = "[font_size=19][b]" + Inline(l[3..]) + "[/b][/font_size]";
            else if (l.StartsWith("# ", StringComparison.Ordinal)) l = "[font_size=24][b]" + Inline(l[2..]) + "[/b][/font_size]";
            else if (l.StartsWith("- ", StringComparison.Ordinal) || l.StartsWith("* ", StringComparison.Ordinal)) l = "  • " + Inline(l[2..]);
            else if (l.StartsWith('|'))
                l = string.Join("  ·  ", System.Linq.Enumerable.Select(l.Trim('|', ' ').Split('|'), c => Inline(c.Trim())));
            else l = Inline(l);
            // Blank lines are kept as blank lines, so paragraph breaks survive.
            sb.Append(l).Append('\n');
        }
        // Only the trailing newline is removed, so the result does not end with an empty line.
        return sb.ToString().TrimEnd('\n');
    }

    private static string Inline(string s)
    {
        // `[` is first swapped for a placeholder, so the `[` inside the inserted `[rb]` is not
        // escaped a second time. For example, `[a](u)` becomes `[lb]a[rb](u)`.
        s = s.Replace("[", "\u0001").Replace("]", "[rb]").Replace("\u0001", "[lb]");
        // The link pattern matches the escaped brackets, so `[lb]a[rb](u)` becomes
        // `[url=u]a[/url]`.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\[lb\](.+?)\[rb\]\((.+?)\)", "[url=$2]$1[/url]");
        // The lazy `.+?` pairs each `**` with the nearest closing `**`, so two bold runs on one
        // line stay separate.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\*\*(.+?)\*\*", "[b]$1[/b]");
        return System.Text.RegularExpressions.Regex.Replace(s, @"`(.+?)`", "[code]$1[/code]");
    }

    // '|' ile başlayan ve tüm hücreleri yalnız '-'/':' olan (ya da boş) satır
    // markdown tablo hizalama satırıdır.
    internal static bool IsAlignmentRow(string l)
    {
        // Lines not starting with `|` are never treated as alignment rows.
        if (!l.StartsWith('|')) return false;
        var cells = l.Trim('|', ' ').Split('|');
        // `All` on an empty cell is true, so `| |` matches along with `|---|:--:|`. Any letter,
        // such as in `| a |`, makes it false.
        return System.Linq.Enumerable.All(cells,
            c => System.Linq.Enumerable.All(c.Trim(), ch => ch is '-' or ':'));
    }
}
