/*
 * Immutable record bundling a war's map, config, seed, ownership, queues, pressure, and optional
 * winner.
 */
using SupremeAscendance.Core.Maps;

namespace SupremeAscendance.Core.War;

public sealed record WarState(Map Map,
    WarConfig Config,
    ulong Seed,
    IReadOnlyList<Faction> Ownership,
    IReadOnlyList<NodeQueue> Queues,
    IReadOnlyList<int> Pressure,
    Faction? Winner);
