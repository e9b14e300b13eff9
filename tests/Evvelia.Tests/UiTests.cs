using Evvelia.Client;
using Evvelia.Shared.Protocol;
using Godot;

namespace Evvelia.Tests;

/// <summary>The menus, windows and commands no autotest mode reaches, run from their start
/// as a user would: keys through the root viewport, buttons pressed, labels read.</summary>
[Collection("client")]
public class UiTests
{
    /// <summary>The control beside a settings row's label (the window builds each row as label + control).</summary>
    static T Row<T>(ClientTree c, string label) where T : Control =>
        c.All(c.Find<SettingsWindow>(w => w.Visible)).OfType<Label>().First(l => l.Text == label)
            .GetParent().GetChildren().OfType<T>().First();

    /// <summary>A drag and drop as the engine runs it: the source's data, the target's check and drop,
    /// then the end-of-drag notification to the whole tree.</summary>
    static void Drag(ClientTree c, Control from, Control to)
    {
        var data = from._GetDragData(Vector2.Zero);
        Assert.True(to._CanDropData(Vector2.Zero, data));
        to._DropData(Vector2.Zero, data);
        c.Tree.Root.PropagateNotification((int)Node.NotificationDragEnd);
        c.Step(2);
    }

    /// <summary>The quit in progress is process-wide (a static flag); a later test must be able to quit again.</summary>
    static void QuitDone() =>
        typeof(Shutdown).GetProperty(nameof(Shutdown.Quitting))!.SetValue(null, false);

    [Fact]
    public void MainMenu_SettingsCreditsAndQuit()
    {
        using var c = new ClientTree();
        c.Step(3);
        var settings = c.Find<SettingsWindow>();

        c.Press("Ayarlar");
        Assert.True(settings.Visible);
        c.Press("Emeği Geçenler");     // one big window at a time
        Assert.False(settings.Visible);
        var credits = c.Find<RichTextLabel>(r => r.IsVisibleInTree());
        Assert.Contains("Emeği Geçenler", credits.GetParsedText());
        Assert.Contains("protokol 24", credits.GetParsedText());
        c.Key(Godot.Key.Escape);
        Assert.False(credits.IsVisibleInTree());

        c.Press("Çıkış");
        try
        {
            c.Until(() => c.Tree.QuitRequested, 5, "quit");
            Assert.Equal(0, c.Tree.ExitCode);
        }
        finally { QuitDone(); }
    }

    [Fact]
    public void Settings_EachTabAppliesAndSaves_AndARestartReadsThemBack()
    {
        string home = Repo.TempDir();
        using (var c = new ClientTree(dataHome: home))
        {
            c.Step(3);
            c.Press("Ayarlar");
            var window = c.Find<SettingsWindow>();

            // Each tab applies at once: the low preset's shadows and FXAA, the music bus, the gameplay switch.
            Row<OptionButton>(c, "Görsel kalite").EmitSignal(OptionButton.SignalName.ItemSelected, 0L);
            Assert.Equal(0, GameSettings.Quality);
            Assert.Equal(1, Row<OptionButton>(c, "Gölgeler").Selected);
            Assert.Equal(Viewport.ScreenSpaceAAEnum.Fxaa, c.Tree.Root.ScreenSpaceAA);
            window.ShowTab(1);
            Row<HSlider>(c, "Müzik").Value = 0.3;
            Assert.Equal(Mathf.LinearToDb(0.3f), AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex(Audio.MusicBus)), 2);
            window.ShowTab(3);
            Row<CheckButton>(c, "Hasar sayıları").ButtonPressed = false;
            Assert.False(GameSettings.DamageNumbers);

            // A new key: the button waits for it, Esc cancels, the next key binds and is saved.
            window.ShowTab(2);
            var map = Row<Button>(c, Keybinds.ActionName(GameAction.Map));
            map.EmitSignal(BaseButton.SignalName.Pressed);
            Assert.StartsWith("Bir tuşa bas", map.Text);
            c.Key(Godot.Key.Escape);
            Assert.Equal("M", map.Text);
            Assert.True(window.Visible);
            map.EmitSignal(BaseButton.SignalName.Pressed);
            c.Key(Godot.Key.B);
            Assert.Equal("B", map.Text);
            Assert.Equal(Godot.Key.B, Keybinds.Get(GameAction.Map));

            // A key another action has: both keep it, and both rows say so.
            map.EmitSignal(BaseButton.SignalName.Pressed);
            c.Key(Godot.Key.K);
            Assert.True(c.Shows("Çakışma: " + Keybinds.ActionName(GameAction.Crafting)));
            Assert.True(c.Shows("Çakışma: " + Keybinds.ActionName(GameAction.Map)));
            map.EmitSignal(BaseButton.SignalName.Pressed);
            c.Key(Godot.Key.B);
            Assert.False(c.Shows("Çakışma"));
        }

        string cfg = File.ReadAllText(Directory.GetFiles(home, "settings.cfg", SearchOption.AllDirectories).Single());
        Assert.Contains("quality=0", cfg);
        Assert.Contains("music_volume=0.3", cfg);
        Assert.Contains("damage_numbers=false", cfg);
        Assert.Contains($"Map={(long)Godot.Key.B}", cfg);

        // A restart loads every value from the file (defaults where it has none; all these differ from them).
        using (var c = new ClientTree(dataHome: home))
        {
            c.Step(3);
            Assert.Equal(0, GameSettings.Quality);
            Assert.Equal(0.3f, GameSettings.MusicVolume, 3);
            Assert.False(GameSettings.DamageNumbers);
            Assert.Equal(Godot.Key.B, Keybinds.Get(GameAction.Map));
            c.Press("Ayarlar");
            Assert.Equal(0, Row<OptionButton>(c, "Görsel kalite").Selected);
            c.Find<SettingsWindow>().ShowTab(2);
            Assert.Equal("B", Row<Button>(c, Keybinds.ActionName(GameAction.Map)).Text);
        }
    }

    // ---- in the world, against the server ----

    /// <summary>Signs in through the client's screens (registering first when asked), creates the
    /// character when the list lacks it (unlike ClientTree.EnterWorld, it may be the account's second),
    /// and enters the world with it.</summary>
    static void EnterWorld(ClientTree c, GameServer server, string user, string name, bool register = true)
    {
        c.Press("Oyna");
        c.SignIn(server.Url, user, register);
        c.Until(() => c.Shows("Henüz karakterin yok") || c.Find<ItemList>().ItemCount > 0, what: "character list");
        var list = c.Find<ItemList>();
        int at = Enumerable.Range(0, list.ItemCount).FirstOrDefault(i => list.GetItemText(i).StartsWith(name), -1);
        if (at < 0)
        {
            int count = list.ItemCount;
            c.Field("3–16").Text = name;
            c.Press("Oluştur");
            c.Until(() => list.ItemCount == count + 1, what: "created character");
            at = Enumerable.Range(0, list.ItemCount).First(i => list.GetItemText(i).StartsWith(name));
        }
        list.Select(at);
        list.EmitSignal(ItemList.SignalName.ItemSelected, (long)at);
        c.Press("Oyuna gir");
        c.Until(() => c.Tree.CurrentScene is World, 30, "world");
        c.Until(() => c.Find<ItemsUi>().Level > 0, what: "player stats");
        c.Step(5);
    }

    static string QuestOf() =>
        Net.I.Entered!.Character.Side == Evvelia.Shared.Side.AkBoylar ? "ak_kurt_sinamasi" : "bozkurt_kurt_sinamasi";

    [Fact]
    public void GameMenu_Help_Debug_Map_Compass()
    {
        using var server = new GameServer();
        using var c = new ClientTree("--server " + server.Url);
        EnterWorld(c, server, "menu_kam", "Menuhan");
        var menus = c.Find<GameMenu>();
        var hud = c.Find<Hud>();

        // Esc: the game menu; "Oyuna dön" closes it.
        c.Key(Godot.Key.Escape);
        Assert.True(menus.MenuVisible);
        c.Press("Oyuna dön");
        Assert.False(menus.MenuVisible);
        // Esc with a window open closes only that window.
        var fires = c.Find<FireWindow>();
        c.Key(Godot.Key.T);
        Assert.True(fires.WindowVisible);
        c.Key(Godot.Key.Escape);
        Assert.False(fires.WindowVisible);
        Assert.False(menus.MenuVisible);

        // Settings from the game menu: a rebinding there is what help lists and what the game uses.
        c.Key(Godot.Key.Escape);
        c.Press("Ayarlar");
        Assert.True(menus.SettingsVisible);
        c.Find<SettingsWindow>().ShowTab(2);
        var mapKey = Row<Button>(c, Keybinds.ActionName(GameAction.Map));
        mapKey.EmitSignal(BaseButton.SignalName.Pressed);
        c.Key(Godot.Key.B);
        c.Key(Godot.Key.Escape);
        Assert.False(menus.SettingsVisible);
        Assert.False(menus.MenuVisible);

        // Help: F1, and the game menu's "Yardım"; it lists the key map as it is now.
        c.Key(Godot.Key.F1);
        Assert.True(menus.HelpVisible);
        var help = c.Find<HelpWindow>();
        var rows = c.All(help).OfType<HBoxContainer>()
            .Select(r => r.GetChildren().OfType<Label>().Select(l => l.Text).ToArray()).Where(t => t.Length == 2).ToList();
        Assert.Contains(new[] { "B", Keybinds.ActionName(GameAction.Map) }, rows);
        Assert.Contains(new[] { "F1", Keybinds.ActionName(GameAction.Help) }, rows);
        c.Key(Godot.Key.F1);
        Assert.False(menus.HelpVisible);
        c.Key(Godot.Key.Escape);
        c.Press("Yardım");
        Assert.True(menus.HelpVisible && !menus.MenuVisible);
        c.Key(Godot.Key.Escape);
        Assert.False(menus.HelpVisible);

        // The game menu's feedback form.
        c.Key(Godot.Key.Escape);
        c.Press("Geri bildirim");
        Assert.True(c.Find<FeedbackForm>().Visible);
        c.Key(Godot.Key.Escape);
        Assert.False(c.Find<FeedbackForm>().Visible);

        // F3: the debug panel with the position and the connection.
        c.Key(Godot.Key.F3);
        Assert.True(hud.DebugVisible);
        c.Step(30);
        Assert.True(c.Shows("Bağlantı: bağlı"));
        Assert.True(c.Shows("Konum: "));
        c.Key(Godot.Key.F3);
        Assert.False(hud.DebugVisible);

        // The world map: the rebound key (M no longer), Esc, and a click on the minimap.
        var map = c.Find<WorldMapWindow>();
        c.Key(Godot.Key.M);
        Assert.False(map.WindowVisible);
        c.Key(Godot.Key.B);
        Assert.True(map.WindowVisible);
        c.Key(Godot.Key.Escape);
        Assert.False(map.WindowVisible);
        hud.Minimap._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
        Assert.True(map.WindowVisible);

        // The compass follows the camera, and points at the nearest wolf of a kill quest.
        var camera = c.Find<OrbitCamera>();
        float heading = hud.Compass.Heading, yaw = camera.Yaw;
        c.Tree.Root.PushInput(new InputEventMouseMotion { ButtonMask = MouseButtonMask.Right, Relative = new Vector2(-150, 0) });
        c.Step(2);
        Assert.True(camera.Yaw > yaw);                              // dragged left: the view turns left
        Assert.Equal(Mathf.PosMod(heading - Mathf.RadToDeg(camera.Yaw - yaw), 360), hud.Compass.Heading, 1);
        Assert.Null(hud.Compass.Goal);
        Net.I.Send(new GmCommand($"görev Menuhan {QuestOf()}"));
        c.Until(() => hud.Compass.Goal != null, what: "compass goal");
        var me = hud.Minimap.Player;
        var wolf = c.Find<QuestUi>().Active.Single().Quest.Steps[0].Positions
            .Select(p => new Vector2(p.X, p.Z)).OrderBy(p => p.DistanceTo(me)).First();
        Assert.Equal(Compass.Bearing(wolf - me), hud.Compass.Goal!.Value, 1);

        // Quit from the game menu, after its confirmation.
        c.Key(Godot.Key.Escape);   // closes the map
        c.Key(Godot.Key.Escape);
        c.Press("Oyundan çık");
        c.Find<ConfirmationDialog>(d => d.Visible).EmitSignal(AcceptDialog.SignalName.Confirmed);
        try { c.Until(() => c.Tree.QuitRequested, 5, "quit"); }
        finally { QuitDone(); }
    }

    [Fact]
    public void SkillBook_ListsTheClassSkills_OneDraggedToTheBarIsUsedFromIt_AndTheBarIsKeptPerCharacter()
    {
        using var server = new GameServer();
        string home = Repo.TempDir();
        using (var c = new ClientTree("--server " + server.Url, home))
        {
            EnterWorld(c, server, "kitap_kam", "Kitapci");
            var book = c.Find<SkillBook>();
            var bar = c.Find<Hud>().Bar;
            c.Key(Godot.Key.Y);
            Assert.True(book.WindowVisible);
            SkillBookCard Card(string id) => c.All(book).OfType<SkillBookCard>().Single(k => k.Skill.Id == id);
            Assert.Equal(Evvelia.Shared.CharacterClass.Kam, Net.I.Entered!.Character.Class);   // the screen's first class
            Assert.Equal(["Kara Yel", "Erlik Zinciri", "Ülgen Işığı", "Davul"], c.All(book).OfType<SkillBookCard>().Select(k => k.Skill.Name));
            Assert.True(Card("kam_ulgen_isigi").Skill.Locked);

            // Level 3 opens Ülgen Işığı: its card can now be dragged onto the bar's sixth slot.
            Net.I.Send(new GmCommand("seviye Kitapci 3"));
            c.Until(() => !Card("kam_ulgen_isigi").Skill.Locked, what: "Ülgen Işığı unlocked in the book");
            var icon = c.All(Card("kam_ulgen_isigi")).OfType<SkillBookIcon>().Single();
            Drag(c, icon, bar.Slot(5));
            Assert.Equal(5, bar.Layout.IndexOf(ActionKind.Skill, "kam_ulgen_isigi"));
            Assert.Equal("6", c.All(Card("kam_ulgen_isigi")).OfType<Button>().Single(b => b.Name == "Cip").Text);

            // Its key uses it (on oneself, no target needed); the server's SkillUsed starts its cooldown.
            c.Key(Godot.Key.Key6);
            c.Until(() => bar.Slot(5).FindChildren("*", "Label", true, false).OfType<Label>().Any(l => l.Text == "10" || l.Text == "9"),
                what: "Ülgen Işığı's cooldown on its slot");
        }

        // Another start: the same character finds its bar as it left it; another character has its own.
        using (var c = new ClientTree("--server " + server.Url, home))
        {
            EnterWorld(c, server, "kitap_kam", "Kitapci", register: false);
            var bar = c.Find<Hud>().Bar;
            Assert.Equal(5, bar.Layout.IndexOf(ActionKind.Skill, "kam_ulgen_isigi"));
            Assert.Equal(0, bar.Layout.IndexOf(ActionKind.Skill, "kam_kara_yel"));
        }
        using (var c = new ClientTree("--server " + server.Url, home))
        {
            EnterWorld(c, server, "kitap_kam", "Ikincihan", register: false);
            var bar = c.Find<Hud>().Bar;
            Net.I.Send(new GmCommand("seviye Ikincihan 3"));
            c.Until(() => bar.Layout.IndexOf(ActionKind.Skill, "kam_ulgen_isigi") >= 0, what: "Ülgen Işığı on the second character's bar");
            Assert.Equal(2, bar.Layout.IndexOf(ActionKind.Skill, "kam_ulgen_isigi"));    // its first free slot, not the other's sixth
        }
    }

    [Fact]
    public void Tutorial_StepsAdvanceAsThePlayerDoesThem_AndAreKeptPerCharacter()
    {
        using var server = new GameServer();
        string home = Repo.TempDir();
        long id;
        using (var c = new ClientTree("--server " + server.Url, home))
        {
            EnterWorld(c, server, "egitim_kam", "Egitimci");
            id = Net.I.Entered!.Character.Id;
            var card = c.Find<Tutorial>();
            bool At(int step) => c.All(card).OfType<Label>().Any(l => l.Text == $"İlk adımlar · {step}/{Tutorial.Total}");
            Assert.True(card.Visible && At(1));
            Assert.True(c.Shows(Tutorial.StepText(TutorialStep.Move)));

            // Walk a few steps.
            c.Hold(Godot.Key.W, true);
            c.Until(() => card.Current != TutorialStep.Move || c.Shows("Tamam!"), what: "walked");
            c.Hold(Godot.Key.W, false);
            c.Until(() => At(2), what: "step 2");

            // Zoom the camera out (mouse wheel).
            for (int i = 0; i < 3; i++)
                c.Tree.Root.PushInput(new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown, Pressed = true });
            c.Until(() => At(3), what: "step 3");

            c.Key(Godot.Key.Tab);
            c.Until(() => At(4), what: "step 4 (target)");
            c.Key(Godot.Key.R);
            c.Until(() => At(5), what: "step 5 (attack)");
            c.Key(Godot.Key.Key1);
            c.Until(() => At(6), what: "step 6 (skill)");
            c.Press("Geç");
            c.Until(() => At(7), what: "step 7 (skip loot)");
            Net.I.Send(new GmCommand($"görev Egitimci {QuestOf()}"));
            c.Until(() => At(8), what: "step 8 (quest)");
        }
        // Kept per character in user://tutorial.cfg: the same character goes on at step 8, another starts anew.
        string cfg = File.ReadAllText(Directory.GetFiles(home, "tutorial.cfg", SearchOption.AllDirectories).Single());
        Assert.Contains($"{id}=7", cfg);
        using (var c = new ClientTree("--server " + server.Url, home))
        {
            EnterWorld(c, server, "egitim_kam", "Egitimci", register: false);
            Assert.Equal(TutorialStep.Merchant, c.Find<Tutorial>().Current);
            Assert.True(c.Shows($"İlk adımlar · 8/{Tutorial.Total}"));
        }
        using (var c = new ClientTree("--server " + server.Url, home))
        {
            EnterWorld(c, server, "egitim_kam", "Ikincikam", register: false);
            Assert.Equal(TutorialStep.Move, c.Find<Tutorial>().Current);
            Assert.True(c.Shows($"İlk adımlar · 1/{Tutorial.Total}"));
        }
    }

    [Fact]
    public void Chat_TabsCommandsChannelsWhispersFeedbackAndGm()
    {
        using var server = new GameServer();
        using var c = new ClientTree("--server " + server.Url);
        EnterWorld(c, server, "sohbet_kam", "Sohbetci");
        using var other = new SecondPlayer(server, "fisildar", "Fisildar", Net.I.Entered!.Character.Side);
        var chat = c.Find<ChatUi>();
        var log = c.All(chat).OfType<RichTextLabel>().Single();
        var input = c.All(chat).OfType<LineEdit>().Single();
        void Type(string line)
        {
            if (!chat.Typing) c.Key(Godot.Key.Enter);   // after a channel switch the line stays open
            Assert.True(chat.Typing);
            input.Text = line;
            input.EmitSignal(LineEdit.SignalName.TextSubmitted, line);
            c.Step(2);
        }
        bool Logged(string text) => log.GetParsedText().Contains(text);

        bool Heard(Evvelia.Shared.ChatChannel ch, string text) =>
            other.All<ChatMessage>().Any(m => m.Channel == ch && m.SenderName == "Sohbetci" && m.Text == text);

        Type("/yardım");
        Assert.True(Logged("Komutlar: /s Söz · /h Haykırış"));

        // Plain text goes to the open channel (Söz); "/h" alone switches it to Haykırış.
        Type("Merhaba oba");
        c.Until(() => Logged("Sohbetci: Merhaba oba") && Heard(Evvelia.Shared.ChatChannel.Say, "Merhaba oba"), what: "say");
        Type("/h");
        Assert.True(c.Shows("Haykırış:"));
        Type("Duyan var mı");
        c.Until(() => Logged("Sohbetci haykırıyor: Duyan var mı") && Heard(Evvelia.Shared.ChatChannel.Shout, "Duyan var mı"), what: "shout");
        Type("/t Taraf sözü");
        c.Until(() => Heard(Evvelia.Shared.ChatChannel.Side, "Taraf sözü"), what: "side");
        Type("/p Parti yok");
        c.Until(() => Logged(Texts.ChatError("no_party")), what: "party refused");

        // A whisper in; "/r" answers whoever whispered last; "/f" whispers by name.
        other.Send(new ChatSend(Evvelia.Shared.ChatChannel.Whisper, "Selam", "Sohbetci"));
        c.Until(() => Logged("Fisildar fısıldıyor: Selam"), what: "whisper in");
        Type("/r Aleyküm selam");
        c.Until(() => Logged("Fisildar adlı kişiye: Aleyküm selam") && Heard(Evvelia.Shared.ChatChannel.Whisper, "Aleyküm selam"), what: "reply");
        Type("/f Fisildar Yarın görüşürüz");
        c.Until(() => Heard(Evvelia.Shared.ChatChannel.Whisper, "Yarın görüşürüz"), what: "whisper out");

        // The tabs filter the log, and the chosen tab is saved.
        c.All(chat).OfType<Button>().Single(b => b.Text == "Fısıltı").ButtonPressed = true;
        Assert.True(Logged("Fisildar fısıldıyor: Selam"));
        Assert.False(Logged("Merhaba oba"));
        Assert.Contains("chat_filter=6", File.ReadAllText(Directory.GetFiles(c.DataHome, "settings.cfg", SearchOption.AllDirectories).Single()));
        c.All(chat).OfType<Button>().Single(b => b.Text == "Hepsi").ButtonPressed = true;
        Assert.True(Logged("Merhaba oba") && Logged("Fisildar fısıldıyor: Selam"));

        // Reports: "/hata" is saved as a bug; the next one within 30 s is refused, in the client's words.
        Type("/hata Kurt çitten geçti");
        c.Until(() => Logged("Geri bildirimin kaydedildi (#1)"), what: "bug report saved");
        Assert.Contains("(Bug, Sohbetci, protokol 24", server.Log);
        Type("/geribildirim Harita güzel");
        c.Until(() => Logged("Biraz bekle: geri bildirim 30 saniyede bir"), what: "second report refused");

        // GM commands answer in the log.
        Type("/gm seviye Sohbetci 4");
        c.Until(() => Logged("GM: Sohbetci: seviye 4"), what: "gm result");
        Type("/gm uç");
        c.Until(() => Logged("GM: Bilinmeyen komut: uç"), what: "gm refusal");
    }

    [Fact]
    public void ServerAddress_WithoutServerArgument_IsTheDefault_ThenTheOneSavedAtTheLastLogin()
    {
        using var server = new GameServer();
        string home = Repo.TempDir();
        void ToLogin(ClientTree c)
        {
            c.Step(3);
            c.Press("Oyna");
            c.Until(() => c.Tree.CurrentScene is Login, what: "login screen");
            c.Step(3);
        }
        // A debug run reads res://servers.cfg: a project folder holding one sends the client there.
        string project = Repo.TempDir();
        File.Copy(Path.Combine(Repo.Client, "project.godot"), Path.Combine(project, "project.godot"));
        File.WriteAllText(Path.Combine(project, "servers.cfg"), $"[servers]\ndefault=\"{server.Url}\"\n");
        var output = new System.Text.StringBuilder();
        using (var run = Run.Start(Repo.Bin("GodotHost.dll"), $"--path \"{project}\" -- --autotest adres_dosya parola123 --m29ui",
                   Repo.TempDir(), line => { lock (output) output.AppendLine(line); }))
        {
            if (!run.WaitForExit(120_000)) run.Kill(true);
            run.WaitForExit();
            lock (output) Assert.True(run.ExitCode == 0 && output.ToString().Contains($"Sunucu {server.Url}")
                && output.ToString().Contains("SMOKE OK"), output.ToString());
        }

        using (var c = new ClientTree(dataHome: home))
        {
            // The project itself has no servers.cfg: the built-in default.
            ToLogin(c);
            Assert.Equal(ClientSettings.FallbackServerUrl, c.Field("http").Text);
            c.Field("http").Text = server.Url;
            c.Field("küçük harf").Text = "adres_kam";
            c.Field("en az").Text = "parola123";
            c.Press("Kayıt ol");
            c.Until(() => c.Shows("Kayıt tamam"), what: "registration");
            c.Press("Giriş yap");
            c.Until(() => c.Tree.CurrentScene is CharacterSelect, what: "character select");
        }
        string cfg = File.ReadAllText(Directory.GetFiles(home, "settings.cfg", SearchOption.AllDirectories).Single());
        Assert.Contains($"server_url=\"{server.Url}\"", cfg);

        // The next start signs in to the saved server with the saved name; only the password is typed.
        using (var c = new ClientTree(dataHome: home))
        {
            ToLogin(c);
            Assert.Equal(server.Url, c.Field("http").Text);
            Assert.Equal("adres_kam", c.Field("küçük harf").Text);
            c.Field("en az").Text = "parola123";
            c.Press("Giriş yap");
            c.Until(() => c.Tree.CurrentScene is CharacterSelect, what: "character select");
        }
    }
}
