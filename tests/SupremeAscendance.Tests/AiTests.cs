/*
 * Runs the rules engine with AI strategies in three ways: a full playout with four strategies,
 * checked for territory totals and for repeating under the same seed; a six-turn run with Monte
 * Carlo budgets, run twice and compared; and TurnDriver's error messages for a strategy that plays
 * an illegal command or never ends its turn.
 */
using SupremeAscendance.Core.Ai;
using SupremeAscendance.Core.Rules;
using Xunit;

namespace SupremeAscendance.Tests;

public class AiTests
{
    [Fact]
    public void TheFourStrategiesPlayAMatchToALegalEnd()
    {
        var map = MapTests.Generate(2);
        IReadOnlyList<IStrategy> roster = [new NaiveStrategy(), new DefensiveStrategy(), new AggressiveStrategy(), new OpportunistStrategy()];

        var result = Playout.Run(map, roster, 7, RulesConfig.Default);

        // Every throw on an illegal command or a runaway turn would have failed the run.
        Assert.True(result.Winner is not null || result.Turns > 0);
        Assert.Equal(map.Territories.Count, result.TerritoriesByPlayer.Sum());
        // Seat 0 holds NaiveStrategy, which this test expects to make no attacks, while the other
        // three must attack at least once between them.
        Assert.Equal(0, result.AttacksByPlayer[0]);
        Assert.True(result.AttacksByPlayer.Skip(1).Sum() > 0);
        // A second run with the same seed 7 must give the same winner, turn count and attacks per
        // seat, so the playout depends only on its inputs.
        var again = Playout.Run(map, roster, 7, RulesConfig.Default);
        Assert.Equal((result.Winner, result.Turns), (again.Winner, again.Turns));
        Assert.Equal(result.AttacksByPlayer, again.AttacksByPlayer);
    }

    [Fact]
    public void MonteCarloSearchPlaysLegalTurnsWithinItsBudget()
    {
        var map = MapTests.Generate(3, 16);
        var budget = AiConfig.MonteCarlo(rollouts: 4, horizon: 2, workCap: 200);
        IReadOnlyList<IStrategy> roster = [new AggressiveStrategy(budget), new OpportunistStrategy(budget), new DefensiveStrategy(budget)];
        var start = GameSetup.Create(map, 3, 4, RulesConfig.Default);

        var end = Playout.RunFrom(start, roster, 6);

        // The run stops early only when the game is over; otherwise exactly six turns pass.
        Assert.True(end.IsOver || end.Turn == start.Turn + 6);
        Assert.Equal(end.Territories, Playout.RunFrom(start, roster, 6).Territories);
    }

    [Fact]
    public void TurnDriverRefusesAStrategyThatBreaksTheRules()
    {
        var state = GameSetup.Create(MapTests.Generate(2), 2, 1, RulesConfig.Default);
        var (after, attacks) = TurnDriver.PlayTurn(new GameEngine(), state, new AggressiveStrategy());
        // One turn by AggressiveStrategy hands the move to seat 1, and the turn counter then reads
        // 2.
        Assert.Equal((1, 2), (after.CurrentPlayer, after.Turn));
        Assert.True(attacks > 0);

        var illegal = Assert.Throws<InvalidOperationException>(() => TurnDriver.PlayTurn(new GameEngine(), state, new Scripted(new EndTurn())));
        Assert.Contains("illegal EndTurn", illegal.Message);
        // Placing zero armies is refused, and TurnDriver names the illegal command type in its
        // message.
        var stuck = Assert.Throws<InvalidOperationException>(() =>
            TurnDriver.PlayTurn(new GameEngine(), state, new Scripted(new PlaceArmies(state.Territories.First(t => t.Owner == 0).TerritoryId, 0)), 5));
        Assert.Contains("illegal PlaceArmies", stuck.Message);
        // With 100 armies pending and one placed per command, five commands cannot finish the
        // turn, so the cap of 5 stops the run.
        var endless = Assert.Throws<InvalidOperationException>(() =>
            TurnDriver.PlayTurn(new GameEngine(), state with { PendingReinforcements = 100 }, new Scripted(new PlaceArmies(state.Territories.First(t => t.Owner == 0).TerritoryId, 1)), 5));
        Assert.Contains("did not end its turn within 5 commands", endless.Message);
    }

    /// <summary>
    /// Returns the same command on every call and ignores the view.
    /// </summary>
    private sealed class Scripted(Command command) : IStrategy
    {
        public string Name => "Scripted";
        public Command Decide(PlayerView view) => command;
    }
}
