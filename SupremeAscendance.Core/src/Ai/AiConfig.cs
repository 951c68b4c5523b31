namespace SupremeAscendance.Core.Ai;

/// <summary>The AI's search budget. Default = Greedy with a one-ply lookahead.</summary>
public sealed record AiConfig(int Lookahead, SearchKind Search = SearchKind.Greedy, int Rollouts = 32, int Horizon = 16, int WorkCap = 6000)
{
    public static AiConfig Default => new(1);
    /// <summary>
    /// Lookahead stays 1 for Monte Carlo; rollouts, horizon and workCap set its budget.
    /// </summary>
    public static AiConfig MonteCarlo(int rollouts = 32, int horizon = 16, int workCap = 6000) => new(1, SearchKind.MonteCarlo, rollouts, horizon, workCap);
    /// <summary>
    /// Keeps 32 rollouts but halves the default horizon (16 to 8) and work cap (6000 to 3000).
    /// </summary>
    public static AiConfig Live => MonteCarlo(32, 8, 3000);
}

/// <summary>The process-wide AI configuration.</summary>
public static class AiDefaults { public static AiConfig Config = AiConfig.Default; }
