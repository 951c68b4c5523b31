/*
 * Wraps a GameState for drawing without changing it: the scalar properties read straight through
 * to the state, while Territories and Edges build new lists on every get. Continent numbers are
 * worked out once in the constructor, from the top level of the map's group tree.
 */
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.View;

/// Everything a painter needs and nothing more. Reads the state; never writes it.
public sealed class BoardView
{
    private readonly GameState _state;
    /// <summary>
    /// Territory id to continent index; an id that no continent group reaches throws
    /// KeyNotFoundException in ContinentOf and Territories.
    /// </summary>
    private readonly Dictionary<int, int> _continent;

    public BoardView(GameState state) { _state = state; _continent = Continents(state.Map); }

    public int CurrentPlayer => _state.CurrentPlayer;
    public Phase Phase => _state.Phase;
    public int Turn => _state.Turn;
    public int? Winner => _state.Winner?.Value;
    public bool Drawn => _state.Drawn;
    public bool IsOver => _state.IsOver;
    public int PendingReinforcements => _state.PendingReinforcements;
    public int PlayerCount => _state.Players.Count;
    public int AllianceOf(int seat) => _state.Players[seat].Alliance.Value;
    public int ContinentOf(int territory) => _continent[territory];

    public IReadOnlyList<TerritoryView> Territories
    {
        get
        {
            var list = new List<TerritoryView>(_state.Territories.Count);
            foreach (var t in _state.Territories)
            {
                var p = _state.Map.Territories[t.TerritoryId].Position;
                list.Add(new TerritoryView(t.TerritoryId, p.X, p.Y, p.Layer, t.Owner, t.Armies, _continent[t.TerritoryId]));
            }
            return list;
        }
    }

    /// Each edge once, low id first.
    public IReadOnlyList<(int A, int B)> Edges
    {
        get
        {
            var edges = new List<(int, int)>();
            // Taking only neighbors above the current id lists each pair once even when both ends
            // name each other.
            foreach (var territory in _state.Map.Territories)
                foreach (var n in territory.Neighbors)
                    if (n > territory.Id) edges.Add((territory.Id, n));
            return edges;
        }
    }

    // Each child of the root is a continent, or the root itself when it has none. Members walk down to the leaves.
    private static Dictionary<int, int> Continents(Map map)
    {
        var result = new Dictionary<int, int>();
        // A root with no children becomes the single continent, so every territory gets index 0.
        var continents = map.Root.Children.Count > 0 ? map.Root.Children : [map.Root];
        for (var c = 0; c < continents.Count; c++)
            foreach (var t in Members(continents[c])) result[t] = c;
        return result;
    }

    private static IEnumerable<int> Members(Group g)
    {
        // Only leaf groups give territories; the Members of a group that has children are never
        // read.
        if (g.Children.Count == 0) { foreach (var t in g.Members) yield return t; yield break; }
        foreach (var child in g.Children) foreach (var t in Members(child)) yield return t;
    }
}
