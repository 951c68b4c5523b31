using SupremeAscendance.Core.Maps;

namespace SupremeAscendance.Core.Ai;

/// <summary>Sampling estimates of the duel odds, for checking the closed-form values against simulated rolls.</summary>
public static class MonteCarlo
{
    public static double DuelWinRate(int sides, int modifier, int trials, ulong seed)
    {
        var rng = new Rng(seed);
        int wins = 0;
        for (int i = 0; i < trials; i++)
        {
            int a = (int)(rng.NextULong() % (ulong)sides) + 1;
            // The modifier raises only the defender's roll, and a > d counts only strict attacker
            // wins, so ties go to the defender.
            int d = (int)(rng.NextULong() % (ulong)sides) + 1 + modifier;
            if (a > d) wins++;
        }
        return (double)wins / trials;
    }
}
