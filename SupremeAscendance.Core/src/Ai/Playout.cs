using System;
using System.Collections.Generic;
using System.Linq;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.Ai;

/// <summary>How a played-out match ended: the winning alliance if any, the turns played, and per-player attacks and territories held at the end.</summary>
public sealed record PlayoutResult(
    int? Winner, int Turns, IReadOnlyList<int> AttacksByPlayer, IReadOnlyList<int> TerritoriesByPlayer);

/// <summary>Plays strategies against each other on a board until one alliance wins or the turn cap runs out. Counting turns rather than rounds keeps the meaning when players are eliminated at different times. A turn that overruns its command budget is a strategy that cannot finish, so it throws. What <see cref="Run"/> returns discards the commands; <see cref="Playout.RunLogged"/> keeps them.</summary>
public static class Playout
{
    /// <summary>
    /// Turns count every seat's turn, so with four seats a cap of 1000 is about 250 rounds. Hitting
    /// the cap before a win leaves Winner null.
    /// </summary>
    public static PlayoutResult Run(
        Map map, IReadOnlyList<IStrategy> strategies, ulong seed, RulesConfig config, int turnCap = 1000,
        IReadOnlyList<int>? alliances = null)
    {
        var engine = new GameEngine();
        var state = GameSetup.Create(map, strategies.Count, seed, config, alliances);
        var attacks = new int[strategies.Count];
        // Each turn may emit up to eight commands per territory plus 64, so a 42-territory map
        // allows 400.
        var commandCap = map.Territories.Count * 8 + 64;

        var turns = 0;
        while (!state.IsOver && turns < turnCap)
        {
            var player = state.CurrentPlayer;
            var (next, turnAttacks) = TurnDriver.PlayTurn(engine, state, strategies[player], commandCap);
            attacks[player] += turnAttacks;
            state = next;
            turns++;
        }

        var territories = new int[strategies.Count];
        // Owner indexes the per-player array, so every owner must be a seat below
        // strategies.Count.
        foreach (var t in state.Territories)
            territories[t.Owner]++;

        return new PlayoutResult(state.Winner?.Value, turns, attacks, territories);
    }

    /// <summary>Plays from a state already reached, instead of generating one from a seed. MCTS rolls out from the node it has expanded to, and reaching that node takes every decision made to get there. Each turn is still bounded by the command cap, so a strategy that never ends its turn cannot spin here either.</summary>
    public static GameState RunFrom(GameState start, IReadOnlyList<IStrategy> strategies, int turnHorizon)
    {
        var engine = new GameEngine();
        var state = start;
        var commandCap = state.Map.Territories.Count * 8 + 64;

        // The horizon counts turns, not rounds. Strategies is indexed by seat, so it must cover
        // every player in the state.
        for (var turns = 0; !state.IsOver && turns < turnHorizon; turns++)
        {
            var (next, _) = TurnDriver.PlayTurn(engine, state, strategies[state.CurrentPlayer], commandCap);
            state = next;
        }

        return state;
    }

    /// <summary>A match's commands in order, for observation and for the dataset.</summary>
    public static IReadOnlyList<Command> RunLogged(
        Map map, IReadOnlyList<IStrategy> strategies, ulong seed, RulesConfig config, int turnCap = 1000)
    {
        var engine = new GameEngine();
        var state = GameSetup.Create(map, strategies.Count, seed, config);
        var commandCap = map.Territories.Count * 8 + 64;
        var log = new List<Command>();

        for (var turns = 0; !state.IsOver && turns < turnCap; turns++)
        {
            var turn = state.Turn;
            // The counter restarts each turn, matching the per-turn bound TurnDriver applies.
            var commands = 0;
            while (state.Turn == turn && !state.IsOver)
            {
                if (++commands > commandCap)
                    // One number and two readings: a strategy that never ends its turn, or a game too large for its cap.
                    throw new InvalidOperationException(
                        $"{strategies[state.CurrentPlayer].Name} did not end its turn");

                var command = strategies[state.CurrentPlayer].Decide(PlayerView.Of(state));
                var result = engine.Reduce(state, command);
                if (!result.Accepted)
                    throw new InvalidOperationException($"illegal {command.GetType().Name}: {result.Rejection}");

                // Only accepted commands reach the log, since a rejected one has already thrown.
                log.Add(command);
                state = result.State;
            }
        }

        return log;
    }
}
