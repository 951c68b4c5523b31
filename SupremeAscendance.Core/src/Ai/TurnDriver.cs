using System;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.Ai;

/// <summary>
/// The strategy does not get to change the turn or who plays it: that is the engine's to decide, and the same
/// seat keeps going until the turn changes. Anything the engine rejects throws rather than being trusted.
/// </summary>
public static class TurnDriver
{
    /// <returns>The state reduced to and the attacks emitted in it.</returns>
    public static (GameState State, int Attacks) PlayTurn(IGameEngine engine, GameState state, IStrategy strategy, int commandCap = 4096)
    {
        // The turn number is captured before play, so the loop stops as soon as the engine
        // advances it or the match ends.
        var turn = state.Turn;

        // A strategy that never ends its turn would otherwise spin here forever.
        var emitted = 0;
        // Counts Attack commands as they are emitted. A rejected command throws, so the caller
        // only ever sees accepted attacks counted.
        var battles = 0;

        while (state.Turn == turn && !state.IsOver)
        {
            if (++emitted > commandCap)
                throw new InvalidOperationException(
                    $"{strategy.Name} did not end its turn within {commandCap} commands");

            var command = strategy.Decide(PlayerView.Of(state));

            if (command is Attack)
                battles++;

            var result = engine.Reduce(state, command);
            if (!result.Accepted)
                throw new InvalidOperationException($"{strategy.Name} emitted an illegal {command.GetType().Name}: {result.Rejection}");

            state = result.State;
        }

        return (state, battles);
    }
}
