using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.View;

/// A click against the state: what it selects next, and the command it makes if any. Pure; knows no screen.
public sealed record InputResult(Command Command, int? Selection);

public static class ClickResolver
{
    /// `selection` is the territory picked earlier in the same phase, null if none.
    public static InputResult Click(GameState s, int? selection, int clicked)
    {
        if (s.IsOver) return new(null, null);
        // clicked must be a valid index. Unlike Hold, this path does not range-check it.
        var t = s.Territories[clicked];
        return s.Phase switch
        {
            Phase.Reinforce => Reinforce(s, clicked, t),
            Phase.Attack => Attack(s, selection, clicked, t),
            Phase.Fortify => Fortify(s, selection, clicked, t),
            _ => new(null, selection),
        };
    }

    /// Set the pending unit on a held territory. Null off-phase, on a stranger's, or with nothing pending.
    public static Command? Hold(GameState s, int territory) =>
        s.IsOver || s.Phase != Phase.Reinforce || s.PendingReinforcements <= 0 ? null
        : territory < 0 || territory >= s.Territories.Count ? null
        : s.Territories[territory].Owner == s.CurrentPlayer ? new PlaceArmies(territory, 1) : null;

    /// The verb that moves the phase on. Null where the phase ends itself or on nothing.
    public static Command? Advance(GameState s) => s.Phase switch
    {
        Phase.Reinforce => s.PendingReinforcements == 0 ? new EndReinforce() : null,
        Phase.Attack => new EndAttack(),
        Phase.Fortify => new EndTurn(),
        _ => null,
    };

    private static InputResult Reinforce(GameState s, int clicked, TerritoryState t)
    {
        // Any reinforce click clears the selection.
        if (t.Owner == s.CurrentPlayer && s.PendingReinforcements > 0)
            return new(new PlaceArmies(clicked, 1), null);
        return new(null, null);
    }

    private static InputResult Attack(GameState s, int? selection, int clicked, TerritoryState t)
    {
        if (t.Owner == s.CurrentPlayer)
            return new(null, t.Armies >= 2 ? clicked : null);
        // This commits all but one army, so 5 armies attack with 4. The source stays selected, so
        // further clicks keep attacking from it.
        if (selection is int from && s.Territories[from].Armies >= 2 && Adjacent(s, from, clicked))
            return new(new Attack(from, clicked, s.Territories[from].Armies - 1), from);
        return new(null, selection);
    }

    private static InputResult Fortify(GameState s, int? selection, int clicked, TerritoryState t)
    {
        // The move is tried before reselection, so a second click on your own territory moves
        // armies instead of selecting it. After the one fortify per turn, own-territory clicks
        // only select.
        if (!s.FortifyUsed && selection is int from && from != clicked
            && t.Owner == s.CurrentPlayer && s.Territories[from].Armies >= 2 && Adjacent(s, from, clicked))
            return new(new Fortify(from, clicked, s.Territories[from].Armies - 1), null);
        if (t.Owner == s.CurrentPlayer)
            return new(null, t.Armies >= 2 ? clicked : null);
        return new(null, selection);
    }

    private static bool Adjacent(GameState s, int from, int to) =>
        s.Map.Territories[from].Neighbors.Contains(to);
}
