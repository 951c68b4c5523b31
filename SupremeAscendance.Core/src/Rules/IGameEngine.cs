namespace SupremeAscendance.Core.Rules;

public interface IGameEngine
{
    /// <summary>
    /// Applies one command. Never throws for a bad player command: over the network they are untrusted input, so
    /// the rejection is data. Exceptions are reserved for corrupted internal state, which is a bug, not a play.
    /// </summary>
    CommandResult Reduce(GameState state, Command command);
}

/// <summary>The three ordered sub-phases of one player's turn.</summary>
public enum Phase
{
    /// <summary>
    /// Declaration order is the turn's order. The numeric values also feed the rollout seed, so
    /// reordering changes every seed.
    /// </summary>
    Reinforce,
    Attack,
    Fortify,
}
