/*
 * Builds a login and registration form in code at runtime, checks the server URL, username and
 * password locally, then asks Net.I to register or log in. A shared busy flag disables both
 * buttons while a request is awaited, and OnMessage clears it when the server sends an error. A
 * successful login does not change the scene here; the status only says the game server is being
 * verified, and the switch waits for the Hello reply that Net handles. When an automated test is
 * pending, the same register-then-login path runs without user input and reports any failure to
 * that test.
 */
using System;
using Godot;
using Evvelia.Client;
using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>Giriş/kayıt ekranı.</summary>
public partial class Login : Control, INetHandler
{
    /// <summary>
    /// These fields are assigned in _Ready, and the null! initializers only silence nullable
    /// warnings, so nothing may touch them before _Ready has run.
    /// </summary>
    LineEdit _url = null!, _user = null!, _pass = null!;
    Button _login = null!, _register = null!;
    Label _status = null!;
    /// <summary>
    /// Both handlers check this flag before validating, so a second request cannot start while one
    /// is still being awaited.
    /// </summary>
    bool _busy;

    public override void _Ready()
    {
        Audio.I?.EnterMenu();
        Theme = Ui.Theme;
        AddChild(Ui.Background());

        var center = new CenterContainer();
        center.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var panel = new PanelContainer();
        center.AddChild(panel);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 10);
        panel.AddChild(col);

        col.AddChild(Ui.Title(Texts.GameTitle, 48, Ui.Accent));
        col.AddChild(Ui.Label("Ötüken Eteği'ne hoş geldin, yolcu.", 15, Ui.Muted));
        col.AddChild(new HSeparator());

        col.AddChild(Ui.Label("Sunucu adresi", 14, Ui.Muted));
        _url = Ui.Field("http://localhost:5121", Net.I.ServerUrl);
        col.AddChild(_url);

        col.AddChild(Ui.Label("Kullanıcı adı", 14, Ui.Muted));
        _user = Ui.Field("küçük harf, rakam, _", Net.I.Username);
        col.AddChild(_user);

        col.AddChild(Ui.Label("Parola", 14, Ui.Muted));
        _pass = Ui.Field($"en az {NameRules.PasswordMin} karakter", "", secret: true);
        // Pressing Enter in the password field takes the same path as the login button, so the
        // busy check also stops repeated Enter presses.
        _pass.TextSubmitted += _ => OnLogin();
        col.AddChild(_pass);

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 10);
        _login = new Button { Text = "Giriş yap", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _register = new Button { Text = "Kayıt ol", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _login.Pressed += OnLogin;
        _register.Pressed += OnRegister;
        buttons.AddChild(_login);
        buttons.AddChild(_register);
        col.AddChild(buttons);

        _status = Ui.Status();
        col.AddChild(_status);

        var back = new Button { Text = "← Ana menü", Flat = true, SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        back.AddThemeFontSizeOverride("font_size", 14);
        back.Pressed += () => Net.I.GoTo(Net.MainMenuScene);
        col.AddChild(back);

        // Otomatik giriş düşmüşse nedenini göster (süren oyundan atılırken buraya düşülür).
        string? note = Net.I.LoginNotice;
        // The notice is cleared after it is shown, so coming back to this screen later does not
        // show it again.
        if (note is not null)
        {
            Ui.SetStatus(_status, note, Net.I.LoginNoticeIsError);
            Net.I.LoginNotice = null;
        }

        (Net.I.Username == "" ? _user : _pass).GrabFocus();
        // Once registered, incoming messages are routed to OnMessage until _ExitTree unregisters
        // this screen.
        Net.I.Register(this);

        // Doğrulama: otomatik hesabı buraya getirir; insan formu elle doldurmak zorunda kalmaz.
        if (Net.I.AutoTest is { LoginStarted: false } at)
            _ = RunAutoTest(at);
    }

    public override void _ExitTree() => Net.I.Unregister(this);

    public void OnMessage(IMessage message)
    {
        // Only errors are handled here; clearing busy lets the user try again.
        if (message is ErrorMessage e)
        {
            Ui.SetStatus(_status, Texts.ErrorCode(e.Code), isError: true);
            SetBusy(false);
        }
    }

    /// <summary>
    /// The first failing check sets the status and stops the rest, so "localhost:5121" without a
    /// scheme fails on the URL alone; the password is not trimmed, so spaces count toward it.
    /// </summary>
    bool Validate(out string url, out string user, out string pass)
    {
        url = _url.Text.Trim();
        user = _user.Text.Trim();
        pass = _pass.Text;
        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
        {
            Ui.SetStatus(_status, "Sunucu adresi http:// ya da https:// ile başlamalı.", isError: true);
            return false;
        }
        if (!NameRules.IsValidUsername(user))
        {
            Ui.SetStatus(_status, Texts.ErrorCode("invalid_username"), isError: true);
            return false;
        }
        if (!NameRules.IsValidPassword(pass))
        {
            Ui.SetStatus(_status, Texts.ErrorCode("invalid_password"), isError: true);
            return false;
        }
        return true;
    }

    void SetBusy(bool busy)
    {
        _busy = busy;
        _login.Disabled = busy;
        _register.Disabled = busy;
    }

    /// <summary>
    /// Exceptions are caught inside, because an async void method has no caller to receive them; on
    /// success busy stays set, since a scene change is expected.
    /// </summary>
    async void OnLogin()
    {
        if (_busy || !Validate(out string url, out string user, out string pass)) return;
        SetBusy(true);
        Ui.SetStatus(_status, "Giriş yapılıyor…");
        try
        {
            await Net.I.LoginAsync(url, user, pass);
            // After the await the screen may already have left the tree, and then its controls
            // must not be touched.
            if (!IsInsideTree()) return; // ekran çoktan değiştiyse
            Ui.SetStatus(_status, "Oyun sunucusuna bağlanıldı, doğrulanıyor…");
            // Geçiş Hello yanıtıyla olur.
        }
        catch (Exception e)
        {
            if (!IsInsideTree()) return;
            Ui.SetStatus(_status, Texts.Exception(e), isError: true);
            SetBusy(false);
        }
    }

    async void OnRegister()
    {
        if (_busy || !Validate(out string url, out string user, out string pass)) return;
        SetBusy(true);
        Ui.SetStatus(_status, "Kayıt yapılıyor…");
        try
        {
            await Net.I.RegisterAsync(url, user, pass);
            if (!IsInsideTree()) return;
            Ui.SetStatus(_status, "Kayıt tamam. Şimdi giriş yapabilirsin.");
        }
        catch (Exception e)
        {
            if (!IsInsideTree()) return;
            Ui.SetStatus(_status, Texts.Exception(e), isError: true);
        }
        // Unlike login, registration always clears busy, because a successful registration leaves
        // the user here to log in.
        SetBusy(false);
    }

    /// <summary>
    /// Yapı doğrulama akışı: kayıt (varsa atlanır) → giriş → Hello. Giriş hattı elle
    /// doldurulan bir formla değil, gerçek HTTP ve UDP hattıyla sınanır.
    /// </summary>
    async System.Threading.Tasks.Task RunAutoTest(AutoTest at)
    {
        // This is set before the first await so the guard in _Ready sees it straight away.
        at.LoginStarted = true;
        // Ekran görüntüsü için giriş kutuları doldurulur.
        if (at.Screenshots)
        {
            _user.Text = at.User;
            _pass.Text = at.Pass;
            await at.Shot("01_giris");
        }

        at.Phase = "kayıt";
        at.Log($"Sunucu {Net.I.ServerUrl}, kullanıcı {at.User}");
        try
        {
            try
            {
                // An existing account is treated as success; any other auth error falls through to
                // the outer catch.
                await Net.I.RegisterAsync(Net.I.ServerUrl, at.User, at.Pass);
                at.Log("Kayıt tamam.");
            }
            catch (AuthException e) when (e.Code == "username_taken")
            {
                at.Log("Hesap zaten var, giriş yapılıyor.");
            }

            at.Phase = "giriş";
            await Net.I.LoginAsync(Net.I.ServerUrl, at.User, at.Pass);
            at.Phase = "hello";
            at.Log("HTTP girişi ve UDP bağlantısı tamam, Hello gönderildi.");
            // Geçiş: Hello yanıtını Net alınca.
        }
        catch (Exception e)
        {
            // Phase holds the last step started, so a failed login reports "giriş: …" followed by
            // the exception type and message.
            at.Finish(false, $"{at.Phase}: {Texts.Exception(e)} ({e.GetType().Name}: {e.Message})");
        }
    }
}
