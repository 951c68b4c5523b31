/*
 * Implements ICognitiveStatistics by forwarding each Analyze overload, one taking a plain command
 * log and one a stamped log, unchanged to CognitiveAnalysis.Analyze; it keeps no state of its own.
 */
using System.Collections.Generic;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.Cognitive;

/// <summary>
/// The default <see cref="ICognitiveStatistics"/>: synchronous, in‑game analysis that delegates to
/// <see cref="CognitiveAnalysis"/>.
/// </summary>
public sealed class DefaultCognitiveStatistics : ICognitiveStatistics
{
    /// <summary>
    /// The optional alliances list is passed through as given, including null, so how it is handled
    /// rests with CognitiveAnalysis.
    /// </summary>
    public IReadOnlyList<CognitiveProfile> Analyze(Map map, RulesConfig config, int players, ulong seed,
        IReadOnlyList<Command> log, IReadOnlyList<int> alliances = null)
        => CognitiveAnalysis.Analyze(map, config, players, seed, log, alliances);

    public IReadOnlyList<CognitiveProfile> Analyze(Map map, RulesConfig config, int players, ulong seed,
        IReadOnlyList<StampedCommand> log, IReadOnlyList<int> alliances = null)
        => CognitiveAnalysis.Analyze(map, config, players, seed, log, alliances);
}
