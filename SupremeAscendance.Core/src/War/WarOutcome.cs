namespace SupremeAscendance.Core.War;

// A finished game: the final state plus the accepted commands that produced it.
public sealed record WarOutcome(
    WarState Final,
    IReadOnlyList<WarCommand> Log);
