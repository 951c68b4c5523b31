/*
 * Applies war commands to an immutable WarState and returns a WarResult that either accepts a new
 * state or rejects with a reason while handing back the old one. Reduce sends each command to one
 * handler. Each handler checks the node and its queue, then builds the next state by copying
 * arrays and using record `with`, so the input state is never changed. At a node, humans queue,
 * StartBattle locks the queue and emits a BattleSetup, and ResolveBattle clears it. Pressure can
 * flip human nodes back to the AI. CheckWin runs after each ownership change, and once a winner is
 * set no further command is accepted.
 */
using SupremeAscendance.Core.Maps;

namespace SupremeAscendance.Core.War;

public sealed class WarEngine
{
    public WarResult Reduce(WarState state, WarCommand command)
    {
        // Once a winner is set, every command is rejected, so the state stops changing after
        // CheckWin finds one.
        if (state.Winner is not null) return WarResult.Reject(state, "the war is over");

        return command switch
        {
            QueueAt q    => Queue(state, q),
            Dequeue d    => Leave(state, d),
            StartBattle b => Start(state, b),
            ResolveBattle r => Resolve(state, r),
            Pressure p   => Press(state, p),
            _ => WarResult.Reject(state, "unknown command"),
        };
    }

    private static WarResult Queue(WarState s, QueueAt c)
    {
        if (!InRange(s, c.Node)) return WarResult.Reject(s, "no such node");
        // Ownership is read only after InRange passes, since indexing with a bad node would throw.
        if (s.Ownership[c.Node] != Faction.Ai)
            return WarResult.Reject(s, "node is not AI-held");

        var queue = s.Queues[c.Node];
        if (queue.BattleInProgress)
            return WarResult.Reject(s, "a battle is already in progress here");
        // Queueing is allowed only on an AI node that has at least one human-held neighbour.
        if (!BordersFaction(s, c.Node, Faction.Human))
            return WarResult.Reject(s, "node is not on the human frontier");
        if (queue.Humans.Contains(c.Human))
            return WarResult.Reject(s, "already queued here");
        // A human may sit in only one queue at a time. The current node is skipped because the
        // check just above already covered it.
        if (QueuedElsewhere(s, c.Human, exceptNode: c.Node))
            return WarResult.Reject(s, "already queued at another node");
        // At SeatCap the queue is full: with SeatCap 4 and 4 queued, a fifth human is rejected.
        if (queue.Count >= s.Config.SeatCap)
            return WarResult.Reject(s, "the queue is full");

        var humans = queue.Humans.Append(c.Human).ToArray();
        return WarResult.Accept(WithQueue(s, c.Node, queue with { Humans = humans }));
    }

    private static WarResult Leave(WarState s, Dequeue c)
    {
        if (!InRange(s, c.Node)) return WarResult.Reject(s, "no such node");
        var queue = s.Queues[c.Node];
        // A queue is locked while its battle runs, so nobody can leave mid-battle.
        if (queue.BattleInProgress)
            return WarResult.Reject(s, "a battle is already in progress here");
        if (!queue.Humans.Contains(c.Human))
            return WarResult.Reject(s, "not queued here");

        var humans = queue.Humans.Where(h => h != c.Human).ToArray();
        return WarResult.Accept(WithQueue(s, c.Node, queue with { Humans = humans }));
    }

    private static WarResult Start(WarState s, StartBattle c)
    {
        if (!InRange(s, c.Node)) return WarResult.Reject(s, "no such node");
        var queue = s.Queues[c.Node];
        if (queue.BattleInProgress)
            return WarResult.Reject(s, "a battle is already in progress here");
        if (queue.Count == 0)
            return WarResult.Reject(s, "no humans queued");

        // Side 0 = human, side 1 = AI. N instances per side.
        var n = queue.Count;
        // Instances 0..n-1 are humans in queue order and n..2n-1 are AI. For example, 3 queued
        // humans give sides [0,0,0,1,1,1], and aliases holds those three human ids.
        var total = n * 2;
        var sides = new int[total];
        var aliases = new int[n];
        for (var i = 0; i < n; i++)
        {
            sides[i] = 0;                       // human instance i
            aliases[i] = queue.Humans[i];
        }
        for (var i = n; i < total; i++) sides[i] = 1; // AI instances

        // The seed depends only on the war seed and the node, so a battle at a given node gets the
        // same seed whenever it starts.
        var seed = WarSeeds.ForBattle(s.Seed, c.Node);
        var setup = new BattleSetup(c.Node, seed, total, sides, aliases);

        // The in-progress flag blocks QueueAt, Dequeue and StartBattle at this node until
        // ResolveBattle clears it.
        var next = WithQueue(s, c.Node, queue with { BattleInProgress = true });
        return WarResult.Accept(next, setup);
    }

    private static WarResult Resolve(WarState s, ResolveBattle c)
    {
        if (!InRange(s, c.Node)) return WarResult.Reject(s, "no such node");
        if (!s.Queues[c.Node].BattleInProgress)
            return WarResult.Reject(s, "no battle in progress here");

        var state = s;
        // Only a human win changes ownership; an AI win leaves the node AI-held.
        if (c.Winner == Faction.Human)
            state = WithOwner(state, c.Node, Faction.Human);
        // The queue is reset on either outcome, which frees the queued humans to queue at another
        // node.
        state = WithQueue(state, c.Node, NodeQueue.Empty);
        return WarResult.Accept(CheckWin(state));
    }

    private static WarResult Press(WarState s, Pressure c)
    {
        if (!InRange(s, c.Node)) return WarResult.Reject(s, "no such node");
        if (s.Ownership[c.Node] != Faction.Human)
            return WarResult.Reject(s, "node is not human-held");
        if (!BordersFaction(s, c.Node, Faction.Ai))
            return WarResult.Reject(s, "node is not on the AI frontier");

        // The pressure array is copied before incrementing, so the incoming state's array is left
        // untouched.
        var pressure = s.Pressure.ToArray();
        pressure[c.Node]++;
        // Below the threshold only the counter rises. With a threshold of 3, the third press
        // reaches 3 and flips the node.
        if (pressure[c.Node] < s.Config.PressureThreshold)
            return WarResult.Accept(s with { Pressure = pressure });

        pressure[c.Node] = 0;
        var next = s with { Pressure = pressure };
        next = WithOwner(next, c.Node, Faction.Ai);
        next = WithQueue(next, c.Node, NodeQueue.Empty);
        return WarResult.Accept(CheckWin(next));
    }

    // --- Helpers ---

    private static WarState CheckWin(WarState s)
    {
        var anyHuman = s.Ownership.Any(f => f == Faction.Human);
        var anyAi = s.Ownership.Any(f => f == Faction.Ai);
        // A winner exists only when exactly one faction still holds nodes; if both do, or neither
        // does, Winner stays null.
        var winner = anyHuman != anyAi ? (anyHuman ? Faction.Human : Faction.Ai) : (Faction?)null;
        return winner is null ? s : s with { Winner = winner };
    }

    private static bool BordersFaction(WarState s, int node, Faction faction) =>
        s.Map.Territories[node].Neighbors.Any(nb => s.Ownership[nb] == faction);

    private static bool QueuedElsewhere(WarState s, int human, int exceptNode)
    {
        for (var i = 0; i < s.Queues.Count; i++)
            if (i != exceptNode && s.Queues[i].Humans.Contains(human)) return true;
        return false;
    }

    /// <summary>
    /// The length of Ownership serves as the node count for every bounds check.
    /// </summary>
    private static bool InRange(WarState s, int node) => node >= 0 && node < s.Ownership.Count;

    private static WarState WithOwner(WarState s, int node, Faction faction)
    {
        // Arrays are cloned before writing, so earlier states, including those returned on
        // rejection, stay unchanged.
        var ownership = s.Ownership.ToArray();
        ownership[node] = faction;
        return s with { Ownership = ownership };
    }

    private static WarState WithQueue(WarState s, int node, NodeQueue queue)
    {
        var queues = s.Queues.ToArray();
        queues[node] = queue;
        return s with { Queues = queues };
    }
}
