/*
 * Keeps one UDP connection to the game server through LiteNetLib and turns received packets into
 * decoded messages in an unbounded channel. ConnectAsync starts the socket on first use, then
 * creates a fresh inbox and completion source. It waits for the listener callbacks, which run on
 * the library's own thread, to report a connect or a disconnect. On disconnect the listener
 * records the reason, queues a ConnectionClosed marker and completes the inbox, so readers waiting
 * in WaitForAsync fail with that reason.
 */
using System.Net;
using System.Text;
using System.Threading.Channels;
using LiteNetLib;
using LiteNetLib.Utils;
using Evvelia.Shared.Protocol;

namespace Evvelia.ClientCore;

/// <summary>
/// Oyun sunucusuna UDP (LiteNetLib) üzerinden bağlanan istemci. Gelen iletiler bir kuyruğa yazılır;
/// <see cref="TryRead"/> veya <see cref="WaitForAsync{T}"/> ile okunur.
/// </summary>
public sealed class GameConnection : INetEventListener, IDisposable
{
    public static string ConnectionKey => "evvelia/24";

    private readonly NetManager _net;
    private TaskCompletionSource<bool>? _connected;
    private NetPeer? _server;
    /// <summary>
    /// This is replaced on each ConnectAsync because a disconnect completes the channel, and a
    /// completed channel accepts no further writes.
    /// </summary>
    private Channel<IMessage> _inbox = Channel.CreateUnbounded<IMessage>();
    private long _bytesReceived, _messagesReceived;

    /// <summary>
    /// UnsyncedEvents makes LiteNetLib raise the listener callbacks directly from its own thread,
    /// so no PollEvents loop is needed. DisconnectTimeout drops a silent server after 10,000 ms.
    /// </summary>
    public GameConnection()
    {
        // AutoRecycle: gelen paket motor thread'inde geri dönüştürülür
        _net = new NetManager(this) { UnsyncedEvents = true, AutoRecycle = true, DisconnectTimeout = 10000 };
    }

    public bool IsConnected => _server?.ConnectionState == ConnectionState.Connected;
    public string? DisconnectReason { get; private set; }

    /// <summary>LiteNetLib'in bildirdiği son gecikme değeri (ms).</summary>
    public int Ping { get; private set; }

    /// <summary>Alınan ham bayt ve paket sayaçları (çözümlenemeyenler dahil).</summary>
    public long BytesReceived => Interlocked.Read(ref _bytesReceived);
    public long MessagesReceived => Interlocked.Read(ref _messagesReceived);

    /// <summary>Bağlantı koptuğunda (sunucu attığında, zaman aşımında) ateşlenir; argüman kopma sebebidir.</summary>
    public event Action<string>? Disconnected;

    /// <summary>Sunucuya bağlanır. <paramref name="timeout"/> verilmezse 5 saniye beklenir.</summary>
    public async Task ConnectAsync(string host, int port,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // Yerel sunucuya bağlanırken soket yalnızca loopback adreslerine bağlanır
        if (!_net.IsRunning)
        {
            bool local = host == "localhost" || (IPAddress.TryParse(host, out var ip) && IPAddress.IsLoopback(ip));
            bool started = local
                ? _net.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0)
                : _net.Start();
            if (!started) throw new InvalidOperationException("İstemci UDP soketi açılamadı.");
        }

        if (IsConnected) throw new InvalidOperationException("Zaten bağlı.");
        _inbox = Channel.CreateUnbounded<IMessage>();
        DisconnectReason = null;
        // Continuations run asynchronously, so TrySetResult on the network thread does not resume
        // ConnectAsync inline on that thread.
        _connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _server = _net.Connect(host, port, ConnectionKey);

        // The delay observes ct, so cancelling ct ends the wait just like the timeout does and
        // normally surfaces as an IOException rather than an OperationCanceledException.
        var done = await Task.WhenAny(_connected.Task,
            Task.Delay(timeout ?? TimeSpan.FromSeconds(5), ct)).ConfigureAwait(false);
        if (done != _connected.Task)
        {
            _server?.Disconnect();   // Yarım kalan el sıkışmayı iptal et
            _server = null;
        }
        // Only the reasons bad_version and server_full become a ServerErrorException. A timeout or
        // any other disconnect reason becomes an IOException, reading "zaman aşımı" when no reason
        // was recorded.
        if (done != _connected.Task || !await _connected.Task.ConfigureAwait(false))
            throw DisconnectReason is "bad_version" or "server_full"
                ? new ServerErrorException(DisconnectReason, $"Sunucu bağlantıyı reddetti ({host}:{port}): {DisconnectReason}")
                : (Exception)new IOException($"Sunucuya bağlanılamadı ({host}:{port}): {DisconnectReason ?? "zaman aşımı"}");
    }

    public void Send(IMessage message, DeliveryMethod method = DeliveryMethod.ReliableOrdered)
    {
        if (_server == null) throw new InvalidOperationException("Bağlı değil.");
        _server.Send(Codec.Encode(message), method);
    }

    public bool TryRead(out IMessage message) => _inbox.Reader.TryRead(out message);

    /// <summary>Belirli tipte ileti gelinceye kadar bekler; aradaki diğer iletiler atlanır.</summary>
    public async Task<T> WaitForAsync<T>(TimeSpan? timeout = null, CancellationToken ct = default)
        where T : IMessage
    {
        // The linked source merges the caller's token with the timeout (default 5 s); the catch
        // below checks ct to tell the two apart.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(5));
        try
        {
            while (true)
            {
                var msg = await _inbox.Reader.ReadAsync(cts.Token).ConfigureAwait(false);
                // Messages of other types are consumed and discarded, so TryRead can no longer see
                // them.
                if (msg is T direct) return direct;
                if (msg is ErrorMessage e) throw new ServerErrorException(e.Code, e.Message);
                // Bağlantı koptuysa beklenen ileti hiç gelmeyecek; zaman aşımını beklemeden
                // kopma sebebiyle birlikte bildir.
                if (msg is ConnectionClosed c)
                    throw new ServerErrorException(c.Reason, $"{typeof(T).Name} beklenirken bağlantı koptu: {c.Reason}");
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException($"{typeof(T).Name} beklenirken zaman aşımı" +
                (DisconnectReason is { } r ? $" (bağlantı koptu: {r})" : "") + ".");
        }
        catch (ChannelClosedException)
        {
            // This is reached when the ConnectionClosed marker was already taken, by TryRead or an
            // earlier wait, and the completed channel is now empty.
            throw new ServerErrorException(DisconnectReason ?? "disconnected", $"{typeof(T).Name} beklenirken bağlantı koptu: {DisconnectReason}");
        }
    }

    public void Disconnect() => _server?.Disconnect();
    public void Dispose() => _net.Stop();

    // --- INetEventListener (event thread'i) ---

    void INetEventListener.OnPeerConnected(NetPeer peer) => _connected?.TrySetResult(true);

    void INetEventListener.OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        // A reason the server sent as extra bytes is decoded as UTF-8; otherwise the name of
        // LiteNetLib's reason enum, such as Timeout, is used.
        DisconnectReason = info.AdditionalData.AvailableBytes > 0
            ? Encoding.UTF8.GetString(info.AdditionalData.GetRemainingBytesSpan())
            : info.Reason.ToString();
        // This fails a pending ConnectAsync. After a successful connect the source is already
        // completed, so this call has no effect.
        _connected?.TrySetResult(false);
        // Bekleyen WaitForAsync zaman aşımı yerine kopma sebebini görsün
        _inbox.Writer.TryWrite(new ConnectionClosed(DisconnectReason));
        // The marker is written first because once the channel is completed it rejects further
        // writes.
        _inbox.Writer.TryComplete();
        Disconnected?.Invoke(DisconnectReason);
    }

    void INetEventListener.OnNetworkReceive(NetPeer peer, NetPacketReader reader,
        byte channel, DeliveryMethod method)
    {
        // AutoRecycle returns the packet to the pool after this callback returns, so decoding must
        // finish here, before the span is released.
        var data = reader.GetRemainingBytesSpan();
        Interlocked.Add(ref _bytesReceived, data.Length);
        Interlocked.Increment(ref _messagesReceived);
        var msg = Codec.TryDecode(data);
        // Paketlenmiş anlık görüntü açılır, içindeki ileti kuyruğa konur
        if (msg is SnapshotPacked packed)
        {
            try { msg = packed.Unpack(); }
            catch (FormatException) { msg = null; }  // Bozuk paket atlanır
        }
        if (msg != null) _inbox.Writer.TryWrite(msg);
    }

    void INetEventListener.OnNetworkError(IPEndPoint endPoint, System.Net.Sockets.SocketError socketError) { }
    void INetEventListener.OnNetworkReceiveUnconnected(IPEndPoint remoteEndPoint, NetPacketReader reader,
        UnconnectedMessageType messageType) { }
    void INetEventListener.OnNetworkLatencyUpdate(NetPeer peer, int latency) => Ping = latency;
    void INetEventListener.OnConnectionRequest(ConnectionRequest request) => request.Reject();
}

/// <summary>Sunucunun bildirdiği hata veya ret; <see cref="Code"/> sunucunun hata kodunu taşır.</summary>
public sealed class ServerErrorException : Exception
{
    public ServerErrorException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
