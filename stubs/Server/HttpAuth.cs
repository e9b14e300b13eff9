// Stand-in for the game's server: HTTP register/login (JSON, as AuthApi sends and reads it).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Evvelia.Shared;
using Evvelia.Shared.Protocol;

namespace Evvelia.Server;

public sealed record Account(long Id, string Username, string Password);

/// <summary>Accounts and login tickets, shared by the HTTP and UDP sides.</summary>
public sealed class Accounts
{
    readonly ConcurrentDictionary<string, Account> _byName = new();
    readonly ConcurrentDictionary<string, long> _tickets = new();
    long _nextId;

    /// <summary>Null when created, else the error code.</summary>
    public string? Register(string username, string password)
    {
        if (!NameRules.IsValidUsername(username)) return "invalid_username";
        if (!NameRules.IsValidPassword(password)) return "invalid_password";
        var acc = new Account(Interlocked.Increment(ref _nextId), username, password);
        return _byName.TryAdd(username, acc) ? null : "username_taken";
    }

    public string? Login(string username, string password)
    {
        if (!_byName.TryGetValue(username ?? "", out var acc) || acc.Password != password) return null;
        string ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _tickets[ticket] = acc.Id;
        return ticket;
    }

    /// <summary>The account a ticket was issued to; a ticket is good for one Hello.</summary>
    public long? Redeem(string ticket) => _tickets.TryRemove(ticket ?? "", out long id) ? id : null;
}

public sealed class HttpAuth
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly Accounts _accounts;
    readonly HttpListener _listener = new();
    readonly int _udpPort;

    public HttpAuth(Accounts accounts, int httpPort, int udpPort)
    {
        _accounts = accounts;
        _udpPort = udpPort;
        _listener.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(ctx));
            }
        });
    }

    public void Stop() { try { _listener.Stop(); } catch (ObjectDisposedException) { } }

    void Serve(HttpListenerContext ctx)
    {
        var (status, body) = Answer(ctx.Request);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    (int, object) Answer(HttpListenerRequest req)
    {
        if (req.HttpMethod != "POST") return (405, new ErrorResponse("method_not_allowed", "Yalnızca POST."));
        RegisterRequest? creds;
        try { creds = JsonSerializer.Deserialize<RegisterRequest>(req.InputStream, Json); }
        catch (JsonException) { creds = null; }
        if (creds == null) return (400, new ErrorResponse("malformed", "Geçersiz istek gövdesi."));
        switch (req.Url?.AbsolutePath)
        {
            case "/auth/register":
                var error = _accounts.Register(creds.Username, creds.Password);
                if (error == null)
                {
                    Console.WriteLine($"[sunucu] hesap açıldı: {creds.Username}");
                    return (201, new { ok = true });
                }
                return (error == "username_taken" ? 409 : 400, new ErrorResponse(error, error));
            case "/auth/login":
                var ticket = _accounts.Login(creds.Username, creds.Password);
                return ticket == null
                    ? (401, new ErrorResponse("invalid_credentials", "Kullanıcı adı ya da parola yanlış."))
                    : (200, new LoginResponse(ticket, "127.0.0.1", _udpPort));
            default:
                return (404, new ErrorResponse("not_found", "Bilinmeyen uç."));
        }
    }
}
