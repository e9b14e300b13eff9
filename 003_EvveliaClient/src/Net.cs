using System.Globalization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using LiteNetLib;
using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

/// <summary>
/// Autoload: the client's composition root. Register it under the autoload name "Net"
/// (Project > Project Settings > Autoload) with path res://scripts/Net.cs.
///
/// It owns platform glue only — no game logic. Screens register as the current handler
/// and receive every server message as a typed IMessage on the MAIN THREAD, already
/// decoded by ClientCore. This class is thin by design:
/// it routes lifecycle/auth events and forwards the rest to the active screen.
/// </summary>
public partial class Net : Node
{
    public const string MainMenuScene = "res://scenes/MainMenu.tscn";
    public const string LoginScene = "res://scenes/Login.tscn";
    public const string CharacterSelectScene = "res://scenes/CharacterSelect.tscn";
    public const string WorldScene = "res://scenes/World.tscn";

    public static Net I { get; private set; } = null!;
    /// <summary>Id of the main thread; handlers are checked against it.</summary>
    public static int MainThreadId { get; private set; }

    public string ServerUrl { get; set; } = "http://localhost:5121";
    public string Username { get; private set; } = "";
    public long AccountId { get; private set; }

    public GameConnection? Connection { get; private set; }
    public bool Connected => Connection?.IsConnected == true;
    /// <summary>Last round-trip estimate, ms (0 until measured).</summary>
    public int Ping => Connection?.Ping ?? 0;

    public EnterWorld? Entered { get; private set; }
    public int MapId { get; private set; } = 1;
    /// <summary>Whether the active zone is an instance (dynamic copy). Player-facing zone
    /// changes use the zone server's ZoneEnter, never a login round-trip.</summary>
    public bool InInstance { get; private set; }
    public ZoneChange? LastZoneChange { get; private set; }
    /// <summary>True between a ZoneChange arriving and the matching ZoneEnter: zone-local traffic
    /// is dropped instead of being routed to the screen, which is about to leave.</summary>
    public bool ChangingZone { get; private set; }
    /// <summary>Completed zone changes this session.</summary>
    public int ZoneChanges { get; private set; }
    /// <summary>Notice shown on the login screen after forced disconnects/handoff failures.</summary>
    public string? LoginNotice { get; set; }
    public bool LoginNoticeIsError { get; set; }

    /// <summary>Non-null when launched with --autotest: drives an end-to-end smoke flow.</summary>
    public AutoTest? AutoTest { get; private set; }
    public int ThreadViolations { get; private set; }

    /// <summary>Test, benchmark and capture runs boot straight into their own scene and
    /// skip the main menu.</summary>
    public bool SkipMainMenu {get; private set;}

    /// <summary>--menushots DIR: capture the main-menu sub-screens to DIR.</summary>
    public string? MenuShotsDir {get; private set;}

    public Transition Transition {get; private set;} = null!;

    ItemCatalog? _catalog;
    FriendList? _friends;
    CraftingCatalog? _craftCatalog;
    ProfessionList? _professions;
    DailyTaskList? _dailies;
    readonly List<ChatMessage> _chatLog = new();
    readonly Queue<IMessage> _pending = new();

    public override void _EnterTree()
    {
        I = this;
        MainThreadId = System.Environment.CurrentManagedThreadId;
    }

    public override void _Ready()
    {
        // All receive/processing must run on the main thread, deterministically per frame.
        ProcessMode = ProcessModeEnum.Always;
        // Closing must go through Shutdown.Quit, so automatic quit is turned off.
        GetTree().AutoAcceptQuit = false;   // close requests go through _Notification

        string[] args = OS.GetCmdlineUserArgs();
        // Each of these flags skips the main menu even when no value follows it, although the
        // matching rig below only starts when it has an argument.
        SkipMainMenu = args.Contains("--autotest") || args.Contains("--preview") || args.Contains("--bench")
                    || args.Contains("--animshots") || args.Contains("--animolcum")
                    || args.Contains("--armorshots") || args.Contains("--charshots");
        int msIdx = System.Array.IndexOf(args, "--menushots");
        if (msIdx >= 0 && msIdx + 1 < args.Length) MenuShotsDir = args[msIdx + 1];
        // Shot and test runs pin the window size; real play keeps it resizable.
        GameSettings.LockWindow = SkipMainMenu || MenuShotsDir != null;
        // Called after LockWindow is set, so the loaded settings see the locked window.
        GameSettings.Load();   // must precede the first UI build
        Painted.Init(GetTree());
        Sfx.Init();                // shared UI tones

        // Screen-fade transitions.
        GameSettings.Apply(GetTree());
        Transition = new Transition { Name = "Gecis" };
        AddChild(Transition);

        // Every button added later, in any scene, gets the click sound; this covers buttons made
        // from code as well.
        GetTree().NodeAdded += n =>
        {
            if (n is BaseButton b)
                b.Pressed += () => Sfx.Ui("ui_click", -24, 1.0f);
        };

        var last = ClientSettings.Load();
        ServerUrl = last.ServerUrl;
        Username = last.Username;

        int u = System.Array.IndexOf(args, "--server");
        if (u >= 0 && u + 1 < args.Length) ServerUrl = args[u + 1];
        int q = System.Array.IndexOf(args, "--quality");   // device benchmark override
        if (q >= 0 && q + 1 < args.Length)
        {
            int idx = System.Array.IndexOf(GameSettings.QualityKeys, args[q + 1]);
            // The preset is looked up by key name first, then read as a number; unrecognised text
            // falls back to preset 1.
            GameSettings.SetQualityPreset(idx >= 0 ? idx : (int.TryParse(args[q + 1], out int n) ? n : 1));
            GameSettings.QualityOverride = true;   // the rig's setting must survive the next boot
            GameSettings.Apply(GetTree());
        }

        // Benchmark mode (test-only, no network): runs the 3D scene and dumps timings.
        int bench = System.Array.IndexOf(args, "--bench");
        if (bench >= 0 && bench + 1 < args.Length)
        {
            int bPaint = System.Array.IndexOf(args, "--boyama");   // boyama = paint
            if (bPaint >= 0 && bPaint + 1 < args.Length)
            {
                GameSettings.Painting = args[bPaint + 1] != "0";
                GameSettings.Apply(GetTree());
            }
            if (args.Contains("--leke-kapali")) Avatar.BlobsOff = true;   // blob shadows off
            int fr = System.Array.IndexOf(args, "--frames");
            // Frame counts below 30 are raised to 30. If the value is missing or not a number, 240
            // is used.
            int frames = fr >= 0 && fr + 1 < args.Length && int.TryParse(args[fr + 1], out int n) ? Math.Max(30, n) : 240;
            int pr = System.Array.IndexOf(args, "--prefix");
            int only = System.Array.IndexOf(args, "--only");
            var bm = new Bench { Dir = args[bench + 1], Frames = frames,
                Prefix = pr >= 0 && pr + 1 < args.Length ? args[pr + 1] : "", Name = "Olcum",
                Only = only >= 0 && only + 1 < args.Length ? args[only + 1] : "",
                IdleRecording = args.Contains("--bekleme-kayit"),
                AmbientRecording = args.Contains("--ortam-kayit"),
                DebugValues = args.Contains("--deger-maske") };
            // The swap is deferred because the tree is still being set up during _Ready. The
            // return skips login setup, so no network is used.
            Callable.From(() => { GetTree().CurrentScene?.QueueFree(); GetTree().Root.AddChild(bm); }).CallDeferred();
            return;
        }

        // Animation review rig (test-only, no network).
        int olcum = System.Array.IndexOf(args, "--animolcum");
        if (olcum >= 0 && olcum + 1 < args.Length)
        {
            var fr = new AnimOlcum { Output = args[olcum + 1],
                Calibrate = args.Contains("--kalibre"),
                GiantsOnly = args.Contains("--dev"),
                VurusOnly = args.Contains("--vurus"),
                OlumOnly = args.Contains("--olum"),
                NalOnly = args.Contains("--nal") };
            int shIdx = System.Array.IndexOf(args, "--shots");
            fr.Shots = shIdx >= 0 && shIdx + 1 < args.Length ? args[shIdx + 1] : "";
            fr.Name = "AnimOlcum";
            Callable.From(() => { GetTree().CurrentScene?.QueueFree(); GetTree().Root.AddChild(fr); }).CallDeferred();
            return;
        }

        int animShots = System.Array.IndexOf(args, "--animshots");
        if (animShots >= 0 && animShots + 1 < args.Length)
        {
            var sh = new AnimShots { Dir = args[animShots + 1], Name = "AnimShots" };
            Callable.From(() => { GetTree().CurrentScene?.QueueFree(); GetTree().Root.AddChild(sh); }).CallDeferred();
            return;
        }

        int armorShots = System.Array.IndexOf(args, "--armorshots");
        if (armorShots >= 0 && armorShots + 1 < args.Length)
        {
            var sh = new AnimShots { Dir = args[armorShots + 1], ArmorOnly = true, Name = "AnimShots" };
            Callable.From(() => { GetTree().CurrentScene?.QueueFree(); GetTree().Root.AddChild(sh); }).CallDeferred();
            return;
        }

        int charShots = System.Array.IndexOf(args, "--charshots");
        if (charShots >= 0 && charShots + 1 < args.Length)
        {
            int sfx = System.Array.IndexOf(args, "--sfx");
            var sh = new AnimShots { Dir = args[charShots + 1], CharOnly = true,
                Suffix = sfx >= 0 && sfx + 1 < args.Length ? args[sfx + 1] : "sonra", Name = "AnimShots" };
            Callable.From(() => { GetTree().CurrentScene?.QueueFree(); GetTree().Root.AddChild(sh); }).CallDeferred();
            return;
        }

        // Rendered-capture rigs (test-only, no network): boot straight into the 3D scene,
        // capture, quit. --preview <dir> stages preview shots; --autotest ... --screenshot
        // <dir> captures a real login.
        int prev = System.Array.IndexOf(args, "--preview");
        if (prev >= 0 && prev + 1 < args.Length)
        {
            int hour = System.Array.IndexOf(args, "--hour");
            // Parsing uses the invariant culture so "12.5" means the same on every system locale.
            // The default hour is 11.
            float onlyHour = hour >= 0 && hour + 1 < args.Length && float.TryParse(args[hour + 1],
                CultureInfo.InvariantCulture, out float h) ? h : 11f;
            int shotSet = System.Array.IndexOf(args, "--set");
            var preview = new Preview { Dir = args[prev + 1], Hour = onlyHour,
                ShotSet = shotSet >= 0 && shotSet + 1 < args.Length ? args[shotSet + 1] : "", Name = "Onizleme" };
            Callable.From(() => { GetTree().CurrentScene?.QueueFree(); GetTree().Root.AddChild(preview); }).CallDeferred();
            return;
        }

        int at = System.Array.IndexOf(args, "--autotest");
        if (at >= 0)
        {
            // Without a username, a random smoke account is made, for example "smoke48213". The
            // password argument is read only when a username is also given.
            string u2 = at + 1 < args.Length ? args[at + 1] : "smoke" + System.Random.Shared.Next(10000, 99999);
            string p = at + 2 < args.Length ? args[at + 2] : "smoke-parola-123";
            AutoTest = new AutoTest(u2, p) { Name = "AutoTest" };
            int si = System.Array.IndexOf(args, "--screenshot");
            if (si >= 0 && si + 1 < args.Length) AutoTest.ScreenshotDir = args[si + 1];
            int chi = System.Array.IndexOf(args, "--class");
            if (chi >= 0 && chi + 1 < args.Length) AutoTest.ClassChoice = args[chi + 1];
            int wi = System.Array.IndexOf(args, "--side");
            if (wi >= 0 && wi + 1 < args.Length) AutoTest.SideChoice = args[wi + 1];
            int bo = System.Array.IndexOf(args, "--body");
            if (bo >= 0 && bo + 1 < args.Length) AutoTest.BodyChoice = args[bo + 1];
            int ni = System.Array.IndexOf(args, "--name");
            if (ni >= 0 && ni + 1 < args.Length) AutoTest.CharacterName = args[ni + 1];
            int pi = System.Array.IndexOf(args, "--autoparty");
            if (pi >= 0 && pi + 1 < args.Length) AutoTest.PartyWith = args[pi + 1];

            ParseTestArgs(args, AutoTest);

            AddChild(AutoTest);
        }
    }

    /// <summary>Parses the remaining client test flags of an --autotest run onto the AutoTest
    /// node; split out so Net._Ready stays readable as flags accumulate.</summary>
    static void ParseTestArgs(string[] args, AutoTest at)
    {
        if (args.Contains("--quest")) { at.QuestMode = true; at.TimeoutSeconds = 600; }
        if (args.Contains("--armor")) { at.ArmorMode = true; }   // armor & model contract suite
        if (args.Contains("--seeother"))
        {
            at.SeeOther = true;
            // Only the word "move" directly after --seeother turns on the moving variant.
            at.SeeOtherMove = args.Length > System.Array.IndexOf(args, "--seeother") + 1
                && args[System.Array.IndexOf(args, "--seeother") + 1] == "move";
            at.TimeoutSeconds = 240;
        }
        int apk = System.Array.IndexOf(args, "--armorpick");   // which slots to equip, e.g. "2,3,4"
        if (apk >= 0 && apk + 1 < args.Length)
            at.ArmorPick = args[apk + 1].Split(',', StringSplitOptions.RemoveEmptyEntries);
        if (args.Contains("--upgrade")) { at.UpgradeMode = true; at.TimeoutSeconds = 360; }
        if (args.Contains("--craft")) { at.CraftMode = true; at.TimeoutSeconds = 420; }   // crafting suite
        if (args.Contains("--paths")) { at.PathsMode = true; at.TimeoutSeconds = 120; }
        if (args.Contains("--ulak")) { at.MailMode = true; at.TimeoutSeconds = 200; }      // in-game mail
        if (args.Contains("--boybank")) { at.BoyBankMode = true; at.TimeoutSeconds = 200; }
        if (args.Contains("--visual")) { at.VisualMode = true; }   // model/visual contract suite
        if (args.Contains("--partihud")) { at.PartyHudMode = true; }
        if (args.Contains("--lfg")) { at.LfgMode = true; at.TimeoutSeconds = 150; }   // matchmaking suite
        if (args.Contains("--destan")) { at.DestanMode = true; at.TimeoutSeconds = 120; }
        if (args.Contains("--mount")) { at.MountMode = true; at.TimeoutSeconds = 200; }   // mounts & travel
        int txi = System.Array.IndexOf(args, "--trade");
        // A following argument that starts with "--" is treated as the next flag, not as the trade
        // partner, so TradeWith stays null.
        if (txi >= 0) { at.TradeMode = true; at.TradeWith = txi + 1 < args.Length && !args[txi + 1].StartsWith("--") ? args[txi + 1] : null; at.TimeoutSeconds = 240; }
        if (args.Contains("--jump")) { at.JumpMode = true; at.TimeoutSeconds = 150; }   // movement suite
        if (args.Contains("--m29ui")) { at.UiScreens = true; at.TimeoutSeconds = 120; }
        if (args.Contains("--iconshots")) { at.IconShots = true; at.TimeoutSeconds = 240; }
        if (args.Contains("--zone2") || args.Contains("--dungeonshots"))
        {
            at.Zone2Mode = true;
            at.DungeonShots = args.Contains("--dungeonshots");
            // Each mode sets its own timeout, and the later lines override earlier ones. For
            // example, --quest --zone4 ends with 300 seconds.
            at.TimeoutSeconds = at.DungeonShots ? 300 : 150;
        }
        if (args.Contains("--zone4")) { at.Zone4Mode = true; at.TimeoutSeconds = 300; }
        int gi = System.Array.IndexOf(args, "--goto");
        if (gi >= 0)
        {
            int k = gi + 1;
            // Reads X Z pairs until a value does not parse or no pair remains. For example,
            // "--goto 1 2 3 4 --x" adds (1,2) and (3,4).
            while (k + 1 < args.Length && TryParseFloat(args[k], out float gx) && TryParseFloat(args[k + 1], out float gz))
            { at.GotoPoints.Add(new Godot.Vector2(gx, gz)); k += 2; }
            at.TimeoutSeconds = 300;
        }
        int li = System.Array.IndexOf(args, "--look");   // --look X Z
        if (li >= 0 && li + 2 < args.Length && TryParseFloat(args[li + 1], out float lx) && TryParseFloat(args[li + 2], out float lz))
            at.LookAt = new Godot.Vector2(lx, lz);
        int ti = System.Array.IndexOf(args, "--target");
        if (ti >= 0 && ti + 1 < args.Length) at.TargetTemplate = args[ti + 1];
        at.UntargetShot = System.Array.IndexOf(args, "--hedefsiz-kare") >= 0;
        int sni = System.Array.IndexOf(args, "--shotname");
        if (sni >= 0 && sni + 1 < args.Length) at.ShotName = args[sni + 1];
        int sdi = System.Array.IndexOf(args, "--shotdelay");
        if (sdi >= 0 && sdi + 1 < args.Length && TryParseFloat(args[sdi + 1], out float sd)) at.ShotDelay = sd;
        int fi = System.Array.IndexOf(args, "--frame");
        if (fi >= 0 && fi + 1 < args.Length) at.Frame = args[fi + 1].Split(',', StringSplitOptions.RemoveEmptyEntries);
        int gli = System.Array.IndexOf(args, "--glevel");   // GM level of the autotest account
        if (gli >= 0 && gli + 1 < args.Length && int.TryParse(args[gli + 1], out int gm)) at.GmLevel = gm;
        if (args.Contains("--waitcast")) at.WaitCast = true;
        int cai = System.Array.IndexOf(args, "--camera");   // --camera YAW PITCH
        if (cai >= 0 && cai + 2 < args.Length && TryParseFloat(args[cai + 1], out float cay) && TryParseFloat(args[cai + 2], out float cap))
            at.Camera = (cay, cap);
    }

    public override void _Notification(int what)
    {
        // AutoAcceptQuit is off, so without this call the window's close button would do nothing.
        if (what == NotificationWMCloseRequest) Shutdown.Quit(GetTree(), 0);
        if (what == NotificationPredelete) CloseConnection();
        if (what == NotificationPredelete) Models.Release();
    }

    /// <summary>The screen whose OnMessage receives gameplay messages right now.</summary>
    INetHandler? _handler;
    public void Register(INetHandler handler)
    {
        _handler = handler;
        // Replay happens only for the first screen to register after a ZoneEnter. Ordinary scene
        // changes do not receive cached catalogs again.
        if (!_replayOnRegister) return;
        // After a zone change, hand the cached catalogs and chat to the new zone's screen.
        _replayOnRegister = false;
        if (_catalog != null) handler.OnMessage(_catalog);
        if (_friends != null) handler.OnMessage(_friends);
        if (_craftCatalog != null) handler.OnMessage(_craftCatalog);
        if (_professions != null) handler.OnMessage(_professions);
        if (_dailies != null) handler.OnMessage(_dailies);
        // Replayed chat has SenderEntityId cleared, because entity ids from the previous zone mean
        // nothing in the new one. ToArray snapshots the log in case a handler causes more chat to
        // be added.
        foreach (var c in _chatLog.ToArray()) handler.OnMessage(c with { SenderEntityId = 0 });
    }
    /// <summary>Called by a screen on its own teardown, so deferred scene swaps in the same
    /// frame can't leave the new screen wired to an already-freed predecessor.</summary>
    public void Unregister(INetHandler handler) { if (_handler == handler) _handler = null; }

    bool _awaitingHello;
    string? _authUrl;
    AuthApi? _auth;

    /// <summary>Every screen transition goes through one fade (see Transition.cs).</summary>
    public void GoTo(string scenePath)
    {
        // The handler is dropped before the fade starts, so messages are buffered instead of
        // reaching the screen that is leaving.
        _handler = null;
        Transition.Go(scenePath, scenePath == WorldScene);
    }
    AuthApi Auth(string url)
    {
        // The client is rebuilt only when the URL changes. The trailing slash is trimmed for the
        // client but the untrimmed URL is the cache key, so "x/" and "x" each build their own
        // client.
        if (_auth == null || _authUrl != url) { _auth = new AuthApi(url.TrimEnd('/')); _authUrl = url; }
        return _auth;
    }

    public async Task RegisterAsync(string url, string user, string pass)
    {
        await Auth(url).RegisterAsync(user, pass);
        AssertMainThread("RegisterAsync");
    }

    public async Task LoginAsync(string url, string user, string pass)
    {
        ServerUrl = url;
        Username = user;
        LoginResponse res = await Auth(url).LoginAsync(user, pass);
        AssertMainThread("LoginAsync");
        if (AutoTest == null) ClientSettings.Save(url, user);   // never leak a smoke account into the main settings file

        // Any previous session is torn down before the new one starts, which also clears every
        // cache and queued message that belonged to it.
        CloseConnection();
        var conn = new GameConnection();
        // If the connect fails, the unassigned connection is disposed here before the error
        // propagates; Connection keeps its cleared value.
        try { await conn.ConnectAsync(res.GameHost, res.GamePort); }
        catch { conn.Dispose(); throw; }
        AssertMainThread("LoginAsync/connect");
        Connection = conn;
        // Set before sending Hello, so the HelloResult can never arrive while this flag is still
        // false.
        _awaitingHello = true;
        conn.Send(new Hello(24, res.Ticket));
    }

    public void Send(IMessage message, DeliveryMethod method = DeliveryMethod.ReliableOrdered)
    {
        var c = Connection;
        // Sends without a live connection are silently dropped.
        if (c != null && c.IsConnected) c.Send(message, method);
    }

    public void ReturnToLogin(string notice, bool isError = false)
    {
        CloseConnection();
        LoginNotice = notice;
        LoginNoticeIsError = isError;
        AutoTest?.OnReturnedToLogin(notice);
        GoTo(LoginScene);
    }

    public void CloseConnection()
    {
        var c = Connection;
        // Connection is cleared and all state is reset before Disconnect. Even if Disconnect
        // throws, and that error is swallowed, the client never keeps a half-closed session.
        Connection = null;
        _awaitingHello = false;
        _pending.Clear();
        Entered = null;
        MapId = 1;
        InInstance = false;
        ChangingZone = false;
        _replayOnRegister = false;
        _catalog = null;
        _friends = null;
        _craftCatalog = null;
        _professions = null;
        _dailies = null;
        _chatLog.Clear();
        if (c == null) return;
        try { c.Disconnect(); } catch (Exception) { }
        c.Dispose();
    }

    public void AssertMainThread(string where)
    {
        if (System.Environment.CurrentManagedThreadId == MainThreadId) return;
        ThreadViolations++;
        GD.PushError($"[Net] {where}: ana iş parçacığı dışında devam edildi (thread {System.Environment.CurrentManagedThreadId}).");
    }

    // Gameplay messages that arrive during hello/enter-world (e.g. the world entry snapshot,
    // possibly in the same datagram batch) are buffered in arrival order and replayed to the
    // first screen that registers, so nothing is dropped across screen creation.

    public override void _Process(double delta)
    {
        var conn = Connection;
        // TryRead is drained fully each frame before routing, so a ZoneEnter in the same batch as
        // old-zone traffic is already queued when the reorder below runs.
        if (conn != null)
            while (conn.TryRead(out IMessage? m)) _pending.Enqueue(m);

        // A ZoneEnter can arrive behind traffic for the old zone's screen —
        // jump the queue past it so the fresh world is up before anyone else hears it.
        if (ChangingZone && _handler == null)
        {
            IMessage? enterMsg = _pending.FirstOrDefault(m => m is ZoneEnter);
            // Moving ZoneEnter to the front only happens while no screen is registered; the other
            // messages keep their relative order behind it. If it is already at the head, the
            // queue is left alone.
            if (enterMsg != null && !ReferenceEquals(_pending.Peek(), enterMsg))
            {
                var rest = _pending.Where(m => !ReferenceEquals(m, enterMsg)).ToList();
                _pending.Clear();
                _pending.Enqueue(enterMsg);
                foreach (var m in rest) _pending.Enqueue(m);
            }
        }

        while (_pending.Count > 0)
        {
            IMessage head = _pending.Peek();
            // Global messages are handled even with no screen registered, so login, zone and
            // disconnect handling never waits for a screen to appear.
            if (HandleGlobal(head))
            {   // HandleGlobal may have cleared the queue — dequeue `head` only if it is still in front
                // ReturnToLogin and CloseConnection clear _pending from inside HandleGlobal; a
                // blind Dequeue would then drop a message that arrived later, or throw on an empty
                // queue.
                if (_pending.Count > 0 && ReferenceEquals(_pending.Peek(), head)) _pending.Dequeue();
                continue;
            }
            // With no screen registered, the rest of the queue stays buffered in order until
            // Register is called, rather than being dropped.
            if (_handler == null) break;
            _pending.Dequeue();
            _handler.OnMessage(head);
        }
    }

    /// <summary>Gameplay traffic that only makes sense inside the current zone.</summary>
    static bool IsZoneLocal(IMessage m) => m is Snapshot or EntitySpawn or EntityLeave
        or PositionCorrection or VitalsUpdate or CombatEvent or CastStart or CastInterrupted or SkillUsed
        or AuraApplied or AuraRemoved or Death or Respawn or TargetUpdate or Blink or BossEvent or MoveSpeed
        or EntityBoy or LevelUp or LootContents or QuestMarkers or InstanceInfo or NodeState
        or GatherChannel or GatherStop
        or MountChannel or MountChannelStop or EntityMount or EntityAppearance;

    bool _replayOnRegister;

    bool HandleGlobal(IMessage msg)
    {
        if (msg is ItemCatalog cat)
        {
            _catalog = cat;
            Armor.SetCatalog(cat);
        }
        if (msg is FriendList fl) _friends = fl;
        if (msg is FriendStatus fs && _friends != null)
            _friends = _friends with { Friends = _friends.Friends.Select(f => f.CharacterId == fs.CharacterId ? f with { Online = fs.Online } : f).ToArray() };
        if (msg is CraftingCatalog cc) _craftCatalog = cc;
        if (msg is ProfessionList pl) _professions = pl;
        if (msg is ProfessionUpdate pu && _professions != null)
        {
            // Each profession id keeps one skill entry: an update replaces the existing entry
            // rather than duplicating it. The updated skill moves to the end of the list.
            var skills = new List<ProfessionSkill>(_professions.Skills.Where(x => x.ProfessionId != pu.Skill.ProfessionId));
            skills.Add(pu.Skill);
            _professions = new ProfessionList(skills.ToArray());
        }
        if (msg is DailyTaskList dtl) _dailies = dtl;
        if (msg is DailyProgress dp && _dailies != null)
            _dailies = _dailies with { Tasks = _dailies.Tasks.Select(t => t.Index != dp.Index ? t : t with { Progress = dp.Progress }).ToArray() };
        if (msg is ChatMessage chat)
        {
            _chatLog.Add(chat);                    // kept for a screen that appears later
            // Chat is capped at the 60 most recent lines; the oldest line is removed first.
            if (_chatLog.Count > 60) _chatLog.RemoveAt(0);
        }

        // Zone-local traffic from the OLD zone is dropped while changing: its entity ids
        // mean nothing in the new zone and the screen is about to disappear anyway.
        if (ChangingZone && IsZoneLocal(msg)) return true;

        if (msg is ZoneChange zc)
        {
            // The zone server told us we're leaving.
            ChangingZone = true;
            LastZoneChange = zc;
            MapId = zc.MapId;
            GD.Print($"[Net] Bölge değişiyor: {zc.ZoneName} (bölge {zc.ZoneId}, harita {zc.MapId}, {zc.Reason})");
            AutoTest?.Log($"Bölge değişiyor → {zc.ZoneName} ({zc.Reason})");
            // Clearing the handler here makes _Process buffer everything after the ZoneChange
            // until the next screen registers.
            _handler = null;   // the current screen is leaving
            Transition.ShowLoading(Texts.ZoneLoading(zc.ZoneName));
            Sfx.Ui("portal", -4, 1.0f);
            return true;
        }
        // A ZoneEnter before any EnterWorld is not handled here; it falls through and reaches the
        // screen like ordinary traffic.
        if (msg is ZoneEnter ze && Entered != null)
        {
            ChangingZone = false;
            ZoneChanges++;
            MapId = ze.MapId;
            InInstance = ze.Instance;
            // Same character, fresh zone-local identity and a new world root.
            Entered = new EnterWorld(ze.EntityId, Entered.Character with { ZoneId = ze.ZoneId },
                ze.ZoneId, ze.Position, ze.Rotation, ze.ServerTick, ze.TickRate);
            GD.Print($"[Net] Bölgeye girildi: {ze.ZoneName} (bölge {ze.ZoneId}), varlık #{ze.EntityId}, konum ({ze.Position.X:0.#} / {ze.Position.Z:0.#})");
            // Must be set before GoTo: the new world screen calls Register, which consumes this
            // flag once and replays the caches.
            _replayOnRegister = true;   // hand the cached catalogs to the next screen
            GoTo(WorldScene);   // fade out, reload 3D, fade in — hides both sides of the swap
            return true;
        }

        switch (msg)
        {
            case ConnectionClosed closed:
                GD.Print("[Net] Bağlantı koptu: " + closed.Reason);
                ReturnToLogin(Texts.Disconnect(closed.Reason), true);
                return true;

            // A HelloResult only counts while a login is waiting for one; otherwise it falls
            // through to the screen.
            case HelloResult hr when _awaitingHello:
                _awaitingHello = false;
                if (!hr.Ok)
                {
                    ReturnToLogin(Texts.ErrorCode(hr.Error), true);
                    return true;
                }
                AccountId = hr.AccountId;
                GD.Print($"[Net] UDP oturumu doğrulandı, hesap #{hr.AccountId}");
                GoTo(CharacterSelectScene);
                return true;

            case EnterWorld e:
                Entered = e;
                // Instance zones at login are shown with map 3; any other zone id is used directly
                // as the map id.
                MapId = GameConstants.IsInstanceZone(e.ZoneId) ? 3 : e.ZoneId;
                InInstance = false;
                ChangingZone = false;
                LastZoneChange = null;   // an instance's login entry is not a zone change
                GD.Print($"[Net] Dünyaya girildi: varlık #{e.EntityId}, konum ({e.Position.X:0.#} / {e.Position.Y:0.#} / {e.Position.Z:0.#})");
                GoTo(WorldScene);
                return true;
        }
        return false;
    }

    internal static bool TryParseFloat(string s, out float v) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
}
