// Stand-in for the game's server: parties and their invites, friends lists, party chat and the Kurultay (LFG) board.
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

/// <summary>A party: characters in the world, the first one the leader until promoted otherwise.</summary>
public sealed class Party
{
    public Party(long id, Character leader) { Id = id; Leader = leader; Members.Add(leader); }
    public long Id { get; }
    public Character Leader { get; set; }
    public List<Character> Members { get; } = new();
    public PartyLootMode LootMode { get; set; } = PartyLootMode.FreeForAll;
}

public sealed partial class Character
{
    /// <summary>Friends, in the order they were added.</summary>
    public List<Character> Friends { get; } = new();
}

public sealed partial class Game
{
    const int PartyMax = 6;
    const int FriendMax = 50;
    const float InviteSeconds = 30;
    const double ListingSeconds = 30 * 60;
    const int NoteMax = 80;
    const float PartyRange = 50;

    /// <summary>A Kurultay listing; it drops after 30 minutes or when its owner leaves the world.</summary>
    sealed record Listing(Character Owner, LfgActivity Activity, int MinLevel, int MaxLevel, string Note, double PostedAt);

    readonly Dictionary<Character, Party> _parties = new();
    /// <summary>Open invites: (invitee, inviter) -> when the invite lapses.</summary>
    readonly Dictionary<(Character To, Character From), double> _invites = new();
    readonly Dictionary<Character, Listing> _listings = new();
    /// <summary>The board filter each player asked for last, so a post or removal answers with the same view.</summary>
    readonly Dictionary<Character, (LfgActivity Activity, int Level)> _lfgFilter = new();
    /// <summary>Players in the world, to tell a world entry from a zone change and to see who left.</summary>
    readonly HashSet<Player> _socialOnline = new();
    long _nextPartyId = 1;
    double _partyRefreshAt;

    public Party? PartyOf(Character c) => _parties.GetValueOrDefault(c);
    public Player? PlayerOf(Character c) => AllPlayers.FirstOrDefault(o => o.Character == c);

    partial void RegisterSocial()
    {
        Handles(HandleSocial);
        OnEnterZone(SocialEnter);
        OnTick(SocialTick);
    }

    bool HandleSocial(Player p, IMessage msg)
    {
        switch (msg)
        {
            case PartyInvite m: OnPartyInvite(p, m); return true;
            case PartyAccept m: OnPartyAccept(p, m.FromCharacterId); return true;
            case PartyDecline m: OnPartyDecline(p, m.FromCharacterId); return true;
            case PartyLeave: OnPartyLeave(p); return true;
            case PartyKick m: OnPartyKick(p, m.CharacterId); return true;
            case PartyPromote m: OnPartyPromote(p, m.CharacterId); return true;
            case PartySetLootMode m: OnPartyLootMode(p, m.Mode); return true;
            case FriendAdd m: OnFriendAdd(p, m.Name); return true;
            case FriendRemove m: OnFriendRemove(p, m.Name); return true;
            case LfgListRequest m:
                _lfgFilter[p.Character] = (m.Activity, m.Level);
                SendLfgList(p);
                return true;
            case LfgPost m: OnLfgPost(p, m); return true;
            case LfgRemove:
                _listings.Remove(p.Character);
                SendLfgList(p);
                return true;
        }
        return false;
    }

    // ---- coming and going ----

    void SocialEnter(Player p)
    {
        if (_socialOnline.Add(p))
        {
            // A world entry (not a zone change): the friends list, and the news to whoever has this character as a friend.
            Send(p, FriendListOf(p.Character));
            FriendNews(p.Character, true);
        }
        if (PartyOf(p.Character) is { } party) SendParty(party);
    }

    void SocialTick(double dt)
    {
        foreach (var p in _socialOnline.Where(p => p.Session?.Player != p).ToList())
        {
            // Left the world: out of its party, off the board, and its friends are told.
            _socialOnline.Remove(p);
            _partySent.Remove(p);
            var c = p.Character;
            if (PartyOf(c) is { } party) RemoveMember(party, c, null);
            _listings.Remove(c);
            foreach (var key in _invites.Keys.Where(k => k.To == c || k.From == c).ToList()) _invites.Remove(key);
            FriendNews(c, false);
        }
        foreach (var (key, until) in _invites.Where(kv => kv.Value <= Now).ToList())
        {
            _invites.Remove(key);
            if (PlayerOf(key.From) is { } from) Send(from, new PartyError(PartyErrorCodes.InviteExpired));
        }
        if (Now < _partyRefreshAt) return;
        // Once a second: members' health, level, zone and range as they change.
        _partyRefreshAt = Now + 1;
        foreach (var party in _parties.Values.Distinct()) SendParty(party, onlyChanged: true);
    }

    // ---- party ----

    void OnPartyInvite(Player p, PartyInvite m)
    {
        var me = p.Character;
        var to = AllPlayers.FirstOrDefault(o => NameRules.ToNameKey(o.Name) == NameRules.ToNameKey(m.TargetName ?? ""))
                 ?? (m.TargetEntityId != 0 ? p.Zone.Find(m.TargetEntityId) as Player : null);
        var party = PartyOf(me);
        string? error = to == null ? PartyErrorCodes.NotFound
            : to == p ? PartyErrorCodes.Self
            : to.Character.Side != me.Side ? PartyErrorCodes.OtherSide
            : party != null && party.Leader != me ? PartyErrorCodes.NotLeader
            : party != null && party.Members.Count >= PartyMax ? PartyErrorCodes.PartyFull
            : PartyOf(to.Character) != null ? PartyErrorCodes.AlreadyInParty
            : _invites.Keys.Any(k => k.To == to.Character && k.From != me) ? PartyErrorCodes.TargetBusy
            : null;
        if (error != null) { Send(p, new PartyError(error)); return; }
        _invites[(to!.Character, me)] = Now + InviteSeconds;
        Send(to, new PartyInviteReceived(me.Id, me.Name, InviteSeconds));
    }

    void OnPartyAccept(Player p, long fromId)
    {
        var me = p.Character;
        var key = _invites.Keys.FirstOrDefault(k => k.To == me && k.From.Id == fromId);
        if (key.From == null) { Send(p, new PartyError(PartyErrorCodes.NoInvite)); return; }
        _invites.Remove(key);
        var from = key.From;
        var mine = PartyOf(me);
        // Two players who invited each other: the first acceptance made the party, the second has nothing to do.
        if (mine != null && mine == PartyOf(from)) return;
        var party = PartyOf(from);
        string? error = PlayerOf(from) == null ? PartyErrorCodes.NotFound
            : mine != null ? PartyErrorCodes.AlreadyInParty
            : party != null && party.Members.Count >= PartyMax ? PartyErrorCodes.PartyFull
            : null;
        if (error != null) { Send(p, new PartyError(error)); return; }
        if (party == null) _parties[from] = party = new Party(_nextPartyId++, from);
        party.Members.Add(me);
        _parties[me] = party;
        foreach (var k in _invites.Keys.Where(k => k.To == me).ToList()) _invites.Remove(k);
        SendParty(party);
    }

    void OnPartyDecline(Player p, long fromId)
    {
        var key = _invites.Keys.FirstOrDefault(k => k.To == p.Character && k.From.Id == fromId);
        if (key.From == null) { Send(p, new PartyError(PartyErrorCodes.NoInvite)); return; }
        _invites.Remove(key);
        if (PlayerOf(key.From) is { } from) Send(from, new PartyError(PartyErrorCodes.InviteDeclined));
    }

    void OnPartyLeave(Player p)
    {
        if (PartyOf(p.Character) is not { } party) { Send(p, new PartyError(PartyErrorCodes.NotInParty)); return; }
        RemoveMember(party, p.Character, PartyErrorCodes.ReasonLeft);
    }

    void OnPartyKick(Player p, long characterId)
    {
        if (LeaderParty(p) is not { } party) return;
        var target = party.Members.FirstOrDefault(c => c.Id == characterId);
        if (target == null) { Send(p, new PartyError(PartyErrorCodes.NotMember)); return; }
        if (target == p.Character) { Send(p, new PartyError(PartyErrorCodes.Self)); return; }
        RemoveMember(party, target, PartyErrorCodes.ReasonKicked);
    }

    void OnPartyPromote(Player p, long characterId)
    {
        if (LeaderParty(p) is not { } party) return;
        var target = party.Members.FirstOrDefault(c => c.Id == characterId);
        if (target == null) { Send(p, new PartyError(PartyErrorCodes.NotMember)); return; }
        party.Leader = target;
        SendParty(party);
    }

    void OnPartyLootMode(Player p, PartyLootMode mode)
    {
        if (LeaderParty(p) is not { } party) return;
        if (!Enum.IsDefined(mode)) { Send(p, new PartyError(PartyErrorCodes.InvalidMode)); return; }
        party.LootMode = mode;
        SendParty(party);
    }

    /// <summary>The party the player leads; null after telling them why not.</summary>
    Party? LeaderParty(Player p)
    {
        var party = PartyOf(p.Character);
        if (party == null) Send(p, new PartyError(PartyErrorCodes.NotInParty));
        else if (party.Leader != p.Character) Send(p, new PartyError(PartyErrorCodes.NotLeader));
        else return party;
        return null;
    }

    /// <summary>Takes a member out (telling them <paramref name="reason"/> when given); a party left with one member ends.</summary>
    void RemoveMember(Party party, Character c, string? reason)
    {
        party.Members.Remove(c);
        _parties.Remove(c);
        if (reason != null && PlayerOf(c) is { } gone) Send(gone, new PartyDisbanded(party.Id, reason));
        if (party.Members.Count < 2)
        {
            foreach (var rest in party.Members)
            {
                _parties.Remove(rest);
                if (PlayerOf(rest) is { } o) Send(o, new PartyDisbanded(party.Id, PartyErrorCodes.ReasonDisbanded));
            }
            party.Members.Clear();
            return;
        }
        if (party.Leader == c) party.Leader = party.Members[0];
        SendParty(party);
    }

    readonly Dictionary<Player, PartyUpdate> _partySent = new();

    /// <summary>PartyUpdate to every member, each seeing range from where they stand.</summary>
    void SendParty(Party party, bool onlyChanged = false)
    {
        foreach (var c in party.Members)
        {
            if (PlayerOf(c) is not { } to) continue;
            var update = new PartyUpdate(party.Id, party.Leader.Id, party.LootMode,
                party.Members.Select(m => MemberInfo(party, m, to)).ToArray());
            if (onlyChanged && _partySent.TryGetValue(to, out var last) && last.PartyId == update.PartyId
                && last.LeaderCharacterId == update.LeaderCharacterId && last.LootMode == update.LootMode
                && last.Members.SequenceEqual(update.Members)) continue;
            _partySent[to] = update;
            Send(to, update);
        }
    }

    PartyMemberInfo MemberInfo(Party party, Character c, Player viewer)
    {
        if (PlayerOf(c) is not { } p)
            return new PartyMemberInfo(c.Id, 0, c.Name, c.Class, c.Level, 0, 0, 0, 0, false, false, party.Leader == c, c.ZoneId);
        var s = p.Stats();
        bool near = p == viewer || (p.Zone == viewer.Zone && p.DistanceTo(viewer) <= PartyRange);
        return new PartyMemberInfo(c.Id, p.Id, c.Name, c.Class, c.Level, s.Hp, s.MaxHp, s.Mp, s.MaxMp, true, near,
            party.Leader == c, p.Zone.Id);
    }

    /// <summary>Party chat reaches the party's members in the world; none without a party.</summary>
    IEnumerable<Player>? PartyChatAudience(Player p)
    {
        if (PartyOf(p.Character) is { } party) return party.Members.Select(PlayerOf).OfType<Player>().ToList();
        Send(p, new ChatError(ChatErrorCodes.NoParty));
        return null;
    }

    // ---- friends ----

    FriendList FriendListOf(Character c) => new(c.Friends
        .Select(f => new FriendInfo(f.Id, f.Name, f.Class, f.Level, f.Side, PlayerOf(f) != null)).ToArray());

    /// <summary>Tells every player in the world who has <paramref name="c"/> as a friend that it came or went.</summary>
    void FriendNews(Character c, bool online)
    {
        foreach (var o in AllPlayers.Where(o => o.Character.Friends.Contains(c)))
            Send(o, new FriendStatus(c.Id, c.Name, online));
    }

    void OnFriendAdd(Player p, string name)
    {
        var me = p.Character;
        var f = CharacterNamed(name);
        string? error = f == null ? FriendErrorCodes.NotFound
            : f == me ? FriendErrorCodes.Self
            : me.Friends.Contains(f) ? FriendErrorCodes.AlreadyFriend
            : me.Friends.Count >= FriendMax ? FriendErrorCodes.ListFull
            : null;
        if (error != null) { Send(p, new FriendError(error)); return; }
        me.Friends.Add(f!);
        Send(p, FriendListOf(me));
    }

    void OnFriendRemove(Player p, string name)
    {
        var f = CharacterNamed(name);
        if (f == null) { Send(p, new FriendError(FriendErrorCodes.NotFound)); return; }
        if (!p.Character.Friends.Remove(f)) { Send(p, new FriendError(FriendErrorCodes.NotFriend)); return; }
        Send(p, FriendListOf(p.Character));
    }

    // ---- Kurultay (LFG) ----

    void OnLfgPost(Player p, LfgPost m)
    {
        var me = p.Character;
        string note = ChatRules.Sanitize(m.Note ?? "");
        string? error = m.Activity == LfgActivity.None || !Enum.IsDefined(m.Activity) ? LfgErrorCodes.InvalidActivity
            : m.MinLevel < 1 || m.MaxLevel > Content.MaxLevel || m.MinLevel > m.MaxLevel ? LfgErrorCodes.InvalidLevel
            : note.Length > NoteMax ? LfgErrorCodes.TooLong
            : PartyOf(me) is { } party && party.Leader != me ? LfgErrorCodes.NotLeader
            : null;
        if (error != null) { Send(p, new LfgError(error)); return; }
        // A new post replaces the player's listing and restarts its 30 minutes.
        _listings[me] = new Listing(me, m.Activity, m.MinLevel, m.MaxLevel, note, Now);
        SendLfgList(p);
    }

    /// <summary>The board as the player last filtered it, newest first; their own listing also as Mine.</summary>
    void SendLfgList(Player p)
    {
        foreach (var old in _listings.Values.Where(l => Now - l.PostedAt >= ListingSeconds).ToList()) _listings.Remove(old.Owner);
        var (activity, level) = _lfgFilter.GetValueOrDefault(p.Character);
        var shown = _listings.Values
            .Where(l => activity == LfgActivity.None || l.Activity == activity)
            .Where(l => level <= 0 || (l.MinLevel <= level && level <= l.MaxLevel))
            .OrderByDescending(l => l.PostedAt)
            .Select(ListingInfo).ToArray();
        Send(p, new LfgList(shown, _listings.TryGetValue(p.Character, out var mine) ? ListingInfo(mine) : null));
    }

    LfgListing ListingInfo(Listing l) => new(l.Owner.Id, l.Owner.Name, l.Owner.Class, l.Owner.Level, l.Activity,
        l.MinLevel, l.MaxLevel, l.Note, PartyOf(l.Owner)?.Members.Count ?? 1, (float)(ListingSeconds - (Now - l.PostedAt)));
}
