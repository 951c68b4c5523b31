// Stand-in for the game's server: the wire protocol (SupremeAscendance.Net) on a WebSocket at /play and
// version.json, with rooms, wars and the cohort kept in memory and played by the core's own engines.
// Run with --urls http://127.0.0.1:PORT and --latest-version N (default 1).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using SupremeAscendance.Net;

namespace SupremeAscendance.Server;

public static class ServerProgram
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The server, built but not started, so a test can start it in its own process.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        int version = app.Configuration.GetValue("latest-version", 1);
        var world = new World(version);
        // Open sockets are dropped at once on shutdown, so every client sees the server go.
        app.Lifetime.ApplicationStopping.Register(world.DropAll);
        app.UseWebSockets();
        app.MapGet("/version.json", () => Results.Json(new { version }));
        app.Map("/play", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await new Connection(socket, world).Run();
        });
        return app;
    }
}

/// <summary>One client's socket: frames in are handed to the world one at a time, frames out go through a queue.</summary>
public sealed class Connection
{
    private readonly WebSocket _socket;
    private readonly World _world;
    private readonly Channel<string> _outbox = Channel.CreateUnbounded<string>();

    public Connection(WebSocket socket, World world)
    {
        _socket = socket;
        _world = world;
    }

    public PlayerToken Token { get; set; } = new(Guid.NewGuid().ToString("N"));

    public Room? Room { get; set; }

    public int Seat { get; set; }

    public War? War { get; set; }

    public int Human { get; set; }

    public void Send(ServerMessage message) => _outbox.Writer.TryWrite(ProtocolCodec.EncodeServer(message, _world.Version));

    public void Drop() => _socket.Abort();

    public async Task Run()
    {
        var writer = Task.Run(WriteAll);
        _world.Opened(this);
        try
        {
            var buffer = new byte[16 * 1024];
            using var frame = new MemoryStream();
            while (true)
            {
                var received = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close) break;
                frame.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                string text = Encoding.UTF8.GetString(frame.ToArray());
                frame.SetLength(0);
                ClientMessage message;
                try
                {
                    message = ProtocolCodec.DecodeClient(text);
                }
                catch (JsonException)
                {
                    Send(new Rejected("unreadable message"));
                    continue;
                }
                _world.Handle(this, message);
            }
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            _world.Closed(this);
            _outbox.Writer.TryComplete();
            await writer;
            if (_socket.State == WebSocketState.CloseReceived)
            {
                try
                {
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
                catch (WebSocketException)
                {
                }
            }
        }
    }

    private async Task WriteAll()
    {
        try
        {
            await foreach (string text in _outbox.Reader.ReadAllAsync())
                await _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
        {
        }
    }
}
