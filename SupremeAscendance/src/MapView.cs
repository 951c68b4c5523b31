/*
 * Runs the whole client screen as one Godot node: the lobby menus, the consent card, the Scores
 * chart, solo games against AI, online PvP rooms and the PvE war map. _Ready connects the
 * OnlineSession callbacks to handlers and then builds the controls. From then on every lobby
 * change passes through Fire, which advances the LobbyFlow state and refreshes which controls are
 * visible. Each frame, _Process pumps the session, updates the buttons, repeats hold-to-place and
 * paces offline AI moves. Offline, commands are reduced locally and logged for cognitive profiles;
 * online, the server's states replace _state. _Draw picks the menu background, the chart, the war
 * map or the board.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SupremeAscendance.Core.Ai;
using SupremeAscendance.Core.Maps;
using SupremeAscendance.Core.Rules;
using SupremeAscendance.Net;
using SupremeAscendance.Core.War;
using SupremeAscendance.Core.Cognitive;
using SupremeAscendance.Core.View;
using SupremeAscendance.Game;

public partial class MapView : Node2D
{
    /// <summary>
    /// Draws the board for both solo games and war battles; _scoresRenderer draws only the Scores
    /// chart.
    /// </summary>
    private readonly BoardRenderer _renderer = new();
    private readonly ScoresRenderer _scoresRenderer = new();
    /// <summary>
    /// Used only offline: online states arrive from the session already reduced, so nothing here
    /// reduces them.
    /// </summary>
    private readonly IGameEngine _engine = new GameEngine();
    /// <summary>
    /// Seed for offline maps and games. New map and the R key pre-increment it before NewGame, so
    /// 12345 becomes 12346. CaptureOfflineProfile reuses it, so it must still match the game being
    /// scored.
    /// </summary>
    private ulong _seed = 12345;
    /// <summary>
    /// Read through Setting on every access, so the environment variable overrides the built-in
    /// server address.
    /// </summary>
    private static string ServerUrl => Setting("SUPREME_SERVER_URL", "wss://play-host.example/play");
    /// <summary>
    /// Seat count given to OnlineSession for created rooms.
    /// </summary>
    private const int OnlinePlayers = 3;
    private GameState? _state;
    /// <summary>
    /// Offline strategies indexed by seat, read with CurrentPlayer. A null entry marks the human
    /// seat, which NewGame puts at seat 0. Online this stays unused.
    /// </summary>
    private IStrategy?[]? _ai;
    /// <summary>
    /// Territory id picked by an earlier click, passed back into ClickResolver.Click so a second
    /// click can complete a move. It is cleared whenever the state changes hands.
    /// </summary>
    private int? _selection;
    /// <summary>
    /// Every offline command in applied order, from both the player and the AI. It feeds
    /// CognitiveCapture.Solo once the game ends, so a missed Add would corrupt the scored game.
    /// </summary>
    private readonly List<Command> _offlineLog = new List<Command>();
    /// <summary>
    /// Guards against scoring one finished game twice, since _Process sees IsOver on every frame.
    /// NewGame resets it.
    /// </summary>
    private bool _offlineCaptured;

    // Last-battle breakdown, for the dice panel.
    private int _lastFrom = -1, _lastTo = -1, _lastDefLoss, _lastAtkLoss;
    /// <summary>
    /// Set by Record with the other last-battle fields; the board renderer uses them to show the
    /// dice outcome.
    /// </summary>
    private bool _lastCaptured;
    /// <summary>
    /// Text for the board's feedback line. A mid-game reject writes its reason here, and Record
    /// clears it on the next attack.
    /// </summary>
    private string _lastAction = "";
    /// <summary>
    /// Seconds left before the next offline AI move; AiStepDelay spaces moves about 0.3 s apart.
    /// </summary>
    private double _aiTimer;
    private const double AiStepDelay = 0.3;
    // Hold-to-place.
    private int _holdTerritory = -1;
    /// <summary>
    /// Counts down to the next repeated placement. The first repeat comes 0.28 s after the press,
    /// then one every 0.09 s.
    /// </summary>
    private double _holdTimer;
    private const double HoldInitialDelay = 0.28;
    private const double HoldRepeat = 0.09;

    // Online play.
    private OnlineSession? _session;
    /// <summary>
    /// True from the start of a connection until leaving or disconnecting. It sends moves to the
    /// server instead of the local engine and switches off AI pacing and offline capture.
    /// </summary>
    private bool _online;
    /// <summary>
    /// Board seat the renderer and IsMyTurn treat as this player. Solo sets it to 0, a room join to
    /// the assigned seat, and a battle to _myBattleSeat.
    /// </summary>
    private int _mySeat;
    /// <summary>
    /// Room code used in status messages and copied by the code button; empty until a room is
    /// joined.
    /// </summary>
    private string _roomCode = "";
    /// <summary>
    /// Pause in seconds between a war's end and rejoining the next war, so the result stays on
    /// screen.
    /// </summary>
    private const double WarResultDwellSeconds = 4.0;
    /// <summary>
    /// Latest war map from the server. It is null until the first refresh and after leaving;
    /// WarInput does nothing while it is null.
    /// </summary>
    private WarView? _warView;
    /// <summary>
    /// This player's war identity. It goes to WarClickResolver for taps and into Dequeue when
    /// leaving a queue.
    /// </summary>
    private int _warHuman;
    /// <summary>
    /// Count of players present in the war, passed through to the war renderer's top-right count.
    /// </summary>
    private int _warPresent;
    /// <summary>
    /// Node this player is queued at, or null. OnBattleUpdate ignores snapshots for any other node.
    /// </summary>
    private int? _warQueuedNode;
    private bool _iHostMyNode;   // I created the node I'm in → I confirm live.
    /// <summary>
    /// Comes from WarSeated or, after a tap, from the node's queue length. It becomes _mySeat when
    /// the battle's first snapshot arrives.
    /// </summary>
    private int _myBattleSeat;   // my seat in the current battle's GameState
    /// <summary>
    /// While true, input and drawing use the battle board instead of the war map, even though the
    /// lobby state stays InWar.
    /// </summary>
    private bool _battleActive;  // have I entered the resolver for the current node?
    private readonly WarRenderer _warRenderer = new();

    /// <summary>
    /// BeginOnline and OnGoToWar clear it, so a swallowed reject never carries into a new
    /// connection.
    /// </summary>
    private bool _suppressReject; // a reject we caused ourselves, e.g. dequeue on leave
    /// <summary>
    /// Current lobby state machine value. It changes only through Fire, and InLobby depends on the
    /// order of its values.
    /// </summary>
    private LobbyState _lobbyState;
    private const string PrivacyUrl = "https://play-host.example/privacy";
    private bool _scoresOpen;                   // the Scores pane overlays the lobby
    /// <summary>
    /// The four selector indexes are cycled modulo their option counts by the Scores buttons. They
    /// also index the label arrays in UpdateSelectorLabels, so the counts must stay in step.
    /// </summary>
    private int _selDomain;                     // 0 Aggregate, 1 Risk, 2 Spatial, 3 Planning, 4 Processing
    private int _selTime;                       // 0 Sessions (time series), 1 Fatigue (first vs last)
    private int _selMode;                       // 0 All, 1 PvE, 2 PvP
    private int _selRef;                        // 0 vs self, 1 vs AI, 2 vs cohort
    private DistributionReference? _aiAnchor;   // cache: computed once per session
    private CenterContainer? _consentCenter;    // shown until the player decides
    private Control? _warHelpCenter;            // the war-help explainer modal overlay
    private Control? _resetConfirmCenter;       // the reset-id confirmation modal overlay
    private VBoxContainer? _controls;
    private VBoxContainer? _options;            // right-hand stack: war help, new map, lobby
    private VBoxContainer? _lobby;
    private CenterContainer? _lobbyCenter;
    private LineEdit? _codeInput;
    private Button? _soloButton, _hostButton, _joinButton, _startButton, _reconnectButton;
    private Button? _nextButton, _newMapButton, _menuButton, _codeButton, _warHelpButton, _warButton;
    private Button? _scoresButton;                         // lobby entry point for the Scores pane
    private Button? _selDomainBtn, _selTimeBtn, _selModeBtn, _selRefBtn; // score selector cycle buttons
    private Button? _scoresCloseBtn;
    private LinkButton? _privacyLink;                      // visible only while the Scores pane is open
    private LinkButton? _resetIdLink;                      // visible only while the Scores pane is open
    private HBoxContainer? _scoresPanel;                   // selectors + Close, shown only while open
    private Label? _lobbyStatus;
    private Label? _updateBanner;
    private UpdateChecker? _updateChecker;
    private static string VersionUrl => Setting("SUPREME_VERSION_URL", "https://play-host.example/version.json");
    /// <summary>
    /// Starts at this build's own version, so the banner shows only after a strictly newer version
    /// is reported.
    /// </summary>
    private int _latestKnownVersion = UpdateChecker.VersionCode;
    /// <summary>
    /// Code and seat saved from an earlier run. OfferReconnectIfSaved fills them, and the Reconnect
    /// button rejoins with them.
    /// </summary>
    private string? _savedCode;
    private int _savedSeat;

    /// <summary>
    /// Body of the consent card, shown until the player accepts or declines tracking.
    /// </summary>
    private const string ConsentText = "Supreme Ascendance can measure cognitive skills from your play — risk judgment, spatial reasoning, planning and attention — and chart them over time.\n\n" +
        "Collected: an anonymous device id (a random number, not your name or email), a score profile from each game, and the game's time and mode.\n\n" +
        "Identifiability: the id is a pseudonym made on your device — not personally identifying, but persistent. Online games and the anonymous cohort average link your profiles to that id on the server. You can reset the id any time for a fresh, unlinked history.\n\n" +
        "It stays on your device unless you play online. These are game-derived proxies, not a clinical assessment.";
    /// <summary>
    /// Body of the war explainer modal, opened by the War help button during a war.
    /// </summary>
    private const string WarHelpText = "Goal: push the AI off the map — capture every node to win the war.\n\n" +
        "• Tap a glowing frontier node to QUEUE for it (its number = how many are queued).\n" +
        "• The host taps that node again to START the battle; everyone queued plays it together vs the AI.\n" +
        "• Win the battle to CAPTURE the node.\n\n" +
        "Attrition: the ⚔ (crossed-swords) number on a node is the AI's progress toward taking it. Each time a battle resolves, the AI presses your most-exposed node; at ⚔3 that node flips to the AI. There is no timer — attrition only advances when battles resolve, and there is no way to push it back down, so keep capturing.\n\n" +
        "The top-right count shows how many players are in the war and how many are not queued yet — so you can tell whether anyone else could actually join a battle.";
    /// <summary>
    /// Body of the Reset ID confirmation modal.
    /// </summary>
    private const string ResetConfirmText = "This permanently deletes the cognitive scores stored on this device and starts a fresh, unlinked history under a new anonymous id.\n\n" +
        "Data already sent to the server stays anonymous and can no longer be linked to your new id.\n\nThis cannot be undone.";

    /// An environment setting, or the fallback when it is empty or unset, so a run can point the
    /// client at another server.
    private static string Setting(string name, string fallback)
    {
        string value = OS.GetEnvironment(name);
        // An empty value counts as unset, so a variable defined but left blank still yields the
        // fallback.
        return value.Length > 0 ? value : fallback;
    }

    /// <summary>
    /// The ordering of LobbyState matters: every state below InGame counts as lobby.
    /// </summary>
    private bool InLobby => _lobbyState < LobbyState.InGame;

    /// <summary>
    /// Builds the session first so its callbacks are in place before any connection. BuildLobby has
    /// to run before OfferReconnectIfSaved, which can start a probe whose reply shows
    /// _reconnectButton. RefreshLobbyScreens runs last, once every screen it toggles exists.
    /// </summary>
    public override void _Ready()
    {
        _session = new OnlineSession(ServerUrl, OnlinePlayers);
        // The stored device token identifies this player to the server. DoResetId swaps it for a
        // new one later.
        _session.Token = ClientStorage.Token();
        _session.Status = SetStatus;
        _session.Joined = OnRoomJoined;
        _session.PlayerArrived = (seat, players) => SetStatus("Player " + (seat + 1) + " joined room " + _roomCode + ".\nPress Start when ready (empty seats become AI).");
        _session.PlayerDeparted = (seat, players) => SetStatus("Player " + (seat + 1) + " left room " + _roomCode + ".");
        // The state is stored before firing Started, because the redraw after the state change
        // already needs a board.
        _session.Started = (state) =>
        {
            _state = state;
            Fire(LobbyEvent.Started);
        };
        // Online, each server-applied state simply replaces the local one; the client never
        // reduces commands itself.
        _session.Applied = (state) =>
        {
            _state = state;
            if (state.IsOver)
            {
                ClientStorage.ClearSession();   // the room is gone server-side
            }
            QueueRedraw();
        };
        _session.Probed = OnProbed;
        // A queued value of -1 means not queued. Queue seat 0 marks the node's first queuer, who
        // is the one allowed to start its battle.
        _session.WarSeated = (human, queued, queuedSeat) =>
        {
            _warHuman = human;
            _warQueuedNode = queued >= 0 ? queued : null;
            _myBattleSeat = queuedSeat;
            _iHostMyNode = queued >= 0 && queuedSeat == 0;
            // Also uploads pending profiles here, as a room join does, so war players recover
            // dropped uploads too.
            UploadPending();
            Fire(LobbyEvent.WarJoined);
        };
        _session.WarRefreshed = (view, present) =>
        {
            _warView = view;
            _warPresent = present;
            QueueRedraw();
        };
        _session.BattleUpdate = OnBattleUpdate;
        // The winner is not used here. The second CreateTimer argument lets the timer run even
        // while the tree is paused; after the dwell the session rejoins the war named by nextCode.
        _session.WarConcluded = (winner, nextCode) =>
        {
            // Dwell before the next war, so the result is readable.
            GetTree().CreateTimer(WarResultDwellSeconds, true).Timeout += () => _session?.RejoinWar(nextCode);
        };
        // Profiles of online games come from the server. They are stored only after an explicit
        // accept.
        _session.ProfileReceived = (record) =>
        {
            if (!ClientStorage.ConsentAccepted())
            {
                return; // decided against, or hasn't decided yet: keep nothing
            }
            ClientStorage.AppendProfile(ClientStorage.Token(), record);
        };
        // Saved so the "vs cohort" Scores reference can use it later without a live session.
        _session.CohortReceived = (snap) => ClientStorage.SaveCohort(snap);
        _session.ServerVersionSeen = NoteLatestVersion;
        // A reject caused by our own withdrawal consumes the flag once and is dropped. Any other
        // reject still fires Rejected.
        _session.Rejected = (reason) =>
        {
            if (_suppressReject)
            {
                _suppressReject = false;
                return;
            }
            Fire(LobbyEvent.Rejected);
            // Lobby rejects go to the status label; in-game rejects show on the board's feedback
            // line.
            if (InLobby)
            {
                SetStatus("✗ " + reason);
            }
            else
            {
                _lastAction = "✗ " + reason;
                QueueRedraw();
            }
        };
        // Marks the client offline before firing, so the state after the transition is no longer
        // treated as online. ResetLobby then clears the game and war state.
        _session.Disconnected = () =>
        {
            _online = false;
            Fire(LobbyEvent.Disconnected);
            ResetLobby();
            SetStatus("Disconnected from the server.");
        };
        BuildGameUi();
        BuildLobby();
        BuildScoresUi();
        BuildConsentUi();
        BuildWarHelpUi();
        BuildResetConfirmUi();
        OfferReconnectIfSaved();
        // Start on the lobby.
        RefreshLobbyScreens();

        // Added to the tree before Check is called. It reports through the same NoteLatestVersion
        // as the server handshake, so whichever source reports a newer version first shows the
        // banner.
        _updateChecker = new UpdateChecker { LatestVersion = NoteLatestVersion };
        AddChild(_updateChecker);
        _updateChecker.Check(VersionUrl);
    }

    /// Keeps a per-session latest-known and surfaces the banner. Called whenever
    /// a server version.json is fetched (standalone or via a connect handshake).
    private void NoteLatestVersion(int version)
    {
        // Only a strictly newer version is kept, so an older report arriving later cannot hide the
        // banner.
        if (version <= _latestKnownVersion)
        {
            return;
        }
        _latestKnownVersion = version;
        RefreshUpdateBanner();
    }

    private void RefreshUpdateBanner()
    {
        if (_updateBanner != null)
        {
            // The banner shows while the known version is above this build's, for example 7
            // against 6.
            _updateBanner.Visible = _latestKnownVersion > UpdateChecker.VersionCode;
        }
    }

    /// If a session was saved last run, quietly probe the server; if the room
    /// is still live the Reconnect button is shown, otherwise the saved code is forgotten.
    private void OfferReconnectIfSaved()
    {
        (string Code, int Seat)? saved = ClientStorage.LoadSession();
        // No session was saved, so there is nothing to probe and the Reconnect button stays
        // hidden.
        if (saved == null)
        {
            return;
        }
        _savedCode = saved.Value.Code;
        _savedSeat = saved.Value.Seat;
        // Opens a short connection with the "probe" action; OnProbed receives the answer and
        // closes it.
        _session!.Begin("probe", saved.Value.Code, saved.Value.Seat);
    }

    private void OnProbed(bool live)
    {
        // The probe connection is closed either way; a real reconnect opens a fresh one through
        // BeginOnline.
        _session!.Close();
        if (live)
        {
            _reconnectButton!.Visible = true;
        }
        else
        {
            ClientStorage.ClearSession();
        }
    }

    /// <summary>
    /// Rejoins using the code and seat loaded at startup, firing the Reconnect event.
    /// </summary>
    private void OnReconnect()
    {
        BeginOnline("rejoin", _savedCode, _savedSeat);
    }

    private void Fire(LobbyEvent e)
    {
        // Every lobby transition is decided by LobbyFlow.Next. Refreshing the screens and
        // redrawing right after it keeps the visible controls in step with the new state.
        _lobbyState = LobbyFlow.Next(_lobbyState, e);
        RefreshLobbyScreens();
        QueueRedraw();
    }

    /// <summary>
    /// Clears game and war data and hides the modals. It does not change _lobbyState, so callers
    /// fire their event first.
    /// </summary>
    private void ResetLobby()
    {
        _state = null;
        _selection = null;
        _warView = null;
        _warQueuedNode = null;
        _warPresent = 0;
        _battleActive = false;
        if (_startButton != null)
        {
            _startButton.Visible = false;
        }
        if (_warHelpCenter != null)
        {
            _warHelpCenter.Visible = false;
        }
        if (_resetConfirmCenter != null)
        {
            _resetConfirmCenter.Visible = false;
        }
    }

    /// <summary>
    /// Handles a successful create, join or rejoin. It stores the room details, clears last-battle
    /// feedback from any earlier game, and then shows host or guest instructions.
    /// </summary>
    private void OnRoomJoined(GameState state, string code, int seat, bool isHost)
    {
        _state = state;
        _mySeat = seat;
        _roomCode = code;
        // Saved so the next launch can probe and offer Reconnect. A finished game, a deliberate
        // leave or a dead probe clears it.
        ClientStorage.SaveSession(code, seat);
        _reconnectButton!.Visible = false;
        // The in-game header button shows the code; pressing it copies the code to the clipboard.
        _codeButton!.Text = "Room " + code + "  ⧉";
        _selection = null;
        _lastFrom = _lastTo = -1;
        _lastAction = "";
        UploadPending();          // a dropped profile upload recovers on the next join
        Fire(LobbyEvent.Joined);
        // Only the host gets the Start button; BeginOnline hid it at the start of the connection.
        if (isHost)
        {
            _startButton!.Visible = true;
            SetStatus("Room " + code + " — you are seat " + seat + ".\nShare the code, then press Start (empty seats become AI).");
        }
        else
        {
            SetStatus("Joined room " + code + " as seat " + seat + ".\nWaiting for the host to start…");
        }
    }

    /// <summary>
    /// Builds the centred lobby column: icon, title, update banner, Reconnect, the three mode
    /// buttons, the join row, Start and a status line.
    /// </summary>
    private void BuildLobby()
    {
        _lobbyCenter = new CenterContainer();
        _lobby = new VBoxContainer();
        _lobby.AddThemeConstantOverride("separation", 14);

        var icon = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://icon.svg"),
            CustomMinimumSize = new Vector2(96, 96),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        _lobby.AddChild(icon);
        var title = new Label { Text = "Supreme Ascendance", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 40);
        title.AddThemeColorOverride("font_color", Ink);
        _lobby.AddChild(title);
        _updateBanner = new Label
        {
            Text = "⚠ A new version is available — update at play-host.example",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(380, 0),
            Visible = false,
        };
        _updateBanner.AddThemeFontSizeOverride("font_size", 18);
        _updateBanner.AddThemeColorOverride("font_color", Gold);
        _lobby.AddChild(_updateBanner);

        _reconnectButton = LobbyButton("⟳ Reconnect to your game", OnReconnect, primary: true);
        // Stays hidden unless the startup probe finds the saved room still live.
        _reconnectButton.Visible = false;   // shown only while a saved room is still live
        _lobby.AddChild(_reconnectButton);

        _soloButton = LobbyButton("Play solo vs AI", OnSolo);
        _hostButton = LobbyButton("Host game · PvP", OnHost);
        _warButton = LobbyButton("Go to war · PvE", OnGoToWar);
        _lobby.AddChild(_soloButton);
        _lobby.AddChild(_hostButton);
        _lobby.AddChild(_warButton);

        var joinRow = new HBoxContainer();
        joinRow.Alignment = BoxContainer.AlignmentMode.Center;
        joinRow.AddThemeConstantOverride("separation", 8);
        _codeInput = new LineEdit { PlaceholderText = "room code", CustomMinimumSize = new Vector2(190, 0) };
        _codeInput.AddThemeFontSizeOverride("font_size", 22);
        StyleLineEdit(_codeInput);
        joinRow.AddChild(_codeInput);
        _joinButton = LobbyButton("Join", OnJoin);
        joinRow.AddChild(_joinButton);
        _lobby.AddChild(joinRow);

        _startButton = LobbyButton("Start game ▶", OnStartPressed, primary: true);
        _startButton.Visible = false;
        _lobby.AddChild(_startButton);

        _lobbyStatus = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(380, 0),
        };
        _lobbyStatus.AddThemeFontSizeOverride("font_size", 18);
        _lobbyStatus.AddThemeColorOverride("font_color", Mut);
        _lobby.AddChild(_lobbyStatus);

        _lobbyCenter.AddChild(_lobby);
        AddChild(_lobbyCenter);
        // Relayouts on every viewport resize, because the centre containers are sized by hand
        // rather than anchored.
        GetViewport().SizeChanged += LayoutLobby;
        LayoutLobby();
    }

    /// <summary>
    /// Stretches the lobby and consent screens over the whole viewport and repositions the Scores
    /// widgets. It is safe to call before those are built.
    /// </summary>
    private void LayoutLobby()
    {
        if (_lobbyCenter == null) return;
        _lobbyCenter.Position = Vector2.Zero;
        _lobbyCenter.Size = GetViewportRect().Size;
        if (_consentCenter != null)
        {
            _consentCenter.Position = Vector2.Zero;   // anchor presets are unreliable for plain Control children; size explicitly
            _consentCenter.Size = GetViewportRect().Size;
        }
        LayoutScores();
    }

    /// <summary>
    /// The Scores controls are direct children of this node, outside the lobby column.
    /// RefreshLobbyScreens toggles their visibility and LayoutScores places them.
    /// </summary>
    private void BuildScoresUi()
    {
        // A persistent, low-key entry point in the lobby — the Scores pane needs
        // no live session, so it lives here rather than behind the war link.
        _scoresButton = new Button { Text = "Scores ▦" };
        _scoresButton.AddThemeFontSizeOverride("font_size", 18);
        StyleLobbyButton(_scoresButton, false);
        _scoresButton.Pressed += OpenScores;
        AddChild(_scoresButton);

        _scoresPanel = new HBoxContainer { Visible = false };
        _scoresPanel.AddThemeConstantOverride("separation", 8);
        // Each selector moves to the next option and wraps; Domain goes 4 → 0, and View toggles
        // between 0 and 1.
        _selDomainBtn = ScoreSelector(() => _selDomain = (_selDomain + 1) % 5);
        _selTimeBtn = ScoreSelector(() => _selTime = (_selTime + 1) % 2);
        _selModeBtn = ScoreSelector(() => _selMode = (_selMode + 1) % 3);
        _selRefBtn = ScoreSelector(() => _selRef = (_selRef + 1) % 3);
        _scoresCloseBtn = new Button { Text = "Close" };
        _scoresCloseBtn.AddThemeFontSizeOverride("font_size", 18);
        StyleLobbyButton(_scoresCloseBtn, true);
        _scoresCloseBtn.Pressed += CloseScores;
        // All five buttons go in one row, which LayoutScores pins near the bottom-left.
        foreach (var b in new Button[] { _selDomainBtn, _selTimeBtn, _selModeBtn, _selRefBtn, _scoresCloseBtn })
        {
            _scoresPanel.AddChild(b);
        }
        AddChild(_scoresPanel);

        _privacyLink = new LinkButton { Text = "Privacy & data", Visible = false };
        _privacyLink.AddThemeFontSizeOverride("font_size", 16);
        _privacyLink.AddThemeColorOverride("font_color", Steel);
        // Opens the privacy page in the system browser.
        _privacyLink.Pressed += () => OS.ShellOpen(PrivacyUrl);
        AddChild(_privacyLink);
        _resetIdLink = new LinkButton { Text = "Reset ID", Visible = false };
        _resetIdLink.AddThemeFontSizeOverride("font_size", 16);
        _resetIdLink.AddThemeColorOverride("font_color", new Color("d8897a"));
        _resetIdLink.Pressed += OpenResetConfirm;
        AddChild(_resetIdLink);
        // The selector buttons are created without text, so their labels are filled in once here.
        UpdateSelectorLabels();
    }

    /// <summary>
    /// Makes a selector that advances its index, relabels all the selectors and redraws the chart
    /// that _Draw paints while Scores is open.
    /// </summary>
    private Button ScoreSelector(Action onCycle)
    {
        var btn = new Button();
        btn.AddThemeFontSizeOverride("font_size", 18);
        StyleLobbyButton(btn, false);
        btn.Pressed += () =>
        {
            onCycle();
            UpdateSelectorLabels();
            QueueRedraw();
        };
        return btn;
    }

    /// <summary>
    /// Returns early until BuildScoresUi has created the buttons. The domain order here must match
    /// the cast in ScoresSeries, where index 1 maps to CognitiveDomain value 0.
    /// </summary>
    private void UpdateSelectorLabels()
    {
        if (_selDomainBtn == null) return;
        string[] domains = { "Aggregate", "Risk", "Spatial", "Planning", "Processing" };
        string[] times = { "Sessions", "Fatigue" };
        string[] modes = { "All", "PvE", "PvP" };
        string[] refs = { "vs self", "vs AI", "vs cohort" };
        _selDomainBtn.Text = "Domain: " + domains[_selDomain];
        _selTimeBtn!.Text = "View: " + times[_selTime];
        _selModeBtn!.Text = "Mode: " + modes[_selMode];
        _selRefBtn!.Text = "Ref: " + refs[_selRef];
    }

    /// <summary>
    /// Opening Scores also hides the lobby and the consent card through RefreshLobbyScreens.
    /// </summary>
    private void OpenScores()
    {
        _scoresOpen = true;
        RefreshLobbyScreens();
        QueueRedraw();
    }

    private void CloseScores()
    {
        _scoresOpen = false;
        RefreshLobbyScreens();
        QueueRedraw();
    }

    /// Shows exactly one lobby screen: consent, lobby, or scores — never two.
    private void RefreshLobbyScreens()
    {
        // Scores may only overlay the lobby, so leaving the lobby closes it.
        if (!InLobby)
        {
            _scoresOpen = false;   // never leaves Scores up into a session
        }
        bool needConsent = ConsentNeeded;
        if (_consentCenter != null)
        {
            _consentCenter.Visible = needConsent;
        }
        if (_lobbyCenter != null)
        {
            // The lobby column shows only when neither consent nor Scores covers it.
            _lobbyCenter.Visible = InLobby && !_scoresOpen && !needConsent;
        }
        if (_scoresButton != null)
        {
            _scoresButton.Visible = InLobby && !_scoresOpen && !needConsent;
        }
        if (_scoresPanel != null)
        {
            _scoresPanel.Visible = _scoresOpen;
        }
        if (_privacyLink != null)
        {
            _privacyLink.Visible = _scoresOpen;
        }
        if (_resetIdLink != null)
        {
            _resetIdLink.Visible = _scoresOpen;
        }
        // Closing Scores also hides a Reset ID confirmation that was still open.
        if (!_scoresOpen && _resetConfirmCenter != null)
        {
            _resetConfirmCenter.Visible = false;
        }
        LayoutLobby();
    }

    /// <summary>
    /// Places the Scores widgets at fixed pixel offsets from the viewport corners, 150 px in from
    /// the right edge and near the bottom.
    /// </summary>
    private void LayoutScores()
    {
        Vector2 size = GetViewportRect().Size;
        if (_scoresButton != null)
        {
            _scoresButton.Position = new Vector2(size.X - 150, 14);
        }
        if (_scoresPanel != null)
        {
            _scoresPanel.Position = new Vector2(24, size.Y - 56);
        }
        if (_privacyLink != null)
        {
            _privacyLink.Position = new Vector2(size.X - 150, size.Y - 52);
        }
        if (_resetIdLink != null)
        {
            _resetIdLink.Position = new Vector2(size.X - 150, size.Y - 80); // just above Privacy & data
        }
    }

    /// The fixed AI anchor: three seeds, the canonical roster, a full playout
    /// each. Computed on first need and cached for the rest of the session;
    /// nothing here is persisted.
    private DistributionReference AiAnchor()
    {
        // Built once and reused for the rest of the session; nothing here persists it.
        if (_aiAnchor != null)
        {
            return _aiAnchor;
        }
        var profiles = new List<CognitiveProfile>();
        // Fixed seeds, so every client computes the same anchor.
        ulong[] anchorSeeds = { 1, 2, 3 };
        foreach (ulong s in anchorSeeds)
        {
            Map map = new MapGenerator().Generate(MapConfig.Default with { Seed = s });
            IStrategy[] roster = { new AggressiveStrategy(), new DefensiveStrategy(), new OpportunistStrategy() };
            // Each seed plays one logged game among the three built-in strategies, using the
            // default rules.
            IReadOnlyList<Command> log = Playout.RunLogged(map, roster, s, RulesConfig.Default, 300);
            // Adds whatever profiles the analysis returns for that three-player game to the shared
            // pool.
            profiles.AddRange(CognitiveAnalysis.Analyze(map, RulesConfig.Default, 3, s, log));
        }
        return _aiAnchor = new DistributionReference(profiles);
    }

    /// <summary>
    /// Turns the four selector indexes into one chart: the series, its y range, an optional
    /// expected band, a title and a right-hand caption.
    /// </summary>
    private (IReadOnlyList<SeriesPoint> Points, float RangeLow, float RangeHigh, (double Low, double High)? BandRange, string Title, string Right) ScoresSeries()
    {
        IReadOnlyList<ProfileRecord> profiles = ClientStorage.LoadProfiles(ClientStorage.Token());
        // A null mode means no filter, the "All" option.
        GameMode? mode = _selMode == 1 ? GameMode.PveSolo : (_selMode == 2 ? GameMode.Pvp : null);
        string modeLabel = _selMode == 1 ? "PvE" : (_selMode == 2 ? "PvP" : "All");
        // The Fatigue view returns early. It ignores both Domain and Ref and uses an automatic
        // range instead of the 0–100 percentile scale.
        if (_selTime == 1)
        {
            // Fatigue: within-session, sample-ordered — no reference frame of any kind.
            var points = ScoresView.FatigueSeries(profiles, mode, false);
            (float low, float high) = AutoRange(points);
            return (points, low, high, null, "Within-session fatigue", "decision-quality slope · " + modeLabel);
        }
        IDomainReference reference;
        string refLabel;
        if (_selRef == 1)
        {
            reference = AiAnchor();
            refLabel = "vs AI";
        }
        else if (_selRef == 2)
        {
            CognitiveStatsSnapshot? snap = ClientStorage.LoadCohort();
            // Uses the saved cohort snapshot with the AI anchor as its fallback, or the AI anchor
            // alone when no snapshot has been saved yet.
            reference = snap != null
                ? new DistributionReference(snap, AiAnchor())
                : AiAnchor();
            refLabel = "vs cohort";
        }
        else
        {
            // The vs-self reference uses the player's own profiles once a domain has 3 measured scores,
            // with the AI anchor as a fallback.
            reference = new DistributionReference(profiles.Select(r => r.Profile), AiAnchor(), 3);
            refLabel = "vs self";
        }
        // Domain 0 is the combined rating; the other indexes chart one domain. Both use a
        // percentile scale from 0 to 100 with the expected band.
        if (_selDomain == 0)
        {
            return (ScoresView.RatingSeries(profiles, mode, reference), 0f, 100f, DistributionReference.ExpectedBand, "Commander Rating", modeLabel + " · " + refLabel + " · percentile");
        }
        // Shifts the selector by one, so Risk (1) becomes enum value 0. This relies on the enum
        // order matching the label array.
        CognitiveDomain domain = (CognitiveDomain)(_selDomain - 1);
        return (ScoresView.DomainSeries(profiles, domain, mode, reference), 0f, 100f, DistributionReference.ExpectedBand, domain.ToString(), modeLabel + " · " + refLabel + " · percentile");
    }

    /// <summary>
    /// Finds the min and max of the points that carry a value, skipping null ones, and pads both
    /// sides by 20% of the span. Values 0.2 to 0.7 give padding 0.1 and the range (0.1, 0.8). A
    /// single value of 0.5 gets the 0.001 minimum, (0.499, 0.501). No values at all gives (-1, 1).
    /// </summary>
    private static (float, float) AutoRange(IReadOnlyList<SeriesPoint> series)
    {
        float low = 0, high = 0;
        bool any = false;
        foreach (SeriesPoint p in series)
        {
            if (p.Value is double v)
            {
                low = any ? Mathf.Min(low, (float)v) : (float)v;
                high = any ? Mathf.Max(high, (float)v) : (float)v;
                any = true;
            }
        }
        if (!any)
        {
            return (-1f, 1f);
        }
        float pad = Mathf.Max(0.001f, (high - low) * 0.2f);
        return (low - pad, high + pad);
    }

    /// <summary>
    /// The chart keeps a 24 px margin on three sides and 96 px at the bottom, which leaves room for
    /// the selector row placed at 56 px from the bottom.
    /// </summary>
    private void DrawScores()
    {
        Vector2 size = GetViewportRect().Size;
        var rect = new Rect2(24, 24, size.X - 48, size.Y - 96);
        var (points, low, high, band, title, right) = ScoresSeries();
        _scoresRenderer.Draw(this, rect, points, low, high, band,
            title, right, "Game-derived proxies for cognitive skills, not a clinical assessment.", ThemeDB.FallbackFont);
    }

    // ---- consent / tracking ----------------------------------------------------

    private void BuildConsentUi()
    {
        // Starts hidden; RefreshLobbyScreens shows it through ConsentNeeded while the player is
        // undecided.
        _consentCenter = new CenterContainer { Visible = false };
        var card = new VBoxContainer();
        card.AddThemeConstantOverride("separation", 14);
        var title = new Label { Text = "Cognitive tracking — your data", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 30);
        title.AddThemeColorOverride("font_color", Ink);
        var body = new Label { Text = ConsentText, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(580, 0) };
        body.AddThemeFontSizeOverride("font_size", 17);
        body.AddThemeColorOverride("font_color", Mut);
        Button track = LobbyButton("Accept & play", () =>
        {
            // Records the decision first, so ConsentNeeded reads false during the refresh that
            // follows.
            ClientStorage.SetConsent(true);
            RefreshLobbyScreens();       // this decision dismisses the card it came from
            QueueRedraw();
        }, primary: true);
        Button skip = LobbyButton("Play without tracking", () =>
        {
            ClientStorage.SetConsent(false);
            RefreshLobbyScreens();       // decided "no" must dismiss too, not just "yes"
            QueueRedraw();
        });
        var privacyLink = new LinkButton
        {
            Text = "Privacy & data",
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        privacyLink.AddThemeColorOverride("font_color", Steel);
        privacyLink.Pressed += () => OS.ShellOpen(PrivacyUrl);
        card.AddChild(title);
        card.AddChild(body);
        card.AddChild(track);
        card.AddChild(skip);
        card.AddChild(privacyLink);
        _consentCenter.AddChild(card);
        AddChild(_consentCenter);
    }

    /// True only while the consent card is actually on screen — i.e. the player is
    /// facing the lobby, hasn't decided yet, and isn't viewing Scores.
    private bool ConsentNeeded => InLobby && !_scoresOpen && !ClientStorage.ConsentDecided();

    // ---- war help (modal explainer) ---------------------------------------------

    private void BuildWarHelpUi()
    {
        // A plain Control holds the modal overlay: a full-rect dim layer with a centred card on
        // top. Since a plain Control is not sized by a container, OpenWarHelp sets its position
        // and size each time it opens.
        _warHelpCenter = new Control { Visible = false };
        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.82f) };
        dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _warHelpCenter.AddChild(dim);

        var center = new CenterContainer();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _warHelpCenter.AddChild(center);
        var card = new PanelContainer();
        var panel = new StyleBoxFlat { BgColor = Navy2, BorderColor = Steel};
        panel.SetCornerRadiusAll(14);
        panel.SetBorderWidthAll(1);
        panel.SetContentMarginAll(28);
        card.AddThemeStyleboxOverride("panel", panel);
        center.AddChild(card);

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 14);
        var title = new Label { Text = "How the war works", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 30);
        title.AddThemeColorOverride("font_color", Ink);
        var body = new Label { Text = WarHelpText, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(600, 0) };
        body.AddThemeFontSizeOverride("font_size", 17);
        body.AddThemeColorOverride("font_color", Ink);
        // Dismissing only hides the overlay; the war view beneath it keeps running.
        Button dismiss = LobbyButton("Got it", () => _warHelpCenter.Visible = false, primary: true);
        column.AddChild(title);
        column.AddChild(body);
        column.AddChild(dismiss);
        card.AddChild(column);
        AddChild(_warHelpCenter);
    }

    private void OpenWarHelp()
    {
        // Sized to the viewport at opening time, so a resize while it is open is not followed.
        _warHelpCenter!.Position = Vector2.Zero;
        _warHelpCenter.Size = GetViewportRect().Size;
        _warHelpCenter.Visible = true;
    }

    // ---- reset id (modal confirmation) ------------------------------------------

    private void BuildResetConfirmUi()
    {
        // Uses the same overlay structure as the war help modal. It opens from the Reset ID link
        // in Scores and closes on Cancel, on confirm, or when Scores closes.
        _resetConfirmCenter = new Control { Visible = false };
        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.82f) };
        dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _resetConfirmCenter.AddChild(dim);

        var center = new CenterContainer();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _resetConfirmCenter.AddChild(center);
        var card = new PanelContainer();
        var panel = new StyleBoxFlat { BgColor = Navy2, BorderColor = Steel};
        panel.SetCornerRadiusAll(14);
        panel.SetBorderWidthAll(1);
        panel.SetContentMarginAll(28);
        card.AddThemeStyleboxOverride("panel", panel);
        center.AddChild(card);

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 14);
        var title = new Label { Text = "Reset your ID?", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 30);
        title.AddThemeColorOverride("font_color", Ink);
        var body = new Label { Text = ResetConfirmText, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(560, 0) };
        body.AddThemeFontSizeOverride("font_size", 17);
        body.AddThemeColorOverride("font_color", Ink);
        Button confirm = LobbyButton("Delete data & reset ID", DoResetId, primary: true);
        Button cancel = LobbyButton("Cancel", () => _resetConfirmCenter.Visible = false);
        column.AddChild(title);
        column.AddChild(body);
        column.AddChild(confirm);
        column.AddChild(cancel);
        card.AddChild(column);
        AddChild(_resetConfirmCenter);
    }

    private void OpenResetConfirm()
    {
        // Sized to the viewport when opened, like the war help modal.
        _resetConfirmCenter!.Position = Vector2.Zero;
        _resetConfirmCenter.Size = GetViewportRect().Size;
        _resetConfirmCenter.Visible = true;
    }

    private void DoResetId()
    {
        // The session gets the new token right away, so later uploads and stored profiles use the
        // new id.
        _session!.Token = ClientStorage.ResetIdentity();
        _resetConfirmCenter!.Visible = false;
        QueueRedraw();   // Scores (vs-self) clears; vs-AI keeps; vs-cohort lingers until recapture
    }

    /// Uploads the opted-in profiles added since the last upload checkpoint.
    /// Called on each join, so a dropped upload recovers on the next join.
    private void UploadPending()
    {
        // Nothing is sent unless the player accepted tracking.
        if (!ClientStorage.ConsentAccepted())
        {
            return; // opted out (or still undecided): keep nothing, send nothing
        }
        var profiles = ClientStorage.LoadProfiles(ClientStorage.Token());
        // Resumes from the saved checkpoint. With 5 stored profiles and a checkpoint of 3, indexes
        // 3 and 4 are checked and the checkpoint moves to 5.
        for (int i = ClientStorage.UploadedCount(); i < profiles.Count; i++)
        {
            // Only solo PvE profiles are uploaded; other modes are skipped but still counted as
            // past the checkpoint.
            if (profiles[i].Mode == GameMode.PveSolo)
            {
                _session!.Send(new UploadProfile(profiles[i]));
            }
        }
        ClientStorage.SetUploadedCount(profiles.Count);
    }

    // ---- styling helpers -------------------------------------------------------

    private static readonly Color Navy = new Color("141830");
    /// <summary>
    /// Shared palette for the lobby, modals and game buttons; Navy and Navy2 also form the menu
    /// background gradient.
    /// </summary>
    private static readonly Color Navy2 = new Color("272d52");
    private static readonly Color Steel = new Color("7090d8");
    private static readonly Color Gold = new Color("f5c542");
    private static readonly Color Ink = new Color("dfe4f5");
    private static readonly Color Mut = new Color("9aa3c4");
    private static readonly Color OnGold = new Color("3a2c00");

    /// <summary>
    /// Every lobby-style button comes from here: 24 pt text, themed styles and the press handler
    /// attached.
    /// </summary>
    private Button LobbyButton(string text, Action onPressed, bool primary = false)
    {
        var b = new Button { Text = text };
        b.AddThemeFontSizeOverride("font_size", 24);
        StyleLobbyButton(b, primary);
        b.Pressed += onPressed;
        return b;
    }

    /// <summary>
    /// The same box is used for normal, hover and pressed, so these buttons do not change look on
    /// hover or press. Primary buttons are gold with dark text; the others are navy with a steel
    /// border.
    /// </summary>
    private static void StyleLobbyButton(Button b, bool primary)
    {
        StyleBoxFlat box = primary ? ButtonStyle(Gold, Gold) : ButtonStyle(Navy, Steel);
        b.AddThemeStyleboxOverride("normal", box);
        b.AddThemeStyleboxOverride("hover", box);
        b.AddThemeStyleboxOverride("pressed", box);
        b.AddThemeColorOverride("font_color", primary ? OnGold : Ink);
        b.AddThemeColorOverride("font_hover_color", primary ? OnGold : Ink);
        b.AddThemeColorOverride("font_pressed_color", primary ? OnGold : Ink);
    }

    private static void StyleLineEdit(LineEdit e)
    {
        var box = new StyleBoxFlat { BgColor = new Color("1b2040"), BorderColor = Steel };
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(8);
        box.SetContentMarginAll(8);
        e.AddThemeStyleboxOverride("normal", box);
        // The focus style is a duplicate of the normal box with only the border turned gold, so
        // the two share every other setting.
        var focus = (StyleBoxFlat)box.Duplicate();
        focus.BorderColor = Gold;
        e.AddThemeStyleboxOverride("focus", focus);
        e.AddThemeColorOverride("font_color", Ink);
        e.AddThemeColorOverride("font_placeholder_color", Mut);
        e.AddThemeColorOverride("caret_color", Gold);
    }

    /// <summary>
    /// Does nothing before BuildLobby has created the label; session callbacks can run at any time.
    /// </summary>
    private void SetStatus(string text)
    {
        if (_lobbyStatus != null)
        {
            _lobbyStatus.Text = text;
        }
    }

    // ---- lobby actions ---------------------------------------------------------

    private void OnSolo()
    {
        // Closes any open connection, so a session from an earlier online visit cannot keep
        // feeding states. The game is built before Solo fires, so the first board draw has a
        // state.
        _session!.Close();
        _online = false;
        _mySeat = 0;
        NewGame(_seed);
        Fire(LobbyEvent.Solo);
    }

    private void OnHost()
    {
        // Asks the server to create a new room; OnRoomJoined handles the reply.
        BeginOnline("create", null);
    }

    private void OnJoin()
    {
        // Trimmed and upper-cased, so " abcd " joins room "ABCD".
        string code = _codeInput!.Text.Trim().ToUpperInvariant();
        if (code.Length == 0)
        {
            SetStatus("Enter a room code to join.");
            return;
        }
        BeginOnline("join", code);
    }

    /// <summary>
    /// Shared entry for create, join and rejoin. The lobby event is fired before connecting, so
    /// status updates from the session land in the new lobby state.
    /// </summary>
    private void BeginOnline(string action, string? code, int seat = 0)
    {
        _online = true;
        _suppressReject = false;   // a new connection: rejects on it are never our withdrawal's
        _startButton!.Visible = false;
        // Any action other than "create" and "rejoin" counts as a join.
        Fire(action == "create" ? LobbyEvent.Host : (action == "rejoin" ? LobbyEvent.Reconnect : LobbyEvent.Join));
        _session!.Begin(action, code, seat);
    }

    /// <summary>
    /// The server starts the game; the Started callback stores the state and leaves the lobby.
    /// </summary>
    private void OnStartPressed()
    {
        _session!.Send(new StartGame());
    }

    /// <summary>
    /// Clears every war-seat field before connecting, so nothing from an earlier war affects taps
    /// or drawing before WarSeated arrives.
    /// </summary>
    private void OnGoToWar()
    {
        _online = true;
        _suppressReject = false;
        _startButton!.Visible = false;
        _warView = null;
        _warQueuedNode = null;
        _iHostMyNode = false;
        Fire(LobbyEvent.GoToWar);
        _session!.Begin("war", null, 0);
    }

    /// <summary>
    /// Handles taps on the war map, left-button presses only. WarClickResolver turns a hit node
    /// into a queue request, a battle start or nothing. Queueing updates the local seat fields at
    /// once, before the server confirms.
    /// </summary>
    private void WarInput(InputEvent @event)
    {
        if (_warView == null) return;
        if (@event is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Left) return;
        int hit = WarHitTest(GetGlobalMousePosition());
        if (hit < 0) return;
        WarCommand cmd = WarClickResolver.Tap(_warView, hit, _warHuman, _warQueuedNode, _iHostMyNode);
        if (cmd is QueueAt q)
        {
            _myBattleSeat = _warView.QueuedAt(hit);     // I'm the most recent queuer — my seat is now the highest
            _warQueuedNode = hit;
            // Seat 0 is the first queuer, who is the one allowed to start that node's battle.
            _iHostMyNode = _myBattleSeat == 0;
            _session!.Send(new ProposeWarCommand(q));
        }
        else if (cmd is StartBattle sb)
        {
            _session!.Send(new ProposeWarCommand(sb));
        }
        QueueRedraw();
    }

    /// <summary>
    /// The first snapshot for my node builds the battle locally: player count, alliances and seed
    /// are all derived the same way on each client, and then the snapshot is applied. Later
    /// snapshots are applied to the current state.
    /// </summary>
    private void OnBattleUpdate(int node, StateSnapshot snapshot)
    {
        if (node != _warQueuedNode) return;     // a battle for a node I'm not in: ignore
        if (!_battleActive)
        {
            int queued = _warView!.QueuedAt(node);
            // Humans hold the first seats (alliance 0) and the rest are AI seats (alliance 1), at
            // least two in total. Queued 1 gives [0,1]; queued 3 gives six seats, [0,0,0,1,1,1].
            int players = Math.Max(2, queued * 2);
            var alliances = new int[players];
            for (int s = 0; s < players; s++)
            {
                alliances[s] = s >= queued ? 1 : 0;
            }
            // The seed comes from the war seed and the node, so every client generates the same
            // battle map.
            ulong battleSeed = WarSeeds.ForBattle(_session!.WarSeed, node);
            GameState start = GameSetup.Create(new MapGenerator().Generate(MapConfig.Default with { Seed = battleSeed }), players, battleSeed, RulesConfig.Default, alliances);
            _state = OnlineSession.Apply(start, snapshot);
            _mySeat = _myBattleSeat;
            _battleActive = true;
            _selection = null;
            _lastFrom = _lastTo = -1;
            _lastAction = "";
        }
        else
        {
            _state = OnlineSession.Apply(_state!, snapshot);
        }
        // When the battle ends, the client returns to the war map; the next war refresh and
        // re-seating set the queue fields again.
        if (_state.IsOver)
        {
            _battleActive = false;
            _warQueuedNode = null;   // the next war view will re-seat this player
        }
        QueueRedraw();
    }

    /// <summary>
    /// Picks the node nearest the mouse within 5% of the board width. Squared distances avoid
    /// square roots: on a board 800 px wide the radius is 40 px, so the starting bound is 1600.
    /// </summary>
    private int WarHitTest(Vector2 mouse)
    {
        var rect = Layout().Board;
        if (mouse.X < rect.X || mouse.X > rect.Right || mouse.Y < rect.Y || mouse.Y > rect.Bottom) return -1;
        int best = -1;
        float bestD = rect.Width * rect.Width * (0.05f * 0.05f);
        foreach (var node in _warView!.Nodes)
        {
            var (px, py) = rect.Project(node.X, node.Y);
            float d = mouse.DistanceSquaredTo(new Vector2(px, py));
            if (d < bestD) { bestD = d; best = node.Id; }
        }
        return best;
    }

    /// <summary>
    /// Handles Lobby from a game, a war or a battle.
    /// </summary>
    private void OnBackToMenu()
    {
        // Leaving mid-queue: withdraw the request before dropping the connection.
        if (_lobbyState == LobbyState.InWar && !_battleActive && _warQueuedNode is int queued)
        {
            // The server may reject the withdrawal, for example when the battle has already begun;
            // the flag swallows that one reject until the next connection begins, so no error appears
            // in the lobby.
            _suppressReject = true;       // a reject of our own withdrawal: say nothing
            _session!.Send(new ProposeWarCommand(new Dequeue(queued, _warHuman)));
        }
        // Closes whether or not a withdrawal was sent; the Dequeue is sent before the close.
        _session!.Close();
        _online = false;
        ClientStorage.ClearSession();     // deliberate leave: no reconnect offer next launch
        Fire(LobbyEvent.BackToMenu);
        ResetLobby();
        SetStatus("");
    }

    // ---- game setup (offline) --------------------------------------------------

    private void NewGame(ulong seed)
    {
        // Always a three-player game with a human at seat 0 and two AI seats. Hold, feedback, log
        // and capture flag are all reset, so nothing from the last game leaks in.
        Map map = new MapGenerator().Generate(MapConfig.Default with { Seed = seed });
        _state = GameSetup.Create(map, 3, seed, RulesConfig.Default);
        _ai = new IStrategy?[] { null, new AggressiveStrategy(), new OpportunistStrategy() };
        _selection = null;
        _holdTerritory = -1;
        _lastFrom = _lastTo = -1;
        _lastAction = "";
        _offlineLog.Clear();
        _offlineCaptured = false;
        QueueRedraw();
    }

    /// Records one finished offline game for cognitive scoring, minted locally;
    /// kept only when the player has accepted tracking.
    private void CaptureOfflineProfile()
    {
        if (!ClientStorage.ConsentAccepted())
        {
            return; // decided against, or hasn't decided yet: keep nothing
        }
        // Capture time in milliseconds since the Unix epoch, from the system clock.
        long epochMs = (long)(Time.GetUnixTimeFromSystem() * 1000);
        // Gets the same map, default rules, three players, seed and command log the game used,
        // with the player as seat 0.
        ProfileRecord record = CognitiveCapture.Solo(
            _state!.Map, RulesConfig.Default, 3, _seed, _offlineLog, 0, epochMs);
        ClientStorage.AppendProfile(ClientStorage.Token(), record);
    }

    // ---- ui wiring -------------------------------------------------------------

    private void BuildGameUi()
    {
        // The game buttons start hidden; UpdateUi shows them every frame once the client leaves
        // the lobby.
        _controls = new VBoxContainer { Visible = false };
        _controls.AddThemeConstantOverride("separation", 8);
        _nextButton = new Button();
        _nextButton.Pressed += OnNext;
        StyleLobbyButton(_nextButton, primary: true);
        _controls.AddChild(_nextButton);
        AddChild(_controls);

        _options = new VBoxContainer { Visible = false };
        _options.AddThemeConstantOverride("separation", 8);
        _warHelpButton = new Button { Text = "War help", Visible = false };
        _warHelpButton.Pressed += OpenWarHelp;
        _newMapButton = new Button { Text = "New map" };
        // Each press moves to the next seed, so a fresh map is generated.
        _newMapButton.Pressed += () => NewGame(++_seed);
        _menuButton = new Button { Text = "Lobby" };
        _menuButton.Pressed += OnBackToMenu;
        StyleLobbyButton(_warHelpButton, false);
        StyleLobbyButton(_newMapButton, false);
        StyleLobbyButton(_menuButton, false);
        _options.AddChild(_warHelpButton);
        _options.AddChild(_newMapButton);
        _options.AddChild(_menuButton);
        AddChild(_options);

        // Flat header button showing the room code; UpdateUi shows it only during an online room
        // game.
        _codeButton = new Button { Visible = false, Flat = true };
        _codeButton.Pressed += OnCopyCode;
        AddChild(_codeButton);

        GetViewport().SizeChanged += StyleUi;
        StyleUi();
    }

    /// <summary>
    /// Does nothing when no room is known. The label stays "Copied!" until the next room join sets
    /// it again.
    /// </summary>
    private void OnCopyCode()
    {
        if (_roomCode.Length == 0) return;
        DisplayServer.ClipboardSet(_roomCode);
        _codeButton!.Text = "Copied!";
    }

    /// <summary>
    /// Sizes and places the game buttons inside the layout's control strip on every resize.
    /// Portrait strips stack the buttons below the board; wide strips put Next on the left and the
    /// options on the right.
    /// </summary>
    private void StyleUi()
    {
        if (_controls == null) return;
        Vector2 screen = GetViewportRect().Size;
        ScreenLayout layout = ScreenLayout.For(screen.X, screen.Y);
        LayoutRect right = layout.Controls;
        bool narrow = right.Height > right.Width;
        // On narrow screens the side button strip wouldn't fit its stack
        // height; the buttons go below the board instead (full width), which
        // is also where a thumb can comfortably reach.
        float rowH = Mathf.Min(narrow ? right.Height * 0.12f : right.Height * 0.30f, 70);
        // For example, a strip 400 wide and 500 high is narrow: rowH = min(60, 70) = 60, font 25,
        // margin 28, width min(344, 340) = 340.
        int fontSize = (int)(rowH * 0.42f);
        float margin = narrow ? right.Width * 0.07f : right.Height * 0.12f;
        float width = narrow ? Mathf.Min(right.Width * 0.86f, 340) : Mathf.Min(right.Width * 0.42f, 320);
        foreach (var b in new[] { _nextButton, _newMapButton, _menuButton, _warHelpButton })
        {
            b!.AddThemeFontSizeOverride("font_size", fontSize);
            b.CustomMinimumSize = new Vector2(width, rowH);
        }
        _controls.AddThemeConstantOverride("separation", 8);
        _options!.AddThemeConstantOverride("separation", 8);
        // Room for two option rows plus the gap. At most two option buttons show at once: War help
        // only in a war, which is online, and New map only offline.
        float optionsH = rowH * 2 + 8;
        if (narrow)
        {
            _controls.Position = new Vector2(right.X + (right.Width - width) * 0.5f, right.Y + margin);
            _options.Position = new Vector2(right.X + (right.Width - width) * 0.5f, right.Bottom - optionsH - margin);
        }
        else
        {
            _controls.Position = new Vector2(right.X + margin, right.Y + (right.Height - rowH) * 0.5f);
            _options.Position = new Vector2(right.Right - width - margin, right.Y + (right.Height - optionsH) * 0.5f);
        }
        LayoutRect band = layout.Header;
        _codeButton!.AddThemeFontSizeOverride("font_size", (int)(band.Height * 0.34f));
        // The code button fills the right half of the header, less a margin that scales with the
        // header height.
        _codeButton.Position = new Vector2(screen.X * 0.5f, band.Height * 0.12f);
        _codeButton.Size = new Vector2(screen.X * 0.5f - band.Height * 1.2f, band.Height * 0.7f);
    }

    /// <summary>
    /// ClickResolver.Advance gives the command that ends the current phase, or null. Online it is
    /// only proposed, and the Applied callback brings the result; offline it is reduced, logged and
    /// the selection cleared.
    /// </summary>
    private void OnNext()
    {
        Command? cmd = ClickResolver.Advance(_state!);
        if (cmd == null) return;
        if (_online)
        {
            _session!.Send(new ProposeCommand(cmd));
            return;
        }
        else
        {
            _state = _engine.Reduce(_state!, cmd).State;
            _offlineLog.Add(cmd);
            _selection = null;
        }
        QueueRedraw();
    }

    /// True when it is this player's turn, a game is live, and they are not waiting on snapshots.
    private bool IsMyTurn()
    {
        // No game, or a decided one, means no player turn.
        if (_state == null || _state.Winner != null) return false;
        // Offline, a human turn is any seat without a strategy.
        if (!_online) return _ai![_state.CurrentPlayer] == null;
        // In war battles the lobby state stays at InWar, so an active battle also counts as a
        // live game.
        return (_lobbyState == LobbyState.InGame || _battleActive) && _mySeat == _state.CurrentPlayer;
    }

    /// <summary>
    /// Runs every frame. It shows the game buttons outside the lobby and sets the Next button's
    /// label and enabled state from the current phase.
    /// </summary>
    private void UpdateUi()
    {
        if (_controls == null) return;
        _controls.Visible = !InLobby;
        _options!.Visible = !InLobby;
        _newMapButton!.Visible = !_online;
        _warHelpButton!.Visible = _lobbyState == LobbyState.InWar;
        _codeButton!.Visible = _lobbyState == LobbyState.InGame && _online;
        bool live = !InLobby && IsMyTurn();
        _nextButton!.Visible = live;
        if (!live) return;
        // Reinforcements must all be placed before the phase can end; 3 pending reads "Place 3
        // more" on a disabled button.
        if (_state!.Phase == Phase.Reinforce && _state.PendingReinforcements > 0)
        {
            _nextButton.Text = "Place " + _state.PendingReinforcements + " more";
            _nextButton.Disabled = true;
            return;
        }
        _nextButton.Text = _state.Phase switch
        {
            Phase.Reinforce => "End reinforce ▶",
            Phase.Attack => "End attack ▶",
            _ => "End turn ▶",
        };
        _nextButton.Disabled = false;
    }

    /// <summary>
    /// Session callbacks fire from inside Process, so state changes from the server happen on the
    /// main loop before UpdateUi reads them.
    /// </summary>
    public override void _Process(double delta)
    {
        _session!.Process();
        UpdateUi();
        TickHold(delta);
        // Everything below applies to offline games only.
        if (_online || InLobby || _state == null || _ai == null) return;
        if (!_offlineCaptured && _state.IsOver)
        {
            CaptureOfflineProfile();
            _offlineCaptured = true;
        }
        // Only the AI's turns are paced.
        if (_state.Winner != null || _ai[_state.CurrentPlayer] == null)
        {
            _aiTimer = AiStepDelay;
            return;
        }
        _aiTimer -= delta;
        if (_aiTimer > 0) return;
        _aiTimer = AiStepDelay;
        IStrategy ai = _ai[_state.CurrentPlayer]!;
        GameState before = _state;
        // The AI decides from PlayerView.Of rather than the raw state.
        Command cmd = ai.Decide(PlayerView.Of(_state));
        _state = _engine.Reduce(_state, cmd).State;
        _offlineLog.Add(cmd);
        // Records attack feedback for the dice panel; other commands leave the previous feedback
        // in place.
        Record(before, cmd);
        QueueRedraw();
    }

    /// <summary>
    /// Routes input by mode: nothing in the lobby, war taps on the war map, turn-gated proposals
    /// online, and local play otherwise.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (InLobby) return;
        if (_lobbyState == LobbyState.InWar && !_battleActive) { WarInput(@event); return; }
        if (_online) { OnlineInput(@event); return; }
        // R starts a new map, only in offline games.
        if (@event is InputEventKey ke && ke.Pressed && !ke.Echo && ke.Keycode == Key.R)
        {
            NewGame(++_seed);
            return;
        }
        // Offline board input is ignored once the game is decided or while an AI seat is to move.
        if (_state!.Winner != null || _ai![_state.CurrentPlayer] != null) return;
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            // Releasing the button ends any hold-to-place repeat.
            if (mb.Pressed) PressBoard(false);
            else _holdTerritory = -1;
            return;
        }
        bool advance = @event is InputEventKey k && k.Pressed && !k.Echo
                       && (k.Keycode == Key.Space || k.Keycode == Key.Enter);
        if (advance) OnNext();
    }

    private void OnlineInput(InputEvent @event)
    {
        // Online, all board input is ignored unless it is this player's turn.
        if (!IsMyTurn()) return;
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed) PressBoard(true);
            else _holdTerritory = -1;
            return;
        }
        bool advance = @event is InputEventKey k && k.Pressed && !k.Echo
                       && (k.Keycode == Key.Space || k.Keycode == Key.Enter);
        if (advance) OnNext();
    }

    /// <summary>
    /// Turns a board press into a command and an updated selection. A command is proposed to the
    /// server online or applied locally offline. A placement also arms hold-to-place on the same
    /// territory.
    /// </summary>
    private void PressBoard(bool online)
    {
        int hit = HitTest(GetGlobalMousePosition());
        if (hit < 0) return;
        InputResult result = ClickResolver.Click(_state!, _selection, hit);
        if (result.Command != null)
        {
            if (online) _session!.Send(new ProposeCommand(result.Command));
            else ApplyLocal(result.Command);
        }
        // The selection updates even when no command came out, for example when the first click
        // only picks a territory.
        _selection = result.Selection;
        if (result.Command is PlaceArmies)
        {
            _holdTerritory = hit;
            _holdTimer = HoldInitialDelay;
        }
        QueueRedraw();
    }

    /// <summary>
    /// Offline only: reduce, log for cognitive capture, then record the attack feedback against the
    /// pre-move state.
    /// </summary>
    private void ApplyLocal(Command command)
    {
        GameState before = _state!;
        _state = _engine.Reduce(_state!, command).State;
        _offlineLog.Add(command);
        Record(before, command);
    }

    /// <summary>
    /// Repeats the hold command while the button stays down. The hold ends once ClickResolver.Hold
    /// returns null, or online once it is no longer this player's turn. That gives one placement at
    /// 0.28 s and then about 11 per second.
    /// </summary>
    private void TickHold(double delta)
    {
        if (_holdTerritory < 0 || _state == null) return;
        Command? hold = ClickResolver.Hold(_state, _holdTerritory);
        if (hold == null || (_online && !IsMyTurn()))
        {
            _holdTerritory = -1;
            return;
        }
        _holdTimer -= delta;
        if (_holdTimer > 0) return;
        _holdTimer = HoldRepeat;
        if (_online) _session!.Send(new ProposeCommand(hold));
        else ApplyLocal(hold);
        QueueRedraw();
    }

    // ---- battle feedback -------------------------------------------------------

    private void Record(GameState before, Command command)
    {
        // Only attacks produce feedback. Losses come from army counts before and after.
        if (command is not Attack attack) return;
        TerritoryState atk = before.Territories[attack.From];
        TerritoryState def = before.Territories[attack.To];
        TerritoryState atkAfter = _state!.Territories[attack.From];
        TerritoryState defAfter = _state.Territories[attack.To];
        // A capture can't lose fewer than 1, so the owner check separates it from a hold
        // even when the defender was down to a single army.
        bool captured = defAfter.Owner == before.CurrentPlayer;
        // On a capture all defenders are lost. Otherwise the loss is the drop: 3 armies down to 1
        // is a loss of 2.
        int defenderLosses = def.Armies - (captured ? 0 : defAfter.Armies);
        // On a capture, the armies that moved in are not losses. From 5 armies, with 2 left behind
        // and 2 moved, attacker losses are 5 - 2 - 2 = 1.
        int attackerLosses = captured ? atk.Armies - atkAfter.Armies - defAfter.Armies : atk.Armies - atkAfter.Armies;
        _lastFrom = attack.From;
        _lastTo = attack.To;
        _lastDefLoss = defenderLosses;
        _lastAtkLoss = attackerLosses;
        _lastCaptured = captured;
        // Clears a stale reject message so the new battle result shows.
        _lastAction = "";
    }

    // ---- drawing ---------------------------------------------------------------

    private ScreenLayout Layout()
    {
        Vector2 screen = GetViewportRect().Size;
        return ScreenLayout.For(screen.X, screen.Y);
    }

    /// <summary>
    /// Maps the mouse into 0..1 board coordinates and looks up the cell among the same sites
    /// BoardRenderer uses, so clicks match the drawn regions. Returns -1 outside the board.
    /// </summary>
    private int HitTest(Vector2 mouse)
    {
        LayoutRect r = Layout().Board;
        if (mouse.X < r.X || mouse.X > r.Right || mouse.Y < r.Y || mouse.Y > r.Bottom) return -1;
        float u = (mouse.X - r.X) / r.Width;
        float v = (mouse.Y - r.Y) / r.Height;
        return TerritoryCells.CellAt(u, v, BoardRenderer.Sites(_state!));
    }

    public override void _Draw()
    {
        // Scores is checked first: it can only be open in the lobby, and it replaces the plain
        // menu background there.
        if (_scoresOpen)
        {
            DrawMenuBackground();
            DrawScores();
            return;
        }
        if (InLobby)
        {
            DrawMenuBackground();
            return;
        }
        // The war map is drawn between battles; during a battle the normal board is drawn with the
        // battle state.
        if (_lobbyState == LobbyState.InWar && !_battleActive)
        {
            _warRenderer.Draw(this, _warView, _warQueuedNode ?? -1, _iHostMyNode, _warPresent);
        }
        else
        {
            _renderer.Draw(this, _state!, _selection, _lastFrom, _lastTo, _lastDefLoss, _lastAtkLoss, _lastCaptured, _lastAction, _mySeat, _online);
        }
    }

    /// <summary>
    /// Vertical gradient covering the viewport, Navy2 at the top fading to Navy at the bottom.
    /// </summary>
    private void DrawMenuBackground()
    {
        Vector2 size = GetViewportRect().Size;
        var verts = new[] { new Vector2(0, 0), new Vector2(size.X, 0), new Vector2(size.X, size.Y), new Vector2(0, size.Y) };
        var colors = new[] { Navy2, Navy2, Navy, Navy };
        DrawPolygon(verts, colors);
    }

    /// <summary>
    /// Shared button box: 2 px border, radius 10, 12 px vertical and 24 px horizontal content
    /// margins.
    /// </summary>
    internal static StyleBoxFlat ButtonStyle(Color bg, Color border)
    {
        var box = new StyleBoxFlat { BgColor = bg, BorderColor = border };
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(10);
        box.ContentMarginTop = box.ContentMarginBottom = 12;
        box.ContentMarginLeft = box.ContentMarginRight = 24;
        return box;
    }
}
