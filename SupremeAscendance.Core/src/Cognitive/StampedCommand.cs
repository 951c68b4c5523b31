using SupremeAscendance.Core.Rules;

namespace SupremeAscendance.Core.Cognitive;

/// <summary>
/// One entry of the server's log: the command, when it arrived in milliseconds, and the combat seed
/// its response rolled from.
/// </summary>
public sealed record StampedCommand(Command Command, long ReceivedAtMs, ulong CombatSeed);
