// Stand-in for the game's server: the UDP side (LiteNetLib) and the single-threaded game loop.
// Every message is handled on the loop thread, so the world needs no locks.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;
using LiteNetLib;

namespace Evvelia.Server;

/// <summary>One connected client.</summary>
public sealed class Session
{
    public Session(NetPeer peer) => Peer = peer;
    public NetPeer Peer { get; }
    public long? AccountId { get; set; }
    public Player? Player { get; set; }
}

public sealed partial class Game : INetEventListener
{
    public const int ProtocolVersion = 24;
    public const int TickRate = 20;

    readonly Accounts _accounts;
    readonly int _port;
    readonly NetManager _net;
    readonly Dictionary<int, Session> _sessions = new();
    readonly Dictionary<long, List<Character>> _charactersByAccount = new();
    readonly Dictionary<string, Character> _charactersByName = new();
    readonly Dictionary<int, Zone> _zones = new();
    readonly Stopwatch _clock = Stopwatch.StartNew();
    long _nextCharacterId = 1000;

    public Game(Accounts accounts, int port)
    {
        _accounts = accounts;
        _port = port;
        _net = new NetManager(this) { AutoRecycle = true, DisconnectTimeout = 15000 };
        Register();
    }

    // Each job group lives in its own Game.*.cs file and hooks itself in here: its requests, what
    // it sends on entering a zone, what a kill means to it, and its per-tick work.
    readonly List<Func<Player, IMessage, bool>> _handlers = new();
    readonly List<Action<Player>> _onEnterZone = new();
    readonly List<Action<Player, Npc>> _onKill = new();
    readonly List<Action<double>> _onTick = new();
    readonly List<Action<Player>> _onLevel = new();
    readonly List<Action<Player>> _onLeave = new();
    readonly Dictionary<string, Action<Player, string[]>> _gm = new();

    void Register()
    {
        _handlers.Add(HandleCore);
        RegisterGm();
        RegisterCombat();
        RegisterItems();
        RegisterQuests();
        RegisterSmith();
        RegisterCraft();
        RegisterMounts();
        RegisterPaths();
        RegisterMail();
        RegisterAchievements();
        RegisterBoy();
        RegisterSocial();
        RegisterTrade();
        RegisterZones();
    }

    partial void RegisterGm();
    partial void RegisterCombat();
    partial void RegisterItems();
    partial void RegisterQuests();
    partial void RegisterSmith();
    partial void RegisterCraft();
    partial void RegisterMounts();
    partial void RegisterPaths();
    partial void RegisterMail();
    partial void RegisterAchievements();
    partial void RegisterBoy();
    partial void RegisterSocial();
    partial void RegisterTrade();
    partial void RegisterZones();

    /// <summary>A GM command, e.g. <c>akçe</c>: handler(player, words after the command).</summary>
    public void Gm(string command, Action<Player, string[]> handler) => _gm[command] = handler;
    public void OnEnterZone(Action<Player> hook) => _onEnterZone.Add(hook);
    public void OnKill(Action<Player, Npc> hook) => _onKill.Add(hook);
    public void OnTick(Action<double> hook) => _onTick.Add(hook);
    /// <summary>Before a player leaves the world (log out, disconnect, another character).</summary>
    public void OnLeaveWorld(Action<Player> hook) => _onLeave.Add(hook);
    /// <summary>After a player's level changed (XP or GM): groups resend what depends on it.</summary>
    public void OnLevelChanged(Action<Player> hook) => _onLevel.Add(hook);

    /// <summary>Sets the level, tells the zone and resends the player's stats.</summary>
    public void SetLevel(Player p, int level)
    {
        p.Character.Level = Math.Clamp(level, 1, Content.MaxLevel);
        p.Character.Xp = 0;
        Broadcast(p.Zone, new LevelUp(p.Id, p.Character.Level));
        Send(p, p.Stats());
        foreach (var h in _onLevel) h(p);
    }

    /// <summary>Moves a player within its zone (a hard snap on the client).</summary>
    public void Teleport(Player p, float x, float z)
    {
        p.X = Math.Clamp(x, 0, Content.MapSize);
        p.Z = Math.Clamp(z, 0, Content.MapSize);
        Send(p, new PositionCorrection(p.AckSeq, new Vec3(p.X, float.NaN, p.Z), p.Rotation));
    }
    public void Handles(Func<Player, IMessage, bool> handler) => _handlers.Add(handler);

    /// <summary>Tells every group that <paramref name="killer"/> killed <paramref name="victim"/>.</summary>
    public void Killed(Player killer, Npc victim) { foreach (var h in _onKill) h(killer, victim); }

    public long Tick { get; private set; }
    public double Now => _clock.Elapsed.TotalSeconds;

    public void Start()
    {
        if (!_net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, _port))
            throw new InvalidOperationException($"UDP {_port} açılamadı.");
        foreach (int map in Content.Maps) _zones[map] = new Zone(this, map);
    }

    public void Run(CancellationToken stop)
    {
        double next = Now;
        while (!stop.IsCancellationRequested)
        {
            _net.PollEvents();
            if (Now >= next)
            {
                next += 1.0 / TickRate;
                Tick++;
                foreach (var z in _zones.Values.ToArray()) z.Update(1.0 / TickRate);
                foreach (var t in _onTick) t(1.0 / TickRate);
            }
            Thread.Sleep(2);
        }
        _net.Stop();
    }

    public Zone ZoneOf(int map) => _zones[map];

    public void Send(Session s, IMessage m) => s.Peer.Send(Codec.Encode(m), DeliveryMethod.ReliableOrdered);
    public void Send(Player p, IMessage m) { if (p.Session != null) Send(p.Session, m); }

    // ---- connection ----

    void INetEventListener.OnConnectionRequest(ConnectionRequest request)
    {
        if (request.Data.TryGetString(out string key) && key == GameConnection.ConnectionKey) request.Accept();
        else request.Reject(Encoding.UTF8.GetBytes(ErrorCodes.BadVersion));
    }

    void INetEventListener.OnPeerConnected(NetPeer peer) => _sessions[peer.Id] = new Session(peer);

    void INetEventListener.OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        if (!_sessions.Remove(peer.Id, out var s)) return;
        if (s.Player is { } p) LeaveWorld(p);
    }

    void INetEventListener.OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod method)
    {
        if (!_sessions.TryGetValue(peer.Id, out var s)) return;
        var msg = Codec.TryDecode(reader.GetRemainingBytesSpan());
        if (msg == null) return;
        try { Handle(s, msg); }
        catch (Exception e) { Console.Error.WriteLine($"[sunucu] {msg.GetType().Name}: {e}"); }
    }

    void INetEventListener.OnNetworkError(IPEndPoint endPoint, SocketError socketError) { }
    void INetEventListener.OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader, UnconnectedMessageType messageType) { }
    void INetEventListener.OnNetworkLatencyUpdate(NetPeer peer, int latency) { }

    // ---- messages ----

    void Handle(Session s, IMessage msg)
    {
        if (msg is Hello hello) { OnHello(s, hello); return; }
        if (s.AccountId is not long account)
        {
            Send(s, new ErrorMessage(ErrorCodes.NotAuthenticated, "Önce Hello gerekli."));
            return;
        }
        switch (msg)
        {
            case CharacterListRequest: Send(s, new CharacterList(CharactersOf(account).Select(c => c.Summary()).ToArray())); return;
            case CreateCharacter cc: OnCreateCharacter(s, account, cc); return;
            case SelectCharacter sc: OnSelectCharacter(s, account, sc); return;
        }
        if (s.Player is not { } p)
        {
            Send(s, new ErrorMessage(ErrorCodes.InvalidState, "Dünyada değilsin."));
            return;
        }
        if (!HandleInWorld(p, msg))
            Console.Error.WriteLine($"[sunucu] işlenmeyen ileti: {msg.GetType().Name}");
    }

    void OnHello(Session s, Hello hello)
    {
        if (hello.ProtocolVersion != ProtocolVersion) { Send(s, new HelloResult(false, ErrorCodes.BadVersion, 0)); return; }
        if (_accounts.Redeem(hello.Ticket) is not long account) { Send(s, new HelloResult(false, ErrorCodes.BadTicket, 0)); return; }
        s.AccountId = account;
        Send(s, new HelloResult(true, "", account));
    }

    List<Character> CharactersOf(long account) =>
        _charactersByAccount.TryGetValue(account, out var list) ? list : _charactersByAccount[account] = new();

    public Character? CharacterNamed(string name) =>
        _charactersByName.GetValueOrDefault(NameRules.ToNameKey(name ?? ""));

    void OnCreateCharacter(Session s, long account, CreateCharacter cc)
    {
        var mine = CharactersOf(account);
        string? error = !NameRules.IsValidCharacterName(cc.Name) ? ErrorCodes.InvalidName
            : cc.Side == Side.None || !Enum.IsDefined(cc.Side) || cc.Class == CharacterClass.None || !Enum.IsDefined(cc.Class) ? ErrorCodes.Malformed
            : _charactersByName.ContainsKey(NameRules.ToNameKey(cc.Name)) ? ErrorCodes.NameTaken
            : mine.Count >= 3 ? ErrorCodes.TooManyCharacters
            : null;
        if (error != null) { Send(s, new CreateCharacterResult(false, error, null!)); return; }
        var c = new Character(_nextCharacterId++, account, cc.Name, cc.Side, cc.Class, cc.BodyType);
        Content.StartingKit(c);
        mine.Add(c);
        _charactersByName[NameRules.ToNameKey(c.Name)] = c;
        Send(s, new CreateCharacterResult(true, "", c.Summary()));
    }

    void OnSelectCharacter(Session s, long account, SelectCharacter sc)
    {
        var c = CharactersOf(account).FirstOrDefault(x => x.Id == sc.CharacterId);
        if (c == null) { Send(s, new ErrorMessage(ErrorCodes.NotFound, "Karakter yok.")); return; }
        if (s.Player != null) LeaveWorld(s.Player);
        var p = new Player(this, s, c);
        s.Player = p;
        var zone = ZoneOf(c.ZoneId);
        var (x, z) = c.Position ?? Content.CampOf(c.Side);
        zone.Add(p, x, z, c.Rotation);
        Send(p, new EnterWorld(p.Id, c.Summary(), zone.Id, new Vec3(p.X, float.NaN, p.Z), p.Rotation, Tick, TickRate));
        SendZoneState(p);
        Console.WriteLine($"[sunucu] {c.Name} dünyaya girdi (bölge {zone.Id}, #{p.Id})");
    }

    /// <summary>What a player needs after entering a zone (on login and after every zone change).</summary>
    public void SendZoneState(Player p)
    {
        Send(p, p.Stats());
        Send(p, Content.Catalog);
        Send(p, p.Character.Inventory());
        Send(p, new TimeOfDay(Content.Hour(Now), Content.DayLengthSeconds, GameConstants.IsNight(Content.Hour(Now))));
        Send(p, new EntitySpawn(p.Zone.Entities.Where(e => e != p).Select(e => e.Info()).ToArray()));
        foreach (var h in _onEnterZone) h(p);
    }

    void LeaveWorld(Player p)
    {
        foreach (var h in _onLeave) h(p);
        var c = p.Character;
        c.ZoneId = p.Zone.Id;
        c.Position = (p.X, p.Z);
        c.Rotation = p.Rotation;
        p.Zone.Remove(p);
        if (p.Session != null) p.Session.Player = null;
    }

    /// <summary>In-world requests; false when nobody handles the message.</summary>
    bool HandleInWorld(Player p, IMessage msg)
    {
        foreach (var h in _handlers)
            if (h(p, msg)) return true;
        return false;
    }

    bool HandleCore(Player p, IMessage msg)
    {
        switch (msg)
        {
            case MoveInput mi:
                p.Move(mi);
                return true;
            case ChatSend cs:
                OnChat(p, cs);
                return true;
            case UiOpened:
                return true;   // telemetry: nothing to answer
        }
        return false;
    }

    void OnChat(Player p, ChatSend cs)
    {
        string text = ChatRules.Sanitize(cs.Text ?? "");
        if (text.Length == 0) { Send(p, new ChatError(ChatErrorCodes.Empty)); return; }
        if (text.Length > 200) { Send(p, new ChatError(ChatErrorCodes.TooLong)); return; }
        IEnumerable<Player> audience;
        string target = "";
        switch (cs.Channel)
        {
            case ChatChannel.Say:
            case ChatChannel.Shout:
                audience = p.Zone.Players;
                break;
            case ChatChannel.Side:
                audience = AllPlayers.Where(o => o.Character.Side == p.Character.Side);
                break;
            case ChatChannel.Whisper:
                var to = AllPlayers.FirstOrDefault(o => NameRules.ToNameKey(o.Name) == NameRules.ToNameKey(cs.TargetName ?? ""));
                if (to == null) { Send(p, new ChatError(ChatErrorCodes.NotOnline)); return; }
                if (to == p) { Send(p, new ChatError(ChatErrorCodes.InvalidTarget)); return; }
                target = to.Name;
                audience = new[] { p, to };
                break;
            default:
                if (ChatAudience(p, cs.Channel) is not { } group) return;
                audience = group;
                break;
        }
        var line = new ChatMessage(cs.Channel, p.Id, p.Name, p.Character.Side, text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), target);
        // The whisper's target gets no target name: that is how the client knows whom /r answers.
        foreach (var o in audience) Send(o, o != p && cs.Channel == ChatChannel.Whisper ? line with { TargetName = null! } : line);
    }

    /// <summary>Party and Boy chat; null (after an error to the sender) when there is none.</summary>
    IEnumerable<Player>? ChatAudience(Player p, ChatChannel channel)
    {
        switch (channel)
        {
            case ChatChannel.Party: return PartyChatAudience(p);
            case ChatChannel.Boy: return BoyChatAudience(p);
        }
        Send(p, new ChatError(ChatErrorCodes.InvalidChannel));
        return null;
    }

    public IEnumerable<Player> AllPlayers => _zones.Values.SelectMany(z => z.Players);

    /// <summary>Whether a townsperson (merchant, NPC or quest giver) with that id stands within
    /// <paramref name="range"/>: where resets of stats and paths are done.</summary>
    public static bool TownspersonNear(Player p, long id, float range) =>
        p.Zone.Find(id) is Npc { Kind: EntityKind.Merchant or EntityKind.Npc or EntityKind.QuestGiver } npc && p.DistanceTo(npc) <= range;

    /// <summary>To every player in the zone.</summary>
    public void Broadcast(Zone z, IMessage m) { foreach (var p in z.Players) Send(p, m); }

    /// <summary>To every player within <paramref name="range"/> of the entity (itself included).</summary>
    public void SendNear(Entity e, IMessage m, float range = 60)
    {
        foreach (var p in e.Zone.Players)
            if (p == e || p.DistanceTo(e) <= range) Send(p, m);
    }

    /// <summary>Sends the changed bag/equipment slots.</summary>
    public void SendSlots(Player p, IEnumerable<ItemSlotInfo> slots)
    {
        var list = slots.ToArray();
        if (list.Length > 0) Send(p, new InventoryUpdate(list));
    }

    /// <summary>Changes the player's gold and tells them why.</summary>
    public void AddGold(Player p, long delta, string reason)
    {
        p.Character.Gold += delta;
        Send(p, new GoldUpdate(p.Character.Gold, delta, reason));
    }
}
