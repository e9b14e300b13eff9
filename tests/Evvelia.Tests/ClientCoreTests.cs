/*
 * Tests the client-core parts that need no Godot tree: ServerFile parsing, AuthApi against a local
 * HTTP listener, and GameConnection against a LiteNetLib NetManager on loopback. Listen and
 * WithServer each start a server on a free port, give the test what it needs to reach it, and stop
 * it when the test ends. Peer decides whether a connection is accepted and greets each accepted
 * peer with one HelloResult.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Evvelia.ClientCore;
using Evvelia.Shared.Protocol;
using LiteNetLib;

namespace Evvelia.Tests;

public class ClientCoreTests
{
    [Fact]
    public void ServerFile_Parse_ReadsTheFirstServerLine()
    {
        // A leading BOM, # and ; comment lines, a section header, blank lines, surrounding spaces,
        // quotes, a trailing CR and a trailing slash are all skipped or trimmed. The later server=
        // line is ignored.
        Assert.Equal("http://10.0.0.5:7777", ServerFile.Parse("\uFEFF# yorum\n; not\n[servers]\n\n server = \"http://10.0.0.5:7777/\" \r\nserver=http://other"));
        // The key matches regardless of case, and single quotes are stripped like double ones.
        Assert.Equal("https://a.b", ServerFile.Parse("SERVER='https://a.b'"));
        // Only the first server= line counts, even when its value is unusable.
        Assert.Null(ServerFile.Parse("server=ftp://x\nserver=http://ok"));
        // A value without an http or https scheme gives null, as do a missing server key and null
        // input.
        Assert.Null(ServerFile.Parse("server=127.0.0.1:5121"));
        Assert.Null(ServerFile.Parse("host=http://x"));
        Assert.Null(ServerFile.Parse(null));
    }

    /// <summary>
    /// Takes a port from FreeTcpPort and retries with a new one up to five times if Start fails,
    /// since the port can be taken between the probe and Start; a sixth failure is thrown. A
    /// background loop answers requests one at a time with the status and body from answer.
    /// </summary>
    static (HttpListener, string) Listen(Func<HttpListenerRequest, (int, string)> answer)
    {
        for (int attempt = 0; ; attempt++)
        {
            int port = FreeTcpPort();
            var l = new HttpListener();
            l.Prefixes.Add($"http://127.0.0.1:{port}/");
            try { l.Start(); }
            catch (HttpListenerException) when (attempt < 5) { continue; }
            _ = Task.Run(async () =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once the listener is stopped or disposed, and that
                    // ends the loop.
                    try { ctx = await l.GetContextAsync(); } catch { return; }
                    var (status, body) = answer(ctx.Request);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json";
                    var bytes = Encoding.UTF8.GetBytes(body);
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                }
            });
            return (l, $"http://127.0.0.1:{port}");
        }
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port, which is read back and then released.
    /// Nothing holds it afterwards, hence the retry in Listen.
    /// </summary>
    static int FreeTcpPort()
    {
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return port;
    }

    [Fact]
    public async Task AuthApi_LoginAndErrors()
    {
        // A login whose body contains the JSON string "parola123" gets a ticket. Any other login
        // gets 401 with an ErrorResponse body. Every other path gets 500 with an empty body.
        var (l, url) = Listen(req =>
        {
            var body = new StreamReader(req.InputStream).ReadToEnd();
            return req.Url!.AbsolutePath switch
            {
                "/auth/login" when body.Contains("\"parola123\"") =>
                    (200, "{\"ticket\":\"T1\",\"gameHost\":\"127.0.0.1\",\"gamePort\":5122}"),
                "/auth/login" => (401, "{\"code\":\"invalid_credentials\",\"message\":\"yanlış\"}"),
                _ => (500, ""),
            };
        });
        // Disposing the listener at the end stops it, which ends its loop.
        using var _ = l;
        var api = new AuthApi(url);
        // The success JSON must map onto LoginResponse field by field, port included.
        Assert.Equal(new LoginResponse("T1", "127.0.0.1", 5122), await api.LoginAsync("ayaz", "parola123"));
        var bad = await Assert.ThrowsAsync<AuthException>(() => api.LoginAsync("ayaz", "yanlis"));
        Assert.Equal("invalid_credentials", bad.Code);
        Assert.Equal(HttpStatusCode.Unauthorized, bad.Status);
        // No ErrorResponse body: the numeric status is the code.
        var empty = await Assert.ThrowsAsync<AuthException>(() => api.RegisterAsync("ayaz", "parola123"));
        // RegisterAsync reaches /auth/register, which this listener answers with 500 and no body.
        Assert.Equal("500", empty.Code);
    }

    /// <summary>
    /// Accepts a connection only with GameConnection.ConnectionKey while Refuse is null. Otherwise
    /// it rejects, with Refuse's UTF-8 bytes as the reason. Each accepted peer is sent one encoded
    /// HelloResult, reliably and in order.
    /// </summary>
    sealed class Peer : INetEventListener
    {
        public string? Refuse;
        public void OnConnectionRequest(ConnectionRequest r)
        {
            if (Refuse == null) r.AcceptIfKey(GameConnection.ConnectionKey);
            else r.Reject(Encoding.UTF8.GetBytes(Refuse));
        }
        public void OnPeerConnected(NetPeer peer) => peer.Send(Codec.Encode(new HelloResult(true, "", 77)), DeliveryMethod.ReliableOrdered);
        public void OnPeerDisconnected(NetPeer peer, DisconnectInfo info) { }
        public void OnNetworkError(IPEndPoint e, SocketError s) { }
        public void OnNetworkReceive(NetPeer p, NetPacketReader r, byte c, DeliveryMethod m) { }
        public void OnNetworkReceiveUnconnected(IPEndPoint e, NetPacketReader r, UnconnectedMessageType t) { }
        public void OnNetworkLatencyUpdate(NetPeer p, int l) { }
    }

    static async Task<T> WithServer<T>(Peer peer, Func<int, Task<T>> body)
    {
        // With UnsyncedEvents set, NetManager calls the listener's methods from its own thread, so
        // no PollEvents loop is needed. Port 0 lets it bind any free port, read back as LocalPort.
        var server = new NetManager(peer) { UnsyncedEvents = true };
        Assert.True(server.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0));
        // The server is stopped whether the body returns or throws.
        try { return await body(server.LocalPort); }
        finally { server.Stop(); }
    }

    [Fact]
    public async Task GameConnection_ConnectsAndReads()
    {
        var msg = await WithServer(new Peer(), async port =>
        {
            using var conn = new GameConnection();
            await conn.ConnectAsync("127.0.0.1", port);
            Assert.True(conn.IsConnected);
            // Polls TryRead up to 200 times, 10 ms apart, so for about two seconds. If nothing
            // arrives it returns null, which then fails the equality check.
            for (int i = 0; i < 200; i++)
            {
                if (conn.TryRead(out var m)) return m;
                await Task.Delay(10);
            }
            return null;
        });
        Assert.Equal(new HelloResult(true, "", 77), msg);
    }

    [Fact]
    public async Task GameConnection_RefusalWithBadVersion_IsAServerError()
    {
        var ex = await WithServer(new Peer { Refuse = "bad_version" }, async port =>
        {
            using var conn = new GameConnection();
            // The reject reason bytes reach the client as a ServerErrorException whose Code is
            // that text.
            return await Assert.ThrowsAsync<ServerErrorException>(() => conn.ConnectAsync("127.0.0.1", port));
        });
        Assert.Equal("bad_version", ex.Code);
    }
}
