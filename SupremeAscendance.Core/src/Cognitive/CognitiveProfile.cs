namespace SupremeAscendance.Core.Cognitive;

/// <summary>One AI's measured cognitive profile.</summary>
public sealed record CognitiveProfile(
    DomainScore RiskCalibration,
    DomainScore ChokepointDefense,
    DomainScore ObjectiveProgress,
    TimingProfile? Timing,
    FatigueProfile? Fatigue = null)
{
    /// <summary>Below this, a per-decision statistic is too noisy to publish as a score.</summary>
    private const int MinTimedTurns = 3;

    /// <summary>The score for <paramref name="domain"/>, whatever its source.</summary>
    public DomainScore Domain(CognitiveDomain domain) => domain switch
    {
        CognitiveDomain.Risk => RiskCalibration,
        CognitiveDomain.Spatial => ChokepointDefense,
        CognitiveDomain.Planning => ObjectiveProgress,
        _ => ProcessingScore(),
    };

    /// <summary>
    /// Returns NA when Timing is null or has fewer than three turns. Example: a 120 ms median over
    /// 5 turns gives value -120 with 5 observations, outranking a 200 ms median at -200.
    /// </summary>
    private DomainScore ProcessingScore()
        => this.Timing is { Turns: >= MinTimedTurns } t
            // Negated: faster median = higher score, so every DomainScore reads the same way.
            ? DomainScore.Of(value: -t.MedianThinkMs, observations: t.Turns)
            : DomainScore.NA;
}
