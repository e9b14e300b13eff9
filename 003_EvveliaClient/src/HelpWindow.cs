/*
 * Shows a full-screen help panel with two columns of the current key bindings, followed by fixed
 * mouse and chat-command text. `_Ready` builds the fixed parts and then calls `Refresh`. `Refresh`
 * can be called again, as `GameMenu.ToggleHelp` does on open, to rebuild only the key columns from
 * `Keybinds.Groups`.
 */
using System.Linq;
using Godot;

namespace Evvelia.Client;

/// Yardım — o an geçerli tuş ataması + fare ve sohbet komutlarının özeti.
public partial class HelpWindow : CenterContainer
{
    HBoxContainer _cols;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;     // boş alana tıklama oyuna geçsin
        // The close button only hides the window; it is never freed, so `Refresh` can rebuild it
        // later.
        var panel = Ui.Window(Texts.HelpTitle, out var body, () => Visible = false);
        panel.CustomMinimumSize = new Vector2(720, 0);
        AddChild(panel);

        // `_cols` is the only part `Refresh` rebuilds; the text below is fixed.
        _cols = new HBoxContainer();
        _cols.AddThemeConstantOverride("separation", 36);
        body.AddChild(_cols);
        body.AddChild(new HSeparator());
        body.AddChild(Ui.Title("Fare", 18));
        body.AddChild(Ui.Label("Sol tık: hedef seç · ganimeti aç\n" +
            "Sağ tık: düşmana saldır · tüccar, görev veren, dost oyuncu menüsü · kaynak düğümünü topla\n" +
            "Sağ tuşu basılı tutup sürükle: kamerayı döndür · Tekerlek: yakınlaştır\n" +
            "Esc: pencereyi kapat → hedefi bırak → oyun menüsü", 15));
        body.AddChild(Ui.Title("Sohbet", 18));
        var cmds = Ui.Label("Komutlar: /s Söz · /h Haykırış · /t Taraf · /b Boy · /p Parti · " +
            "/f <ad> <mesaj> Fısıltı · /r yanıtla · /davet <ad> · /takas <ad> · /ayrıl · " +
            "/arkadaş <ad> · /sil <ad> · /geribildirim <metin> · /hata <metin> · /gm <komut> (GM). " +
            "Tuşlar: G boy, P skor tablosu", 14, Ui.Muted);
        cmds.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        cmds.CustomMinimumSize = new Vector2(680, 0);
        body.AddChild(cmds);
        body.AddChild(Ui.Label("Tuşları Ayarlar → Kontroller'den değiştirebilirsin.", 13, Ui.Muted));
        // Calling `Refresh` here fills the columns once `_cols` exists.
        Refresh();
    }

    public void Refresh()
    {
        // `_cols` is null before `_Ready`, so an early call does nothing.
        if (_cols == null) return;
        // `QueueFree` frees at the end of the frame; the old rows are queued for removal while the
        // new ones are added.
        foreach (var child in _cols.GetChildren()) child.QueueFree();
        var groups = Keybinds.Groups(ActionBarLayout.PerBar).ToList();
        // The left column gets all groups except the last two: with 5 groups, half = 3, giving 3
        // left and 2 right; with 1 group, half = 1 and the right column stays empty.
        int half = System.Math.Max(1, groups.Count - 2);
        for (int side = 0; side < 2; side++)
        {
            var col = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            col.AddThemeConstantOverride("separation", 2);
            _cols.AddChild(col);
            foreach (var (groupName, actions) in side == 0 ? groups.Take(half) : groups.Skip(half))
            {
                col.AddChild(Ui.Title(groupName, 17));
                foreach (var a in actions)
                {
                    var row = new HBoxContainer();
                    row.AddThemeConstantOverride("separation", 12);
                    var key = Ui.Label(Keybinds.Label(a), 15, Ui.Accent);
                    key.HorizontalAlignment = HorizontalAlignment.Right;
                    // A fixed 64-px, right-aligned key cell makes the action names line up in each
                    // column.
                    key.CustomMinimumSize = new Vector2(64, 0);
                    row.AddChild(key);
                    row.AddChild(Ui.Label(Keybinds.ActionName(a), 15));
                    col.AddChild(row);
                }
            }
        }
    }
}
