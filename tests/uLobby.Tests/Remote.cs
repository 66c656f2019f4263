/*
 * Sets the lobby options for one context and turns each lobby callback into a line of text. Its
 * static entry points, which the tests call by name inside a PeerContext, start a lobby, connect,
 * run or end frames and read the lines back.
 */
using System.Collections.Generic;

namespace uLobby.Tests
{
    /// <summary>
    /// Runs inside a PeerContext: starts a lobby or a peer and keeps what it was told as lines of text.
    /// </summary>
    public static class Remote
    {
        /// <summary>
        /// Lines are kept in the order the callbacks fire; tests compare exact sequences and also
        /// search for single lines.
        /// </summary>
        static readonly List<string> events = new List<string>();

        public static void Init()
        {
            // A short timeout and few, fast handshake retries, so a lost peer or a failed
            // handshake becomes an event within the tests' few-second waits.
            Log.level = LogLevel.Warning;
            Lobby.config.timeoutDelay = 2f;
            Lobby.config.handshakeRetryDelay = 0.2f;
            Lobby.config.handshakeRetriesMaxCount = 3;
            Lobby.OnLobbyInitialized += () => Add("LobbyInitialized");
            // Tests wait on the id after the event name, e.g. "Connected 1" for the first peer the
            // lobby accepted.
            Lobby.OnConnected += () => Add("Connected " + Lobby.peer.GetId());
            Lobby.OnFailedToConnect += error => Add("FailedToConnect " + error);
            Lobby.OnDisconnected += () => Add("Disconnected");
            Lobby.OnPeerConnected += peer => Add("PeerConnected " + peer.type + " " + peer.GetId());
            Lobby.OnPeerDisconnected += peer => Add("PeerDisconnected " + peer.type + " " + peer.GetId());
            Lobby.OnSecurityInitialized += peer => Add("SecurityInitialized " + peer.GetId());
            Lobby.OnSecurityUninitialized += peer => Add("SecurityUninitialized " + peer.GetId());
        }

        public static void Add(string text)
        {
            events.Add(text);
        }

        public static string[] Events()
        {
            return events.ToArray();
        }

        public static void Frame()
        {
            UnityEngine.Engine.RunFrame();
        }

        public static void Quit()
        {
            UnityEngine.Engine.Quit();
        }

        /// <summary>Starts a lobby on a free port and returns the port.</summary>
        public static int StartLobby()
        {
            Lobby.InitializeLobby(16, 0);
            // Reads back the port the lobby actually bound.
            return Lobby.peer.endpoint.port;
        }

        public static int StartLobbyWithDatabase()
        {
            Lobby.InitializeLobby(16, 0, "127.0.0.1", 8087);
            return Lobby.peer.endpoint.port;
        }

        public static string ConnectClient(int port, string password)
        {
            // The result's enum name is returned as text; tests expect "NoError".
            return Lobby.ConnectAsClient("127.0.0.1", port, password).ToString();
        }

        public static string ConnectServer(int port, string password)
        {
            return Lobby.ConnectAsServer("127.0.0.1", port, password).ToString();
        }

        public static bool IsConnected()
        {
            return Lobby.isConnected;
        }
    }
}
