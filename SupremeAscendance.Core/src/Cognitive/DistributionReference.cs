using System;
using System.Collections.Generic;
using System.Linq;

namespace SupremeAscendance.Core.Cognitive;

/// <summary>
/// An <see cref="IDomainReference"/> that places a score at its percentile within a normal fit of a
/// score distribution — either a player's own history of profiles or a stored statistics snapshot.
/// When a domain has too little data, the optional fallback reference answers instead.
/// </summary>
public sealed class DistributionReference : IDomainReference
{
    /// <summary>
    /// The percentiles one standard deviation below and above the mean under a normal fit.
    /// </summary>
    public static readonly (double Low, double High) ExpectedBand = (15.8655, 84.1345);

    /// <summary>
    /// True when a percentile falls inside <see cref="ExpectedBand"/>. A descriptive comparison
    /// against the reference distribution, not a verdict on the result.
    /// </summary>
    public static bool WithinExpected(double percentile) => percentile >= ExpectedBand.Low && percentile <= ExpectedBand.High;

    private readonly IDomainReference _fallback;
    private readonly int _minHistory;
    private readonly Dictionary<CognitiveDomain, (double Mean, double Sd, int Count)> _stats = new();

    public DistributionReference(IEnumerable<CognitiveProfile> history, IDomainReference fallback = null, int minHistory = 5)
    {
        _fallback = fallback;
        _minHistory = minHistory;
        // Materialized once, since the loop below reads the history once per domain.
        var records = history as IReadOnlyList<CognitiveProfile> ?? history.ToList();
        // Processing is kept here, though the snapshot constructor fills only Risk, Spatial and
        // Planning.
        foreach (var d in new[] { CognitiveDomain.Risk, CognitiveDomain.Spatial, CognitiveDomain.Planning, CognitiveDomain.Processing })
        {
            var xs = records.Select(r => r.Domain(d)).Where(s => s.Measured).Select(s => s.Value!.Value).ToList();   // only measured scores
            if (xs.Count == 0) { continue; }
            // Population SD divides by n: scores 40 and 60 give mean 50 and SD 10.
            _stats[d] = (xs.Average(), PopulationSd(xs), xs.Count);
        }
    }

    /// <summary>
    /// Builds the reference from a stored statistics snapshot rather than a player's history.
    /// The percentile arithmetic is unchanged; only the source of the statistics differs.
    /// </summary>
    public DistributionReference(CognitiveStatsSnapshot snapshot, IDomainReference fallback = null, int minHistory = 1)
    {
        _fallback = fallback;
        _minHistory = minHistory;
        Put(CognitiveDomain.Risk, snapshot.Risk);
        Put(CognitiveDomain.Spatial, snapshot.Spatial);
        Put(CognitiveDomain.Planning, snapshot.Planning);
    }

    public double? Percentile(CognitiveDomain domain, DomainScore score)
    {
        if (!score.Measured) { return null; }
        // Below minHistory, or with a near-zero spread (all scores equal), the z-score would be
        // meaningless or divide by zero, so the fallback answers.
        if (_stats.TryGetValue(domain, out var st) && st.Count >= _minHistory && st.Sd > 1e-9)
        {
            var z = (score.Value!.Value - st.Mean) / st.Sd;          // standardized score
            // Mean 50, SD 10, score 60: z = 1, about 84.13, the top of ExpectedBand.
            return 100.0 * NormalCdf(z);                             // percentile
        }
        // Null when there is no fallback.
        return _fallback?.Percentile(domain, score);                 // thin history → fallback
    }

    private static double NormalCdf(double z) =>                              // standard normal CDF
        0.5 * (1 + Erf(z / Math.Sqrt(2)));

    private void Put(CognitiveDomain domain, DomainStats s) { if (s is not null) { _stats[domain] = (s.Mean, s.Sd, s.Count); } }

    private static double PopulationSd(IReadOnlyList<double> xs)
    {
        double mean = xs.Average();
        return Math.Sqrt(xs.Sum(x => (x - mean) * (x - mean)) / xs.Count);
    }

    private static double Erf(double x)                                       // Abramowitz & Stegun approximation of erf
    {
        const double p = 0.3275911, a1 = 0.254829592, a2 = -0.284496736, a3 = 1.421413741, a4 = -1.453152027, a5 = 1.061405429;
        double t = 1.0 / (1.0 + p * Math.Abs(x));
        double y = 1.0 - (((((a5 * t + a4) * t + a3) * t + a2) * t + a1) * t) * Math.Exp(-x * x);
        // The fit covers x ≥ 0 and odd symmetry gives the negative side. Erf(0) is 0, so a score
        // exactly at the mean is percentile 50.
        return Math.Sign(x) * y;
    }
}
