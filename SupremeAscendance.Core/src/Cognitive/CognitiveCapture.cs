using System.Collections.Generic;
using System.Linq;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.Cognitive;

/// <summary>
/// Builds the <see cref="ProfileRecord"/> stored for a solo game against the AI, so the save is
/// testable without the game.
/// </summary>
public static class CognitiveCapture
{
    /// <summary>
    /// The profile <paramref name="humanSeat"/> showed in a solo game, stamped with when it was
    /// played and with <see cref="GameMode.PveSolo"/> as its mode.
    /// </summary>
    public static ProfileRecord Solo(Map map, RulesConfig config, int players, ulong seed, IReadOnlyList<Command> log, int humanSeat, long playedAtMs)
        => new(playedAtMs, GameMode.PveSolo, CognitiveAnalysis.Analyze(map, config, players, seed, log)[humanSeat]);
}

/// <summary>
/// Turns a profile history into time series — one per score. An unmeasured score is a null point,
/// never a 0.
/// </summary>
public static class ScoresView
{
    /// <summary>Commander Rating over time, filtered to one mode (or all).</summary>
    public static IReadOnlyList<SeriesPoint> RatingSeries(IReadOnlyList<ProfileRecord> history, GameMode? mode, IDomainReference reference)
        => Filter(history, mode).Select(r => new SeriesPoint(r.PlayedAtMs, CommanderRating.Of(r.Profile, reference))).ToList();

    /// <summary>One strategic domain's percentile over time, filtered to one mode (or all).</summary>
    public static IReadOnlyList<SeriesPoint> DomainSeries(IReadOnlyList<ProfileRecord> history, CognitiveDomain domain, GameMode? mode, IDomainReference reference)
        => Filter(history, mode).Select(r => { var s = r.Profile.Domain(domain); return new SeriesPoint(r.PlayedAtMs, s.Measured ? reference.Percentile(domain, s) : null); }).ToList();

    /// <summary>Endurance slopes over time, filtered to one mode (or all): quality, and latency when asked.</summary>
    public static IReadOnlyList<SeriesPoint> FatigueSeries(IReadOnlyList<ProfileRecord> history, GameMode? mode, bool latency)
        => Filter(history, mode).Select(r => new SeriesPoint(r.PlayedAtMs, latency ? r.Profile.Fatigue?.LatencySlope : r.Profile.Fatigue?.QualitySlope)).ToList();

    /// <summary>
    /// A null mode keeps every record; otherwise only that mode's records stay. Order is kept and
    /// nothing is sorted by PlayedAtMs, so each series follows the history's order. A mode with no
    /// games gives an empty series, not null.
    /// </summary>
    private static IEnumerable<ProfileRecord> Filter(IReadOnlyList<ProfileRecord> history, GameMode? mode)
        => mode is { } m ? history.Where(r => r.Mode == m) : history;
}
