/*
 * Checks cognitive scoring against one playout that all the tests share: profiles per seat from a
 * plain log, timing from a stamped log with a made-up clock, cohort snapshots and percentile
 * references, and the Scores view series filtered by game mode. The static Log is built once from
 * Board and Roster with seed 8, and each test analyzes it with the same map, rules, seat count and
 * seed.
 */
using SupremeAscendance.Core.Ai;
using SupremeAscendance.Core.Cognitive;
using SupremeAscendance.Core.Rules;
using Xunit;

namespace SupremeAscendance.Tests;

public class CognitiveTests
{
    private static readonly SupremeAscendance.Core.Maps.Map Board = MapTests.Generate(4);
    private static readonly IReadOnlyList<IStrategy> Roster = [new NaiveStrategy(), new AggressiveStrategy(), new OpportunistStrategy()];
    /// <summary>
    /// Seat order follows Roster, so seat 0 is Naive, seat 1 Aggressive and seat 2 Opportunist; the
    /// assertions below index profiles by these seats.
    /// </summary>
    private static readonly IReadOnlyList<Command> Log = Playout.RunLogged(Board, Roster, 8, RulesConfig.Default, 120);

    [Fact]
    public void ALoggedMatchGivesOneProfilePerSeat()
    {
        var profiles = CognitiveAnalysis.Analyze(Board, RulesConfig.Default, 3, 8, Log);

        Assert.Equal(3, profiles.Count);
        // The naive seat never attacks or captures, so it has no risk or planning score.
        Assert.False(profiles[0].RiskCalibration.Measured);
        Assert.False(profiles[0].ObjectiveProgress.Measured);
        // A plain command log carries no times, so no seat gets a Timing result.
        Assert.All(profiles, p => Assert.Null(p.Timing));
        foreach (var attacker in profiles.Skip(1))
        {
            Assert.InRange(attacker.RiskCalibration.Value!.Value, 0, 1);
            Assert.True(attacker.RiskCalibration.Observations > 0);
            Assert.InRange(attacker.ObjectiveProgress.Value!.Value, 0, 1);
            Assert.NotNull(attacker.Fatigue!.QualitySlope);
            // For the same reason, the latency slope stays null while the quality slope is
            // measured.
            Assert.Null(attacker.Fatigue.LatencySlope);
        }

        // Opportunist only attacks at better than even odds; Aggressive attacks wherever it outnumbers.
        Assert.True(profiles[2].RiskCalibration.Value > 0.5);
        Assert.True(profiles[1].ChokepointDefense.Measured);
        // A second analysis of the same log must give equal profiles.
        Assert.Equal(CognitiveAnalysis.Analyze(Board, RulesConfig.Default, 3, 8, Log), profiles);
    }

    [Fact]
    public void AStampedLogIsTimedAndRejectedCommandsAreSkipped()
    {
        // Replaying the first turn with the seeds the engine rolled gives the same game.
        var engine = new GameEngine();
        var state = GameSetup.Create(Board, 3, 8, RulesConfig.Default);
        var stamped = new List<StampedCommand>();
        long clock = 0;
        // Each command is stamped with the CombatRng of the state before it is applied, which is
        // the same value that Table.Apply records.
        foreach (var command in Log.Take(40))
        {
            // Each seat's first command of a turn comes after a think of 100 ms times its turn.
            clock += command is PlaceArmies && state.Phase == Phase.Reinforce && stamped.LastOrDefault()?.Command is EndTurn or EndAttack or null ? 100 * state.Turn : 5;
            stamped.Add(new StampedCommand(command, clock, state.CombatRng));
            state = engine.Reduce(state, command).State;
        }

        var plain = CognitiveAnalysis.Analyze(Board, RulesConfig.Default, 3, 8, Log.Take(40).ToList());
        var timed = CognitiveAnalysis.Analyze(Board, RulesConfig.Default, 3, 8, stamped);
        // Adding stamps changes timing only, so the risk scores must match the plain log.
        Assert.Equal(plain.Select(p => p.RiskCalibration), timed.Select(p => p.RiskCalibration));
        var turns = stamped.Count(e => e.Command is EndTurn) + 1;
        // The Timing turns of all seats add up to the number of EndTurn commands in the slice.
        Assert.Equal(turns - 1, timed.Sum(p => p.Timing!.Turns));
        // Each first command of a turn is stamped at least 100 ms after the one before it, so seat
        // 1's median think time cannot be lower.
        Assert.True(timed[1].Timing!.MedianThinkMs >= 100);
        // Think times grow with the turn number, so the latency slope comes out positive.
        Assert.True(timed[1].Fatigue!.LatencySlope > 0);

        // A command the engine refuses changes nothing, wherever it stands in the log.
        var withRejected = stamped.Take(1).Append(new StampedCommand(new Attack(0, 1, 99), stamped[0].ReceivedAtMs, 1)).Concat(stamped.Skip(1)).ToList();
        Assert.Equal(timed, CognitiveAnalysis.Analyze(Board, RulesConfig.Default, 3, 8, withRejected));
    }

    [Fact]
    public void ReferencesPlaceScoresAndTheRatingAveragesThem()
    {
        var cohort = new CohortStatistics();
        cohort.Analyze(Board, RulesConfig.Default, 3, 8, Log);
        cohort.Ingest(new CognitiveProfile(DomainScore.Of(0.2, 3), DomainScore.Of(1, 2), DomainScore.NA, null));
        // Three profiles come from the log and one from Ingest.
        Assert.Equal(4, cohort.Count);

        var snapshot = cohort.Snapshot();
        // Only three risk scores are counted because the naive seat has no risk score, which
        // leaves the two attacking seats plus the ingested profile.
        Assert.Equal(3, snapshot.Risk!.Count);
        var reference = new DistributionReference(snapshot);
        // A score exactly at the cohort mean lands on the 50th percentile.
        Assert.Equal(50, reference.Percentile(CognitiveDomain.Risk, DomainScore.Of(snapshot.Risk.Mean, 1))!.Value, 6);
        Assert.Null(reference.Percentile(CognitiveDomain.Risk, DomainScore.NA));
        Assert.Null(reference.Percentile(CognitiveDomain.Processing, DomainScore.Of(1, 1)));

        // Own history below its minimum defers to the fallback.
        var own = new DistributionReference([new CognitiveProfile(DomainScore.Of(0.9, 1), DomainScore.NA, DomainScore.NA, null)], reference);
        var high = DomainScore.Of(snapshot.Risk.Mean + snapshot.Risk.Sd, 1);
        // One standard deviation above the mean gives about 84.13, the normal distribution's value
        // at +1 SD.
        Assert.Equal(84.13, own.Percentile(CognitiveDomain.Risk, high)!.Value, 1);
        Assert.True(DistributionReference.WithinExpected(84.13));

        var profile = new CognitiveProfile(high, DomainScore.NA, DomainScore.NA, null);
        // With only risk measured, the rating equals the risk percentile.
        Assert.Equal(own.Percentile(CognitiveDomain.Risk, high), CommanderRating.Of(profile, own));
        // With no domain measured, the rating is null.
        Assert.Null(CommanderRating.Of(new CognitiveProfile(DomainScore.NA, DomainScore.NA, DomainScore.NA, null), own));
    }

    [Fact]
    public void ScoresViewChartsAPlayersHistoryByMode()
    {
        // Captures seat 2's profile from the plain log, stamped at 1000 ms as a solo game.
        var solo = CognitiveCapture.Solo(Board, RulesConfig.Default, 3, 8, Log, 2, 1000);
        Assert.Equal((1000L, GameMode.PveSolo), (solo.PlayedAtMs, solo.Mode));
        Assert.Equal(CognitiveAnalysis.Analyze(Board, RulesConfig.Default, 3, 8, Log)[2], solo.Profile);

        var unmeasured = new ProfileRecord(2000, GameMode.Pvp, new CognitiveProfile(DomainScore.NA, DomainScore.NA, DomainScore.NA, null));
        IReadOnlyList<ProfileRecord> history = [solo, unmeasured];
        // Setting minHistory to 1 lets these two records serve as their own reference.
        var reference = new DistributionReference(history.Select(r => r.Profile), minHistory: 1);

        // With a null mode, the series keeps both records in the order they were played.
        Assert.Equal([1000L, 2000L], ScoresView.RatingSeries(history, null, reference).Select(p => p.PlayedAtMs));
        // The Pvp record measures nothing, so its single point has a null value.
        Assert.Null(ScoresView.RatingSeries(history, GameMode.Pvp, reference).Single().Value);
        // No PveWar record exists, so the series is empty.
        Assert.Empty(ScoresView.DomainSeries(history, CognitiveDomain.Risk, GameMode.PveWar, reference));
        Assert.Equal(solo.Profile.Fatigue!.QualitySlope, ScoresView.FatigueSeries(history, GameMode.PveSolo, false).Single().Value);
        // With true, the value is null, which matches the null latency slope of an unstamped log.
        Assert.Null(ScoresView.FatigueSeries(history, GameMode.PveSolo, true).Single().Value);
    }
}
