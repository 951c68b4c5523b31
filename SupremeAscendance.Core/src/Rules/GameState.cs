/*
 * Holds one game's full state as a record: the map, the rules configuration, snapshots of each
 * player and territory, the turn and phase counters, the combat random seed and the outcome. All
 * properties are init-only, so changing a value means building a new instance, for example with a
 * with-expression.
 */
using SupremeAscendance.Core.Maps;

namespace SupremeAscendance.Core.Rules;

/// <summary>Transient view of a single player within GameState.</summary>
public sealed record PlayerState(int Id, bool Eliminated, AllianceId Alliance);

/// <summary>Transient view of a territory's current contents within GameState.</summary>
public sealed record TerritoryState(int TerritoryId, int Owner, int Armies);

/// <summary>The immutable state of one game.</summary>
public sealed record GameState
{
    /// <summary>
    /// Drawn and LastCaptureTurn are optional and default to false and 0, so callers that omit them
    /// get a game with no draw and a last capture on turn zero.
    /// </summary>
    public GameState(
        Map Map,
        RulesConfig Config,
        IReadOnlyList<PlayerState> Players,
        IReadOnlyList<TerritoryState> Territories,
        int CurrentPlayer,
        Phase Phase,
        int Turn,
        int PendingReinforcements,
        bool FortifyUsed,
        ulong CombatRng,
        AllianceId? Winner,
        bool Drawn = false,
        int LastCaptureTurn = 0)
    {
        this.Map = Map;
        this.Config = Config;
        this.Players = Players;
        this.Territories = Territories;
        this.CurrentPlayer = CurrentPlayer;
        this.Phase = Phase;
        this.Turn = Turn;
        this.PendingReinforcements = PendingReinforcements;
        this.FortifyUsed = FortifyUsed;
        this.CombatRng = CombatRng;
        this.Winner = Winner;
        this.Drawn = Drawn;
        this.LastCaptureTurn = LastCaptureTurn;
    }

    public Map Map { get; init; }

    public RulesConfig Config { get; init; }

    public IReadOnlyList<PlayerState> Players { get; init; }

    public IReadOnlyList<TerritoryState> Territories { get; init; }

    public int CurrentPlayer { get; init; }

    public Phase Phase { get; init; }

    public int Turn { get; init; }

    public int PendingReinforcements { get; init; }

    public bool FortifyUsed { get; init; }

    public ulong CombatRng { get; init; }

    public AllianceId? Winner { get; init; }

    public bool Drawn { get; init; }

    /// <summary>
    /// StalemateAfterNoCapture compares Turn minus this value with Config.StalemateTurnLimit: Turn
    /// 30, LastCaptureTurn 20 and a limit of 10 give a draw.
    /// </summary>
    public int LastCaptureTurn { get; init; }

    public bool IsOver => Winner is not null || Drawn;
}
