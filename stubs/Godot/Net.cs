// Stand-in for the Godot engine: WebSocketPeer as a real WebSocket client and HttpRequest as a real
// HTTP GET. The network work runs in the background; what it brings reaches the game only on the main
// loop, at Poll for the socket and in a frame for the request, as in the engine.
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace Godot;

/// <summary>Set when a frame polled a socket or request still under way. Such a frame takes its real
/// time, as in the engine, so what the network brings arrives within the frames waited for it.</summary>
internal static class NetworkActivity
{
    public static bool InFrame;
}

public class PacketPeer : RefCounted
{
    private protected readonly Queue<byte[]> Packets = new();

    public int GetAvailablePacketCount() => Packets.Count;

    public byte[] GetPacket() => Packets.Count > 0 ? Packets.Dequeue() : System.Array.Empty<byte>();
}

public class WebSocketPeer : PacketPeer
{
    private readonly ConcurrentQueue<(ClientWebSocket Socket, object Item)> _arrived = new();
    private ClientWebSocket _socket;
    private CancellationTokenSource _cancel;
    private Task _sending = Task.CompletedTask;
    private State _state = State.Closed;

    public enum State
    {
        Connecting,
        Open,
        Closing,
        Closed,
    }

    public Error ConnectToUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("ws" or "wss"))
        {
            return Error.InvalidParameter;
        }
        _socket = new ClientWebSocket();
        _cancel = new CancellationTokenSource();
        _sending = Task.CompletedTask;
        _state = State.Connecting;
        _ = Run(_socket, uri, _cancel.Token);
        return Error.Ok;
    }

    public State GetReadyState() => _state;

    /// <summary>Moves what arrived since the last call into the state and the packet queue.</summary>
    public void Poll()
    {
        NetworkActivity.InFrame |= _state != State.Closed;
        while (_arrived.TryDequeue(out var arrived))
        {
            // A socket replaced by a later ConnectToUrl no longer speaks for this peer.
            if (arrived.Socket != _socket)
            {
                continue;
            }
            if (arrived.Item is byte[] packet)
            {
                Packets.Enqueue(packet);
            }
            else if (_state != State.Closing || (State)arrived.Item == State.Closed)
            {
                _state = (State)arrived.Item;
            }
        }
    }

    public Error SendText(string message)
    {
        if (_state != State.Open)
        {
            return Error.Unavailable;
        }
        var socket = _socket;
        var bytes = System.Text.Encoding.UTF8.GetBytes(message);
        // One send at a time, in order.
        _sending = _sending.ContinueWith(_ => socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None)).Unwrap();
        return Error.Ok;
    }

    public void Close(int code = 1000, string reason = "")
    {
        if (_socket == null || _state == State.Closed)
        {
            return;
        }
        if (_state == State.Connecting)
        {
            _cancel.Cancel();
        }
        else
        {
            var socket = _socket;
            _sending = _sending.ContinueWith(_ => socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None)).Unwrap();
        }
        _state = State.Closing;
    }

    private async Task Run(ClientWebSocket socket, Uri uri, CancellationToken cancel)
    {
        try
        {
            await socket.ConnectAsync(uri, cancel);
            _arrived.Enqueue((socket, State.Open));
            var buffer = new byte[1 << 16];
            using var message = new MemoryStream();
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, cancel);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                message.Write(buffer, 0, received.Count);
                if (received.EndOfMessage)
                {
                    _arrived.Enqueue((socket, message.ToArray()));
                    message.SetLength(0);
                }
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
        _arrived.Enqueue((socket, State.Closed));
        socket.Dispose();
    }
}

public partial class HttpRequest : Node
{
    private static readonly System.Net.Http.HttpClient Client = new();
    private Task<(Result Result, long Code, string[] Headers, byte[] Body)> _pending;

    public delegate void RequestCompletedEventHandler(long result, long responseCode, string[] headers, byte[] body);

    public event RequestCompletedEventHandler RequestCompleted;

    public enum Result
    {
        Success,
        ChunkedBodySizeMismatch,
        CantConnect,
        CantResolve,
        ConnectionError,
        TlsHandshakeError,
        NoResponse,
        BodySizeLimitExceeded,
        BodyDecompressFailed,
        RequestFailed,
        DownloadFileCantOpen,
        DownloadFileWriteError,
        RedirectLimitReached,
        Timeout,
    }

    /// <summary>Starts a GET; RequestCompleted fires in the first frame after it finished.</summary>
    public Error Request(string url, string[] customHeaders = null)
    {
        if (_pending != null)
        {
            return Error.Busy;
        }
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            return Error.InvalidParameter;
        }
        _pending = Get(uri);
        return Error.Ok;
    }

    internal override void EngineProcess(double delta)
    {
        NetworkActivity.InFrame |= _pending != null;
        if (_pending is not { IsCompleted: true } done)
        {
            return;
        }
        _pending = null;
        var (result, code, headers, body) = done.Result;
        RequestCompleted?.Invoke((long)result, code, headers, body);
    }

    private static async Task<(Result, long, string[], byte[])> Get(Uri uri)
    {
        try
        {
            using var response = await Client.GetAsync(uri);
            var headers = response.Headers.Concat(response.Content.Headers)
                .Select(h => h.Key + ": " + string.Join(", ", h.Value)).ToArray();
            return (Result.Success, (long)response.StatusCode, headers, await response.Content.ReadAsByteArrayAsync());
        }
        catch (HttpRequestException e)
        {
            var result = e.InnerException is SocketException { SocketErrorCode: SocketError.HostNotFound }
                ? Result.CantResolve
                : e.HttpRequestError == HttpRequestError.ConnectionError ? Result.CantConnect : Result.ConnectionError;
            return (result, 0, System.Array.Empty<string>(), System.Array.Empty<byte>());
        }
        catch (TaskCanceledException)
        {
            return (Result.Timeout, 0, System.Array.Empty<string>(), System.Array.Empty<byte>());
        }
    }
}
