/*
 * Answers the AI's questions about the current player's position by reading a PlayerView: who owns
 * each territory, army counts, adjacency, and combat odds built from the Rules' Combat math. Enemy
 * tests compare alliances, and engagement odds feed per-duel odds into an army-count model.
 */
using System.Collections.Generic;
using System.Linq;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.Ai;

/// <summary>The AI's read-only oracle: PlayerView plus the Rules' odds math (Combat.DuelWinProbability etc.). Enemy checks compare alliances through Players[p].Alliance.</summary>
internal sealed class Board
{
    private readonly PlayerView _view;
    public Board(PlayerView view) => _view = view;
    public int Player => _view.CurrentPlayer;
    public RulesConfig Config => _view.Config;
    public IEnumerable<TerritoryState> Mine => _view.Territories.Where(t => t.Owner == Player);
    public int Owner(int t) => _view.Territories[t].Owner;
    public int Armies(int t) => _view.Territories[t].Armies;
    public IReadOnlyList<int> Neighbors(int t) => _view.Map.Territories[t].Neighbors;
    private AllianceId AllianceOf(int player) => _view.Players[player].Alliance;
    /// <summary>
    /// Compares alliances, not owners, so territories held by the current player or an ally never
    /// count as enemies.
    /// </summary>
    public bool IsEnemy(int territory) => AllianceOf(Owner(territory)) != AllianceOf(Player);
    public int EnemyArmiesAround(int t) => Neighbors(t).Where(IsEnemy).Sum(Armies);
    public double DuelWinProbability(int from, int to) =>
        Combat.DuelWinProbability(Config.DieSides, Combat.DefenderModifier(_view.Map, Config, from, to));
    /// <summary>
    /// One army stays behind, so a source territory holding 4 armies is passed in as 3 attackers.
    /// </summary>
    public double EngagementWinProbability(int from, int to) =>
        Combat.EngagementWinProbability(Armies(from) - 1, Armies(to), DuelWinProbability(from, to));
}
