namespace SupremeAscendance.Core.View;

/// One territory as a painter sees it: where it is, who holds it, how full, which continent. Immutable.
public sealed record TerritoryView(int Id, float X, float Y, int Layer, int Owner, int Armies, int Continent);
