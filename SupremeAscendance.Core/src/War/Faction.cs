namespace SupremeAscendance.Core.War;

/// <summary>Who operates a campaign army: your country, or an AI country's.</summary>
public enum Faction
{
    /// <summary>
    /// The underlying values are 0 for Human and 1 for Ai.
    /// </summary>
    Human,
    Ai,
}
