using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;
using SupremeAscendance.Core.View;
using SupremeAscendance.Core.War;
using SupremeAscendance.Net;
using SupremeAscendance.Server;
using Xunit;

namespace SupremeAscendance.Tests;

/// <summary>The server stand-in, started in this process on a free loopback port.</summary>
public sealed class LiveServer : IDisposable
{
    private readonly WebApplication _app;

    public LiveServer(int latestVersion = 1)
    {
        _app = ServerProgram.Build(new[] { "--urls", "http://127.0.0.1:0", "--latest-version", latestVersion.ToString() });
        _app.StartAsync().GetAwaiter().GetResult();
        Http = _app.Urls.Single();
    }

    public string Http { get; }

    public string Play => Http.Replace("http:", "ws:") + "/play";

    public void Stop() => _app.StopAsync().GetAwaiter().GetResult();

    public void Dispose() => _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
}

/// <summary>A bare protocol client: one socket, frames read in order.</summary>
public sealed class Wire : IDisposable
{
    private readonly ClientWebSocket _ws = new();

    public Wire(LiveServer server) => _ws.ConnectAsync(new Uri(server.Play), Timeout()).GetAwaiter().GetResult();

    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(5)).Token;

    public void Send(ClientMessage message)
        => _ws.SendAsync(Encoding.UTF8.GetBytes(ProtocolCodec.EncodeClient(message)), WebSocketMessageType.Text, true, Timeout()).GetAwaiter().GetResult();

    public T Next<T>() where T : ServerMessage
    {
        var text = new StringBuilder();
        var buffer = new byte[64 * 1024];
        WebSocketReceiveResult received;
        do
        {
            received = _ws.ReceiveAsync(buffer, Timeout()).GetAwaiter().GetResult();
            text.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
        }
        while (!received.EndOfMessage);
        return Assert.IsAssignableFrom<T>(ProtocolCodec.DecodeServer(text.ToString()));
    }

    /// <summary>Sends and returns the reason of the rejection it must get.</summary>
    public string Refused(ClientMessage message)
    {
        Send(message);
        return Next<Rejected>().Reason;
    }

    public void Dispose() => _ws.Dispose();
}

public sealed class ServerTests : IDisposable
{
    private readonly LiveServer _server = new();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void RoomsRefuseUnknownAndFullRoomsNonHostStartsAndMovesOutOfTurn()
    {
        using var host = new Wire(_server);
        using var guest = new Wire(_server);
        using var late = new Wire(_server);
        Assert.Equal("no room NOPE1", guest.Refused(new JoinGame("NOPE1", new PlayerToken("g"))));

        host.Send(new CreateGame(2, 7, new PlayerToken("h")));
        var joined = host.Next<Joined>();
        guest.Send(new JoinGame(joined.Code, new PlayerToken("g")));
        Assert.Equal(1, guest.Next<Joined>().Seat);
        Assert.Equal(new PlayerJoined(1, 2), host.Next<PlayerJoined>());
        Assert.Equal($"room {joined.Code} is full", late.Refused(new JoinGame(joined.Code, new PlayerToken("l"))));

        Assert.Equal("only the host can start", guest.Refused(new StartGame()));
        host.Send(new StartGame());
        var started = host.Next<Started>().State;
        guest.Next<Started>();
        Assert.Equal(0, started.CurrentPlayer);

        Assert.Equal("not your turn", guest.Refused(new ProposeCommand(new EndReinforce())));
        Assert.NotEqual("not your turn", host.Refused(new ProposeCommand(new EndReinforce())));
        late.Send(new ProbeSession(joined.Code));
        Assert.True(late.Next<SessionStatus>().Live);
    }

    [Fact]
    public void WarRefusesWhatItsEngineRefusesAndWhatOnlyTheServerDoes()
    {
        using var player = new Wire(_server);
        Assert.Equal("not in a war", player.Refused(new ProposeWarCommand(new StartBattle(0))));
        player.Send(new ListWars());
        player.Send(new JoinWar(player.Next<WarList>().Wars[0].Code, new PlayerToken("p")));
        Assert.Equal(-1, player.Next<WarJoined>().QueuedNode);
        var war = player.Next<WarUpdated>().State;

        int held = war.Ownership.ToList().IndexOf(Faction.Human);
        Assert.Equal("node is not AI-held", player.Refused(new ProposeWarCommand(new QueueAt(held, 0))));
        Assert.Equal("no humans queued", player.Refused(new ProposeWarCommand(new StartBattle(held))));
        Assert.Equal("only the server resolves battles and presses", player.Refused(new ProposeWarCommand(new Pressure(held))));
    }

    [Fact]
    public void LostBattlesArePressedBackUntilTheWarIsOverAndTheNextOpens()
    {
        using var player = new Wire(_server);
        player.Send(new ListWars());
        string code = player.Next<WarList>().Wars[0].Code;
        player.Send(new JoinWar(code, new PlayerToken("p")));
        ulong seed = player.Next<WarJoined>().Seed;
        var map = new MapGenerator().Generate(MapConfig.Default with { Seed = seed });
        var war = player.Next<WarUpdated>().State;
        for (int battle = 0; war.Winner == null; battle++)
        {
            Assert.True(battle < 60, "the war never ended");
            var view = new WarView(map, war.Ownership, war.QueueCounts, war.Pressure, null);
            int node = Enumerable.Range(0, view.NodeCount).First(view.IsContestable);
            player.Send(new ProposeWarCommand(new QueueAt(node, 0)));
            player.Send(new ProposeWarCommand(new StartBattle(node)));
            // The human only places and passes, so each battle goes to the AI, and each answer is a press.
            for (bool over = false; ;)
            {
                var m = player.Next<ServerMessage>();
                if (over && m is WarUpdated u)
                {
                    war = u.State;
                    break;
                }
                if (m is not WarBattle { State: var s }) continue;
                over = s.Winner != null || s.Drawn;
                if (over || s.CurrentPlayer != 0) continue;
                player.Send(new ProposeCommand(s.Phase switch
                {
                    Phase.Reinforce => new PlaceArmies(s.Territories.First(t => t.Owner == 0).TerritoryId, s.PendingReinforcements),
                    Phase.Attack => new EndAttack(),
                    _ => new EndTurn(),
                }));
            }
            Assert.Equal(Faction.Ai, war.Ownership[node]);
        }
        var concluded = player.Next<WarConcluded>();
        Assert.Equal(Faction.Ai, concluded.Winner);
        player.Send(new JoinWar(concluded.NextCode, new PlayerToken("p")));
        Assert.NotEqual(seed, player.Next<WarJoined>().Seed);
    }
}
