/*
 * Lobby connection status, numbered with Connected as zero and Disconnected as two.
 */
namespace uLobby
{
    public enum LobbyConnectionStatus
    {
        Connected = 0,
        Connecting = 1,
        Disconnected = 2,
        Disconnecting = 3,
    }
}
