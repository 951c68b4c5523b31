/*
 * Drives the Godot client through GameHost's text commands ("screen", "press", "click", "hold",
 * "key", "wait") and reads the returned screen dump with regular expressions. UserDirTest gives
 * each test a fresh user folder and server addresses through environment variables that are set
 * before any host is made, and deletes the folder afterward. GameTests covers the consent card,
 * one solo turn, and a finished solo game with its stored profile, charts and reset.
 * ClientStorageTests calls ClientStorage directly for the token, the saved session and the consent
 * flags.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SupremeAscendance.Core.Cognitive;
using SupremeAscendance.Game;
using Xunit;

namespace SupremeAscendance.Tests;

/// <summary>
/// Each test gets its own user:// folder through GODOT_USER_DIR, which is process-wide, so the tests
/// that use it share one collection and run one at a time. No server runs: both URLs point at a closed
/// loopback port.
/// </summary>
[CollectionDefinition("GodotUserDir", DisableParallelization = true)]
public sealed class GodotUserDirCollection
{
}

public abstract class UserDirTest : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder.
    /// </summary>
    private readonly string _userDir = Directory.CreateTempSubdirectory("sa-user-").FullName;

    protected UserDirTest()
    {
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", _userDir);
        Environment.SetEnvironmentVariable("SUPREME_SERVER_URL", "ws://127.0.0.1:9/play");
        Environment.SetEnvironmentVariable("SUPREME_VERSION_URL", "http://127.0.0.1:9/version.json");
    }

    public void Dispose()
    {
        // Only GODOT_USER_DIR is cleared; the two URLs stay set for the next test, which sets them
        // again.
        Environment.SetEnvironmentVariable("GODOT_USER_DIR", null);
        Directory.Delete(_userDir, true);
    }

    /// <summary>Runs game time until the screen shows <paramref name="text"/>, and returns that screen.</summary>
    protected static string Until(GameHost game, string text)
    {
        // At most 50 checks 0.1 s apart, so about five seconds of game time.
        for (int i = 0; i < 50; i++)
        {
            string screen = game.Run("screen");
            if (screen.Contains(text)) return screen;
            game.Run("wait 0.1");
        }
        // The message includes the last screen so that a failure shows what was on display.
        throw new TimeoutException($"never shown: {text}\n{game.Run("screen")}");
    }

    /// <summary>Holds the player's first territory for <paramref name="seconds"/>, until every reinforcement is placed.</summary>
    protected static void PlaceAll(GameHost game, double seconds = 1.2)
    {
        string screen = Until(game, "Place");
        // Takes the colour code from the legend entry labelled as the player's own seat.
        string own = Regex.Match(screen, "#(\\w+) \"P\\d \\(you\\)\"").Groups[1].Value;
        // Finds a circle of radius 10 to 19.x drawn in that colour, which is an owned territory
        // dot.
        var at = Regex.Match(screen, $"circle \\((\\S+), (\\S+)\\) r=1\\d\\.\\d #{own}");
        // Invariant formatting keeps a decimal point in the coordinates, whatever the machine's
        // culture.
        game.Run(FormattableString.Invariant($"hold {at.Groups[1].Value} {at.Groups[2].Value} {seconds}"));
        // The End attack button is awaited as the sign that placing is over.
        Until(game, "End attack");
    }
}

[Collection("GodotUserDir")]
public sealed class GameTests : UserDirTest
{
    /// <summary>
    /// The colour code the screen dump uses for the human's own territory dots, compared in Dots.
    /// </summary>
    private const string Human = "4f83cc";

    [Theory]
    [InlineData("Accept & play", true)]
    [InlineData("Play without tracking", false)]
    public void ConsentCardAsksOnceAndKeepsTheChoice(string choice, bool accepted)
    {
        var host = new GameHost();
        Assert.Contains("Cognitive tracking", host.Run("screen"));
        // While the card is up, the lobby button cannot be pressed.
        Assert.StartsWith("? no visible button", host.Run("press Play solo"));

        // A successful press returns an empty string.
        Assert.Equal("", host.Run("press " + choice));
        Assert.DoesNotContain("Cognitive tracking", host.Run("screen"));
        Assert.Equal(accepted, ClientStorage.ConsentAccepted());

        // A new host reads the stored choice, so the card does not come back.
        string restarted = new GameHost().Run("screen");
        Assert.DoesNotContain("Cognitive tracking", restarted);
        Assert.Contains("button \"Play solo vs AI\"", restarted);
    }

    [Fact]
    public void SoloTurnPlacesAttacksEndsAndTheAisAnswer()
    {
        var host = Solo("Play without tracking");
        PlaceAll(host, 4);
        Assert.True(AttackOnce(host), "no attack was made from any own territory");
        host.Run("key Enter");
        Assert.Equal("", host.Run("press End turn"));
        string aiTurn = host.Run("screen");
        Assert.DoesNotContain("P1 (you)", aiTurn);
        Assert.DoesNotContain("button \"End", aiTurn);

        WaitForMyTurn(host);
        string next = host.Run("screen");
        Assert.Matches("\"Turn\"\\n.*\"4\"", next);
        Assert.Contains("button (disabled) \"Place", next);
    }

    [Fact]
    public void FinishedSoloGameIsStoredChartedAndResetClearsIt()
    {
        var host = Solo("Accept & play");
        string screen;
        // The human places and attacks once a turn; the game runs to its end.
        while (!Regex.IsMatch(screen = WaitForMyTurn(host), "Victory|Defeat|Stalemate"))
        {
            PlaceAll(host, 4);
            AttackOnce(host);
            host.Run("key Space");
            host.Run("key Space");
        }
        host.Run("wait 1");
        // Only with tracking accepted is the finished game stored as one profile.
        Assert.Single(ClientStorage.LoadProfiles(ClientStorage.Token()));

        host.Run("press Lobby");
        host.Run("press Scores");
        string scores = host.Run("screen");
        Assert.Contains("\"Commander Rating\"", scores);
        // Expects a chart point of radius 4 in this colour on the Scores screen.
        Assert.Contains("r=4 #f5c542", scores);

        host.Run("press Reset ID");
        host.Run("press Delete data");
        Assert.Contains("No games yet", host.Run("screen"));
        // Delete data also removes the stored profiles.
        Assert.Empty(ClientStorage.LoadProfiles(ClientStorage.Token()));

        // The fatigue view scales its axis to the player's slopes, so its labels keep their fractions.
        var tired = new CognitiveProfile(DomainScore.NA, DomainScore.NA, DomainScore.NA, null, new FatigueProfile(0.5, null));
        // Writes a record with quality slope 0.5 straight into storage, so the chart has a
        // fractional value to label.
        ClientStorage.AppendProfile(ClientStorage.Token(), new ProfileRecord(1, GameMode.PveSolo, tired));
        host.Run("press View");
        Assert.Contains("\"0.5\"", host.Run("screen"));
    }

    private static GameHost Solo(string consent)
    {
        var host = new GameHost();
        host.Run("press " + consent);
        host.Run("press Play solo");
        return host;
    }

    /// <summary>Runs game time until it is the human's move or the game is over; returns the screen.</summary>
    private static string WaitForMyTurn(GameHost host)
    {
        // Waits up to 3600 one-second steps of game time.
        for (int second = 0; second < 3600; second++)
        {
            string screen = host.Run("screen");
            // It is the human's move when the own-seat label is shown with an End or Place
            // control, and the game is over when the restart hint appears.
            if (screen.Contains("P1 (you)") && (screen.Contains("button \"End") || screen.Contains("\"Place")) ||
                screen.Contains("Press R or New map"))
            {
                return screen;
            }
            host.Run("wait 1");
        }
        throw new TimeoutException("the AIs never handed the turn back");
    }

    /// <summary>From each own territory in turn, clicks every enemy one until an attack is made.</summary>
    private static bool AttackOnce(GameHost host)
    {
        string screen = host.Run("screen");
        // Only territories with at least two armies are tried, largest first.
        foreach (var from in Dots(screen, own: true).Where(d => d.Armies >= 2).OrderByDescending(d => d.Armies))
        {
            foreach (var to in Dots(screen, own: false))
            {
                host.Run(Invariant($"click {from.X} {from.Y}"));
                host.Run(Invariant($"click {to.X} {to.Y}"));
                // The Move label appears only after an attack has been made, so it marks success.
                if (host.Run("screen").Contains("\"Move\""))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>The territory dots on the board (the header badges are larger), with their armies.</summary>
    private static IEnumerable<(float X, float Y, int Armies)> Dots(string screen, bool own)
    {
        // String elements whose text is a number are the army labels, kept with their positions.
        var labels = Regex.Matches(screen, "string \\((\\S+), (\\S+)\\) \\S+ #\\w+ \"(\\d+)\"")
            .Select(m => (X: F(m.Groups[1].Value), Y: F(m.Groups[2].Value), Armies: int.Parse(m.Groups[3].Value)))
            .ToList();
        foreach (Match m in Regex.Matches(screen, "circle \\((\\S+), (\\S+)\\) r=(\\S+) #(\\w+)"))
        {
            float x = F(m.Groups[1].Value), y = F(m.Groups[2].Value);
            // Radius under 15 leaves out the header badges, the colour test splits own from enemy,
            // and two further colours are never taken as territory dots.
            if (F(m.Groups[3].Value) < 15 && (m.Groups[4].Value == Human) == own && m.Groups[4].Value != "ffd54a" && m.Groups[4].Value != "d35454")
            {
                // The army count is taken from the label nearest the circle by x plus y distance.
                yield return (x, y, labels.OrderBy(l => Math.Abs(l.X - x) + Math.Abs(l.Y - y)).First().Armies);
            }
        }
    }

    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static string Invariant(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}

[Collection("GodotUserDir")]
public sealed class ClientStorageTests : UserDirTest
{
    [Fact]
    public void TokenIsMadeOnceAndKeptUntilReset()
    {
        var token = ClientStorage.Token();
        Assert.Equal(token, ClientStorage.Token());
        var fresh = ClientStorage.ResetIdentity();
        Assert.NotEqual(token, fresh);
        Assert.Equal(fresh, ClientStorage.Token());
    }

    [Fact]
    public void SessionIsSavedAndCleared()
    {
        Assert.Null(ClientStorage.LoadSession());
        ClientStorage.SaveSession("ABCD", 2);
        Assert.Equal(("ABCD", 2), ClientStorage.LoadSession());
        ClientStorage.ClearSession();
        Assert.Null(ClientStorage.LoadSession());
        // Clearing again with no saved session must not throw.
        ClientStorage.ClearSession();
    }

    [Fact]
    public void ConsentIsUndecidedThenDeclinedOrAccepted()
    {
        // A fresh user folder starts with no consent choice.
        Assert.False(ClientStorage.ConsentDecided());
        ClientStorage.SetConsent(false);
        Assert.True(ClientStorage.ConsentDecided());
        Assert.False(ClientStorage.ConsentAccepted());
        ClientStorage.SetConsent(true);
        Assert.True(ClientStorage.ConsentAccepted());
    }
}
