namespace SupremeAscendance.Core.War;

// Drives a war game to a winner by repeatedly applying the human's playbook
// (queue at the lowest-indexed front, resolve the battle with the supplied
// outcome function), pressing back after every human action. Records every
// accepted command into WarOutcome.Log.
public static class WarPlayout
{
    public static WarOutcome Run(
        ulong seed,
        WarConfig config,
        Func<BattleSetup, Faction> resolveBattle,
        int cycleCap = 1000)
    {
        var engine = new WarEngine();
        var state = WarSetup.Create(seed, config);
        var log = new List<WarCommand>();
        var cycles = 0;

        // cycleCap bounds runs where pressure and captures keep trading the same nodes without a
        // winner.
        while (state.Winner is null && cycles < cycleCap)
        {
            var target = FrontierTarget(state);
            // No AI node borders a human one, so neither side can act this cycle.
            if (target is null)
            {
                break;
            }

            // Human 0 is the only player the playbook uses; any rejection throws, so the loop
            // assumes the target is always queueable.
            Apply(engine, new QueueAt(target.Value, Human: 0), ref state, log);
            var started = Apply(engine, new StartBattle(target.Value), ref state, log);
            // started.Battle is set because an accepted StartBattle always carries its setup.
            Apply(engine, new ResolveBattle(target.Value, resolveBattle(started.Battle!)), ref state, log);

            var aiActions = 0;
            // The winner check stops pressure as soon as the AI has taken the last human node,
            // since Reduce would reject further commands.
            while (aiActions < config.AiActionsPerHumanAction && state.Winner is null)
            {
                var exposed = WarAi.MostExposed(state);
                if (exposed is null)
                {
                    break;
                }

                Apply(engine, new Pressure(exposed.Value), ref state, log);
                aiActions++;
            }

            cycles++;
        }

        return new WarOutcome(state, log);
    }

    // The lowest-indexed AI-held node that borders a human one, or null when
    // the human has no attackable frontier left.
    private static int? FrontierTarget(WarState s)
    {
        for (var node = 0; node < s.Ownership.Count; node++)
        {
            if (s.Ownership[node] != Faction.Ai)
            {
                continue;
            }

            if (s.Map.Territories[node].Neighbors.Any(nb => s.Ownership[nb] == Faction.Human))
            {
                return node;
            }
        }

        return null;
    }

    private static WarResult Apply(WarEngine engine, WarCommand command, ref WarState state, List<WarCommand> log)
    {
        var result = engine.Reduce(state, command);
        if (!result.Accepted)
        {
            // A rejection means the playbook and engine disagree, so the run is aborted rather
            // than logging an unaccepted command.
            throw new InvalidOperationException($"war command {command.GetType().Name} rejected: {result.Rejection}");
        }

        state = result.State;
        log.Add(command);
        return result;
    }
}
