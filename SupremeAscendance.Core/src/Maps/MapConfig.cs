/*
 * Immutable record of map settings, compared by value like any record.
 */
namespace SupremeAscendance.Core.Maps;

public sealed record MapConfig(
    ulong Seed,
    int TerritoryCount,
    int GroupingDepth,
    int LayerCount,
    int MinDegree,
    int MaxDegree,
    int BorderLinks)
{
    /// <summary>
    /// Each read builds a fresh instance; its Seed is zero.
    /// </summary>
    public static MapConfig Default => new(
        Seed: 0,
        TerritoryCount: 40,
        GroupingDepth: 2,
        LayerCount: 1,
        MinDegree: 2,
        MaxDegree: 6,
        BorderLinks: 2);
}
