/*
 * Builds an in-game overlay on a high canvas layer: a shared dimming rect, a centred menu panel,
 * and the settings, help and feedback windows, plus one confirmation dialog. Menu, settings and
 * feedback each adjust `_dim` when they open or close, so the dim stays only while one of them is
 * visible. `Blocking` is exposed so other input can freeze while a window is up. `_Input` turns
 * Escape into `CloseTop`, which closes one window per press from the top down.
 */
using Godot;

namespace Evvelia.Client;

/// Esc'le açılan oyun menüsü: oyuna dön / ayarlar / yardım / geri bildirim /
/// oturumu kapat / oyundan çık + kapanan pencereleri yöneten katman.
///
/// Esc önceliği (CloseTop): en üstteki pencere kapanır — onay kutusu →
/// ayarlar → geri bildirim → oyun menüsü → yardım.
public partial class GameMenu : CanvasLayer
{
    Control _root;
    ColorRect _dim;
    Control _menu;
    SettingsWindow _settings;
    HelpWindow _help;
    ConfirmationDialog _confirm;
    /// <summary>
    /// Holds the action to run when the dialog is confirmed; each `Confirm` call replaces it, so
    /// only the latest request runs.
    /// </summary>
    System.Action _confirmAction;
    /// <summary>
    /// Set to the first button `Item` adds, so opening the menu can put keyboard focus on it.
    /// </summary>
    Button _first;

    /// Geri bildirim formu — oyun menüsünden açılır (/hata, /geribildirim da açar).
    public FeedbackForm Feedback { get; private set; }
    public event System.Action LogoutRequested;

    public bool MenuVisible => _menu.Visible;
    public bool SettingsVisible => _settings.Visible;
    public bool HelpVisible => _help.Visible;
    /// Sohbet/oyun girdisi bunu okur: bir pencere açıkken oyun donmalı.
    public bool Blocking => _menu.Visible || _settings.Visible || _confirm.Visible || Feedback.Visible;

    public override void _Ready()
    {
        Layer = 20;          // her şeyin üstünde
        // Ignore lets clicks on empty parts of the root reach the game.
        _root = new Control { Theme = Ui.Theme, MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        // A 45% black overlay shared by the menu, settings and feedback windows.
        _dim = new ColorRect { Color = new Color(0, 0, 0, 0.45f), Visible = false };
        _dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_dim);

        _menu = new CenterContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _menu.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_menu);
        // `body` comes out of `Ui.Window`; the local `Item` function below captures it, so every
        // menu button lands in this panel.
        var panel = Ui.Window(Texts.GameMenuTitle, out var body, CloseMenu);
        panel.CustomMinimumSize = new Vector2(340, 0);
        _menu.AddChild(panel);
        Item(Texts.GameMenuResume, CloseMenu);
        Item("Ayarlar", OpenSettings);
        Item(Texts.GameMenuHelp, () => { CloseMenu(); ToggleHelp(); }, Keybinds.Label(GameAction.Help));
        Item("Geri bildirim", OpenFeedback, "Hata ya da öneri gönder (/hata, /geribildirim)");
        body.AddChild(new HSeparator());
        // Logout and quit only go through the shared confirmation dialog; the real action runs on
        // Yes.
        Item(Texts.GameMenuLogout, () => Confirm(Texts.LogoutConfirm,
            () => LogoutRequested?.Invoke()));
        Item(Texts.GameMenuQuit, () => Confirm(Texts.QuitConfirm, () => Shutdown.Quit(GetTree())));

        // The layer draws its own `_dim`, so the window's own dimming is turned off.
        _settings = new SettingsWindow { Visible = false, DimBackground = false };
        _settings.Closed += () =>
        {
            // Settings was opened from the menu, which hid the menu, so the dim is normally
            // dropped here.
            if (!_menu.Visible) _dim.Visible = false;
        };
        _root.AddChild(_settings);
        _help = new HelpWindow { Visible = false };
        _root.AddChild(_help);
        Feedback = new FeedbackForm { Visible = false };
        _root.AddChild(Feedback);
        Feedback.VisibilityChanged += () =>
        {
            // When feedback hides and the menu is closed, the dim stays only if settings is still
            // open.
            if (!Feedback.Visible && !_menu.Visible) _dim.Visible = _settings.Visible;
        };

        _confirm = new ConfirmationDialog
        {
            Title = Texts.GameMenuTitle, OkButtonText = Texts.Yes, CancelButtonText = "Vazgeç",
            Exclusive = true, Theme = Ui.Theme,
        };
        _confirm.Confirmed += () => _confirmAction?.Invoke();
        // Added to the layer rather than `_root`, so it does not inherit the root theme; its theme
        // is set above.
        AddChild(_confirm);

        void Item(string text, System.Action a, string tip = null)
        {
            var b = new Button { Text = text, CustomMinimumSize = new Vector2(0, 44), TooltipText = tip ?? "" };
            b.Pressed += a;
            body.AddChild(b);
            // `??=` keeps only the first button, which is "resume".
            _first ??= b;
        }
    }

    void Confirm(string text, System.Action onYes)
    {
        _confirmAction = onYes;
        _confirm.DialogText = text;
        _confirm.PopupCentered();
    }

    public void ToggleMenu()
    {
        if (_menu.Visible) { CloseMenu(); return; }
        _help.Visible = false;                 // ikisi birden açılmasın
        _menu.Visible = _dim.Visible = true;
        // `_first` is set in `_Ready` whenever at least one `Item` runs; the `?.` covers a null.
        _first?.GrabFocus();
    }

    public void CloseMenu()
    {
        _menu.Visible = false;
        _dim.Visible = _settings.Visible;      // ayarlar açıksa karartma kalsın
    }

    public void OpenFeedback()
    {
        _menu.Visible = false;                 // geri dönüş: oyun menüsüne
        _dim.Visible = true;
        Feedback.Open();
    }

    public void OpenSettings()
    {
        _menu.Visible = false;
        _dim.Visible = true;
        _settings.Open();
    }

    /// Yardım penceresini açar/kapatır; açılınca tuş listesi tazelenir.
    public void ToggleHelp()
    {
        _help.Visible = !_help.Visible;
        if (_help.Visible) _help.Refresh();
    }

    /// Esc: en üstteki pencere kapanır. false → açık bir şey yok.
    public bool CloseTop()
    {
        // Order matters: with the confirm dialog over the menu, the first Esc hides only the
        // dialog, and the second closes the menu.
        if (_confirm.Visible) { _confirm.Hide(); return true; }
        if (_settings.Visible) { _settings.Close(); return true; }
        if (Feedback.Visible) { Feedback.Visible = false; return true; }
        if (_menu.Visible) { CloseMenu(); return true; }
        if (_help.Visible) { _help.Visible = false; return true; }
        return false;
    }

    public override void _Input(InputEvent e)
    {
        if (e is not InputEventKey k || !k.Pressed || k.Echo) return;
        // While feedback is open, every key except Escape is ignored here, so typed text does not
        // trigger shortcuts.
        if (Feedback.Visible && k.Keycode != Key.Escape) return;   // yazarken kısayollar karışmasın
        // Help counts here even though it is not `Blocking`, so Esc can close it.
        if (k.Keycode == Key.Escape && (Blocking || _help.Visible))
        {
            if (_settings.Capturing) return;     // tuş atanırken Esc iptaldir, menü değil
            GetViewport().SetInputAsHandled();
            CloseTop();
            return;
        }
        // Only fires when help is the only open window; the help key then closes it.
        if (_help.Visible && !Blocking && Keybinds.Is(GameAction.Help, k.PhysicalKeycode))
        {
            GetViewport().SetInputAsHandled();
            _help.Visible = false;               // aç/kapa refleksi
        }
    }
}
