/*
 * Round-trips every client and server message kind through ProtocolCodec, requiring the re-encoded
 * text to equal the first encoding, using a profile from a played AI match and a fresh three-seat
 * snapshot. Other tests cover frames DecodeServer must refuse, PeekVersion's fallback to 0, a
 * profile log that skips unreadable lines, and the cohort codec.
 */
using SupremeAscendance.Core.Ai;
using SupremeAscendance.Core.Cognitive;
using SupremeAscendance.Core.Rules;
using SupremeAscendance.Core.War;
using SupremeAscendance.Net;
using Xunit;

namespace SupremeAscendance.Tests;

public class ProtocolTests
{
    /// <summary>A real profile: the human seat of a short AI match, scored the way the game scores a solo game.</summary>
    private static ProfileRecord Profile(long playedAtMs)
    {
        var map = MapTests.Generate(4, 16);
        var log = Playout.RunLogged(map, [new AggressiveStrategy(), new DefensiveStrategy()], 4, RulesConfig.Default, 40);
        return CognitiveCapture.Solo(map, RulesConfig.Default, 2, 4, log, 0, playedAtMs);
    }

    private static StateSnapshot Snapshot()
    {
        var s = GameSetup.Create(MapTests.Generate(5, 16), 3, 5, RulesConfig.Default);
        // The Attack phase and the 1 here are what the Applied round trip reads back as Phase and
        // Winner.
        return new StateSnapshot(s.Territories.Select(t => new TerritorySnapshot(t.TerritoryId, t.Owner, t.Armies)).ToList(),
            Phase.Attack, 2, 7, 0, true, 1, false);
    }

    [Fact]
    public void EveryMessageKindCrossesTheWireWithItsConcreteTypeAndFields()
    {
        var token = new PlayerToken("0123456789abcdef");
        var profile = Profile(1_700_000_000_000);
        // Tokens and CreateGame's optional value appear both set and null, so absent fields must
        // survive too; index 9 is the Attack proposal checked below.
        ClientMessage[] sent =
        [
            new CreateGame(3, null, token), new CreateGame(2, 99, null), new JoinGame("ABCD", token), new RejoinGame("ABCD", 2, token),
            new ProbeSession("ABCD"), new StartGame(), new ListWars(), new JoinWar("W1", token),
            new ProposeCommand(new PlaceArmies(3, 2)), new ProposeCommand(new Attack(1, 2, 3)), new ProposeCommand(new EndTurn()),
            new ProposeWarCommand(new QueueAt(4, 1)), new ProposeWarCommand(new Dequeue(4, 1)), new ProposeWarCommand(new StartBattle(4)),
            new UploadProfile(profile),
        ];
        foreach (var message in sent)
        {
            var text = ProtocolCodec.EncodeClient(message);
            var back = ProtocolCodec.DecodeClient(text);
            Assert.Equal(message.GetType(), back.GetType());
            // Comparing re-encoded text checks every field without relying on each message type's
            // equality; a field dropped on decode would change the second encoding.
            Assert.Equal(text, ProtocolCodec.EncodeClient(back));
        }
        // A command arrives as the command it was, not as its base type.
        Assert.Equal(new Attack(1, 2, 3), ((ProposeCommand)ProtocolCodec.DecodeClient(ProtocolCodec.EncodeClient(sent[9]))).Command);
        Assert.Equal(profile, ((UploadProfile)ProtocolCodec.DecodeClient(ProtocolCodec.EncodeClient(sent[^1]))).Record);

        var snapshot = Snapshot();
        // Edge values such as ulong.MaxValue, -1 and nulls must cross unchanged.
        ServerMessage[] received =
        [
            new Joined("ABCD", 1, 3, 12345, token), new PlayerJoined(2, 3), new PlayerLeft(2, 2), new Started(snapshot), new Applied(snapshot),
            new Rejected("not your turn"), new SessionStatus(true), new WarList([new WarListing("W1"), new WarListing("W2")]),
            new WarJoined(ulong.MaxValue, 1, -1, 0),
            new WarUpdated(new WarSnapshot([Faction.Human, Faction.Ai], [2, 0], [0, 3], null), 4),
            new WarBattle(6, snapshot), new WarConcluded(Faction.Ai, "W2"), new GameProfile(profile),
            new CohortStats(new CognitiveStatsSnapshot(new DomainStats(0.5, 0.1, 12), null, new DomainStats(-3, 2, 4))),
        ];
        foreach (var message in received)
        {
            // The second argument is the protocol version written into the frame; PeekVersion
            // below reads it back.
            var text = ProtocolCodec.EncodeServer(message, 3);
            var back = ProtocolCodec.DecodeServer(text);
            Assert.Equal(message.GetType(), back.GetType());
            Assert.Equal(text, ProtocolCodec.EncodeServer(back, 3));
        }
        var applied = (Applied)ProtocolCodec.DecodeServer(ProtocolCodec.EncodeServer(new Applied(snapshot), 3));
        Assert.Equal(snapshot.Territories, applied.State.Territories);
        Assert.Equal((Phase.Attack, 1), (applied.State.Phase, applied.State.Winner));
    }

    /// <summary>
    /// The four frames are not JSON, an envelope with no message, a message of unknown type, and a
    /// bare message with no version envelope.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("{\"version\":3}")]
    [InlineData("{\"version\":3,\"message\":{\"type\":\"Teleport\",\"seat\":1}}")]
    [InlineData("{\"type\":\"StartGame\"}")]
    public void AServerFrameThatCannotBeReadThrows(string frame)
    {
        Assert.ThrowsAny<Exception>(() => ProtocolCodec.DecodeServer(frame));
    }

    [Fact]
    public void PeekVersionReadsTheDeclaredVersionAndZeroWhenThereIsNone()
    {
        // A client frame declares no version, and a non-numeric version or unparseable text also
        // gives 0; PeekVersion does not throw where DecodeServer does.
        Assert.Equal(42, ProtocolCodec.PeekVersion(ProtocolCodec.EncodeServer(new SessionStatus(false), 42)));
        Assert.Equal(0, ProtocolCodec.PeekVersion(ProtocolCodec.EncodeClient(new StartGame())));
        Assert.Equal(0, ProtocolCodec.PeekVersion("{\"version\":\"three\"}"));
        Assert.Equal(0, ProtocolCodec.PeekVersion("not json"));
    }

    [Fact]
    public void AProfileLogKeepsEveryDecodableLineInOrder()
    {
        var first = Profile(1000);
        // Mode changes too, keeping the records unequal so the decoded order is really checked.
        var second = first with { PlayedAtMs = 2000, Mode = GameMode.Pvp };
        var cut = ProfileRecordCodec.Encode(second);
        // The log holds first, a garbage line, second, and half of second's encoding with no
        // trailing newline; only the two whole records come back.
        var log = ProfileRecordCodec.Encode(first) + "\n" + "garbage\n" + ProfileRecordCodec.Encode(second) + "\n" + cut[..(cut.Length / 2)];

        Assert.Equal([first, second], ProfileRecordCodec.DecodeLog(log));
        Assert.Empty(ProfileRecordCodec.DecodeLog(""));
    }

    [Fact]
    public void TheCohortSnapshotRoundTrips()
    {
        // With a null middle domain, the round trip must keep it null.
        var snapshot = new CognitiveStatsSnapshot(new DomainStats(0.25, 0.05, 30), null, new DomainStats(-1.5, 0.75, 8));
        Assert.Equal(snapshot, CohortStatsCodec.Decode(CohortStatsCodec.Encode(snapshot)));
    }
}
