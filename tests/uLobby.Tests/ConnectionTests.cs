/*
 * Tests uLobby connections by running a lobby and its servers and clients in separate peer
 * contexts, then running them together until expected event lines appear. Test methods reach into
 * a context through Do, which forwards to ConnectionRemote's static methods inside that peer.
 * Those methods use the Lobby API and return plain values, such as ports, error names, peer lists
 * and traffic counters, so the test side can assert on them. ConnectionListener is added once per
 * context by ConnectionRemote and records lobby callbacks and received RPCs as Remote lines, which
 * Saw and Count search.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace uLobby.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void PeersConnectCallAndDisconnect()
        {
            PeerContext lobby = new PeerContext("lobby"), server = new PeerContext("server"), client = new PeerContext("client");
            // StartLobby returns the port the lobby bound, and every Connect below needs it.
            int port = (int)Do(lobby, nameof(ConnectionRemote.StartLobby), "secret");
            Assert.True(lobby.Saw("LobbyInitialized") && lobby.Saw("uLobby_OnLobbyInitialized"));
            // StartLobby sets up no database, so this stays false.
            Assert.False((bool)Do(lobby, nameof(ConnectionRemote.DatabaseConnected)));
            // True connects through ConnectAsServer and false through ConnectAsClient; the
            // LobbyConnectionError comes back as its name.
            Assert.Equal("NoError", (string)Do(server, nameof(ConnectionRemote.Connect), port, "secret", true));
            Assert.Equal("NoError", (string)Do(client, nameof(ConnectionRemote.Connect), port, "secret", false));
            PeerContext.RunUntil(() => server.Saw("uLobby_OnConnected") && client.Saw("uLobby_OnConnected"), 10, lobby, server, client);
            // In this run ids follow connect order: the server is 1 and the client is 2.
            Assert.True(server.Saw("Connected 1") && client.Saw("Connected 2"));
            Assert.True(lobby.Saw("PeerConnected Server 1") && lobby.Saw("uLobby_OnPeerConnected Server 1") && lobby.Saw("PeerConnected Client 2"));
            // Fields are server ids, client ids, whether Server 1 and Client 2 are connected, then
            // the peers, servers and clients counters: 2 peers, 1 server, 1 client.
            Assert.Equal("1|2|True True|2 1 1", Peers(lobby));

            // Counters are read before and after the RPCs, so only their deltas are checked and
            // handshake traffic does not matter.
            long[] before = (long[])Do(lobby, nameof(ConnectionRemote.Traffic));
            Do(client, nameof(ConnectionRemote.Tell), "Tell", new int[0], 0);
            // This Tell uses the unreliable, unencrypted and type-unsafe flags and must still
            // arrive, as the lobby's 'from Server 1' line asserts below.
            Do(server, nameof(ConnectionRemote.Tell), "Tell", new int[0], (int)(LobbyMessageFlags.Unreliable | LobbyMessageFlags.Unencrypted | LobbyMessageFlags.TypeUnsafe));
            Do(client, nameof(ConnectionRemote.Tell), "Nobody", new int[0], 0);
            // Later is a coroutine RPC; waiting for 'Later ended' shows it resumed after its
            // yield.
            Do(client, nameof(ConnectionRemote.Tell), "Later", new int[0], 0);
            // From the lobby, the ids pick the receivers: this call reaches only the server, and
            // the next reaches server and client, so the server logs the line twice and the client
            // once.
            Do(lobby, nameof(ConnectionRemote.Tell), "Tell", new[] { 1 }, 0);
            Do(lobby, nameof(ConnectionRemote.Tell), "Tell", new[] { 1, 2 }, 0);
            string told = "Tell 7 seven 1.2 a.b from ";
            // Peers see the lobby as sender 'Lobby 0'.
            PeerContext.RunUntil(() => lobby.Saw("Later ended") && Count(server, told + "Lobby 0") == 2 && client.Saw(told + "Lobby 0"), 10, lobby, server, client);
            Assert.True(lobby.Saw(told + "Client 2") && lobby.Saw(told + "Server 1") && lobby.Saw("Later begun"));
            long[] after = (long[])Do(lobby, nameof(ConnectionRemote.Traffic));
            // Indexes 0 to 3 are bytes sent, bytes received, packets sent and packets received,
            // and each must have grown.
            Assert.All(Enumerable.Range(0, 4), i => Assert.True(after[i] > before[i], "traffic counter " + i));
            // Trace: the lobby sent 3 RPCs (one to the server, then one each to server and
            // client), received 4 (Tell from client and server, Nobody, Later), and 3 of those
            // succeeded.
            Assert.Equal(new long[] { 3, 4, 3 }, new[] { after[4] - before[4], after[5] - before[5], after[6] - before[6] });   // "Nobody" has no receiver

            // Told disconnects come at once; a peer not told would wait for its 2 s timeout (Remote.Init).
            Do(client, nameof(ConnectionRemote.Disconnect), -1);
            PeerContext.RunUntil(() => client.Saw("uLobby_OnDisconnected") && lobby.Saw("uLobby_OnPeerDisconnected Client 2"), 1, lobby, server, client);
            // Only the client left: server 1 remains, client 2 is gone, and the counters read 1 1
            // 0.
            Assert.Equal("1||True False|1 1 0", Peers(lobby));
            // A peer id makes the lobby close only that peer's connection instead of disconnecting
            // itself.
            Do(lobby, nameof(ConnectionRemote.Disconnect), 1);
            PeerContext.RunUntil(() => server.Saw("Disconnected") && lobby.Saw("PeerDisconnected Server 1"), 1, lobby, server);
            Assert.Equal("||False False|0 0 0", Peers(lobby));
            PeerContext.Quit(client, server, lobby);
        }

        [Fact]
        public void WrongPasswordsAreRefusedAndASilentLobbyIsGivenUpAfterTheRetries()
        {
            PeerContext lobby = new PeerContext("lobby"), wrong = new PeerContext("wrong"), none = new PeerContext("none"), lost = new PeerContext("lost");
            int port = (int)Do(lobby, nameof(ConnectionRemote.StartLobby), "secret");
            // This bound UDP socket never replies, so a peer aimed at it can only time out; its
            // queued datagrams are counted afterwards.
            using (UdpClient silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // 'Secret' differs from the lobby's password only in case and is refused.
                Do(wrong, nameof(ConnectionRemote.Connect), port, "Secret", false);
                // An empty password is refused too, here for a server.
                Do(none, nameof(ConnectionRemote.Connect), port, "", true);
                Do(lost, nameof(ConnectionRemote.Connect), ((IPEndPoint)silent.Client.LocalEndPoint).Port, "secret", false);
                // Ports are read right after Connect, while each attempt is still active, for the
                // release check below.
                int[] ports = { (int)Do(wrong, nameof(ConnectionRemote.LocalPort)), (int)Do(lost, nameof(ConnectionRemote.LocalPort)) };
                PeerContext.RunUntil(() => wrong.Saw("uLobby_OnFailedToConnect InvalidPassword") && none.Saw("FailedToConnect InvalidPassword")
                    && lost.Saw("uLobby_OnFailedToConnect ConnectionTimeout"), 10, lobby, wrong, none, lost);
                int connects = 0;
                // Drains every datagram queued on the silent socket and counts those whose byte 1
                // equals the Connect message type.
                for (IPEndPoint sender = null; silent.Available > 0; )
                    connects += silent.Receive(ref sender)[1] == (byte)ConnectionMessageType.Connect ? 1 : 0;
                Assert.Equal(4, connects); // the first try and Lobby.config.handshakeRetriesMaxCount (3, Remote.Init) more
                // Binding a new socket to each port throws SocketException if a failed peer still
                // holds that port.
                foreach (int closed in ports)
                    new UdpClient(new IPEndPoint(IPAddress.Any, closed)).Dispose();   // the failed peers' sockets are released
            }
            // No refused or lost attempt remains in the lobby's peer lists or counters.
            Assert.Equal("||False False|0 0 0", Peers(lobby));
            PeerContext.Quit(wrong, none, lost, lobby);
        }

        [Fact]
        public void TheLobbyDisconnectsItsPeersOnDisconnectAndQuitAndPeersOfASilentLobbyTimeOut()
        {
            PeerContext lobby = new PeerContext("lobby"), server = new PeerContext("server"), client = new PeerContext("client"), other = new PeerContext("other");
            // Every context gets the short timeout before StartLobby and Connect run.
            foreach (PeerContext peer in new[] { lobby, server, client, other })
                Do(peer, nameof(ConnectionRemote.ShortTimeout));
            int port = (int)Do(lobby, nameof(ConnectionRemote.StartLobby), "");
            Do(server, nameof(ConnectionRemote.Connect), port, "", true);
            Do(client, nameof(ConnectionRemote.Connect), port, "", false);
            PeerContext.RunUntil(() => server.Saw("Connected 1") && client.Saw("Connected 2"), 10, lobby, server, client);
            Stopwatch clock = Stopwatch.StartNew();
            // Runs 1.5 s, past the 1 s timeout, so the connections survive only if pings keep them
            // alive, which the next line checks.
            PeerContext.RunUntil(() => clock.Elapsed.TotalSeconds > 1.5, 10, lobby, server, client);
            Assert.False(server.Saw("Disconnected") || client.Saw("Disconnected"));

            // Told disconnects come at once; a peer not told would wait for its timeout (at least 0.75 s).
            Do(lobby, nameof(ConnectionRemote.Disconnect), -1);
            PeerContext.RunUntil(() => server.Saw("Disconnected") && client.Saw("Disconnected"), 0.5, lobby, server, client);
            // The lobby's own disconnect callback is awaited separately, with only the lobby run.
            PeerContext.RunUntil(() => lobby.Saw("uLobby_OnDisconnected"), 10, lobby);
            Assert.True(lobby.Saw("PeerDisconnected Server 1") && lobby.Saw("PeerDisconnected Client 2"));

            // The same context starts a lobby again; the reconnecting client gets id 1, which is
            // its first 'Connected 1' line.
            port = (int)Do(lobby, nameof(ConnectionRemote.StartLobby), "");
            Do(client, nameof(ConnectionRemote.Connect), port, "", false);
            PeerContext.RunUntil(() => Count(client, "Connected 1") == 1, 10, lobby, client);
            // Quitting the lobby context must notify the client too: its second 'Disconnected'
            // comes within 0.5 s.
            PeerContext.Quit(lobby);
            PeerContext.RunUntil(() => Count(client, "Disconnected") == 2, 0.5, client);

            // A new lobby in another context, and the server joins again as id 1.
            port = (int)Do(other, nameof(ConnectionRemote.StartLobby), "");
            Do(server, nameof(ConnectionRemote.Connect), port, "", true);
            PeerContext.RunUntil(() => Count(server, "Connected 1") == 2, 10, other, server);
            clock.Restart();
            // Only the server is run from here on, so it has to disconnect by timing out.
            PeerContext.RunUntil(() => Count(server, "Disconnected") == 2, 10, server);
            // More than 0.6 s shows the disconnect waited for the timeout and was not a notice.
            Assert.True(clock.Elapsed.TotalSeconds > 0.6, "timed out after " + clock.Elapsed.TotalSeconds + " s");
            PeerContext.Quit(server, client, other);
        }

        /// <summary>
        /// Runs the named ConnectionRemote method inside the peer's context and returns its result
        /// as object for the caller to cast.
        /// </summary>
        static object Do(PeerContext peer, string method, params object[] args)
        {
            return peer.Call(typeof(ConnectionRemote), method, args);
        }

        static string Peers(PeerContext lobby)
        {
            return (string)Do(lobby, nameof(ConnectionRemote.Peers));
        }

        static int Count(PeerContext peer, string line)
        {
            // Counts exact matches among the peer's Remote lines, for lines that recur, such as
            // 'Connected 1' after a reconnect.
            return peer.Call<string[]>(typeof(Remote), nameof(Remote.Events)).Count(text => text == line);
        }
    }

    /// <summary>Runs inside a PeerContext.</summary>
    public static class ConnectionRemote
    {
        /// <summary>
        /// One flag per context, so Listen adds a single ConnectionListener even when a context
        /// both starts a lobby and connects, or starts twice.
        /// </summary>
        static bool listening;

        static void Listen()
        {
            if (!listening)
                Lobby.AddListener(new UnityEngine.GameObject().AddComponent<ConnectionListener>());
            listening = true;
        }

        public static void ShortTimeout()
        {
            // A 1 s timeout with pings every 0.25 s fits about four pings into one timeout window.
            Lobby.config.timeoutDelay = 1f;
            Lobby.config.timeBetweenPings = 0.25f;
        }

        public static int StartLobby(string password)
        {
            // Listen comes first so the initialization callback, checked as soon as StartLobby
            // returns, is recorded.
            Listen();
            Lobby.incomingPassword = password;
            // The first call must succeed. A negative first argument and a second initialization
            // both throw, and the checks after them show the running lobby is unchanged.
            Assert.Equal(LobbyConnectionError.NoError, Lobby.InitializeLobby(16, 0));
            Assert.Throws<ArgumentException>(() => Lobby.InitializeLobby(-1, 0));
            Assert.Throws<InvalidOperationException>(() => Lobby.InitializeLobby(16, 0));
            Assert.True(Lobby.isLobby);
            Assert.Empty(Lobby.GetPeers());
            return Lobby.peer.endpoint.port;
        }

        public static string Connect(int port, string password, bool asServer)
        {
            Listen();
            return (asServer ? Lobby.ConnectAsServer(new uLink.NetworkEndPoint(IPAddress.Loopback, port), password) : Lobby.ConnectAsClient("127.0.0.1", port, password)).ToString();
        }

        public static bool DatabaseConnected()
        {
            return Lobby.isConnectedToDatabase;
        }

        /// <summary>The port of a connecting peer's socket.</summary>
        public static int LocalPort()
        {
            return ((Lobby.LobbyState)typeof(Lobby).GetField("activeLobby", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Client.GetListenPort();
        }

        /// <summary>"servers|clients|are Server 1, Client 2 connected|peers servers clients" on the lobby.</summary>
        public static string Peers()
        {
            Lobby.Statistics statistics = Lobby.statistics;
            // Fresh LobbyPeer values with a null third argument still report True, so
            // IsPeerConnected matches on type and id.
            return string.Join(" ", Lobby.GetServers().Select(peer => peer.GetId())) + "|" + string.Join(" ", Lobby.GetClients().Select(peer => peer.GetId())) + "|"
                + Lobby.IsPeerConnected(new LobbyPeer(LobbyPeerType.Server, 1, null)) + " " + Lobby.IsPeerConnected(new LobbyPeer(LobbyPeerType.Client, 2, null)) + "|"
                + (long)statistics.peers + " " + (long)statistics.servers + " " + (long)statistics.clients;
        }

        public static long[] Traffic()
        {
            Lobby.Statistics statistics = Lobby.statistics;
            // Index order the tests rely on: bytes sent, bytes received, packets sent, packets
            // received, RPCs sent, RPCs received, RPCs received successfully.
            return new long[] { statistics.bytesSent, statistics.bytesReceived, statistics.packetsSent, statistics.packetsReceived, statistics.rpcsSent, statistics.rpcsReceived, statistics.rpcsReceived.successful };
        }

        /// <summary>The RPC from a peer to the lobby, or from the lobby to the peers with those ids.</summary>
        public static void Tell(string rpcName, int[] peerIds, int flags)
        {
            // These match ConnectionListener.Tell's parameters, which print them as '7 seven 1.2
            // a.b'.
            object[] args = { 7, "seven", new byte[] { 1, 2 }, new[] { "a", "b" } };
            if (Lobby.isLobby)
                Lobby.RPC((LobbyMessageFlags)flags, rpcName, Lobby.GetPeers().Where(peer => peerIds.Contains((int)peer.GetId())), args);
            else
                Lobby.RPC((LobbyMessageFlags)flags, rpcName, Lobby.lobby, args);
        }

        /// <summary>Disconnects, or on the lobby closes the connection to one peer when its id is given.</summary>
        public static void Disconnect(int peerId)
        {
            // The tests pass -1 to disconnect this side entirely, and on the lobby that drops
            // every peer. Single throws if no peer has the given id.
            if (peerId < 0)
                Lobby.Disconnect();
            else
                Lobby.CloseConnection(Lobby.GetPeers().Single(peer => peer.GetId() == peerId), true);
        }
    }

    public class ConnectionListener : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// The trailing LobbyMessageInfo supplies the sender's type and id for the line.
        /// </summary>
        [uLink.RPC]
        void Tell(int number, string text, byte[] bytes, string[] words, LobbyMessageInfo info)
        {
            Remote.Add("Tell " + number + " " + text + " " + string.Join(".", bytes) + " " + string.Join(".", words) + " from " + info.sender.type + " " + info.sender.GetId());
        }

        [uLink.RPC]
        IEnumerator Later()
        {
            Remote.Add("Later begun");
            yield return null;
            Remote.Add("Later ended");
        }

        /// <summary>
        /// Each callback writes its name and arguments as one Remote line, and the tests match
        /// these lines exactly.
        /// </summary>
        void uLobby_OnLobbyInitialized() { Remote.Add("uLobby_OnLobbyInitialized"); }
        void uLobby_OnConnected() { Remote.Add("uLobby_OnConnected"); }
        void uLobby_OnFailedToConnect(LobbyConnectionError error) { Remote.Add("uLobby_OnFailedToConnect " + error); }
        void uLobby_OnDisconnected() { Remote.Add("uLobby_OnDisconnected"); }
        void uLobby_OnPeerConnected(LobbyPeer peer) { Remote.Add("uLobby_OnPeerConnected " + peer.type + " " + peer.GetId()); }
        void uLobby_OnPeerDisconnected(LobbyPeer peer) { Remote.Add("uLobby_OnPeerDisconnected " + peer.type + " " + peer.GetId()); }
    }
}
