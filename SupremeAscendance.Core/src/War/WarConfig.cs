using SupremeAscendance.Core.Maps;

namespace SupremeAscendance.Core.War;

/// <summary>
/// The war table's settings: the map it is generated on (its seed is replaced by the war seed), the
/// size of the human beachhead, how many humans one node's queue seats, how many presses take a
/// human node, and how many AI presses answer each human action.
/// </summary>
public sealed record WarConfig(MapConfig MapConfig, int Beachhead, int SeatCap, int PressureThreshold, int AiActionsPerHumanAction);

/// <summary>The humans queued at one node, in arrival order, and whether their battle has started.</summary>
public sealed record NodeQueue(IReadOnlyList<int> Humans, bool BattleInProgress)
{
    public static NodeQueue Empty { get; } = new(Array.Empty<int>(), false);

    public int Count => Humans.Count;
}
