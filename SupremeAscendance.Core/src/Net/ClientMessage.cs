using SupremeAscendance.Core.Cognitive;
using SupremeAscendance.Core.Rules;
using SupremeAscendance.Core.War;

namespace SupremeAscendance.Net;

/// <summary>Everything a client may send. Each travels as one JSON text frame, tagged with its type name.</summary>
public abstract record ClientMessage;

/// <summary>Opens a room for <paramref name="Players"/> seats; a null seed lets the server pick one.</summary>
public sealed record CreateGame(int Players, ulong? Seed, PlayerToken? Token) : ClientMessage;

public sealed record JoinGame(string Code, PlayerToken? Token) : ClientMessage;

/// <summary>Back into the seat this client held before a restart or a dropped connection.</summary>
public sealed record RejoinGame(string Code, int Seat, PlayerToken? Token) : ClientMessage;

/// <summary>Asks only whether the room still lives; answered with <see cref="SessionStatus"/>.</summary>
public sealed record ProbeSession(string Code) : ClientMessage;

/// <summary>The host's go: empty seats are filled by the server's AI.</summary>
public sealed record StartGame : ClientMessage;

public sealed record ProposeCommand(Command Command) : ClientMessage;

public sealed record ListWars : ClientMessage;

public sealed record JoinWar(string Code, PlayerToken? Token) : ClientMessage;

public sealed record ProposeWarCommand(WarCommand Command) : ClientMessage;

/// <summary>A profile from a game played offline, sent only with the player's consent.</summary>
public sealed record UploadProfile(ProfileRecord Record) : ClientMessage;
