using SupremeAscendance.Core.Ai;
using SupremeAscendance.Core.Rules;
using Xunit;

namespace SupremeAscendance.Tests;

public class CombatTests
{
    [Fact]
    public void DuelOddsAreExactAndSamplingAgrees()
    {
        // Ties go to the defender: 15 of the 36 pairs of six-sided dice win for the attacker.
        Assert.Equal(15.0 / 36, Combat.DuelWinProbability(6, 0), 12);
        Assert.Equal(10.0 / 36, Combat.DuelWinProbability(6, 1), 12);
        Assert.InRange(MonteCarlo.DuelWinRate(6, 0, 200_000, 7), 15.0 / 36 - 0.01, 15.0 / 36 + 0.01);
    }

    [Fact]
    public void EngagementOddsCoverTheEdges()
    {
        Assert.Equal(1, Combat.EngagementWinProbability(3, 0, 0.4));
        Assert.Equal(0, Combat.EngagementWinProbability(0, 2, 0.4));
        // One against one is a single duel; two against one gets a second chance.
        Assert.Equal(0.4, Combat.EngagementWinProbability(1, 1, 0.4), 12);
        Assert.Equal(0.4 + 0.6 * 0.4, Combat.EngagementWinProbability(2, 1, 0.4), 12);
    }
}
