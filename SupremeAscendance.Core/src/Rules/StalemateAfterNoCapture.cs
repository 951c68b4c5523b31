namespace SupremeAscendance.Core.Rules;

/// <summary>Declares a draw when StalemateTurnLimit turns have passed without any capture.</summary>
public sealed class StalemateAfterNoCapture : IDrawRule
{
    /// <summary>
    /// Inclusive limit: with limit 10 and last capture on turn 5, turn 15 draws.
    /// </summary>
    public bool IsDraw(GameState s) => s.Turn - s.LastCaptureTurn >= s.Config.StalemateTurnLimit;
}
