using System.Text.RegularExpressions;
using SupremeAscendance.Core.Ai;
using SupremeAscendance.Core.Cognitive;
using SupremeAscendance.Core.Rules;
using SupremeAscendance.Core.War;
using SupremeAscendance.Game;
using SupremeAscendance.Net;
using Xunit;

namespace SupremeAscendance.Tests;

/// <summary>The game's online jobs, played through MapView on the GameHost against the server stand-in started here.</summary>
[Collection("GodotUserDir")]
public sealed class OnlineTests : UserDirTest, IDisposable
{
    private readonly LiveServer _server = new();

    public OnlineTests() => PointAt(_server);

    void IDisposable.Dispose()
    {
        _server.Dispose();
        Dispose();
    }

    [Fact]
    public void RoomIsHostedJoinedStartedWithAnAiSeatAndPlayedFromBothGames()
    {
        var host = Game();
        host.Run("press Host");
        string code = Regex.Match(Until(host, "you are seat 0"), "Room (\\w+) —").Groups[1].Value;
        // The guest shares the host's user:// folder, so it first probes the host's saved room.
        var guest = Game();
        Until(guest, "Reconnect");
        guest.Run("press Join");
        Assert.Contains("Enter a room code to join.", guest.Run("screen"));
        guest.Run("type NOPE1");
        guest.Run("press Join");
        Until(guest, "✗ no room NOPE1");
        guest.Run("type " + code);
        guest.Run("press Join");
        Until(guest, "Joined room " + code + " as seat 1");
        Until(host, "Player 2 joined room " + code);

        host.Run("press Start");
        PlaceAll(host);
        host.Run("press Room");
        Assert.Contains("button \"Copied!\"", host.Run("screen"));
        host.Run("press End attack");
        Until(host, "End turn");
        // Pressed again before the server's answer arrives: by then the turn is seat 1's.
        host.Run("press End turn");
        host.Run("key Enter");
        Until(host, "✗ not your turn");

        PlaceAll(guest);
        guest.Run("press End attack");
        Until(guest, "End turn");
        guest.Run("press End turn");
        // Seat 2 is the server's AI; it plays its turn and hands the board back to the host.
        Assert.Matches("\"Turn\"\\n.*\"4\"", Until(host, "Place"));
    }

    [Fact]
    public void SavedRoomIsOfferedForReconnectWhileItLivesAndForgottenOnceGone()
    {
        var first = Game();
        // Online play after a reset goes under the new id, which is the one a restart offers back.
        first.Run("press Scores");
        first.Run("press Reset ID");
        first.Run("press Delete data");
        first.Run("press Close");
        first.Run("press Host");
        string code = Regex.Match(Until(first, "you are seat 0"), "Room (\\w+) —").Groups[1].Value;
        first.Run("press Start");
        Until(first, "Place");

        var restarted = Game();
        Until(restarted, "Reconnect to your game");
        restarted.Run("press ⟳ Reconnect");
        Assert.Contains("P1 (you)", Until(restarted, "Place"));

        // A session given no token keeps the one its Joined frame brings, and rejoins its seat with it.
        int seat = -1, joins = 0;
        var guest = new OnlineSession(_server.Play, 3) { Joined = (_, _, s, _) => (seat, joins) = (s, joins + 1) };
        guest.Begin("join", code, 0);
        Pump(guest, () => joins == 1);
        guest.Begin("rejoin", code, seat);
        Pump(guest, () => joins == 2);
        Assert.Equal(2, joins);
        guest.Close();

        ClientStorage.SaveSession("GONE1", 0);
        var later = Game();
        later.Run("wait 0.5");
        Assert.DoesNotContain("Reconnect", later.Run("screen"));
        Assert.Null(ClientStorage.LoadSession());
    }

    [Fact]
    public void WarIsJoinedQueuedStartedAndLeftToTheAiWhichPressesBack()
    {
        var game = Game();
        game.Run("press Go to war");
        Until(game, "Tap a glowing frontier node");
        game.Run("press War help");
        Assert.Contains("How the war works", game.Run("screen"));
        game.Run("press Got it");

        var node = QueueAtFrontier(game);
        game.Run("press Lobby");
        // Back in the lobby the game is gone from the war: another player there counts only itself.
        int present = 0;
        var other = new OnlineSession(_server.Play, 3) { Token = new PlayerToken("other"), WarRefreshed = (_, p) => present = p };
        other.Begin("war", null!, 0);
        Pump(other, () => present == 1);
        Assert.Equal(1, present);
        other.Close();
        game.Run("type NOPE1");
        game.Run("press Join");
        Until(game, "✗ no room NOPE1");
        game.Run("press Go to war");
        Until(game, "Tap a glowing frontier node");

        node = QueueAtFrontier(game);
        game.Run($"click {node}");
        Assert.Contains("P1 (you)", Until(game, "Place"));
        PlaceAll(game);
        // Leaving the battle hands the seat to the AI, which plays it out; the war answers with its pressure.
        game.Run("press Lobby");
        game.Run("press Go to war");
        string war = Until(game, "Tap a glowing frontier node");
        Assert.True(war.Contains("⚔1") || war.Contains($"circle ({node.Replace(" ", ", ")}) r=13.8 #4f83cc"), war);
    }

    [Fact]
    public void SoloProfilesAreUploadedOnJoinAndTheCohortIsCachedAndBattleProfilesArrive()
    {
        ClientStorage.SetConsent(true);
        var profile = CognitiveAnalysis.Analyze(MapGen(1), RulesConfig.Default, 2, 1, Array.Empty<Command>())[0];
        ClientStorage.AppendProfile(ClientStorage.Token(), new ProfileRecord(1, GameMode.PveSolo, profile));
        var game = Game();
        game.Run("press Host");
        Until(game, "you are seat 0");
        // The cohort comes back once the server has taken the upload, up to five seconds later on a busy machine.
        for (int i = 0; i < 50 && ClientStorage.LoadCohort() == null; i++) game.Run("wait 0.1");
        Assert.Equal(1, ClientStorage.UploadedCount());
        Assert.NotNull(ClientStorage.LoadCohort());

        // A battle's human seat played by a core strategy through the client's session: its profile comes back.
        ProfileRecord? received = null;
        int human = -1, battleSeat = -1, battleNode = -1;
        StateSnapshot? battle = null;
        var session = new OnlineSession(_server.Play, 3) { Token = new PlayerToken("battle") };
        session.WarSeated = (h, _, _) => human = h;
        session.WarRefreshed = (view, _) =>
        {
            if (battleSeat < 0 && Enumerable.Range(0, view.NodeCount).FirstOrDefault(view.IsContestable, -1) is int n and >= 0)
            {
                battleSeat = 0;
                session.Send(new ProposeWarCommand(new QueueAt(n, human)));
                session.Send(new ProposeWarCommand(new StartBattle(n)));
            }
        };
        session.BattleUpdate = (node, s) => (battleNode, battle) = (node, s);
        session.ProfileReceived = r => received = r;
        session.Begin("war", null!, 0);
        var strategy = new OpportunistStrategy();
        GameState? state = null;
        for (var until = DateTime.Now.AddSeconds(20); received == null && DateTime.Now < until;)
        {
            session.Process();
            if (battle == null) continue;
            state = OnlineSession.Apply(state ?? BattleStart(session.WarSeed, battleNode), battle);
            battle = null;
            if (!state.IsOver && state.CurrentPlayer == 0) session.Send(new ProposeCommand(strategy.Decide(PlayerView.Of(state))));
        }
        Assert.Equal(GameMode.PveWar, received?.Mode);
        session.Close();
    }

    [Fact]
    public void NewerServerVersionRaisesTheBannerFromVersionJsonAndFromFrames()
    {
        const string Banner = "A new version is available";
        var old = Game();
        old.Run("wait 0.5");
        Assert.DoesNotContain(Banner, old.Run("screen"));
        using var newer = new LiveServer(latestVersion: 2);
        PointAt(newer);
        var game = Game();
        Until(game, Banner);

        Environment.SetEnvironmentVariable("SUPREME_VERSION_URL", "http://127.0.0.1:9/version.json");
        game = Game();
        game.Run("wait 0.5");
        Assert.DoesNotContain(Banner, game.Run("screen"));
        game.Run("press Host");
        Until(game, Banner);
    }

    [Fact]
    public void StoppedServerSendsThePlayerBackToTheMenu()
    {
        var game = Game();
        game.Run("press Host");
        Until(game, "you are seat 0");
        game.Run("press Start");
        Until(game, "Place");
        _server.Stop();
        string menu = Until(game, "Disconnected from the server.");
        Assert.Contains("button \"Host game · PvP\"", menu);
    }

    private static void PointAt(LiveServer server)
    {
        Environment.SetEnvironmentVariable("SUPREME_SERVER_URL", server.Play);
        Environment.SetEnvironmentVariable("SUPREME_VERSION_URL", server.Http + "/version.json");
    }

    /// <summary>Processes <paramref name="session"/> until <paramref name="done"/>, for up to five seconds.</summary>
    private static void Pump(OnlineSession session, Func<bool> done)
    {
        for (var until = DateTime.Now.AddSeconds(5); !done() && DateTime.Now < until;) session.Process();
    }

    private static GameHost Game()
    {
        var game = new GameHost();
        if (game.Run("screen").Contains("Accept & play")) game.Run("press Accept & play");
        return game;
    }

    /// <summary>Taps the AI's nodes on the war map until one queues; returns its "x y".</summary>
    private static string QueueAtFrontier(GameHost game)
    {
        foreach (Match m in Regex.Matches(game.Run("screen"), "circle \\((\\S+), (\\S+)\\) r=13.8 #cc6c4f"))
        {
            string at = $"{m.Groups[1].Value} {m.Groups[2].Value}";
            game.Run($"click {at}");
            if (game.Run("screen").Contains("Tap your node again")) return at;
        }
        throw new InvalidOperationException("no frontier node queued");
    }

    private static SupremeAscendance.Core.Maps.Map MapGen(ulong seed)
        => new SupremeAscendance.Core.Maps.MapGenerator().Generate(SupremeAscendance.Core.Maps.MapConfig.Default with { Seed = seed });

    /// <summary>A one-human battle as the client rebuilds it: the human in seat 0, one AI seat.</summary>
    private static GameState BattleStart(ulong warSeed, int node)
    {
        ulong seed = WarSeeds.ForBattle(warSeed, node);
        return GameSetup.Create(MapGen(seed), 2, seed, RulesConfig.Default, new[] { 0, 1 });
    }
}
