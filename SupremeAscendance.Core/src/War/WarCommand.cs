using SupremeAscendance.Core.Ai;

namespace SupremeAscendance.Core.War;

/// <summary>Everything the war table can be asked to do.</summary>
public abstract record WarCommand;

/// <summary>Queue a unit at a node.</summary>
public sealed record QueueAt(int Node, int Human) : WarCommand;

/// <summary>Withdraw a unit from a node's queue.</summary>
public sealed record Dequeue(int Node, int Human) : WarCommand;

/// <summary>Take the queue for the given node into battle.</summary>
public sealed record StartBattle(int Node) : WarCommand;

/// <summary>The battle fought on a node and the faction that won it.</summary>
public sealed record ResolveBattle(int Node, Faction Winner) : WarCommand;

/// <summary>Apply pressure at a node.</summary>
public sealed record Pressure(int Node) : WarCommand;

/// <summary>
/// What a battle at a node needs to be played out.
/// </summary>
public sealed record BattleSetup(int Node, ulong Seed, int Players, IReadOnlyList<int> Alliances, IReadOnlyList<int> HumanSeats);

/// <summary>The outcome of a command that was actually offered.</summary>
public sealed record WarResult(bool Accepted, string? Rejection, WarState State, BattleSetup? Battle)
{
    /// <summary>
    /// Rejection stays null on acceptance; Battle defaults to null for commands that start no
    /// battle.
    /// </summary>
    public static WarResult Accept(WarState state, BattleSetup? battle = null) => new(true, null, state, battle);

    /// <summary>
    /// A refusal never carries a battle; its reason fills Rejection, and Accepted is false.
    /// </summary>
    public static WarResult Reject(WarState state, string reason) => new(false, reason, state, null);
}
