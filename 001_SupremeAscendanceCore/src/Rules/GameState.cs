namespace SupremeAscendance.Core.Rules;

/// <summary>Transient view of a single player within GameState.</summary>
public sealed record PlayerState(int Id, bool Eliminated, AllianceId Alliance);

/// <summary>Transient view of a territory's current contents within GameState.</summary>
public sealed record TerritoryState(int TerritoryId, int Owner, int Armies);
