/*
 * Applies player commands to an immutable GameState and returns either an accepted next state or a
 * rejection that carries the unchanged state and a reason. Reduce dispatches on the command type.
 * Each handler checks phase, ownership and counts before building the next state through `with`
 * copies. A turn runs Reinforce, then Attack, then Fortify, and EndTurnAndRotate checks for a win
 * and then for a draw before handing play to the next living seat. Dice come from the seed stored
 * in CombatRng, which each attack writes back, so the same commands applied to the same state give
 * the same results.
 */
using SupremeAscendance.Core.Maps;

namespace SupremeAscendance.Core.Rules;

public sealed class GameEngine : IGameEngine
{
    private readonly IDrawRule _drawRule;
    /// <summary>
    /// With no draw rule supplied, StalemateAfterNoCapture is used.
    /// </summary>
    public GameEngine(IDrawRule? drawRule = null) => _drawRule = drawRule ?? new StalemateAfterNoCapture();

    /// <summary>
    /// Once the state reports IsOver, every command is rejected; unrecognised command types are
    /// rejected rather than thrown.
    /// </summary>
    public CommandResult Reduce(GameState state, Command command) =>
        state.IsOver ? CommandResult.Reject(state, "the game is over") : command switch
        {
            PlaceArmies c => Place(state, c),
            EndReinforce => EndReinforcePhase(state),
            Attack c => AttackTerritory(state, c),
            EndAttack => EndAttackPhase(state),
            Fortify c => FortifyTerritory(state, c),
            EndTurn => EndTurnAndRotate(state),
            _ => CommandResult.Reject(state, "unknown command"),
        };

    private static CommandResult Place(GameState s, PlaceArmies c)
    {
        // Phase and count are checked before the territory is looked up, so a bad phase is
        // reported even when the id is also invalid.
        if (s.Phase != Phase.Reinforce) return CommandResult.Reject(s, "not in the reinforce phase");
        if (c.Count < 1) return CommandResult.Reject(s, "count must be positive");
        if (c.Count > s.PendingReinforcements) return CommandResult.Reject(s, "not enough reinforcements");

        var territory = TerritoryAt(s, c.Territory);
        if (territory is null) return CommandResult.Reject(s, "no such territory");
        if (territory.Owner != s.CurrentPlayer) return CommandResult.Reject(s, "not your territory");

        var remaining = s.PendingReinforcements - c.Count;
        var next = WithTerritory(s, territory with { Armies = territory.Armies + c.Count }) with { PendingReinforcements = remaining };
        // Placing the last pending army moves straight to Attack, which is why EndReinforce must
        // tolerate already being in Attack.
        if (remaining == 0) next = next with { Phase = Phase.Attack };
        return CommandResult.Accept(next);
    }

    private static CommandResult EndReinforcePhase(GameState s)
    {
        // Accepted unchanged when Place has already advanced the phase.
        if (s.Phase == Phase.Attack) return CommandResult.Accept(s);
        if (s.Phase != Phase.Reinforce) return CommandResult.Reject(s, "not in the reinforce phase");
        if (s.PendingReinforcements != 0) return CommandResult.Reject(s, "place all reinforcements first");
        return CommandResult.Accept(s with { Phase = Phase.Attack });
    }

    private static CommandResult AttackTerritory(GameState s, Attack c)
    {
        if (s.Phase != Phase.Attack) return CommandResult.Reject(s, "not in the attack phase");
        var from = TerritoryAt(s, c.From);
        var to = TerritoryAt(s, c.To);
        if (from is null || to is null) return CommandResult.Reject(s, "no such territory");
        if (from.Owner != s.CurrentPlayer) return CommandResult.Reject(s, "not your territory");
        if (to.Owner == s.CurrentPlayer) return CommandResult.Reject(s, "cannot attack your own territory");
        // Players in the same alliance cannot attack each other even though they own territories
        // separately.
        if (AllianceOf(s, to.Owner) == AllianceOf(s, s.CurrentPlayer)) return CommandResult.Reject(s, "cannot attack an ally");
        if (!Adjacent(s.Map, c.From, c.To)) return CommandResult.Reject(s, "territories are not adjacent");
        // At least one army must stay behind, e.g. a territory with 5 armies may commit 1 to 4.
        if (c.Commit < 1 || c.Commit > from.Armies - 1) return CommandResult.Reject(s, "invalid commit");

        var config = s.Config;
        var modifier = Combat.DefenderModifier(s.Map, s.Config, c.From, c.To);
        var attackerCount = Math.Min(c.Commit, config.MaxDicePerClash);
        // The defender rolls one die fewer than its armies, but never fewer than one, capped at
        // MaxDicePerClash; e.g. 1 army rolls 1 die, and 5 armies with a cap of 3 roll 3 dice.
        var defenderCount = Math.Min(Math.Max(1, to.Armies - 1), config.MaxDicePerClash);

        // Attacker dice are drawn before defender dice from the same generator; changing this
        // order changes every replayed result.
        var rng = new Rng(s.CombatRng);
        var attackerDice = Roll(rng, attackerCount, config.DieSides, 0);
        var defenderDice = Roll(rng, defenderCount, config.DieSides, modifier);

        var clashes = Math.Min(attackerCount, defenderCount);
        var attackerLosses = 0;
        var defenderLosses = 0;
        // Both dice arrays are sorted highest first, so the best dice are paired. Ties go to the
        // defender, e.g. attacker [6,3] against defender [5,3] costs each side one army.
        for (var i = 0; i < clashes; i++)
        {
            if (attackerDice[i] > defenderDice[i]) defenderLosses++;
            else attackerLosses++;
        }

        var surviving = to.Armies - defenderLosses;
        var attackerRemaining = from.Armies - c.Commit;
        GameState next;
        // Since at most max(1, Armies-1) defender dice can lose, only a territory holding one army
        // can fall in a single attack.
        if (surviving <= 0)
        {
            next = WithTerritory(s, @from with { Armies = attackerRemaining });
            // On capture the committed survivors move in. For example, 6 armies committing 3 and
            // losing 1 leaves 3 behind and 2 in the captured territory. The capture turn is
            // recorded, and elimination is re-checked.
            next = WithTerritory(next, to with { Owner = s.CurrentPlayer, Armies = c.Commit - attackerLosses }) with { LastCaptureTurn = s.Turn };
            next = CheckVictory(next);
        }
        else
        {
            // When the defender holds, no armies move. The attacker's losses come out of the
            // source territory's total.
            next = WithTerritory(s, @from with { Armies = from.Armies - attackerLosses });
            next = WithTerritory(next, to with { Armies = surviving });
        }
        // The advanced generator state is stored in both outcomes so the next attack continues the
        // sequence.
        return CommandResult.Accept(next with { CombatRng = rng.State });
    }

    private static int[] Roll(Rng rng, int count, int sides, int modifier)
    {
        var dice = new int[count];
        // Each die is raw % sides + 1 + modifier; e.g. with 6 sides a raw value of 13 gives 2
        // before the modifier.
        for (var i = 0; i < count; i++) dice[i] = (int)(rng.NextULong() % (ulong)sides) + 1 + modifier;
        // Sorting then reversing yields descending order for the pairing loop.
        Array.Sort(dice);
        Array.Reverse(dice);
        return dice;
    }

    private static CommandResult EndAttackPhase(GameState s)
    {
        if (s.Phase != Phase.Attack) return CommandResult.Reject(s, "not in the attack phase");
        return CommandResult.Accept(s with { Phase = Phase.Fortify });
    }

    private CommandResult FortifyTerritory(GameState s, Fortify c)
    {
        if (s.Phase != Phase.Fortify) return CommandResult.Reject(s, "not in the fortify phase");
        if (s.FortifyUsed) return CommandResult.Reject(s, "already fortified this turn");
        var from = TerritoryAt(s, c.From);
        var to = TerritoryAt(s, c.To);
        if (from is null || to is null) return CommandResult.Reject(s, "no such territory");
        if (from.Owner != s.CurrentPlayer || to.Owner != s.CurrentPlayer) return CommandResult.Reject(s, "must own both territories");
        if (!Adjacent(s.Map, c.From, c.To)) return CommandResult.Reject(s, "territories are not adjacent");
        // As with attacks, the source must keep at least one army.
        if (c.Count < 1 || c.Count > from.Armies - 1) return CommandResult.Reject(s, "invalid army count");

        var next = WithTerritory(s, @from with { Armies = from.Armies - c.Count });
        next = WithTerritory(next, to with { Armies = to.Armies + c.Count }) with { FortifyUsed = true };
        // A successful fortify ends the turn immediately; the phase is still Fortify, so
        // EndTurnAndRotate's check passes.
        return EndTurnAndRotate(next);
    }

    private static GameState CheckVictory(GameState s)
    {
        // Elimination is sticky: a player already marked stays eliminated, and anyone owning no
        // territory becomes eliminated.
        var players = s.Players.Select(p => p with { Eliminated = p.Eliminated || !OwnsAny(s, p.Id) }).ToArray();
        // Victory is by alliance: when the living players all share one alliance, that AllianceId
        // wins.
        var alive = players.Where(p => !p.Eliminated).Select(p => p.Alliance).Distinct().ToList();
        var next = s with { Players = players };
        return alive.Count == 1 ? next with { Winner = alive[0] } : next;
    }

    private CommandResult EndTurnAndRotate(GameState s)
    {
        if (s.Phase != Phase.Fortify) return CommandResult.Reject(s, "not in the fortify phase");
        var checkedState = CheckVictory(s);
        // A win is checked before the draw rule, so it takes precedence.
        if (checkedState.Winner is not null) return CommandResult.Accept(checkedState);
        if (_drawRule.IsDraw(checkedState)) return CommandResult.Accept(checkedState with { Drawn = true });
        var nextPlayer = NextAlive(checkedState.Players, s.CurrentPlayer);
        var next = checkedState with
        {
            CurrentPlayer = nextPlayer, Phase = Phase.Reinforce, Turn = s.Turn + 1, FortifyUsed = false,
        };
        // Reinforcements are computed on the rotated state, so they reflect the new current player
        // and turn.
        return CommandResult.Accept(next with { PendingReinforcements = Reinforcement.Compute(next, nextPlayer) });
    }

    /// <summary>
    /// Out-of-range ids yield null, which callers report as "no such territory".
    /// </summary>
    private static TerritoryState? TerritoryAt(GameState s, int id) =>
        id >= 0 && id < s.Territories.Count ? s.Territories[id] : null;

    /// <summary>
    /// Uses only the source territory's neighbor list from the map.
    /// </summary>
    private static bool Adjacent(Map map, int from, int to) => map.Territories[from].Neighbors.Contains(to);

    private static bool OwnsAny(GameState s, int player) => s.Territories.Any(t => t.Owner == player);

    private static AllianceId AllianceOf(GameState s, int player) => s.Players[player].Alliance;

    /// <summary>
    /// Scans seats after the current one, wrapping around. For example, with 4 seats, current 3 and
    /// seat 0 eliminated, it returns 1. If no other seat is alive, the loop reaches the current
    /// seat again or falls back to it.
    /// </summary>
    private static int NextAlive(IReadOnlyList<PlayerState> players, int current)
    {
        for (var step = 1; step <= players.Count; step++)
        {
            var candidate = (current + step) % players.Count;
            if (!players[candidate].Eliminated) return candidate;
        }

        return current;
    }

    private static GameState WithTerritory(GameState s, TerritoryState t)
    {
        // The list is copied so the previous state is not altered. The entry is placed by
        // TerritoryId, which assumes ids match positions.
        var territories = s.Territories.ToArray();
        territories[t.TerritoryId] = t;
        return s with { Territories = territories };
    }
}
