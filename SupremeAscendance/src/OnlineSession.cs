using System;
using Godot;
using SupremeAscendance.Core.Cognitive;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;
using SupremeAscendance.Core.View;
using SupremeAscendance.Core.War;
using SupremeAscendance.Net;

/// <summary>
/// Glue between the menu, the scene, and <see cref="NetClient"/>. Owns the
/// authoritative GameState so the scene drives it with the same calls it makes
/// locally — only the input (clicks vs. wire) and the clock (poll vs. keypress)
/// differ.
/// </summary>
public sealed class OnlineSession
{
    private NetClient _net;
    private readonly string _url;
    private readonly int _players;
    private GameState _state;
    private Map _warMap;
    private int _warHuman;
    private string _pendingSend;   // "create" | "join" once connected
    private string _pendingCode;
    private int _pendingSeat;
    private int _seenServerVersion;
    private bool _isHost;
    private bool _disconnectNoted;
    private bool _expectClose;

    public Action<string> Status;
    /// <summary>state, room code, my seat, am I the host.</summary>
    public Action<GameState, string, int, bool> Joined;
    public Action<int, int> PlayerArrived;   // seat, total
    public Action<int, int> PlayerDeparted;
    public Action<GameState> Started;
    public Action<GameState> Applied;
    public Action<string> Rejected;
    public Action Disconnected;
    public Action<bool> Probed;
    public Action<int, int, int> WarSeated;       // human seat, queued node, queued seat
    public Action<WarView, int> WarRefreshed;     // rendered state, seats in the war
    /// <summary>node, and the battle's whole state — what every player in that
    /// battle needs to agree on the board.</summary>
    public Action<int, StateSnapshot> BattleUpdate;
    public Action<Faction, string> WarConcluded;  // winner, next room code
    public Action<ProfileRecord> ProfileReceived;
    public Action<CognitiveStatsSnapshot> CohortReceived;
    public Action<int> ServerVersionSeen;

    public OnlineSession(string url, int players)
    {
        _url = url;
        _players = players;
    }

    /// <summary>Established from a Joined frame and offered back on the next one, so a
    /// reconnect lands in the same seat. Failing that, the host sets it before Begin.</summary>
    public PlayerToken? Token { get; set; }

    /// <summary>0 until a war is seated, so the scene knows which mode this is.</summary>
    public ulong WarSeed { get; private set; }

    public void Begin(string action, string code, int seat)
    {
        // A repeated Begin drops the old socket first, and the reset flags keep its close from
        // being reported as a disconnect of the new one.
        _net?.Close();
        _net = new NetClient();
        _pendingCode = code;
        _pendingSeat = seat;
        _pendingSend = action;
        _isHost = action == "create";
        _disconnectNoted = false;
        _expectClose = false;
        _seenServerVersion = 0;
        _warMap = null;
        // On failure the pending action is still set, but Pump never sends it because the state
        // never becomes Open.
        if (_net.Connect(_url) != Error.Ok)
        {
            Status?.Invoke("Could not start the connection.");
            return;
        }
        Status?.Invoke("Connecting…");
    }

    public void Send(ClientMessage message)
    {
        _net?.Send(message);
    }

    /// <summary>Back into a war then in progress: sent on its own because the code is
    /// already known, unlike the menu's create-or-join choice.</summary>
    public void RejoinWar(string code)
    {
        _net?.Send(new JoinWar(code, Token));
    }

    public void Close()
    {
        _expectClose = true;
        _net?.Close();
    }

    /// <summary>Called every process frame by the scene that owns this session.</summary>
    public void Process()
    {
        if (_net == null) return;
        _net.Poll();
        // This fires once per increase, and never for the 0 that precedes the first frame.
        if (_net.ServerVersion > _seenServerVersion)
        {
            _seenServerVersion = _net.ServerVersion;
            ServerVersionSeen?.Invoke(_seenServerVersion);
        }
        // Pump runs before the inbox is drained, so the opening request goes out on the frame the
        // socket opens.
        Pump();
        while (_net.TryDequeue(out var message)) Handle(message);
    }

    private void Pump()
    {
        var state = _net.State;
        // The pending action is cleared once it is sent, so each Begin sends exactly one opening
        // request.
        if (state == WebSocketPeer.State.Open && _pendingSend != null)
        {
            ClientMessage message = _pendingSend switch
            {
                "create" => new CreateGame(_players, null, Token),
                "rejoin" => new RejoinGame(_pendingCode, _pendingSeat, Token),
                "probe" => new ProbeSession(_pendingCode),
                "war" => new ListWars(),
                _ => new JoinGame(_pendingCode, Token),
            };
            _net.Send(message);
            Status?.Invoke(_pendingSend switch
            {
                "create" => "Creating room…",
                "rejoin" => "Reconnecting…",
                "probe" => "",
                "war" => "Finding a war…",
                _ => "Joining…",
            });
            _pendingSend = null;
        }
        else if (state == WebSocketPeer.State.Closed && !_disconnectNoted)
        {
            _disconnectNoted = true;
            if (!_expectClose)
            {
                Status?.Invoke("Disconnected from the server.");
                Disconnected?.Invoke();
            }
        }
    }

    private void Handle(ServerMessage message)
    {
        switch (message)
        {
            case Joined j: OnJoined(j); break;
            case PlayerJoined p: PlayerArrived?.Invoke(p.Seat, p.Players); break;
            case PlayerLeft p: PlayerDeparted?.Invoke(p.Seat, p.Players); break;
            // Started and Applied snapshots are ignored once a war map is set, so war frames never
            // overwrite the room game state.
            case Started s when _warMap == null: ApplySnapshot(s.State); Started?.Invoke(_state); break;
            case Applied a when _warMap == null: ApplySnapshot(a.State); Applied?.Invoke(_state); break;
            case Rejected r: Rejected?.Invoke(r.Reason); break;
            case SessionStatus s: Probed?.Invoke(s.Live); break;
            case WarList list:
                // When wars are listed, the client always joins the first one it is offered.
                if (list.Wars.Count > 0) _net.Send(new JoinWar(list.Wars[0].Code, Token));
                else Status?.Invoke("No wars are open right now.");
                break;
            case WarJoined w: OnWarJoined(w); break;
            case WarUpdated w:
                // This reads _warMap, which is set only by WarJoined, so an update before seating
                // builds a view with a null map.
                WarRefreshed?.Invoke(new WarView(_warMap, w.State.Ownership,
                    w.State.QueueCounts, w.State.Pressure, w.State.Winner), w.Present);
                break;
            case WarBattle b: BattleUpdate?.Invoke(b.Node, b.State); break;
            case WarConcluded w: WarConcluded?.Invoke(w.Winner, w.NextCode); break;
            case GameProfile g: ProfileReceived?.Invoke(g.Record); break;
            case CohortStats s: CohortReceived?.Invoke(s.Snapshot); break;
        }
    }

    private void OnWarJoined(WarJoined wj)
    {
        // The war layout is fixed: every player in this war needs the identical map,
        // or a node id would mean a different place on each client.
        _warMap = new MapGenerator().Generate(MapConfig.Default with { Seed = wj.Seed });
        _warHuman = wj.Human;
        WarSeed = wj.Seed;
        WarSeated?.Invoke(wj.Human, wj.QueuedNode, wj.QueuedSeat);
    }

    private void OnJoined(Joined j)
    {
        Token = j.Token;
        var map = new MapGenerator().Generate(MapConfig.Default with { Seed = j.Seed });
        // No alliances are passed: the server derived the order from the seed and stamped it
        // into the first snapshot, which replaces these turn orders anyway.
        _state = GameSetup.Create(map, j.Players, j.Seed, RulesConfig.Default);
        Joined?.Invoke(_state, j.Code, j.Seat, _isHost);
    }

    private void ApplySnapshot(StateSnapshot s) => _state = Apply(_state, s);

    /// <summary>Snapshot → GameState. Static so a test can drive the client with recorded
    /// frames and feed the result straight into rendering.</summary>
    public static GameState Apply(GameState baseState, StateSnapshot s)
    {
        // The array length is the territory count and each entry goes to its own id, so ids must
        // lie in 0..Count-1; a missing id leaves a null slot.
        var territories = new TerritoryState[s.Territories.Count];
        foreach (var t in s.Territories)
            territories[t.TerritoryId] = new TerritoryState(t.TerritoryId, t.Owner, t.Armies);

        // Only the fields listed here are replaced, and the rest of baseState, such as the map, is
        // kept.
        return baseState with
        {
            Territories = territories,
            Phase = s.Phase,
            CurrentPlayer = s.CurrentPlayer,
            Turn = s.Turn,
            PendingReinforcements = s.PendingReinforcements,
            FortifyUsed = s.FortifyUsed,
            Winner = s.Winner is int wn ? new AllianceId(wn) : null,
            Drawn = s.Drawn,
        };
    }
}
