namespace SupremeAscendance.Core.View;

/// <summary>The states of the start and multiplayer menu flow.</summary>
public enum LobbyState
{
    /// <summary>
    /// The underlying values follow declaration order, so inserting a state renumbers every later
    /// one.
    /// </summary>
    MainMenu,
    Connecting,
    AwaitingStart,
    InGame,
    InWar,
}

/// <summary>Every player action in the flow, and every confirmation the transport returns for one.</summary>
public enum LobbyEvent
{
    Solo,
    Host,
    Join,
    GoToWar,
    Reconnect,
    Joined,
    Started,
    WarJoined,
    Rejected,
    Disconnected,
    BackToMenu,
}
