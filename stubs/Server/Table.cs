// Stand-in for the game's server: one game being played, a room's or a war battle's. The core's GameEngine
// reduces every command, a core strategy plays each seat with nobody connected, and the stamped log is
// scored by CognitiveAnalysis when the game ends.
using SupremeAscendance.Core.Ai;
using SupremeAscendance.Core.Cognitive;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;
using SupremeAscendance.Core.War;
using SupremeAscendance.Net;

namespace SupremeAscendance.Server;

public abstract class Table
{
    private readonly GameEngine _engine = new();
    private readonly List<StampedCommand> _log = new();
    private readonly IStrategy[] _ai;
    private readonly GameMode _mode;
    private bool _finished;

    protected Table(int players, ulong seed, IReadOnlyList<int>? alliances, GameMode mode)
    {
        Players = players;
        Seed = seed;
        Alliances = alliances;
        _mode = mode;
        _ai = Enumerable.Range(0, players).Select(_ => (IStrategy)new OpportunistStrategy()).ToArray();
    }

    public int Players { get; }

    public ulong Seed { get; }

    public IReadOnlyList<int>? Alliances { get; }

    /// <summary>Null until the game is dealt.</summary>
    public GameState? State { get; private set; }

    /// <summary>The player connected to <paramref name="seat"/>, or null when the AI plays it.</summary>
    public abstract Connection? At(int seat);

    /// <summary>Everyone who sees this game's frames.</summary>
    protected abstract IEnumerable<Connection> Audience { get; }

    protected abstract ServerMessage Frame(StateSnapshot state);

    /// <summary>A room left by all its players waits for one to come back; a battle is played out.</summary>
    protected virtual bool AiWaitsForPlayers => false;

    protected abstract void Ended(GameState final);

    public static StateSnapshot Snapshot(GameState s) => new(
        s.Territories.Select(t => new TerritorySnapshot(t.TerritoryId, t.Owner, t.Armies)).ToList(),
        s.Phase, s.CurrentPlayer, s.Turn, s.PendingReinforcements, s.FortifyUsed, s.Winner?.Value, s.Drawn);

    /// <summary>The same deal every client rebuilds from the seed.</summary>
    protected void Deal()
    {
        var map = new MapGenerator().Generate(MapConfig.Default with { Seed = Seed });
        State = GameSetup.Create(map, Players, Seed, RulesConfig.Default, Alliances);
    }

    protected void Broadcast(ServerMessage message)
    {
        foreach (var c in Audience) c.Send(message);
    }

    /// <summary>A player's command: only the seat to move may propose, and the engine decides.</summary>
    public void Propose(Connection from, int seat, Command command)
    {
        if (State == null)
        {
            from.Send(new Rejected("the game has not started"));
            return;
        }
        if (seat != State.CurrentPlayer)
        {
            from.Send(new Rejected("not your turn"));
            return;
        }
        var result = Apply(command);
        if (!result.Accepted) from.Send(new Rejected(result.Rejection!));
        Play();
    }

    /// <summary>Plays the seats nobody is connected to until a player is to move or the game ends.</summary>
    public void Play()
    {
        while (State is { IsOver: false } s && At(s.CurrentPlayer) == null && (!AiWaitsForPlayers || Audience.Any()))
        {
            var command = _ai[s.CurrentPlayer].Decide(PlayerView.Of(s));
            var result = Apply(command);
            if (!result.Accepted)
                throw new InvalidOperationException($"the AI emitted an illegal {command.GetType().Name}: {result.Rejection}");
        }
        if (State is { IsOver: true } final && !_finished)
        {
            _finished = true;
            // Each seat is scored from the log as the server stamped it: what was tried, when, and the dice it rolled from.
            var profiles = CognitiveAnalysis.Analyze(final.Map, final.Config, Players, Seed, _log, Alliances);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            for (int seat = 0; seat < Players; seat++)
                At(seat)?.Send(new GameProfile(new ProfileRecord(now, _mode, profiles[seat])));
            Ended(final);
        }
    }

    /// <summary>Every command of the seat to move is logged; only an accepted one changes the game and goes out.</summary>
    private CommandResult Apply(Command command)
    {
        var before = State!;
        var result = _engine.Reduce(before, command);
        _log.Add(new StampedCommand(command, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), before.CombatRng));
        if (result.Accepted)
        {
            State = result.State;
            Broadcast(Frame(Snapshot(State)));
        }
        return result;
    }
}

/// <summary>A PvP room: seats claimed by tokens, seat 0 the host, frames Started and Applied.</summary>
public sealed class Room : Table
{
    private readonly Action<Room> _closed;

    public Room(string code, int players, ulong seed, Action<Room> closed) : base(players, seed, null, GameMode.Pvp)
    {
        Code = code;
        Tokens = new PlayerToken?[players];
        Seats = new Connection?[players];
        _closed = closed;
    }

    public string Code { get; }

    /// <summary>Who claimed each seat; a claimed seat is kept for its token while its player is away.</summary>
    public PlayerToken?[] Tokens { get; }

    public Connection?[] Seats { get; }

    public bool Started => State != null;

    public override Connection? At(int seat) => Seats[seat];

    protected override IEnumerable<Connection> Audience => Seats.OfType<Connection>();

    protected override ServerMessage Frame(StateSnapshot state) => new Applied(state);

    protected override bool AiWaitsForPlayers => true;

    public void Start()
    {
        Deal();
        Broadcast(new Started(Snapshot(State!)));
        Play();
    }

    /// <summary>Puts <paramref name="c"/> in <paramref name="seat"/>: Joined, Started when under way, and the others told.</summary>
    public void Seat(Connection c, int seat)
    {
        Tokens[seat] = c.Token;
        Seats[seat] = c;
        c.Room = this;
        c.Seat = seat;
        c.Send(new Joined(Code, seat, Players, Seed, c.Token));
        if (Started) c.Send(new Started(Snapshot(State!)));
        foreach (var other in Audience.Where(o => o != c)) other.Send(new PlayerJoined(seat, Players));
        Play();
    }

    public void Leave(Connection c)
    {
        Seats[c.Seat] = null;
        c.Room = null;
        Broadcast(new PlayerLeft(c.Seat, Players));
        Play();
    }

    protected override void Ended(GameState final)
    {
        foreach (var c in Audience) c.Room = null;
        _closed(this);
    }
}

/// <summary>A war battle: the queued humans in the first seats, as many AI seats after them, frames WarBattle.</summary>
public sealed class Battle : Table
{
    private readonly War _war;
    private readonly BattleSetup _setup;

    public Battle(War war, BattleSetup setup) : base(setup.Players, setup.Seed, setup.Alliances, GameMode.PveWar)
    {
        _war = war;
        _setup = setup;
    }

    public int Node => _setup.Node;

    public override Connection? At(int seat) => seat < _setup.HumanSeats.Count ? _war.ConnectionOf(_setup.HumanSeats[seat]) : null;

    /// <summary>The seat <paramref name="human"/> plays, or -1.</summary>
    public int SeatOf(int human) => _setup.HumanSeats.ToList().IndexOf(human);

    protected override IEnumerable<Connection> Audience => _war.Present;

    protected override ServerMessage Frame(StateSnapshot state) => new WarBattle(Node, state);

    public void Begin()
    {
        Deal();
        Broadcast(Frame(Snapshot(State!)));
        Play();
    }

    protected override void Ended(GameState final)
        => _war.Resolve(this, final.Winner is { Value: 0 } ? Faction.Human : Faction.Ai);
}
