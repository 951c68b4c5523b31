/*
 * Immutable record bundling seed, settings, territories, root group and layer count.
 */
namespace SupremeAscendance.Core.Maps;

public sealed record Map(
    ulong Seed,
    MapConfig Config,
    IReadOnlyList<Territory> Territories,
    Group Root,
    int LayerCount);
