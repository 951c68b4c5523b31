/*
 * Maps the current LobbyState and an incoming LobbyEvent to the next state, with no side effects.
 * Every start from MainMenu except Solo goes through Connecting, and Disconnected sends every
 * other state back to MainMenu.
 */
namespace SupremeAscendance.Core.View;

/// <summary>
/// For example, Host goes to Connecting, Joined then goes to AwaitingStart, and Started goes to
/// InGame. Started while still Connecting skips AwaitingStart, and BackToMenu while Connecting
/// changes nothing.
/// </summary>
public static class LobbyFlow
{
    /// Unknown pairs return the state unchanged.
    public static LobbyState Next(LobbyState state, LobbyEvent e) => (state, e) switch
    {
        (LobbyState.MainMenu, LobbyEvent.Solo) => LobbyState.InGame,
        (LobbyState.MainMenu, LobbyEvent.Host) => LobbyState.Connecting,
        (LobbyState.MainMenu, LobbyEvent.Join) => LobbyState.Connecting,
        (LobbyState.MainMenu, LobbyEvent.GoToWar) => LobbyState.Connecting,
        (LobbyState.MainMenu, LobbyEvent.Reconnect) => LobbyState.Connecting,
        (LobbyState.Connecting, LobbyEvent.Joined) => LobbyState.AwaitingStart,
        (LobbyState.Connecting, LobbyEvent.Started) => LobbyState.InGame,
        (LobbyState.Connecting, LobbyEvent.WarJoined) => LobbyState.InWar,
        (LobbyState.Connecting, LobbyEvent.Rejected) => LobbyState.MainMenu,
        (LobbyState.Connecting, LobbyEvent.Disconnected) => LobbyState.MainMenu,
        (LobbyState.AwaitingStart, LobbyEvent.Started) => LobbyState.InGame,
        (LobbyState.AwaitingStart, LobbyEvent.Disconnected) => LobbyState.MainMenu,
        (LobbyState.AwaitingStart, LobbyEvent.BackToMenu) => LobbyState.MainMenu,
        (LobbyState.InGame, LobbyEvent.Disconnected) => LobbyState.MainMenu,
        (LobbyState.InGame, LobbyEvent.BackToMenu) => LobbyState.MainMenu,
        (LobbyState.InWar, LobbyEvent.Disconnected) => LobbyState.MainMenu,
        (LobbyState.InWar, LobbyEvent.BackToMenu) => LobbyState.MainMenu,
        _ => state,
    };
}
