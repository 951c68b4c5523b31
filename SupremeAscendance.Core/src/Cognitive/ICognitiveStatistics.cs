using System.Collections.Generic;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.Cognitive;

/// <summary>
/// The statistical interpretation: reads a match produced by the synthetic AI and derives four cognitive domain
/// scores (risk, spatial, planning, processing) per player.
///
/// Design notes:
/// <list type="bullet">
/// <item>Read-only over the match; never feeds back into the rules engine.</item>
/// <item>The spatial score is map-relative: it underperforms on sparse maps and overperforms on dense ones.
/// Compare spatial scores only across players on the same map.</item>
/// <item>Within a match, relative rank across players is the most reliable output.</item>
/// </list>
/// </summary>
public interface ICognitiveStatistics
{
    /// <summary>
    /// Scores a finished match. <paramref name="map"/> must be the generated board the log was produced on;
    /// the spatial domain needs the adjacency, not just the territory count.
    /// </summary>
    IReadOnlyList<CognitiveProfile> Analyze(Map map, RulesConfig config, int players, ulong seed, IReadOnlyList<Command> log, IReadOnlyList<int>? alliances = null);

    /// <summary>Scores a match from the transport's stamped log, reading the same per-response seeds as the match it describes.</summary>
    IReadOnlyList<CognitiveProfile> Analyze(Map map, RulesConfig config, int players, ulong seed, IReadOnlyList<StampedCommand> log, IReadOnlyList<int>? alliances = null);
}

/// <summary>
/// Percentile takes one of these to pick which observed distribution a score is judged against. The
/// underlying values follow declaration order, so inserting a domain renumbers the ones after it.
/// </summary>
public enum CognitiveDomain
{
    /// <summary>Risk appetite.</summary>
    Risk,
    /// <summary>Spatial reasoning, map-relative.</summary>
    Spatial,
    /// <summary>Planning and strategic continuity.</summary>
    Planning,
    /// <summary>Processing speed and timing.</summary>
    Processing,
}

/// <summary>
/// The underlying values follow declaration order. Appending a mode keeps existing numbers, while
/// inserting one shifts every later mode.
/// </summary>
public enum GameMode
{
    /// <summary>Human vs Virtual AI.</summary>
    PveSolo,
    /// <summary>Human vs Human (PvP).</summary>
    Pvp,
    /// <summary>Human vs AI war: human world vs AI world, with AI conquest feedback.</summary>
    PveWar,
}

/// <summary>The observed distribution one domain's scores are judged against, kept outside the core so a deployment can hold many anonymous matches without the core learning where they are stored.</summary>
public interface IDomainReference
{
    /// <summary>The share of observed scores this one matches or beats, or null where nothing has been observed yet, so nobody is ranked against a sample that does not exist.</summary>
    double? Percentile(CognitiveDomain domain, DomainScore score);
}
