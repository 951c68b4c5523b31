/*
 * Tests the war layer, where human and AI factions contest a 20-territory map node by node. It
 * covers full playouts and their exact replay from a seed and a command log. It checks the exact
 * refusal messages the WarEngine reducer gives for queueing, dequeueing, starting and resolving
 * battles and for pressure, along with tap resolution. It also plays single battles out with AI
 * strategies. Reduce returns whether the command was accepted, the rejection text and the next
 * state, and the tests thread these states by hand.
 */
using SupremeAscendance.Core.Ai;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;
using SupremeAscendance.Core.View;
using SupremeAscendance.Core.War;
using Xunit;

namespace SupremeAscendance.Tests;

public class WarTests
{
    /// <summary>
    /// Humans start with 3 nodes (checked below), a queue holds 2 seats, two pressures capture a
    /// node, and the AI takes one action per human action.
    /// </summary>
    private static readonly WarConfig Config = new(MapConfig.Default with { TerritoryCount = 20 }, Beachhead: 3, SeatCap: 2, PressureThreshold: 2, AiActionsPerHumanAction: 1);

    [Fact]
    public void AWarPlaysToAWinnerAndReplaysEqual()
    {
        // The lambda decides every battle, so humans winning them all ends with every node
        // human-owned.
        var outcome = WarPlayout.Run(5, Config, setup => Faction.Human);

        Assert.Equal(Faction.Human, outcome.Final.Winner);
        Assert.All(outcome.Final.Ownership, f => Assert.Equal(Faction.Human, f));
        // Replaying the log from the same seed must rebuild the same ownership, pressure and
        // winner.
        var replayed = WarReplay.Replay(5, Config, outcome.Log);
        Assert.Equal(outcome.Final.Ownership, replayed.Ownership);
        Assert.Equal(outcome.Final.Pressure, replayed.Pressure);
        Assert.Equal(outcome.Final.Winner, replayed.Winner);

        // Losing every battle lets the pressure take the beachhead.
        Assert.Equal(Faction.Ai, WarPlayout.Run(5, Config, setup => Faction.Ai).Final.Winner);
        // A log holding a command the engine refuses makes replay throw rather than skip it.
        Assert.Throws<InvalidOperationException>(() => WarReplay.Replay(5, Config, [new StartBattle(0)]));
    }

    [Fact]
    public void TheWarTableRefusesWhatItsRulesForbid()
    {
        var engine = new WarEngine();
        var start = WarSetup.Create(5, Config);
        Assert.Equal(3, start.Ownership.Count(f => f == Faction.Human));
        var view = WarView.Of(start);
        // front and other are the first and last contestable nodes, and the other-node case below
        // needs them to differ; inland is AI-held but off the frontier.
        var front = Enumerable.Range(0, view.NodeCount).First(view.IsContestable);
        var other = Enumerable.Range(0, view.NodeCount).Last(view.IsContestable);
        var inland = Enumerable.Range(0, view.NodeCount).First(n => view.FactionAt(n) == Faction.Ai && !view.IsContestable(n));
        var human = start.Ownership.ToList().IndexOf(Faction.Human);

        // Asserts each step is accepted, reporting the rejection text if not.
        WarState Apply(WarState s, WarCommand c) { var r = engine.Reduce(s, c); Assert.True(r.Accepted, r.Rejection); return r.State; }
        var queued = Apply(start, new QueueAt(front, 0));
        var full = Apply(queued, new QueueAt(front, 1));
        var started = engine.Reduce(full, new StartBattle(front));
        // The two queued humans are seats 0 and 1 in alliance 0, seats 2 and 3 form alliance 1,
        // and the battle seed comes from the war seed and the node alone.
        Assert.Equal(new[] { 0, 0, 1, 1 }, started.Battle!.Alliances);
        Assert.Equal(new[] { 0, 1 }, started.Battle.HumanSeats);
        Assert.Equal(WarSeeds.ForBattle(5, front), started.Battle.Seed);

        // Each case must be refused with exactly this text. In the last case, the war being over
        // is reported ahead of the missing queue entry.
        var cases = new (WarState State, WarCommand Command, string Reason)[]
        {
            (start, new QueueAt(-1, 0), "no such node"),
            (start, new QueueAt(human, 0), "node is not AI-held"),
            (start, new QueueAt(inland, 0), "node is not on the human frontier"),
            (queued, new QueueAt(front, 0), "already queued here"),
            (queued, new QueueAt(other, 0), "already queued at another node"),
            (full, new QueueAt(front, 2), "the queue is full"),
            (started.State, new QueueAt(front, 3), "a battle is already in progress here"),
            (started.State, new Dequeue(front, 0), "a battle is already in progress here"),
            (queued, new Dequeue(front, 1), "not queued here"),
            (start, new StartBattle(front), "no humans queued"),
            (queued, new ResolveBattle(front, Faction.Human), "no battle in progress here"),
            (start, new Pressure(front), "node is not human-held"),
            (start with { Winner = Faction.Ai }, new Dequeue(front, 0), "the war is over"),
        };
        foreach (var (state, command, reason) in cases)
        {
            var result = engine.Reduce(state, command);
            Assert.False(result.Accepted, command.ToString());
            Assert.Equal(reason, result.Rejection);
        }

        // A tap queues on a contestable node, and the host's second tap starts the battle.
        Assert.Equal(new QueueAt(front, 0), WarClickResolver.Tap(view, front, 0, null, false));
        Assert.Equal(new StartBattle(front), WarClickResolver.Tap(WarView.Of(queued), front, 0, front, true));
        Assert.Null(WarClickResolver.Tap(WarView.Of(queued), other, 0, front, true));
        Assert.Equal(1, WarView.Of(queued).Nodes[front].Queued);
    }

    [Fact]
    public void PressureCapturesAtItsThresholdAndResolvingFreesTheNode()
    {
        var engine = new WarEngine();
        var start = WarSetup.Create(5, Config);
        // Pressure needs a human-held node. One push leaves it human with count 1; the second
        // reaches the threshold of 2, hands it to the AI and resets the count to 0.
        var exposed = WarAi.MostExposed(start)!.Value;
        var once = engine.Reduce(start, new Pressure(exposed)).State;
        Assert.Equal((Faction.Human, 1), (once.Ownership[exposed], once.Pressure[exposed]));
        var taken = engine.Reduce(once, new Pressure(exposed)).State;
        Assert.Equal((Faction.Ai, 0), (taken.Ownership[exposed], taken.Pressure[exposed]));

        var front = Enumerable.Range(0, start.Ownership.Count).First(WarView.Of(start).IsContestable);
        var battle = engine.Reduce(engine.Reduce(start, new QueueAt(front, 0)).State, new StartBattle(front)).State;
        // A human win takes the node and empties its queue.
        var won = engine.Reduce(battle, new ResolveBattle(front, Faction.Human)).State;
        Assert.Equal(Faction.Human, won.Ownership[front]);
        Assert.Equal(NodeQueue.Empty, won.Queues[front]);
    }

    [Fact]
    public void ABattleIsPlayedOutToAFaction()
    {
        // Seats 0 and 1 are human and in alliance 0; seats 2 and 3 are in alliance 1.
        var setup = new BattleSetup(0, 11, 4, [0, 0, 1, 1], [0, 1]);
        var board = MapConfig.Default with { TerritoryCount = 16 };

        // Swapping the two strategy factories swaps the winning faction.
        Assert.Equal(Faction.Human, BattlePlayout.Run(setup, RulesConfig.Default, board, () => new DefensiveStrategy(), () => new AggressiveStrategy()));
        Assert.Equal(Faction.Ai, BattlePlayout.Run(setup, RulesConfig.Default, board, () => new AggressiveStrategy(), () => new DefensiveStrategy()));
        // A drawn battle goes to the AI.
        Assert.Equal(Faction.Ai, BattlePlayout.Run(setup, RulesConfig.Default, board, () => new NaiveStrategy(), () => new NaiveStrategy()));
        // With only 10 turns allowed, the naive pair does not finish, and Run throws instead of
        // calling a draw.
        Assert.Throws<InvalidOperationException>(() => BattlePlayout.Run(setup, RulesConfig.Default, board, () => new NaiveStrategy(), () => new NaiveStrategy(), turnCap: 10));
    }
}
