namespace SupremeAscendance.Core.Maps;

/// <summary>
/// One node of the map's grouping tree. Only leaves list Members; a group with Children holds the
/// members of its leaves. Bonus is the reinforcement a single alliance earns by holding it all.
/// </summary>
public sealed record Group(int Id, int Bonus, IReadOnlyList<Group> Children, IReadOnlyList<int> Members);
