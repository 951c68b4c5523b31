namespace SupremeAscendance.Core.Maps;

/// <summary>
/// One procedural map cell: its index, its placement and the indices of the territories adjacent to it.
/// </summary>
public sealed record Territory(int Id, Position Position, IReadOnlyList<int> Neighbors);
