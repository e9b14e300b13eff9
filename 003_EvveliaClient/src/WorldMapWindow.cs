/*
 * Builds a world map window on its own canvas layer. _Ready assembles the parts under a
 * full-screen root: a titled window, a top bar with the zone name and a position label, a framed
 * full-size 480-pixel Minimap and a colour legend. It then registers the window with
 * WindowManager. The owner calls Sync each time with the small minimap; while the window is
 * visible, Sync copies the player, yaw, camera direction, side and markers into Map and requests a
 * redraw. Toggle and Close only change visibility.
 */
using System.Collections.Generic;
using Godot;
using Evvelia.Shared;

namespace Evvelia.Client;

/// <summary>Kuş bakışı dünya haritası penceresi. Açıkken mini haritanın oyuncu, kamera ve
/// işaret bilgisini kopyalayıp kendi haritasına çizer.</summary>
public partial class WorldMapWindow : CanvasLayer
{
    public Minimap Map { get; private set; }
    private TrimWindow _win;
    private Label _zone;
    private Label _where;

    public Control Window => _win;
    public bool WindowVisible => _win.Visible;

    public override void _Ready()
    {
        Layer = 2;
        // The full-rect root ignores the mouse, so clicks on empty screen areas reach whatever
        // lies beneath; only the window itself takes input.
        var root = new Control { Theme = HudStyle.GameTheme, MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);

        // The key label in the title is read once here, so a later rebinding is not shown. The
        // close callback only hides the window.
        _win = GameWindow.Create("Dünya haritası (" + Keybinds.Label(GameAction.Map) + ")",
            out var pad, out var header,
            out _, () => { _win.Visible = false; });
        _win.Name = "DunyaHaritasi";
        root.AddChild(_win);

        // Üst şerit: bölge adı ve oyuncunun konumu.
        var topBar = new HBoxContainer();
        // The zone name is set once from the layout at build time and is not refreshed later.
        _zone = HudStyle.Bold(WorldBuilder.Layout.Name, 16, HudStyle.GoldText);
        _zone.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        topBar.AddChild(_zone);
        _where = HudStyle.Bold("", 13, HudStyle.TextLight);
        topBar.AddChild(_where);
        pad.AddChild(topBar);

        var mapFrame = new PanelContainer { Name = "HaritaCerceve" };
        mapFrame.AddThemeStyleboxOverride("panel",
            HudStyle.Flat(new Color("0f0d0a"), HudStyle.Bronze, 2, 3, 3, 3));
        Map = new Minimap(full: true, sidePx: 480) { Name = "DunyaHaritasiCizim" };
        mapFrame.AddChild(Map);
        pad.AddChild(mapFrame);

        // Açıklama
        var legend = new HBoxContainer { Name = "Aciklama" };
        legend.AddThemeConstantOverride("separation", 14);
        foreach (var (label, color) in Legend)
        {
            var item = new HBoxContainer();
            item.AddThemeConstantOverride("separation", 5);
            item.AddChild(new ColorRect
            {
                Color = color,
                CustomMinimumSize = new Vector2(12, 12),
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            });
            item.AddChild(Ui.Label(label, 13, Ui.Muted));
            legend.AddChild(item);
        }
        pad.AddChild(legend);

        WindowManager.Register(_win, "dunya_haritasi", WindowDock.Free, header,
            () => { _win.Visible = false; });
    }

    public void Toggle() => _win.Visible = !_win.Visible;

    /// <summary>Pencere açıksa kapatır; açık olup olmadığını döndürür.</summary>
    public bool Close()
    {
        // Returns the earlier state, so a caller can tell whether this call actually closed
        // anything.
        bool was = _win.Visible;
        _win.Visible = false;
        return was;
    }

    /// <summary>Pencere açıkken mini haritanın durumunu kopyalayıp yeniden çizer;
    /// kapalıysa hiçbir iş yapılmaz.</summary>
    public void Sync(Minimap mini, Side side)
    {
        if (!_win.Visible) return;
        Map.Player = mini.Player;
        Map.PlayerYaw = mini.PlayerYaw;
        Map.CameraForward = mini.CameraForward;
        Map.MySide = side;
        // Clearing before AddRange makes the list mirror the minimap's markers on every call
        // instead of growing.
        Map.Markers.Clear();
        Map.Markers.AddRange(mini.Markers);
        // The "0" format rounds to whole numbers, e.g. a player at (12.6, -3.2) shows "Konumun 13,
        // -3".
        _where.Text = $"Konumun {mini.Player.X:0}, {mini.Player.Y:0}";
        Map.QueueRedraw();
    }

    /// <summary>
    /// Legend entries appear left to right in this order.
    /// </summary>
    private static readonly (string Label, Color Color)[] Legend =
    {
        ("Yol", new Color("efe0bb")),
        ("Su", new Color("246394")),
        ("Yurt", new Color("f1e8d2")),
        ("Orman", new Color("142c10")),
        ("Sen", new Color("ffe9a8")),
    };
}
