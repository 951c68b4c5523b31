namespace SupremeAscendance.Core.Cognitive;

/// <summary>Mean and population standard deviation of one domain's measured scores, and how many there were.</summary>
public sealed record DomainStats(double Mean, double Sd, int Count);

/// <summary>Per-domain statistics of a population; a domain nobody was measured in is null.</summary>
public sealed record CognitiveStatsSnapshot(DomainStats? Risk, DomainStats? Spatial, DomainStats? Planning);

/// <summary>How long a player thought before its turns: how many turns were timed and their median.</summary>
public sealed record TimingProfile(int Turns, double MedianThinkMs);

/// <summary>
/// How play changed over a match: the slope of attack odds over attacks, and of think time over
/// turns. Null where there were fewer than two points.
/// </summary>
public sealed record FatigueProfile(double? QualitySlope, double? LatencySlope);
