namespace SupremeAscendance.Core.War;

// Folds a command log back into the state it produced. Rejected commands are
// contract violations: a log the engine produced must always replay clean.
public static class WarReplay
{
    public static WarState Replay(ulong seed, WarConfig config, IEnumerable<WarCommand> commands)
    {
        var engine = new WarEngine();
        var state = WarSetup.Create(seed, config);
        // Commands must be in their original order; each is checked against the state built so
        // far.
        foreach (var c in commands)
        {
            var result = engine.Reduce(state, c);
            if (!result.Accepted)
            {
                throw new InvalidOperationException($"war log replay rejected {c.GetType().Name}: {result.Rejection}");
            }

            state = result.State;
        }

        return state;
    }
}
