using SupremeAscendance.Core.Ai;

namespace SupremeAscendance.Core.War;

/// <summary>The war-table strategy.</summary>
public static class WarAi
{
    /// <summary>
    /// The human's node with the most AI-held neighbours — the human ground most
    /// exposed to the AI. Null when the human holds nothing bordering the AI.
    /// </summary>
    public static int? MostExposed(WarState s)
    {
        // Exposure starts at 0, so a node with no AI neighbour is never picked.
        var best = -1; var exposure = 0;
        for (var i = 0; i < s.Ownership.Count; i++)
        {
            if (s.Ownership[i] != Faction.Human) continue;
            var e = s.Map.Territories[i].Neighbors.Count(nb => s.Ownership[nb] == Faction.Ai);
            // Strict comparison: ties keep the lowest index.
            if (e > exposure) { exposure = e; best = i; }
        }
        return best < 0 ? null : best;
    }
}
