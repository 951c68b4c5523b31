namespace SupremeAscendance.Core.Cognitive;

using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;

/// <summary>
/// A cross-run statistics engine: per-domain mean/stddev over the corpus, with the
/// engine concerns — analyze-and-aggregate, a query-able population record. It
/// accumulates two ways: analysis flows through (the analyzed profile joins the
/// population), and <see cref="Ingest"/> takes a live player's profile directly —
/// no replay needed.
///
/// Thread-safe (the live ingest path is concurrent); it decorates the pure
/// query engine, so the per-run analysis stay pure and parallel — only the
/// aggregation serializes, under a tiny lock.
/// </summary>
public sealed class CohortStatistics : ICognitiveStatistics
{
    private readonly ICognitiveStatistics _inner;
    private readonly object _gate = new();
    private readonly List<CognitiveProfile> _population = [];

    public CohortStatistics(ICognitiveStatistics? inner = null) => _inner = inner ?? new DefaultCognitiveStatistics();

    public IReadOnlyList<CognitiveProfile> Analyze(
        Map map, RulesConfig config, int players, ulong seed,
        IReadOnlyList<Command> log, IReadOnlyList<int>? alliances = null)
    {
        var profiles = _inner.Analyze(map, config, players, seed, log, alliances);
        // Every analysed profile joins the pool, so analysing the same replay twice counts its
        // players twice.
        foreach (var p in profiles) Ingest(p);
        return profiles;
    }

    public IReadOnlyList<CognitiveProfile> Analyze(
        Map map, RulesConfig config, int players, ulong seed,
        IReadOnlyList<StampedCommand> log, IReadOnlyList<int>? alliances = null)
    {
        var profiles = _inner.Analyze(map, config, players, seed, log, alliances);
        foreach (var p in profiles) Ingest(p);
        return profiles;
    }

    /// <summary>Accumulate a live player's profile directly — no replay needed: the
    /// distributions build from the players themselves.</summary>
    public void Ingest(CognitiveProfile profile)
    {
        // Only the append is locked; analysis runs outside it, so concurrent runs don't block each
        // other.
        lock (_gate) _population.Add(profile);
    }

    /// <summary>How many individual profiles the overall distributions are built from.</summary>
    public int Count { get { lock (_gate) return _population.Count; } }

    /// <summary>The overall distributions, as an observer — the standard of comparison.</summary>
    public IDomainReference Reference()
    {
        // Copies the list under the lock, so the reference stays fixed while later ingests add to
        // the live pool.
        lock (_gate) return new DistributionReference(_population.ToList());
    }

    /// <summary>Per-domain mean/stddev over the whole accumulated population.</summary>
    public CognitiveStatsSnapshot Snapshot()
    {
        lock (_gate)
        {
            return new CognitiveStatsSnapshot(
                Stats(CognitiveDomain.Risk), Stats(CognitiveDomain.Spatial), Stats(CognitiveDomain.Planning));
        }
    }

    /// <summary>
    /// Callers must already hold _gate; this reads the shared list without locking.
    /// </summary>
    private DomainStats? Stats(CognitiveDomain domain)
    {
        // Unmeasured domains are skipped, so each domain's count can differ from Count and from
        // the other domains.
        var vals = _population.Select(p => p.Domain(domain))
            .Where(s => s.Measured).Select(s => s.Value!.Value).ToList();
        // No measured values for this domain yields null rather than a zero mean.
        if (vals.Count == 0) return null;
        double mean = vals.Average();
        // Population standard deviation: divides by the count, not count minus one, so a single
        // value gives 0. Example: values 2 and 4 give mean 3 and sd 1.
        double sd = Math.Sqrt(vals.Sum(v => (v - mean) * (v - mean)) / vals.Count);
        return new DomainStats(mean, sd, vals.Count);
    }
}
