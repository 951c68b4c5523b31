using System.Collections.Generic;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.Ai;

/// <summary>The AI's read-only view of a game state, with the combat RNG zeroed.</summary>
public sealed class PlayerView
{
    /// <summary>
    /// A single engine instance serves every view's Simulate call.
    /// </summary>
    private static readonly IGameEngine Engine = new GameEngine(null);

    private readonly GameState _state;
    /// <summary>
    /// Private, so views are made only by Of or Simulate.
    /// </summary>
    private PlayerView(GameState state) => _state = state;

    /// <summary>Wraps a copy of the state whose combat RNG is zeroed.</summary>
    public static PlayerView Of(GameState state) => new(state with { CombatRng = 0ul });

    internal GameState State => _state;
    public Map Map => _state.Map;
    public RulesConfig Config => _state.Config;
    public IReadOnlyList<PlayerState> Players => _state.Players;
    public IReadOnlyList<TerritoryState> Territories => _state.Territories;
    public int CurrentPlayer => _state.CurrentPlayer;
    public Phase Phase => _state.Phase;
    public int Turn => _state.Turn;
    public int PendingReinforcements => _state.PendingReinforcements;
    public bool FortifyUsed => _state.FortifyUsed;
    /// <summary>
    /// Null while no one has won.
    /// </summary>
    public int? Winner => _state.Winner?.Value;
    public bool Drawn => _state.Drawn;
    public bool IsOver => _state.IsOver;

    /// <returns>The view after the engine applies <paramref name="command"/>, or null if it was rejected.</returns>
    public PlayerView Simulate(Command command)
    {
        var result = Engine.Reduce(_state, command);
        // The accepted state is wrapped directly, not through Of, so CombatRng is not zeroed again
        // after the first simulated step.
        return result.Accepted ? new PlayerView(result.State) : null;
    }
}
