namespace SupremeAscendance.Core.Rules;

/// <summary>Deploy armies from the reinforcement pool to a territory.</summary>
public sealed record PlaceArmies(int Territory, int Count) : Command;

/// <summary>Leave the reinforce phase (must happen after placing all armies).</summary>
public sealed record EndReinforce : Command;

/// <summary>Stop the attack phase and move on to fortification.</summary>
public sealed record EndAttack : Command;

/// <summary>Attack the adjacent territory <paramref name="To"/> from <paramref name="From"/>, committing <paramref name="Commit"/> armies.</summary>
public sealed record Attack(int From, int To, int Commit) : Command;

/// <summary>Move armies from one owned territory to another owned territory.</summary>
public sealed record Fortify(int From, int To, int Count) : Command;

/// <summary>End the turn; the next living player in seat order becomes active.</summary>
public sealed record EndTurn : Command;
