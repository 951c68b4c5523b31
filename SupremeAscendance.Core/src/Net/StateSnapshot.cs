using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Net;

/// <summary>
/// The part of a game's state that changes in play. The map, the rules and the seats are not sent: each client
/// rebuilds them from the seed it was given.
/// </summary>
public sealed record StateSnapshot(
    IReadOnlyList<TerritorySnapshot> Territories,
    Phase Phase,
    int CurrentPlayer,
    int Turn,
    int PendingReinforcements,
    bool FortifyUsed,
    int? Winner,
    bool Drawn);

public sealed record TerritorySnapshot(int TerritoryId, int Owner, int Armies);
