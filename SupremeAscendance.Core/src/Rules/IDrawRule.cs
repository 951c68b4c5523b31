namespace SupremeAscendance.Core.Rules;

/// <summary>
/// How a match that no one wins is called. Two seats that never meet end nothing by combat, so a host imposes a
/// rule that decides when such a match is over.
/// </summary>
public interface IDrawRule
{
    /// <summary>
    /// Receives the whole state, so a rule may judge by turn count, positions or both.
    /// </summary>
    bool IsDraw(GameState state);
}
