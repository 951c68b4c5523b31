/*
 * Exercises GameEngine.Reduce against a shared 40-territory board: turn phases and reinforcement,
 * group bonuses, capture and failed attacks, each rejection reason, fortify, and the stalemate
 * draw. Duel builds two-seat positions by rewriting the owners and armies of a normal setup, and
 * the combat tests search CombatRng seeds 1 to 50 for the outcome they want rather than fixing
 * one.
 */
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;
using Xunit;

namespace SupremeAscendance.Tests;

public class RulesTests
{
    /// <summary>
    /// Seed 1 with the default 40 territories in one layer; tests rely on territory 0 and its
    /// neighbour list.
    /// </summary>
    private static readonly Map Board = MapTests.Generate(1);
    private static readonly GameEngine Engine = new();

    private static GameState Reduce(GameState s, Command c)
    {
        var result = Engine.Reduce(s, c);
        Assert.True(result.Accepted, result.Rejection);
        return result.State;
    }

    /// <summary>Seat 0 holds territory 0 with the given armies and everything else belongs to seat 1.</summary>
    private static GameState Duel(int attackers, int defenders, Phase phase = Phase.Attack)
    {
        var s = GameSetup.Create(Board, 2, 5, RulesConfig.Default);
        var territories = s.Territories.Select(t => t with { Owner = t.TerritoryId == 0 ? 0 : 1, Armies = t.TerritoryId == 0 ? attackers : defenders }).ToArray();
        // Zero pending reinforcements lets attack or fortify commands run without placing first.
        return s with { Territories = territories, Phase = phase, PendingReinforcements = 0 };
    }

    [Fact]
    public void ATurnGoesThroughItsPhasesToTheNextSeat()
    {
        var s = GameSetup.Create(Board, 3, 11, RulesConfig.Default);
        Assert.Equal((0, Phase.Reinforce, 1), (s.CurrentPlayer, s.Phase, s.Turn));
        Assert.True(s.PendingReinforcements >= RulesConfig.Default.MinReinforcement);
        // Seats are dealt round-robin: 40 territories over 3 seats give 14, 13, 13.
        Assert.Equal(new[] { 14, 13, 13 }, Enumerable.Range(0, 3).Select(p => s.Territories.Count(t => t.Owner == p)));

        var mine = s.Territories.First(t => t.Owner == 0).TerritoryId;
        var placed = Reduce(s, new PlaceArmies(mine, s.PendingReinforcements - 1));
        Assert.Equal(Phase.Reinforce, placed.Phase);
        // Placing the last pending army moves the phase to Attack with no separate command.
        placed = Reduce(placed, new PlaceArmies(mine, 1));
        Assert.Equal(Phase.Attack, placed.Phase);
        Assert.Equal(s.Territories[mine].Armies + s.PendingReinforcements, placed.Territories[mine].Armies);

        var next = Reduce(Reduce(Reduce(placed, new EndReinforce()), new EndAttack()), new EndTurn());
        Assert.Equal((1, Phase.Reinforce, 2, false), (next.CurrentPlayer, next.Phase, next.Turn, next.FortifyUsed));
        // Seat 1 holds 13 territories, so its base is Math.Max(3, 13 / 3) = 4; GroupBonusOf
        // subtracts whatever groups it happens to own whole.
        Assert.Equal(Math.Max(3, 13 / 3), next.PendingReinforcements - GroupBonusOf(next, 1));
    }

    private static int GroupBonusOf(GameState s, int player)
    {
        // All lists every group, each before its children, and Members gathers leaf members, so a
        // nested group and its parent can both pay.
        IEnumerable<Group> All(Group g) => g.Children.SelectMany(All).Prepend(g);
        IEnumerable<int> Members(Group g) => g.Children.Count == 0 ? g.Members : g.Children.SelectMany(Members);
        return All(s.Map.Root).Where(g => Members(g).All(m => s.Territories[m].Owner == player)).Sum(g => g.Bonus);
    }

    [Fact]
    public void HoldingAWholeGroupPaysItsBonus()
    {
        // Root's first child, or that child's first child when it has any.
        var leaf = Board.Root.Children[0].Children.Count > 0 ? Board.Root.Children[0].Children[0] : Board.Root.Children[0];
        var s = GameSetup.Create(Board, 2, 3, RulesConfig.Default);
        // Seat 1 owns only the leaf's members; with, say, 6 members it gets Math.Max(3, 6 / 3) = 3
        // plus the bonus.
        var owned = s with { Territories = s.Territories.Select(t => t with { Owner = leaf.Members.Contains(t.TerritoryId) ? 1 : 0 }).ToArray() };
        var endOfTurn = owned with { Phase = Phase.Fortify };

        var next = Reduce(endOfTurn, new EndTurn());
        Assert.True(leaf.Bonus > 0);
        Assert.Equal(Math.Max(3, leaf.Members.Count / 3) + leaf.Bonus, next.PendingReinforcements);
    }

    [Fact]
    public void ACaptureMovesTheCommittedArmiesAndTheLastCaptureWins()
    {
        var target = Board.Territories[0].Neighbors[0];
        var s = Duel(10, 1);
        // Seat 1 keeps only the target, so taking it ends the game.
        s = s with { Territories = s.Territories.Select(t => t.TerritoryId is 0 || t.TerritoryId == target ? t : t with { Owner = 0 }).ToArray() };

        // Seeds 1 to 50 are tried until one captures, and First throws if none does; committing 9
        // leaves the one army territory 0 must keep.
        var captured = Enumerable.Range(1, 50).Select(seed => Engine.Reduce(s with { CombatRng = (ulong)seed }, new Attack(0, target, 9)))
            .First(r => r.State.Territories[target].Owner == 0).State;

        Assert.Equal(1, captured.Territories[0].Armies);
        // The 9 committed armies move in, less any attacker losses, which the range allows to be
        // at most one.
        Assert.InRange(captured.Territories[target].Armies, 8, 9);
        Assert.Equal(captured.Turn, captured.LastCaptureTurn);
        Assert.Equal(new AllianceId(0), captured.Winner);
        Assert.True(captured.IsOver);
        Assert.True(captured.Players[1].Eliminated);
        Assert.Equal("the game is over", Engine.Reduce(captured, new EndAttack()).Rejection);
    }

    [Fact]
    public void AFailedAttackOnlyRemovesLosses()
    {
        var target = Board.Territories[0].Neighbors[0];
        // The seed wanted is one where the single committed army is lost, leaving territory 0 at
        // 1.
        var failed = Enumerable.Range(1, 50).Select(seed => Reduce(Duel(2, 5) with { CombatRng = (ulong)seed }, new Attack(0, target, 1)))
            .First(r => r.Territories[0].Armies == 1);
        Assert.Equal(5, failed.Territories[target].Armies);
        Assert.Equal(1, failed.Territories[target].Owner);
        Assert.NotEqual(Duel(2, 5).CombatRng, failed.CombatRng);
    }

    [Fact]
    public void IllegalCommandsAreRejectedWithTheStateUnchanged()
    {
        var neighbor = Board.Territories[0].Neighbors[0];
        // The first territory from 1 to 39 not adjacent to 0; Board has 40, so 39 is the last id.
        var far = Enumerable.Range(1, 39).First(t => !Board.Territories[0].Neighbors.Contains(t));
        // Three pending armies make a placement of 4 too many.
        var reinforce = Duel(5, 1, Phase.Reinforce) with { PendingReinforcements = 3 };
        var attack = Duel(5, 1);
        var fortify = Duel(5, 1, Phase.Fortify);
        // Committing all 5 armies is an invalid commit, consistent with the capture test leaving
        // one behind; the ally case moves seat 1 into alliance 0.
        var cases = new (GameState State, Command Command, string Reason)[]
        {
            (reinforce, new PlaceArmies(0, 4), "not enough reinforcements"),
            (reinforce, new PlaceArmies(0, 0), "count must be positive"),
            (reinforce, new PlaceArmies(neighbor, 1), "not your territory"),
            (reinforce, new PlaceArmies(99, 1), "no such territory"),
            (reinforce, new EndReinforce(), "place all reinforcements first"),
            (reinforce, new Attack(0, neighbor, 1), "not in the attack phase"),
            (attack, new Attack(0, far, 1), "territories are not adjacent"),
            (attack, new Attack(0, neighbor, 5), "invalid commit"),
            (attack, new Attack(neighbor, 0, 1), "not your territory"),
            (attack with { Players = [attack.Players[0], attack.Players[1] with { Alliance = new AllianceId(0) }] }, new Attack(0, neighbor, 1), "cannot attack an ally"),
            (attack, new Fortify(0, neighbor, 1), "not in the fortify phase"),
            (fortify, new Fortify(0, neighbor, 1), "must own both territories"),
            (fortify with { FortifyUsed = true }, new Fortify(0, neighbor, 1), "already fortified this turn"),
            (attack, new EndTurn(), "not in the fortify phase"),
        };

        foreach (var (state, command, reason) in cases)
        {
            var result = Engine.Reduce(state, command);
            Assert.False(result.Accepted, command.ToString());
            Assert.Equal(reason, result.Rejection);
            // Same, not Equal: a rejection hands back the very state instance it was given.
            Assert.Same(state, result.State);
        }
    }

    [Fact]
    public void AFortifyMovesArmiesAndEndsTheTurn()
    {
        var neighbor = Board.Territories[0].Neighbors[0];
        var s = Duel(5, 1, Phase.Fortify);
        s = s with { Territories = s.Territories.Select(t => t.TerritoryId == neighbor ? t with { Owner = 0 } : t).ToArray() };

        var next = Reduce(s, new Fortify(0, neighbor, 4));
        // Moving 4 of 5 leaves 1 behind and brings the neighbour from 1 to 5; the fortify alone
        // passes the turn to seat 1.
        Assert.Equal((1, 5), (next.Territories[0].Armies, next.Territories[neighbor].Armies));
        Assert.Equal((1, Phase.Reinforce), (next.CurrentPlayer, next.Phase));
    }

    [Fact]
    public void TurnsWithoutACaptureEndInADraw()
    {
        var limit = RulesConfig.Default.StalemateTurnLimit;
        // Turn sits at the limit: a last capture at turn 0 draws and one at turn 1 does not, so
        // the cut-off lies exactly between those gaps.
        var s = Duel(2, 2, Phase.Fortify) with { Turn = limit, LastCaptureTurn = 0 };
        Assert.True(Reduce(s, new EndTurn()).Drawn);
        Assert.False(Reduce(s with { LastCaptureTurn = 1 }, new EndTurn()).Drawn);

        // An injected rule decides instead of the default one.
        var never = new GameEngine(new NeverDraw()).Reduce(s, new EndTurn()).State;
        Assert.False(never.Drawn);
        Assert.Equal(limit + 1, never.Turn);
    }

    /// <summary>
    /// A draw rule that always answers false.
    /// </summary>
    private sealed class NeverDraw : IDrawRule
    {
        public bool IsDraw(GameState state) => false;
    }
}
