/*
 * Builds a feedback dialog: a full-screen container holds one centred window with a bug/suggestion
 * toggle pair, a text box with a live character count, a status line, and Close and Send buttons.
 * Send trims the text, checks that it has 1–500 characters, sets a waiting flag and raises
 * Submitted with the kind and text. ShowResult then clears the flag, records LastOk and empties
 * the text on success. OnTextChanged is the one place that recomputes the counter, its colour and
 * whether Send is enabled, so every state change ends by calling it. _Ready creates all the
 * controls, so the other members depend on it having run.
 */
using System;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Oyuncunun test ekibine yazdığı geri bildirim: hata mı, öneri mi?
/// Tam ekrana yayılan, ortasında tek bir pencere taşıyan küçük bir form.
/// </summary>
public partial class FeedbackForm : CenterContainer
{
    private TextEdit _text = null!;
    private Label _count = null!, _status = null!;
    private Button _send = null!, _bug = null!, _idea = null!;
    /// <summary>
    /// True from Send until ShowResult or Open, and keeps Send disabled so the same text cannot be
    /// submitted twice while a reply is pending.
    /// </summary>
    private bool _waiting;

    /// <summary>Giriş gönderildi.</summary>
    public event Action<FeedbackKind, string>? Submitted;

    /// <summary>
    /// Both toggles share one ButtonGroup and Hata starts pressed, so any state other than Hata
    /// pressed reads as Request.
    /// </summary>
    public FeedbackKind Kind => _bug.ButtonPressed ? FeedbackKind.Bug : FeedbackKind.Request;

    /// <summary>Son aksiyon sonucu ("Gönderiliyor…" / "✓ Kaydedildi…" / "✕ …").</summary>
    public string StatusText => _status.Text;

    /// <summary>Son gönderimin sonucu: iletildi mi?</summary>
    public bool LastOk { get; private set; }

    public override void _Ready()
    {
        Name = "GeriBildirim";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore lets clicks outside the centred window pass through this full-rect container.
        MouseFilter = MouseFilterEnum.Ignore;
        Theme = HudStyle.GameTheme;

        // The lambda given to GameWindow.Create hides this whole form, as the Kapat button does.
        var win = GameWindow.Create("Geri bildirim", out var v, out _, out _,
            () => Visible = false);
        win.Visible = true;
        win.Name = "GeriBildirimPenceresi";
        win.CustomMinimumSize = new Vector2(560, 0);
        AddChild(win);

        v.AddChild(Ui.Label("Bir hata mı gördün, bir önerin mi var? Yaz, test ekibine gitsin. " +
            "Yerin, seviyen ve son sohbet satırları da eklenir.", 14, HudStyle.Muted));
        // The help label was just added, so it is the last child and is fetched by index to turn
        // on word wrap.
        v.GetChild<Label>(v.GetChildCount() - 1).AutowrapMode = TextServer.AutowrapMode.WordSmart;

        var kinds = new HBoxContainer();
        kinds.AddThemeConstantOverride("separation", 8);
        kinds.AddChild(Ui.Label("Tür:", 15, HudStyle.TextLight));
        var group = new ButtonGroup();
        _bug = new Button { Text = "Hata" };
        _bug.Name = "TurHata";
        _bug.ToggleMode = true;
        _bug.ButtonGroup = group;
        _bug.ButtonPressed = true;
        _bug.CustomMinimumSize = new Vector2(110, 34);
        _bug.TooltipText = "Bir şey bozuk ya da yanlış çalışıyor (/hata)";
        _idea = new Button { Text = "Öneri" };
        _idea.Name = "TurOneri";
        _idea.ToggleMode = true;
        _idea.ButtonGroup = group;
        _idea.CustomMinimumSize = new Vector2(110, 34);
        _idea.TooltipText = "Fikir, beğeni, şikâyet (/geribildirim)";
        kinds.AddChild(HudStyle.Chip(_bug));
        kinds.AddChild(HudStyle.Chip(_idea));
        v.AddChild(kinds);

        _text = new TextEdit();
        _text.Name = "GeriBildirimMetni";
        _text.CustomMinimumSize = new Vector2(520, 160);
        _text.WrapMode = TextEdit.LineWrappingMode.Boundary;
        _text.PlaceholderText = "Ne oldu? Ne yapıyordun, ne bekliyordun?";
        _text.TextChanged += OnTextChanged;
        _text.GuiInput += (e) =>
        {
            // Only Ctrl plus either Enter key sends, so plain Enter still adds a newline.
            // AcceptEvent keeps the combination from also reaching the text box.
            if (e is InputEventKey key && key.Pressed &&
                (key.Keycode == Key.Enter || key.Keycode == Key.KpEnter) && key.CtrlPressed)
            {
                Send();
                _text.AcceptEvent();
            }
        };
        v.AddChild(_text);

        var meta = new HBoxContainer();
        meta.AddThemeConstantOverride("separation", 10);
        _status = Ui.Label("", 14, HudStyle.Muted);
        _status.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        meta.AddChild(_status);
        _count = Ui.Label("", 13, HudStyle.Muted);
        meta.AddChild(_count);
        v.AddChild(meta);

        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        row.AddThemeConstantOverride("separation", 10);
        var close = new Button { Text = "Kapat", CustomMinimumSize = new Vector2(120, 38),
            FocusMode = FocusModeEnum.None, Name = "Kapat2" };
        close.Pressed += () => Visible = false;
        row.AddChild(close);
        _send = HudStyle.Primary(new Button { Text = "Gönder", CustomMinimumSize = new Vector2(140, 38), Name = "Gonder",
            TooltipText = "Gönder (Ctrl+Enter)" });
        _send.Pressed += Send;
        row.AddChild(_send);
        v.AddChild(row);

        // With empty text this shows "0/500" and starts Send disabled.
        OnTextChanged();
    }

    /// <summary>Formu açar; metin boşsa odak metne, doluysa Gönder düğmesine gider.</summary>
    public void Open()
    {
        Visible = true;
        _waiting = false;
        _status.Text = "";
        OnTextChanged();
        // Whitespace-only text counts as empty here, the same way OnTextChanged and Send treat it.
        if (_text.Text.Trim().Length == 0) _text.GrabFocus(); else _send.GrabFocus();
    }

    /// <summary>Odaklanan denetimin adı.</summary>
    public string FocusName => GetViewport()?.GuiGetFocusOwner()?.Name.ToString() ?? "";

    public void Fill(FeedbackKind kind, string text)
    {
        // Türü de doldur; pencere açıksa ve gönderilebiliyorsa odak Gönder düğmesine gider.
        (kind == FeedbackKind.Bug ? _bug : _idea).ButtonPressed = true;
        // The counter and Send state are refreshed explicitly on the next line to match the new
        // text.
        _text.Text = text;
        OnTextChanged();
        if (Visible && !_send.Disabled) _send.GrabFocus();
    }

    private void OnTextChanged()
    {
        // Counted after trimming, as in Send: "  hi  " shows 2/500. At 501 the counter turns red
        // and Send is disabled.
        int n = _text.Text.Trim().Length;
        _count.Text = $"{n}/500";
        _count.AddThemeColorOverride("font_color", n > 500 ? HudStyle.Bad : HudStyle.Muted);
        _send.Disabled = _waiting || n == 0 || n > 500;
    }

    public void Send()
    {
        string t = _text.Text.Trim();
        // Send is public and also reachable by Ctrl+Enter, so the button's enable rules are
        // checked again here.
        if (t.Length == 0 || t.Length > 500 || _waiting) return;
        _waiting = true;
        Ui.SetStatus(_status, "Gönderiliyor…");
        // Runs after _waiting is set, so Send turns disabled before the event fires.
        OnTextChanged();
        Submitted?.Invoke(Kind, t);
    }

    public void ShowResult(FeedbackResult r)
    {
        // On failure the text stays, and the closing OnTextChanged re-enables Send so the player
        // can retry.
        _waiting = false;
        LastOk = r.Ok;
        if (r.Ok)
        {
            Ui.SetStatus(_status, $"✓ Kaydedildi (#{r.Id}). Sağ ol!");
            // Emptying the text makes the closing OnTextChanged show 0/500 and disable Send.
            _text.Text = "";
        }
        else Ui.SetStatus(_status, "✕ " + ResultText(r.Code), true);
        OnTextChanged();
    }

    /// <summary>
    /// Any code not listed, including an unknown one, falls back to the generic "could not be
    /// saved" message.
    /// </summary>
    public static string ResultText(string code) => code switch
    {
        "rate_limited" => "Biraz bekle: geri bildirim 30 saniyede bir (saatte 10) gönderilebilir.",
        "too_long" => "Geri bildirim en fazla 500 karakter.",
        "empty" => "Geri bildirim boş olamaz.",
        _ => "Geri bildirim kaydedilemedi.",
    };
}
