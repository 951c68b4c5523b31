// Stand-in for the game's server: everything it holds, behind one lock — the open rooms, the open war and
// the cohort of uploaded profiles — and what each client message does to it.
using SupremeAscendance.Core.Cognitive;
using SupremeAscendance.Core.War;
using SupremeAscendance.Net;

namespace SupremeAscendance.Server;

public sealed class World
{
    private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly object _gate = new();
    private readonly HashSet<Connection> _connections = new();
    private readonly Dictionary<string, Room> _rooms = new();
    private readonly CohortStatistics _cohort = new();
    private War _war;

    public World(int version)
    {
        Version = version;
        _war = NewWar();
    }

    /// <summary>The version declared in version.json and in every frame.</summary>
    public int Version { get; }

    public void Opened(Connection c)
    {
        lock (_gate) _connections.Add(c);
    }

    public void Closed(Connection c)
    {
        lock (_gate)
        {
            _connections.Remove(c);
            LeaveAll(c);
        }
    }

    public void DropAll()
    {
        lock (_gate)
        {
            foreach (var c in _connections) c.Drop();
        }
    }

    public void Handle(Connection c, ClientMessage message)
    {
        lock (_gate)
        {
            switch (message)
            {
                case CreateGame m: Create(c, m); break;
                case JoinGame m: Join(c, m); break;
                case RejoinGame m: Rejoin(c, m); break;
                case ProbeSession m: c.Send(new SessionStatus(_rooms.ContainsKey(m.Code))); break;
                case StartGame: Start(c); break;
                case ProposeCommand m when c.Room != null: c.Room.Propose(c, c.Seat, m.Command); break;
                case ProposeCommand m when c.War?.SeatOf(c.Human) is var (battle, seat): battle.Propose(c, seat, m.Command); break;
                case ProposeCommand: c.Send(new Rejected("not in a game")); break;
                case ListWars: c.Send(new WarList(new[] { new WarListing(_war.Code) })); break;
                case JoinWar m: JoinWar(c, m); break;
                case ProposeWarCommand m when c.War != null: c.War.Propose(c, m.Command); break;
                case ProposeWarCommand: c.Send(new Rejected("not in a war")); break;
                case UploadProfile m:
                    _cohort.Ingest(m.Record.Profile);
                    c.Send(new CohortStats(_cohort.Snapshot()));
                    break;
            }
        }
    }

    private void Create(Connection c, CreateGame m)
    {
        if (m.Players < 2 || m.Players > 8)
        {
            c.Send(new Rejected("a room seats 2 to 8 players"));
            return;
        }
        Claim(c, m.Token);
        var room = new Room(NewCode(), m.Players, m.Seed ?? (ulong)Random.Shared.NextInt64(), r => _rooms.Remove(r.Code));
        _rooms[room.Code] = room;
        room.Seat(c, 0);
    }

    private void Join(Connection c, JoinGame m)
    {
        if (!_rooms.TryGetValue(m.Code, out var room))
        {
            c.Send(new Rejected("no room " + m.Code));
            return;
        }
        int seat = Array.IndexOf(room.Tokens, null);
        if (seat < 0)
        {
            c.Send(new Rejected("room " + m.Code + " is full"));
            return;
        }
        Claim(c, m.Token);
        room.Seat(c, seat);
    }

    private void Rejoin(Connection c, RejoinGame m)
    {
        if (!_rooms.TryGetValue(m.Code, out var room))
        {
            c.Send(new Rejected("room " + m.Code + " has closed"));
            return;
        }
        if (m.Seat < 0 || m.Seat >= room.Players || room.Tokens[m.Seat] != m.Token)
        {
            c.Send(new Rejected("seat " + m.Seat + " of room " + m.Code + " is not yours"));
            return;
        }
        Claim(c, m.Token);
        if (room.Seats[m.Seat] is { } old && old != c) room.Leave(old);
        room.Seat(c, m.Seat);
    }

    private void Start(Connection c)
    {
        string? refused = c.Room switch
        {
            null => "not in a room",
            { Started: true } => "the game has already started",
            _ when c.Seat != 0 => "only the host can start",
            _ => null,
        };
        if (refused != null) c.Send(new Rejected(refused));
        else c.Room!.Start();
    }

    private void JoinWar(Connection c, JoinWar m)
    {
        if (m.Code != _war.Code)
        {
            c.Send(new Rejected("no war " + m.Code));
            return;
        }
        Claim(c, m.Token);
        _war.Join(c);
    }

    /// <summary>A connection is in one room or war at a time; joining another leaves the last.</summary>
    private void Claim(Connection c, PlayerToken? token)
    {
        LeaveAll(c);
        if (token != null) c.Token = token;
    }

    private static void LeaveAll(Connection c)
    {
        c.Room?.Leave(c);
        c.War?.Leave(c);
    }

    private War NewWar() => new(NewCode(), (ulong)Random.Shared.NextInt64(), Concluded);

    /// <summary>Everyone in the won war is told where the next one opens.</summary>
    private void Concluded(War war, Faction winner)
    {
        _war = NewWar();
        foreach (var c in war.Present) c.Send(new WarConcluded(winner, _war.Code));
    }

    private string NewCode()
    {
        string code;
        do code = string.Concat(Enumerable.Range(0, 5).Select(_ => CodeLetters[Random.Shared.Next(CodeLetters.Length)]));
        while (_rooms.ContainsKey(code) || code == _war?.Code);
        return code;
    }
}
