/*
 * Drives the client side of social play, trading and a scripted zone-change smoke test inside the
 * World node. Chat lines typed by the player go through ChatCommands.Parse in SubmitChat and end
 * up as network messages or local UI actions. Server replies come in through OnSocialMessage and
 * update SocialUi, the chat log and the party nameplates. Zone2Step is a staged state machine.
 * Each call checks the current map against at.Zone2Stage, acts, and moves the stage forward before
 * a teleport or portal changes the zone. A watchdog fails the test if the stage has not moved
 * within SmokeStepSeconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Client;

public partial class World : Node3D, INetHandler
{
    /// <summary>
    /// Each call handles one stage. The GM teleport or portal it triggers is expected to lead to
    /// the next call. Stage order is 0→1, then 2→4→5 when DungeonShots is set, otherwise 3. Stages
    /// 3 and 5 both end the test on map 1.
    /// </summary>
    async Task Zone2Step(AutoTest at)
    {
        // Gives the new zone's entities time to arrive before they are counted or photographed.
        await Wait(2.0);
        var map = Net.I.MapId;
        at.Phase = $"zone2:{at.Zone2Stage}:{map}";
        at.Log($"zone2 aşama {at.Zone2Stage}: {GameConstants.ZoneName(_enter.ZoneId)} (bölge {_enter.ZoneId}, harita {map}), konum {_pos}");
        switch (at.Zone2Stage)
        {
            // If the map is not yet 1, a teleport is sent and the stage stays 0, so a later call
            // checks the map again and only then moves on.
            case 0:
                if (map != 1) Gm("/gm ışınla 66 70 1");
                else
                {
                    if (at.DungeonShots) Gm("/gm seviye " + _enter.Character.Name + " 20");
                    await Wait(1.0);
                    at.Zone2Stage = 1;
                    Gm("/gm ışınla 128 214 2");
                }
                break;
            case 1:
                if (map != 2)
                    throw new InvalidOperationException($"Erlik'in Eşiği bekleniyordu (harita {map})");
                // Sunucu Sarığ Kam'ı ve geçidi göndermiş olmalı — aksi hâlde test yargı veremez.
                bool queen = await WaitFor(() => _remotes.Values.Any(r => r.Avatar.Kind == EntityKind.QuestGiver && r.Avatar.TemplateId == "erlik_sarig_kam")
                                                 && _remotes.Values.Count(r => r.Avatar.Kind == EntityKind.Portal) >= 1, SmokeChatSeconds);
                at.Log($"Eşik: Sarığ Kam {(queen ? "görüldü" : "GÖRÜLMEDİ")}, geçitler: " +
                    string.Join(", ", _remotes.Values.Where(r => r.Avatar.Kind == EntityKind.Portal).Select(r => r.Avatar.DisplayName)));
                if (!queen) throw new InvalidOperationException("Eşiğin görev vereni ya da geçidi görülmedi");
                _camera.Yaw = 0.55f; _camera.Distance = 12f; _camera.Pitch = 0.3f;
                await at.Shot("27_erlik_esigi", 2.0);
                if (at.DungeonShots)
                {
                    // The stage is set before walking to the gate, so the call that follows the
                    // portal's zone change finds stage 2.
                    at.Zone2Stage = 2;
                    Gm("/gm ışınla 128 34");
                    // Geçide yürü, sonra portala dokun.
                    bool atGate = await WaitFor(() => FlatDistance.FlatDistanceTo(_pos, new Vector3(128, 0, 34)) < 3f, 8);
                    var gate = _remotes.Values.Select(r => r.Avatar).FirstOrDefault(a => a.Kind == EntityKind.Portal && a.TemplateId == "erlik_kapisi");
                    if (!atGate || gate == null) throw new InvalidOperationException("Erlik'in Kapısı'na varılamadı");
                    _camera.Yaw = 0.35f; _camera.Distance = 17f; _camera.Pitch = 0.22f;
                    await at.Shot("27b_erlik_kapisi", 2.0);
                    InteractPortal(gate);
                }
                else { at.Zone2Stage = 3; Gm("/gm ışınla 66 70 1"); }
                break;
            case 2:
                // The dungeon must be both map 3 and a flagged instance. Either one alone is
                // treated as a failure.
                if (map != 3 || !Net.I.InInstance)
                    throw new InvalidOperationException($"zindan bekleniyordu (harita {map})");
                // _instance is filled by InstanceInfo. The encounter log below reads it, so it
                // must exist first.
                if (!await WaitFor(() => _instance != null, 6)) throw new InvalidOperationException("InstanceInfo gelmedi");
                at.Log($"Zindan örneği {_enter.ZoneId}: {string.Join(", ", _instance.Encounters.Select(e => $"{e.Name} {e.State} {e.Alive}/{e.Total}"))}");
                Gm("/gm ışınla 128 203");
                await WaitFor(() => FlatDistance.FlatDistanceTo(_pos, new Vector3(128, 0, 203)) < 3f, 6);
                _camera.Yaw = 0.12f; _camera.Distance = 13f; _camera.Pitch = 0.5f;
                await at.Shot("28_zindan", 2.5);
                Gm("/gm ışınla 128 55");
                await WaitFor(() => FlatDistance.FlatDistanceTo(_pos, new Vector3(128, 0, 55)) < 3f, 6);
                // The boss is looked up by template only after the player stands near (128, 55),
                // because it has to be among _remotes before it can be targeted.
                bool spawned = await WaitFor(() => _remotes.Values.Any(r => r.Avatar.TemplateId == "erlik_yasavulu"), 6);
                var yasavul = spawned ? _remotes.Values.Select(r => r.Avatar).First(a => a.TemplateId == "erlik_yasavulu") : null;
                if (yasavul == null) throw new InvalidOperationException("Erlik'in Yasavulu görülmedi");
                SelectTarget(yasavul.EntityId);
                Gm("/gm ışınla 128 41");
                await WaitFor(() => FlatDistance.FlatDistanceTo(_pos, new Vector3(128, 0, 41)) < 3f, 6);
                SetAutoAttack(true, true);
                // A telegraph of this skill with a negative EndAt is what the check takes as the
                // interruptible chant having started. The wait can last up to SmokeLingerSeconds.
                bool chant = await WaitFor(() => _telegraphs.Any(t => t.Skill == "yasavul_erlik_cagrisi" && t.EndAt < 0),
                                           SmokeLingerSeconds);
                at.Log($"Yasavul: kesilebilir dua {(chant ? "başladı" : "GÖRÜLMEDİ")}, can {yasavul.Hp}/{yasavul.MaxHp}");
                _camera.Yaw = 0.25f; _camera.Distance = 19f; _camera.Pitch = 0.55f;
                // The screenshot delay is longer when the chant was seen (1.6 s against 0.5 s), so
                // the telegraph is in the frame.
                await at.Shot("29_yasavul", chant ? 1.6 : 0.5);
                SetAutoAttack(false, true);
                // Stage 4 is set before InstanceLeave, so the return to map 2 is checked by case
                // 4.
                at.Zone2Stage = 4;
                Net.I.Send(new InstanceLeave(), LiteNetLib.DeliveryMethod.ReliableOrdered);
                break;
            case 4:
                if (map != 2)
                    throw new InvalidOperationException($"zindandan Eşiğe dönülmeliydi (harita {map})");
                at.Zone2Stage = 5;
                Gm("/gm ışınla 66 70 1");
                break;
            case 3:
            case 5:
                if (map != 1)
                    throw new InvalidOperationException($"Ötüken Eteği'ne dönülmeliydi (harita {map})");
                at.Finish(true, $"zone2 bölge_değişimi={Net.I.ZoneChanges} zindan={(at.DungeonShots ? "evet" : "hayır")} geçit_hatası={_instanceErrors}");
                return;
        }
        // Watchdog: if no later call has changed the stage after SmokeStepSeconds, and the node is
        // still live and the test still running, the zone change is treated as never having
        // happened.
        int stage = at.Zone2Stage;
        await Wait(SmokeStepSeconds);
        if (IsInstanceValid(this) && IsInsideTree() && at.Zone2Stage == stage && !at.Done)
            at.Finish(false, $"zone2: bölge değişmedi (aşama {stage})");
    }

    /// <summary>
    /// async void cannot pass exceptions to a caller, so every failure thrown by Zone4Step becomes
    /// a failed test here instead.
    /// </summary>
    private async void Zone4Smoke(AutoTest at)
    {
        try { await Zone4Step(at); }
        catch (Exception ex) { at.Finish(false, $"zone4: {ex.GetType().Name}: {ex.Message}"); }
    }

    /// <summary>
    /// Returns null when no visible portal has this template id.
    /// </summary>
    Avatar FindPortal(string id) =>
        _remotes.Values.Select(r => r.Avatar).FirstOrDefault(a => a.Kind == EntityKind.Portal && a.TemplateId == id);

    // --- Sosyal: parti + arkadaşlar + sohbet ---

    void InitSocial()
    {
        // SocialUi gets the local character id, entity id and name, so it can tell the player
        // apart from others in party and chat data.
        _social = new SocialUi { Name = "Sosyal", PartySlot = _hud.PartySlot, MyCharacterId = _enter.Character.Id, MyEntityId = _enter.EntityId, MyName = _enter.Character.Name };
        AddChild(_social);
        _social.Chat.Submitted += SubmitChat;
        var chat = _social.Chat;
        // Captures the chat node itself and returns an empty rect once it is freed or hidden, so
        // WindowManager never reads a dead or invisible control.
        WindowManager.ChatRect = () => IsInstanceValid(chat) && chat.IsVisibleInTree() ? chat.GetGlobalRect() : default;
        // Clicking a name link produced by FormatChat opens the name menu at the mouse.
        _social.Chat.NameClicked += (name) => _social.ShowNameMenu(name, GetViewport().GetMousePosition());
        _social.WhisperRequested += StartWhisper;
        _social.TargetRequested += (id) => SelectTarget(id);
        _social.Notice += (text) => _social.Chat.System(text);
        _social.Chat.System($"Ötüken Eteği'ne hoş geldin. {Keybinds.Label(GameAction.Chat)}: sohbet · /yardım: komutlar · {Keybinds.Label(GameAction.Help)}: bütün tuşlar.");
    }

    /// <summary>
    /// Only valid after InitSocial has created _social.
    /// </summary>
    private ChatUi Chat => _social.Chat;

    /// <summary>
    /// Returns true when the key was used, so the caller can stop processing it.
    /// </summary>
    bool HandleSocialKey(InputEventKey k)
    {
        var code = k.PhysicalKeycode;
        // Short-circuit: an open menu is closed first. The friends panel closes only when no menu
        // was open. When neither was open the key is passed on.
        if (code == Key.Escape) return _social.CloseMenu() || _social.CloseFriends();
        if (Keybinds.Is(GameAction.Chat, code)) { Chat.Open(""); return true; }
        if (Keybinds.Is(GameAction.Friends, code)) { _social.ToggleFriends(); return true; }
        // Checked by character rather than physical key, so '/' works on any layout and opens chat
        // with the slash already typed.
        if (k.Unicode == '/') { Chat.Open("/"); return true; }
        return false;
    }

    // Kendimiz ve düşman dışındaki oyuncular için oyuncu menüsü.
    private bool TryPlayerMenu(Avatar a, Vector2 at)
    {
        // Returns false for non-players, the player's own avatar and hostiles, so the caller can
        // treat the click some other way.
        if (a.Kind != EntityKind.Player || a == _player || IsHostile(a)) return false;
        _social.ShowPlayerMenu(a.DisplayName, a.EntityId, at);
        return true;
    }

    void StartWhisper(string name)
    {
        if (SocialUi.NameEquals(name, _enter.Character.Name)) return; // kendine
        // The trailing space leaves the cursor ready for the message text.
        Chat.Open($"/f {name} ");
    }

    void SubmitChat(string line)
    {
        // The current channel, target and last whisperer are passed in, so plain text and reply
        // commands can resolve against them.
        var cmd = ChatCommands.Parse(line, _chatChannel, _chatTarget, _lastWhisperer);
        switch (cmd.Kind)
        {
            case ChatCommandKind.Send:
                Net.I.Send(new ChatSend(cmd.Channel, cmd.Text, cmd.Target), LiteNetLib.DeliveryMethod.ReliableOrdered);
                // Counted only for sends made from here. SocialSummary reports this number.
                _chatSent++;
                break;
            case ChatCommandKind.SetChannel:
                _chatChannel = cmd.Channel; _chatTarget = cmd.Target;
                Chat.SetChannelTag(_chatChannel, _chatTarget);
                // Reopens the input box so the player can type on the new channel right away.
                Chat.Open(""); // sohbeti aç
                break;
            case ChatCommandKind.Trade: RequestTrade(cmd.Target); break;
            case ChatCommandKind.Invite: _social.Invite(cmd.Target); break;
            case ChatCommandKind.Leave:
                // Refused locally when there is no party, so no leave request reaches the server.
                if (_social.Party == null) Chat.System(Texts.PartyError("not_in_party"));
                else _social.Leave();
                break;
            case ChatCommandKind.FriendAdd: _social.AddFriend(cmd.Target); break;
            case ChatCommandKind.FriendRemove: _social.RemoveFriend(cmd.Target); break;
            case ChatCommandKind.Gm: Net.I.Send(new GmCommand(cmd.Text), LiteNetLib.DeliveryMethod.ReliableOrdered); break;
            case ChatCommandKind.Feedback:
                // Son sohbet satırları kanıt olarak eklenir.
                Net.I.Send(new FeedbackSubmit(
                    cmd.Target == "hata" ? FeedbackKind.Bug : FeedbackKind.Request,
                    cmd.Text, "protokol 24", Chat.RecentPlain(20)), LiteNetLib.DeliveryMethod.ReliableOrdered);
                break;
            case ChatCommandKind.Help:
                Chat.System("Komutlar: /s Söz · /h Haykırış · /t Taraf · /b Boy · /p Parti · " +
                    "/f <ad> <mesaj> Fısıltı · /r yanıtla · /davet <ad> · /takas <ad> · /ayrıl · /arkadaş <ad> · /sil <ad> · " +
                    "/geribildirim <metin> · /hata <metin> · /gm <komut> (GM). Tuşlar: G boy, P skor tablosu");
                break;
            case ChatCommandKind.Error:
                Chat.System(cmd.Text);
                break;
        }
    }

    /// <summary>
    /// Returns false for unknown message types, so other handlers can try them.
    /// </summary>
    bool OnSocialMessage(IMessage message)
    {
        switch (message)
        {
            case ChatMessage chat: OnChat(chat); return true;
            case ChatError err:
                _chatErrors++;
                Chat.System(Texts.ChatError(err.Code));
                SmokeLog("Sohbet hatası: " + err.Code);
                return true;
            case PartyInviteReceived inv:
                _social.ShowInvite(inv);
                Chat.System($"{inv.FromName} seni partisine çağırıyor.");
                Sfx.Play(this, "ui_click", -6.0f, 0.05f, "SFX");
                // Under autotest the invite is accepted after 0.8 s, with no button press needed.
                if (Net.I.AutoTest is { } atInv) // otomatik testte daveti kabul et
                {
                    atInv.Log("Parti daveti: " + inv.FromName + " → kabul");
                    GetTree().CreateTimer(0.8).Timeout += _social.AcceptInvite;
                }
                return true;
            case PartyUpdate pu: OnPartyUpdate(pu); return true;
            case PartyDisbanded disb:
                _social.SetParty(null);
                RefreshPartyNameplates();
                Chat.System(Texts.PartyDisbanded(disb.Reason));
                // A party channel with no party is no longer valid, so chat falls back to Say.
                if (_chatChannel == ChatChannel.Party) SetChatChannel(ChatChannel.Say);
                SmokeLog("Parti bitti: " + disb.Reason);
                return true;
            case PartyError pe:
                Chat.System(Texts.PartyError(pe.Code));
                // Expired and declined invites are routine, so they go to chat only. Other party
                // errors also flash on the HUD for 2.5 s.
                if (pe.Code is not ("invite_expired" or "invite_declined"))
                    _hud.Error(Texts.PartyError(pe.Code), 2.5);
                SmokeLog("Parti hatası: " + pe.Code);
                return true;
            case FriendList fl:
                _social.SetFriends(fl.Friends);
                SmokeLog($"Arkadaş listesi: {fl.Friends.Length} kişi");
                return true;
            case FriendStatus fs:
                _social.SetFriendOnline(fs.CharacterId, fs.Online);
                Chat.System(Texts.FriendOnline(fs.Name, fs.Online));
                return true;
            case FriendError fe:
                Chat.System(Texts.FriendError(fe.Code));
                _hud.Error(Texts.FriendError(fe.Code), 2.5);
                return true;
            default: return false;
        }
    }

    void SetChatChannel(ChatChannel ch, string target = null)
    {
        _chatChannel = ch; _chatTarget = target;
        Chat.SetChannelTag(ch, target);
    }

    void OnChat(ChatMessage m)
    {
        _chatReceived++;
        // Matching by entity id or by name counts a message as the player's own even when only one
        // of the two fields matches.
        bool mine = m.SenderEntityId == _enter.EntityId
                    || SocialUi.NameEquals(m.SenderName, _enter.Character.Name);
        // Counts the server echoing the player's own Say lines back.
        if (mine && m.Channel == ChatChannel.Say) _chatOwnSayEchoes++;
        // A whisper that carries a TargetName is an echo of one the player sent. Only incoming
        // ones without it become the /r reply target.
        if (m.Channel == ChatChannel.Whisper && !mine && m.TargetName == null)
            _lastWhisperer = m.SenderName;
        Chat.Add(m.Channel, FormatChat(m, mine));
        if (m.Channel is ChatChannel.Say or ChatChannel.Shout)
        {
            // A speech bubble shows only when the sender's avatar is currently known.
            var a = Find(m.SenderEntityId);
            if (a != null) a.ShowSpeech(m.Text, m.Channel == ChatChannel.Shout);
        }
        SmokeLog($"Sohbet [{Texts.ChannelName(m.Channel)}] {m.SenderName}: {m.Text}");
    }

    // Zaman soluk, metin kanal renginde.
    static string FormatChat(ChatMessage m, bool mine)
    {
        // Names are wrapped in url tags so ChatUi can report a click on them. The name and the
        // text are escaped, so player input cannot add its own markup.
        string Name(string n) => $"[url={n}][b]{ChatUi.Escape(n)}[/b][/url]";
        // Server time is in Unix milliseconds and is shown in local time, e.g. 14:05.
        var time = DateTimeOffset.FromUnixTimeMilliseconds(m.Timestamp).ToLocalTime().ToString("HH:mm");
        var color = ChatUi.ChannelColor(m.Channel).ToHtml(false);
        var text = ChatUi.Escape(m.Text);
        string body = m.Channel switch
        {
            ChatChannel.System => "[Sistem] " + text,
            ChatChannel.Say => $"{Name(m.SenderName)}: {text}",
            ChatChannel.Shout => $"{Name(m.SenderName)} haykırıyor: {text}",
            ChatChannel.Side => $"[Taraf] {Name(m.SenderName)}: {text}",
            ChatChannel.Boy => $"[Boy] {Name(m.SenderName)}: {text}",
            ChatChannel.Party => $"[Parti] {Name(m.SenderName)}: {text}",
            ChatChannel.Whisper => m.TargetName != null && mine
                ? $"{Name(m.TargetName)} adlı kişiye: {text}"
                : $"{Name(m.SenderName)} fısıldıyor: {text}",
            _ => text
        };
        // The time stays in a fixed muted colour, and the body takes the colour of its channel,
        // written as hex without alpha.
        return $"[color=#7d877b]{time}[/color] [color=#{color}]{body}[/color]";
    }

    void OnPartyUpdate(PartyUpdate pu)
    {
        var old = _social.Party;
        _social.SetParty(pu);
        RefreshPartyNameplates();
        // A null old party, or one with a different PartyId, counts as joining. The join text is
        // posted and the member-by-member diff is skipped.
        if (old == null || old.PartyId != pu.PartyId)
        {
            Chat.System(pu.Members.Length > 0
                ? "Partiye katıldın (" + string.Join(", ", pu.Members.Select(m => m.Name)) + ")."
                : "Partiye katıldın.");
            SmokeLog($"Parti: {pu.Members.Length} kişi, lider #{pu.LeaderCharacterId}");
            // Otomatik testte lider olmayan üye partiye selam verir.
            if (Net.I.AutoTest is { PartyWith: null, Done: false } at && pu.LeaderCharacterId != _enter.Character.Id)
                GetTree().CreateTimer(1.2).Timeout += () =>
                    SubmitChat("/p Selam, geldim! Yanındayım.");
            return;
        }
        // Diff by CharacterId. Members in the new list but not the old one joined, and the reverse
        // below left.
        foreach (var m in pu.Members.Where(m => old.Members.All(o => o.CharacterId != m.CharacterId)))
            Chat.System($"{m.Name} partiye katıldı.");
        foreach (var o in old.Members.Where(o => pu.Members.All(m => m.CharacterId != o.CharacterId)))
            Chat.System($"{o.Name} partiden ayrıldı.");
        if (old.LeaderCharacterId != pu.LeaderCharacterId)
        {
            // A null Name from this lookup means no member has the leader flag, and then no
            // message is posted.
            var leader = pu.Members.FirstOrDefault(m => m.IsLeader).Name;
            if (leader != null) Chat.System(pu.LeaderCharacterId == _enter.Character.Id
                ? "Artık parti liderisin." : $"{leader} artık parti lideri.");
        }
        if (old.LootMode != pu.LootMode)
            Chat.System("Ganimet kipi: " + Texts.LootMode(pu.LootMode) + ".");
        foreach (var m in pu.Members)
        {
            var was = old.Members.FirstOrDefault(o => o.CharacterId == m.CharacterId);
            // A null Name on the old entry marks a member not seen before. Join messages cover
            // them, so only known members who change online state are announced, and never the
            // player.
            if (was.Name != null && was.Online != m.Online && m.CharacterId != _enter.Character.Id)
                Chat.System($"{m.Name} {(m.Online ? "oyuna döndü" : "oyundan çıktı")}.");
        }
    }

    // Oyuncu plakalarında parti üyeliğini işaretle.
    void RefreshPartyNameplates()
    {
        // Entity id 0 is left out so it can never match an avatar. With no party the set is empty
        // and every player's mark is cleared.
        var ids = _social.Party?.Members.Where(m => m.EntityId != 0).Select(m => m.EntityId).ToHashSet()
                  ?? new HashSet<long>();
        foreach (var r in _remotes.Values)
            if (r.Avatar.Kind == EntityKind.Player)
                r.Avatar.SetPartyMember(ids.Contains(r.Avatar.EntityId));
    }

    string SocialSummary()
    {
        var txt = $"Sohbet: {_chatSent} gönderildi, {_chatReceived} alındı";
        var party = _social.Party is { } pu ? $"   Parti: {pu.Members.Length} kişi" : "";
        // Example: 3 sent, 5 received, 2 in the party, and 1 of 4 friends online gives "Sohbet: 3
        // gönderildi, 5 alındı   Parti: 2 kişi   Arkadaş: 1/4".
        return txt + party + $"   Arkadaş: {_social.Friends.Count(f => f.Online)}/{_social.Friends.Length}";
    }

    // ---- Takas ----

    void InitTrade()
    {
        // TradeUi shares _items with the bag view, so changes to an offer show up in both.
        _trade = new TradeUi { Name = "Takas", State = _items };
        AddChild(_trade);
        _trade.Notice += (text, error) =>
        {
            // Errors flash on the HUD, and other notices go to chat.
            if (error) _hud.Error(text, 2.5);
            else Chat.System(text);
        };
        _trade.BagChanged += _itemsUi.Refresh;
        // Çantadaki eşyaya tıkla/sürükle → takas teklifine koy.
        _itemsUi.TradeBagClick = _trade.ToggleBagSlot;
        _itemsUi.TradeDragBack = _trade.RemoveBagSlot;
        _itemsUi.TradeTint = _trade.BagTint;
        _itemsUi.TradeActive = () => _trade.IsOpen;
        _social.TradeRequested += RequestTrade;
    }

    void RequestTrade(string name)
    {
        // The name is matched only among currently visible player avatars, other than the player's
        // own, so a trade needs the target nearby.
        var target = _remotes.Values.Select(r => r.Avatar).FirstOrDefault(a =>
            a.Kind == EntityKind.Player && a != _player && SocialUi.NameEquals(a.DisplayName, name));
        if (target == null) { Chat.System(Texts.TradeError("not_found")); return; }
        // Hostile players are rejected on the client before anything is sent. The request carries
        // the entity id, not the name.
        if (IsHostile(target)) { Chat.System(Texts.TradeError("wrong_side")); return; }
        Net.I.Send(new TradeRequest(target.EntityId), LiteNetLib.DeliveryMethod.ReliableOrdered);
        SmokeLog($"Takas isteği: {target.DisplayName} (#{target.EntityId})");
    }
}
