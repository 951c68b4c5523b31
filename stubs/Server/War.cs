// Stand-in for the game's server: the one open war. The core's WarEngine reduces every war command, each
// started battle is played as a Battle, and after each battle WarAi presses the most exposed human node.
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.War;
using SupremeAscendance.Net;

namespace SupremeAscendance.Server;

public sealed class War
{
    /// <summary>
    /// The client rebuilds the war map from MapConfig.Default and the seed. Three presses take a node, as
    /// the game's War help says, and the AI answers each battle with one.
    /// </summary>
    public static readonly WarConfig Config = new(MapConfig.Default, Beachhead: 4, SeatCap: 3, PressureThreshold: 3, AiActionsPerHumanAction: 1);

    private readonly WarEngine _engine = new();
    private readonly Dictionary<string, int> _humans = new();
    private readonly Dictionary<int, Connection> _present = new();
    private readonly Dictionary<int, Battle> _battles = new();
    private readonly Action<War, Faction> _concluded;

    public War(string code, ulong seed, Action<War, Faction> concluded)
    {
        Code = code;
        State = WarSetup.Create(seed, Config);
        _concluded = concluded;
    }

    public string Code { get; }

    public WarState State { get; private set; }

    public IEnumerable<Connection> Present => _present.Values;

    public Connection? ConnectionOf(int human) => _present.GetValueOrDefault(human);

    /// <summary>The same human number for the same token; a second socket with it takes the place of the first.</summary>
    public void Join(Connection c)
    {
        if (!_humans.TryGetValue(c.Token.Value, out int human)) _humans[c.Token.Value] = human = _humans.Count;
        if (_present.TryGetValue(human, out var old) && old != c) old.War = null;
        _present[human] = c;
        c.War = this;
        c.Human = human;
        int node = -1, seat = -1;
        for (int i = 0; i < State.Queues.Count && node < 0; i++)
        {
            seat = State.Queues[i].Humans.ToList().IndexOf(human);
            if (seat >= 0) node = i;
        }
        c.Send(new WarJoined(State.Seed, human, node, node < 0 ? -1 : seat));
        Update();
        // Back into a battle under way: the current state rebuilds it.
        if (node >= 0 && _battles.TryGetValue(node, out var battle))
        {
            c.Send(new WarBattle(node, Table.Snapshot(battle.State!)));
            battle.Play();
        }
    }

    /// <summary>A player gone from the war keeps any queue place; the AI plays the seat of a battle under way.</summary>
    public void Leave(Connection c)
    {
        _present.Remove(c.Human);
        c.War = null;
        Update();
        if (SeatOf(c.Human) is var (battle, _)) battle.Play();
    }

    /// <summary>The battle <paramref name="human"/> has a seat in, and the seat.</summary>
    public (Battle Battle, int Seat)? SeatOf(int human)
    {
        foreach (var battle in _battles.Values)
        {
            if (battle.SeatOf(human) is int seat and >= 0) return (battle, seat);
        }
        return null;
    }

    /// <summary>A player's war command, with the player's own human number.</summary>
    public void Propose(Connection c, WarCommand command)
    {
        command = command switch
        {
            QueueAt q => q with { Human = c.Human },
            Dequeue d => d with { Human = c.Human },
            _ => command,
        };
        string? refused = command switch
        {
            ResolveBattle or Pressure => "only the server resolves battles and presses",
            StartBattle b when b.Node >= 0 && b.Node < State.Queues.Count && State.Queues[b.Node].Count > 0
                && State.Queues[b.Node].Humans[0] != c.Human => "only the first in the node's queue starts its battle",
            _ => null,
        };
        var result = refused == null ? _engine.Reduce(State, command) : null;
        if (result is not { Accepted: true })
        {
            c.Send(new Rejected(refused ?? result!.Rejection!));
            return;
        }
        State = result.State;
        Update();
        if (result.Battle is { } setup)
        {
            var battle = new Battle(this, setup);
            _battles[setup.Node] = battle;
            battle.Begin();
        }
    }

    /// <summary>A battle's end: the node goes to its winner, the AI presses back, and a won war opens the next.</summary>
    public void Resolve(Battle battle, Faction winner)
    {
        _battles.Remove(battle.Node);
        var resolved = _engine.Reduce(State, new ResolveBattle(battle.Node, winner));
        // A war already won by the AI takes no more results.
        if (!resolved.Accepted) return;
        State = resolved.State;
        for (int i = 0; i < Config.AiActionsPerHumanAction && State.Winner == null; i++)
        {
            if (WarAi.MostExposed(State) is not int exposed) break;
            State = _engine.Reduce(State, new Pressure(exposed)).State;
        }
        Update();
        if (State.Winner is Faction won) _concluded(this, won);
    }

    private void Update()
    {
        var snapshot = new WarSnapshot(State.Ownership, State.Queues.Select(q => q.Count).ToList(), State.Pressure, State.Winner);
        foreach (var c in Present) c.Send(new WarUpdated(snapshot, _present.Count));
    }
}
