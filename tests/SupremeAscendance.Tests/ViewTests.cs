/*
 * Checks the view layer against a board built once by MapTests.Generate(1). It covers how clicks,
 * holds and advances become rule commands in each phase, and how lobby events move the lobby
 * between states. It also checks how a screen splits into a board square and a controls area, how
 * a tap picks the nearest node, and how the board view reports continents and edges. The helper
 * Owned builds a two-seat game in a chosen phase with every territory holding the same army count,
 * so each assertion starts from known ownership.
 */
using SupremeAscendance.Core.Rules;
using SupremeAscendance.Core.View;
using Xunit;

namespace SupremeAscendance.Tests;

public class ViewTests
{
    private static readonly SupremeAscendance.Core.Maps.Map Board = MapTests.Generate(1);

    /// <summary>
    /// Starts from GameSetup.Create with two seats and overrides phase, ownership and armies.
    /// Pending reinforcements are 2 only in Reinforce, so a placement there has armies to spend.
    /// </summary>
    private static GameState Owned(Phase phase, int armies)
    {
        var s = GameSetup.Create(Board, 2, 5, RulesConfig.Default);
        // Seat 0 holds territory 0 and its first neighbour; seat 1 the rest.
        var friend = Board.Territories[0].Neighbors[0];
        return s with
        {
            Phase = phase, PendingReinforcements = phase == Phase.Reinforce ? 2 : 0,
            Territories = s.Territories.Select(t => t with { Owner = t.TerritoryId == 0 || t.TerritoryId == friend ? 0 : 1, Armies = armies }).ToArray(),
        };
    }

    [Fact]
    public void ClicksBecomeCommandsByPhase()
    {
        var friend = Board.Territories[0].Neighbors[0];
        // Owned gives every territory except 0 and friend to seat 1, so enemy is adjacent to
        // territory 0 and hostile.
        var enemy = Board.Territories[0].Neighbors.First(n => n != friend);

        var reinforce = Owned(Phase.Reinforce, 3);
        // In Reinforce a click on an own territory places one army there whatever was selected
        // before (5), and leaves nothing selected.
        Assert.Equal(new InputResult(new PlaceArmies(0, 1), null), ClickResolver.Click(reinforce, 5, 0));
        Assert.Equal(new InputResult(null, null), ClickResolver.Click(reinforce, null, enemy));
        // Hold repeats a placement only on an own territory; an enemy or -1 gives null, and
        // Advance gives no command in this Reinforce state.
        Assert.Equal(new PlaceArmies(0, 1), ClickResolver.Hold(reinforce, 0));
        Assert.Null(ClickResolver.Hold(reinforce, enemy));
        Assert.Null(ClickResolver.Hold(reinforce, -1));
        Assert.Null(ClickResolver.Advance(reinforce));

        var attack = Owned(Phase.Attack, 3);
        // The first click selects own territory 0. A second click on the adjacent enemy attacks
        // with 2, one less than the 3 armies held, and keeps 0 selected.
        Assert.Equal(new InputResult(null, 0), ClickResolver.Click(attack, null, 0));
        Assert.Equal(new InputResult(new Attack(0, enemy, 2), 0), ClickResolver.Click(attack, 0, enemy));
        // With a single army, territory 0 cannot be selected to attack.
        Assert.Equal(new InputResult(null, null), ClickResolver.Click(Owned(Phase.Attack, 1), null, 0));
        Assert.Equal(new EndAttack(), ClickResolver.Advance(attack));

        var fortify = Owned(Phase.Fortify, 3);
        // Fortify moves 2 of 3 armies to the friendly neighbour and clears the selection. Once
        // FortifyUsed is set, the same click only selects friend, and with Drawn set it gives
        // nothing.
        Assert.Equal(new InputResult(new Fortify(0, friend, 2), null), ClickResolver.Click(fortify, 0, friend));
        Assert.Equal(new InputResult(null, friend), ClickResolver.Click(fortify with { FortifyUsed = true }, 0, friend));
        Assert.Equal(new EndTurn(), ClickResolver.Advance(fortify));
        Assert.Equal(new InputResult(null, null), ClickResolver.Click(fortify with { Drawn = true }, 0, friend));
    }

    [Fact]
    public void TheLobbyFlowFollowsTheTransport()
    {
        Assert.Equal(LobbyState.InGame, LobbyFlow.Next(LobbyState.MainMenu, LobbyEvent.Solo));
        // Hosting and then a join leaves the lobby waiting for the start.
        var waiting = LobbyFlow.Next(LobbyFlow.Next(LobbyState.MainMenu, LobbyEvent.Host), LobbyEvent.Joined);
        Assert.Equal(LobbyState.AwaitingStart, waiting);
        Assert.Equal(LobbyState.InGame, LobbyFlow.Next(waiting, LobbyEvent.Started));
        // GoToWar then WarJoined enters the war; a rejection while connecting and a disconnect
        // from a war both go back to the main menu.
        Assert.Equal(LobbyState.InWar, LobbyFlow.Next(LobbyFlow.Next(LobbyState.MainMenu, LobbyEvent.GoToWar), LobbyEvent.WarJoined));
        Assert.Equal(LobbyState.MainMenu, LobbyFlow.Next(LobbyState.Connecting, LobbyEvent.Rejected));
        Assert.Equal(LobbyState.MainMenu, LobbyFlow.Next(LobbyState.InWar, LobbyEvent.Disconnected));
        // A pair the flow does not know leaves the state as it was.
        Assert.Equal(LobbyState.InGame, LobbyFlow.Next(LobbyState.InGame, LobbyEvent.Joined));
    }

    [Fact]
    public void LayoutAndPickingFollowTheScreen()
    {
        // For a 400x800 portrait screen, the board is a 400 square at y 156 and the controls are a
        // 160-high strip from y 640.
        var portrait = ScreenLayout.For(400, 800);
        Assert.Equal(new LayoutRect(0, 156, 400, 400), portrait.Board);
        Assert.Equal(new LayoutRect(0, 640, 400, 160), portrait.Controls);
        var landscape = ScreenLayout.For(1000, 500);
        // For a 1000x500 landscape screen, the controls take a 200-wide column from x 800. The 455
        // board square is centred in the remaining 800: (800 - 455) / 2 = 172.5.
        Assert.Equal(new LayoutRect(172.5f, 45, 455, 455), landscape.Board);
        Assert.Equal(new LayoutRect(800, 45, 200, 455), landscape.Controls);
        // Projection is offset plus fraction times size: x = 0 + 1 * 400 = 400, y = 156 + 0.5 *
        // 400 = 356.
        Assert.Equal((400f, 356f), portrait.Board.Project(1, 0.5f));

        (float X, float Y)[] nodes = [(100, 100), (130, 100)];
        // The tap is 20 from node 0 and 10 from node 1, so node 1 is nearer.
        Assert.Equal(1, NodePicker.Nearest(120, 100, nodes, 400));
        // A 400-wide board still picks within the 28-point minimum, but not beyond it.
        Assert.Equal(0, NodePicker.Nearest(100, 127, nodes, 400));
        Assert.Equal(-1, NodePicker.Nearest(100, 129, nodes, 400));
        // The reach grows with board width, so a 34-point miss still picks node 0 on a 1000-wide
        // board.
        Assert.Equal(0, NodePicker.Nearest(100, 134, nodes, 1000));
    }

    [Fact]
    public void BoardViewShowsContinentsAndEachEdgeOnce()
    {
        var view = new BoardView(Owned(Phase.Attack, 2));
        var territories = view.Territories;

        Assert.Equal(Board.Territories.Count, territories.Count);
        Assert.Equal(Board.Root.Children.Count, territories.Select(t => t.Continent).Distinct().Count());
        Assert.All(territories, t => Assert.Equal(view.ContinentOf(t.Id), t.Continent));
        // Each neighbour pair is listed from both ends, so halving the neighbour total counts each
        // edge once, stored with A < B.
        Assert.Equal(Board.Territories.Sum(t => t.Neighbors.Count) / 2, view.Edges.Count);
        Assert.All(view.Edges, e => Assert.True(e.A < e.B));
        // Territory 0 belongs to seat 0 with the 2 armies Owned set, and seat 1 is in alliance 1.
        Assert.Equal((0, 2, 1), (territories[0].Owner, territories[0].Armies, view.AllianceOf(1)));
    }
}
