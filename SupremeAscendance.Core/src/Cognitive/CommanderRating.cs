using System.Collections.Generic;
using System.Linq;
using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.Cognitive;

/// <summary>
/// A composite: the mean strategic-domain <b>percentile</b> that
/// <see cref="IDomainReference"/> reports for Risk, Spatial and Planning. It is <b>reference‑relative</b>
/// and null when none of those domains could be measured and placed.
/// </summary>
public static class CommanderRating
{
    /// <summary>
    /// A domain counts only if it was measured and the reference could place it, so the mean may
    /// cover one, two or three domains.
    /// </summary>
    public static double? Of(CognitiveProfile profile, IDomainReference reference)
    {
        var vals = new List<double>();
        foreach (var d in new[] { CognitiveDomain.Risk, CognitiveDomain.Spatial, CognitiveDomain.Planning })
        {
            var s = profile.Domain(d);
            if (s.Measured && reference.Percentile(d, s) is { } p) vals.Add(p);
        }
        // Average throws on an empty list, hence the null.
        return vals.Count == 0 ? null : vals.Average();
    }
}
