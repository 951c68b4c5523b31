using SupremeAscendance.Core.Cognitive;
using SupremeAscendance.Core.War;

namespace SupremeAscendance.Net;

/// <summary>Everything the server may send. Each frame also carries the version the server declares (see <see cref="ProtocolCodec"/>).</summary>
public abstract record ServerMessage;

/// <summary>
/// A seat in room <paramref name="Code"/>, held for <paramref name="Token"/>; the map and the deal follow from
/// <paramref name="Seed"/>.
/// </summary>
public sealed record Joined(string Code, int Seat, int Players, ulong Seed, PlayerToken Token) : ServerMessage;

public sealed record PlayerJoined(int Seat, int Players) : ServerMessage;

public sealed record PlayerLeft(int Seat, int Players) : ServerMessage;

public sealed record Started(StateSnapshot State) : ServerMessage;

/// <summary>The room's state after an accepted command.</summary>
public sealed record Applied(StateSnapshot State) : ServerMessage;

public sealed record Rejected(string Reason) : ServerMessage;

/// <summary>The answer to <see cref="ProbeSession"/>.</summary>
public sealed record SessionStatus(bool Live) : ServerMessage;

public sealed record WarList(IReadOnlyList<WarListing> Wars) : ServerMessage;

public sealed record WarListing(string Code);

/// <summary>
/// A place in a war: the war map follows from <paramref name="Seed"/>. <paramref name="QueuedNode"/> is -1 when
/// this player is queued nowhere; a <paramref name="QueuedSeat"/> of 0 means it opened that node's queue.
/// </summary>
public sealed record WarJoined(ulong Seed, int Human, int QueuedNode, int QueuedSeat) : ServerMessage;

/// <summary>The war map's state, and how many players are in the war.</summary>
public sealed record WarUpdated(WarSnapshot State, int Present) : ServerMessage;

/// <summary>One node per entry: who holds it, how many are queued there, and the AI's pressure on it.</summary>
public sealed record WarSnapshot(IReadOnlyList<Faction> Ownership, IReadOnlyList<int> QueueCounts, IReadOnlyList<int> Pressure, Faction? Winner);

/// <summary>The state of the battle fought over <paramref name="Node"/>.</summary>
public sealed record WarBattle(int Node, StateSnapshot State) : ServerMessage;

/// <summary>The war is over; <paramref name="NextCode"/> is the war to join next.</summary>
public sealed record WarConcluded(Faction Winner, string NextCode) : ServerMessage;

/// <summary>This player's profile from a game the server scored.</summary>
public sealed record GameProfile(ProfileRecord Record) : ServerMessage;

/// <summary>The anonymous cohort's statistics.</summary>
public sealed record CohortStats(CognitiveStatsSnapshot Snapshot) : ServerMessage;
