/*
 * Byte-sized peer roles; System is imported for the Obsolete mark on Connecting.
 */
using System;

namespace uLobby
{
    public enum LobbyPeerType : byte
    {
        Lobby = 0,
        Server = 1,
        Client = 2,

        [Obsolete("Use Lobby.connectionStatus for connection information")]
        Connecting = 3,

        Disconnected = 4,
    }
}
