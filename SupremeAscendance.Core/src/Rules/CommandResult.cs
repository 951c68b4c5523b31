/*
 * Outcome of one command: the game state to continue from, plus a reason string when rejected.
 */
namespace SupremeAscendance.Core.Rules;

public sealed record CommandResult(bool Accepted, GameState State, string? Rejection)
{
    public static CommandResult Accept(GameState state) => new(true, state, null);
    public static CommandResult Reject(GameState state, string reason) => new(false, state, reason);
}
