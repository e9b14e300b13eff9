using Evvelia.ClientCore;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Tests;

/// <summary>A second player, connected with the client core only: registers, creates a character
/// and enters the world with it; keeps every message it is sent.</summary>
sealed class SecondPlayer : IDisposable
{
    readonly GameConnection _g = new();
    readonly List<IMessage> _seen = new();

    public SecondPlayer(GameServer server, string user, string name, Side side = Side.AkBoylar, CharacterClass @class = CharacterClass.Alp)
    {
        var auth = new AuthApi(server.Url);
        auth.RegisterAsync(user, "parola123").Wait();
        var login = auth.LoginAsync(user, "parola123").Result;
        _g.ConnectAsync(login.GameHost, login.GamePort).Wait();
        _g.Send(new Hello(24, login.Ticket));
        Assert.True(_g.WaitForAsync<HelloResult>().Result.Ok);
        _g.Send(new CreateCharacter(name, side, @class, 0));
        var created = _g.WaitForAsync<CreateCharacterResult>().Result;
        Assert.True(created.Ok, created.Error);
        Id = created.Character.Id;
        _g.Send(new SelectCharacter(Id));
        _g.WaitForAsync<EnterWorld>().Wait();
    }

    public long Id { get; }
    public void Send(IMessage m) => _g.Send(m);

    /// <summary>Every message of a kind seen since the last Forget.</summary>
    public IEnumerable<T> All<T>() where T : IMessage
    {
        while (_g.TryRead(out var m)) _seen.Add(m);
        return _seen.OfType<T>();
    }

    /// <summary>The first message of a kind seen since the last Forget (read without waiting).</summary>
    public T? Got<T>(Func<T, bool>? match = null) where T : class, IMessage =>
        All<T>().FirstOrDefault(x => match?.Invoke(x) ?? true);

    public void Forget() { Got<IMessage>(); _seen.Clear(); }
    public void Dispose() { _g.Disconnect(); _g.Dispose(); }
}
